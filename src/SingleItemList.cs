using System.Collections.ObjectModel;

namespace VelteVo;

/// <summary>
/// A read-only list of exactly one item, for the calls that take a batch of actions but are
/// handed a single one.
/// </summary>
public sealed class SingleItemList<T>(T item) : ReadOnlyCollection<T>([item]);
