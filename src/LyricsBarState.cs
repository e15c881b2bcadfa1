using System.Collections.Generic;
using System.Windows.Media;

namespace VelteVo;

/// <summary>The display state of one lyrics bar: the section it shows, how its text is aligned and
/// scaled, which side it sits on, and the colors it is drawn with.</summary>
public sealed record LyricsBarState {
/// <summary>
/// Has no default, so it stays null unless set.
/// </summary>
public string Key  { get; init; }
public SectionLyrics Entry { get; init; }
public bool Edit   { get; init; }
public string LastAlign { get; init; } = "center";
public double Scale { get; init; } = 1.0;
public bool Fit    { get; init; }
public bool OnLeft { get; init; }
public Color Ink  { get; init; }
public Color Rule { get; init; }
public double RuleWidth { get; init; } = 2.0;
/// <summary>
/// Record equality compares this list by reference, so separately built but identical palettes make
/// two states unequal.
/// </summary>
public IReadOnlyList<(string Name, Color? Color)> Palette { get; init; } = [];
}
