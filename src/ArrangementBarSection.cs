namespace VelteVo;

/// <summary>
/// One section of the chart's arrangement bar: a labelled span of song time that
/// the bar draws as a panel.
/// </summary>
/// <param name="Id">Stable identifier within the chart's arrangement sections.</param>
/// <param name="Name">The section's name.</param>
/// <param name="From">Where the section starts.</param>
/// <param name="To">Where the section ends.</param>
/// <param name="First">Whether this is the chart's first section.</param>
/// <param name="Loop">The kind of loop the section can be played as.</param>
/// <param name="OffGrid">Whether the section's ends need not sit on bar lines.</param>
/// <param name="LoopEnd">The end of this section's loop span, or null when it has none.</param>
/// <param name="Color">The section's own tint, or null to use the state's colour.</param>
public sealed record ArrangementBarSection(
    int Id,
    string Name,
    double From,
    double To,
    bool First,
    ArrangementLoop Loop,
    bool OffGrid,
    int? LoopEnd,
    string? Color = null);
