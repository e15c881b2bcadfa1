using System.Text.RegularExpressions;

namespace VelteVo;

/// <summary>
/// A song from the loop's own markers. Pure: the markers come in, the songs
/// come out.
/// </summary>
public static class SongBuilder
{
    /// <summary>
    /// One numbered marker: where it sits and what the band wrote beside it.
    /// </summary>
    public sealed record Mark(int Number, long Position, string Name);

    /// <summary>
    /// One song: its first marker, and the marker that closed it —
    /// <c>null</c> when nothing followed it.
    /// </summary>
    public sealed record Built(Mark Start, Mark? End);

    /// <summary>
    /// Pairs markers into songs. A song's end is decided by a name where one
    /// says so, and section names are never taken as a song's start.
    /// </summary>
    public static List<Built> Build(IEnumerable<Mark> marks)
    {
        // Marks at the same position keep their numbered order, so the result does not depend on
        // the input order.
        var ordered = marks.OrderBy(m => m.Position).ThenBy(m => m.Number).ToList();
        var built = new List<Built>();
        var pending = new List<Mark>();

        foreach (var mark in ordered)
        {
            // An end marker with no non-section mark open before it closes nothing and adds no
            // song.
            if (SongEndName.Matches(mark.Name))
            {
                /*
                 * The first open mark that is not a section starts the song
                 * this end marker closes.
                 */
                var start = pending.FirstOrDefault(m => !SongSectionName.Matches(m.Name));
                if (start is not null)
                    built.Add(new Built(start, mark));

                // Cleared even when no song was built, so marks before an unused end marker never
                // pair with marks after it.
                pending.Clear();
                continue;
            }

            pending.Add(mark);
        }

        // Marks left with no end marker pair in twos. A, B and C give (A, B) and (C, null); B
        // closes A even if B reads like a song name.
        pending.RemoveAll(m => SongSectionName.Matches(m.Name));

        for (var index = 0; index < pending.Count; index += 2)
            built.Add(new Built(pending[index], index + 1 < pending.Count ? pending[index + 1] : null));

        return built;
    }

    /// <summary>
    /// Groups the candidate markers by the position each one comes after,
    /// builds the songs of each group on their own, and returns them in the
    /// order the groups first appeared, each beside its group.
    /// </summary>
    public static List<(int After, T Built)> Additions<T>(
        IEnumerable<(int After, SongBuilder.Mark Closing)> candidates,
        Func<Built, T> make)
    {
        // The first-seen order is kept in its own list because the dictionary does not promise any
        // order.
        var ahead = new List<int>();
        var groups = new Dictionary<int, List<Mark>>();
        foreach (var (after, closing) in candidates)
        {
            if (!groups.TryGetValue(after, out var marks))
            {
                marks = new List<Mark>();
                groups[after] = marks;
                ahead.Add(after);
            }

            marks.Add(closing);
        }

        // Each group is built on its own, so marks in different groups never pair.
        return ahead
            .SelectMany(after => Build(groups[after]).Select(b => (after, make(b))))
            .ToList();
    }

    /*
     * -------------------------------------------------------------------
     * The name of a built song
     * -------------------------------------------------------------------
     * A marker the band wrote at the song's own first bar is the song's
     * name, unless it is empty.
     */

    /// <summary>
    /// Whether a stored song name was placed there automatically rather than
    /// typed: empty, the default, the fallback, or the marker's own name.
    /// </summary>
    public static bool IsAutomaticName(string name, string? markerName, string fallback)
    {
        var trimmed = name.Trim();
        var marker = markerName?.Trim();

        // "New Song" and the fallback are compared exactly. The marker is compared ignoring case,
        // and an empty marker matches nothing.
        return trimmed.Length == 0
            || trimmed == "New Song"
            || trimmed == fallback
            || (!string.IsNullOrEmpty(marker)
                && string.Equals(trimmed, marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The name a fresh song takes from the marker at its own first bar,
    /// <paramref name="fallback"/> when it has none.
    /// </summary>
    public static string AutomaticName(string markerName, string fallback)
    {
        var name = markerName.Trim();

        return name.Length == 0 ? fallback : name;
    }

    /// <summary>
    /// The name of a built song: what its start marker says, else
    /// <paramref name="fallback"/>.
    /// </summary>
    public static string Name(Built built, string fallback)
    {
        var name = built.Start.Name.Trim();

        return name.Length == 0 ? fallback : name;
    }
}

/// <summary>
/// Recognises the markers that close a song, so that a song's end can be
/// decided by a name rather than by position.
/// </summary>
public static class SongEndName
{
    /// <summary>
    /// Whether any word of the name is one a band types for the end of a
    /// song.
    /// </summary>
    public static bool Matches(string name)
    {
        // Only whole words count: "End-2" matches, "Ending" and "Weekend" do not.
        return name.ToLowerInvariant()
            .Split(c => !char.IsLetterOrDigit(c))
            .Any(word => word is "end" or "fin" or "stop");
    }

    /// <summary>
    /// Splits at every character that matches and drops the empty pieces.
    /// </summary>
    private static string[] Split(this string text, Func<char, bool> separator)
    {
        var pieces = new List<string>();
        var accumulating = new System.Text.StringBuilder();
        foreach (var character in text)
        {
            if (separator(character))
            {
                if (accumulating.Length > 0)
                {
                    pieces.Add(accumulating.ToString());
                    accumulating.Clear();
                }

                continue;
            }

            accumulating.Append(character);
        }

        if (accumulating.Length > 0)
            pieces.Add(accumulating.ToString());

        return pieces.ToArray();
    }
}

/// <summary>
/// Recognises the markers that name a section of a song rather than a song.
/// </summary>
public static class SongSectionName
{
    /// <summary>
    /// Whether the name is a section: any word, with trailing digits dropped,
    /// is verse, chorus, bridge or solo, or the whole name is one of their
    /// short forms ("V1", "Ch2").
    /// </summary>
    public static bool Matches(string name)
    {
        // Trailing digits are dropped, so "verse2" becomes "verse". A word that starts with a
        // digit, such as "2nd", becomes empty and is dropped.
        var words = Regex
            .Split(name.ToLowerInvariant(), @"[^\p{L}\p{N}]+")
            .Select(word => new string(word.TakeWhile(c => !char.IsDigit(c)).ToArray()))
            .Where(word => word.Length > 0)
            .ToList();

        if (words.Any(word =>
            word is "verse" or "chorus" or "bridge" or "solo"))
            return true;

        // The short forms count only when they are the whole name. "V1" is a section, but "V
        // intro" is not.
        return words.Count == 1 && words[0] is "v" or "ch" or "c" or "b" or "s";
    }
}
