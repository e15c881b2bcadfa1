using System.Globalization;
using System.Text;

namespace VelteVo.Reaper.Views;

/// <summary>
/// The time as this machine's culture writes it: the system's own short or long time pattern, with its
/// AM/PM designator left out.
/// </summary>
internal static class WallClock
{
    public static string Reading(DateTime now, bool seconds)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        DateTimeFormatInfo format = culture.DateTimeFormat;
        // Seconds pick the long pattern. Only the pattern with its designator removed is used.
        var (pattern, _, _) = Split(seconds ? format.LongTimePattern : format.ShortTimePattern);
        return Format(now, pattern, culture);
    }

    /// <summary>
    /// Separates the pattern's AM/PM designator from the rest of it. A quoted or escaped run is the
    /// system's own literal and stays with the rest.
    /// </summary>
    private static (string Time, string Designator, bool DesignatorLeads) Split(string pattern)
    {
        StringBuilder hours = new(), markers = new();
        char quote = '\0';
        bool sawHour = false, designatorLeads = true;
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            // A backslash and the character it escapes are copied as a pair, so an escaped t is
            // never taken as a marker.
            if (c == '\\' && i + 1 < pattern.Length)
            {
                hours.Append(c).Append(pattern[++i]);
                continue;
            }
            // Inside quotes everything up to the matching quote is literal.
            if (quote != '\0')
            {
                hours.Append(c);
                if (c == quote) quote = '\0';
                continue;
            }
            if (c is '"' or '\'')
            {
                quote = c;
                hours.Append(c);
                continue;
            }
            // Every t, single or doubled, belongs to the designator and is dropped from the
            // pattern.
            if (c == 't')
            {
                markers.Append(c);
                if (sawHour) designatorLeads = false;
                continue;
            }
            if (c is 'H' or 'h') sawHour = true;
            hours.Append(c);
        }
        // Trim removes the space the designator leaves behind: "h:mm tt" becomes "h:mm".
        return (hours.ToString().Trim(), markers.ToString(), designatorLeads);
    }

    private static string Format(DateTime now, string pattern, CultureInfo culture)
    {
        // An empty pattern gives nothing, since DateTime.ToString would read an empty format as
        // the general one.
        if (pattern.Length == 0) return string.Empty;
        // A one-letter pattern such as "H" would be read as a standard format specifier, so the %
        // prefix marks it as custom.
        return now.ToString(pattern.Length == 1 ? '%' + pattern : pattern, culture);
    }
}
