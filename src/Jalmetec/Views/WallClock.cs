using System;
using System.Globalization;
using System.Text;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// The current time in the culture’s own pattern, without the AM/PM
/// designator.
/// </summary>
static class WallClock
{
    public static string Reading(DateTime now, bool seconds)
    {
        var culture = CultureInfo.CurrentCulture;
        var format = culture.DateTimeFormat;
        // Only the time part is kept; the designator Split separates out is dropped.
        var pattern = Split(seconds ? format.LongTimePattern : format.ShortTimePattern).Time;
        return Format(now, pattern, culture);
    }

    /// <summary>
    /// Separates a time pattern into the time itself and its designator,
    /// and tells whether the designator comes before the hour.
    /// </summary>
    static (string Time, string Designator, bool DesignatorLeads) Split(string pattern)
    {
        var time = new StringBuilder();
        var designator = new StringBuilder();
        char quote = '\0';
        bool sawHour = false;
        // The designator counts as leading unless a 't' comes after an hour letter.
        bool designatorLeads = true;
        for (int i = 0; i < pattern.Length; i++)
        {
            char ch = pattern[i];
            // A backslash escape is copied with the character after it, so an escaped 't' stays. A
            // trailing backslash falls through as an ordinary character.
            if (ch == '\\' && i + 1 < pattern.Length)
                time.Append(ch).Append(pattern[++i]);
            else if (quote != '\0')
            {
                time.Append(ch);
                // Inside quotes everything is literal, including 't', until the same quote
                // character returns.
                if (ch == quote) quote = '\0';
            }
            else if (ch is '"' or '\'')
            {
                quote = ch;
                time.Append(ch);
            }
            else if (ch == 't')
            {
                designator.Append(ch);
                if (sawHour) designatorLeads = false;
            }
            else
            {
                if (ch is 'H' or 'h') sawHour = true;
                time.Append(ch);
            }
        }
        // Trim removes the space the designator leaves, so "h:mm tt" gives "h:mm" and "tt h:mm"
        // also gives "h:mm".
        return (time.ToString().Trim(), designator.ToString(), designatorLeads);
    }

    static string Format(DateTime now, string pattern, CultureInfo culture)
    {
        // A pattern made only of designators ends up empty and yields an empty string.
        if (pattern.Length == 0) return string.Empty;
        // A single-character pattern would be read as a standard format.
        return now.ToString(pattern.Length == 1 ? "%" + pattern : pattern, culture);
    }
}
