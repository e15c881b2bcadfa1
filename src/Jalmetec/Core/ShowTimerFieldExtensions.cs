namespace VelteVo.Jalmetec.Core;

/// <summary>What each Show Timer field counts; the settings hold the raw names.</summary>
public static class ShowTimerFieldExtensions
{
    public static string Label(this ShowTimerField f) => f switch
    {
        ShowTimerField.Total => "Runtime",
        ShowTimerField.Play => "Playing",
        ShowTimerField.Gap => "Break",
        ShowTimerField.Clock => "Clock",
        _ => "Remaining",
    };

    /// <summary>Describes what this field counts.</summary>
    public static string Help(this ShowTimerField f) => f switch
    {
        ShowTimerField.Total => "How long the Show has been running.",
        ShowTimerField.Play => "Total time spent playing.",
        ShowTimerField.Gap => "Total time between Songs.",
        ShowTimerField.Clock => "The time on this computer’s clock.",
        _ => "Playing time left in the Setlist.",
    };

    /// <summary>Stored as the lowercase name, e.g. "clock"; TryParse ignores case, so it reads back.</summary>
    public static string Raw(this ShowTimerField f) => f.ToString().ToLowerInvariant();

    /// <summary>Null for unknown text, so the caller picks the fallback.</summary>
    public static ShowTimerField? TryParse(string raw)
        => Enum.TryParse<ShowTimerField>(raw, ignoreCase: true, out var v) ? v : null;
}
