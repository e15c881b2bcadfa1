using System.Collections.ObjectModel;

namespace VelteVo;

/// <summary>
/// A fixed list taken from a sequence once. Despite its name it serves any list the stores
/// hand out (colour choices, locators, marker numbers, recent files), so a caller can't change
/// what it was given and the source is read only once.
/// </summary>
public sealed class ColorChoiceList<T>(IEnumerable<T> items) : ReadOnlyCollection<T>(items.ToList());
