namespace VelteVo;

/// <summary>
/// What a freshly-built edition is asked to do on the way in — because which
/// one that is was only worked out at the moment of the choosing.
/// </summary>
public abstract record EditionStart
{
    /// <summary>Reopen what was last worked on: its Last Show, else an empty one.</summary>
    public sealed record ReopenLast : EditionStart;

    /// <summary>Open a particular show file.</summary>
    public sealed record OpenFile(string Path) : EditionStart;

    /// <summary>An empty, unsaved Show.</summary>
    public sealed record Empty : EditionStart;
}
