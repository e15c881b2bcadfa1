using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Core;

/// <summary>
/// Matches the set list onto REAPER's Markers and Regions after the project changed. The store
/// ties a Song and everything it holds (its end, loops, sections and lyrics) to cue numbers, so a
/// number still in the project is the same cue, and only a vanished one follows a new cue at its
/// place, as the store's own renumbering does; otherwise a Song's start would part from its end.
/// </summary>
public static class MarkerReconciler
{
    /// <summary>
    /// Two positions this close, in frames, are the same place. It is the tolerance the store uses
    /// when it follows a vanished Marker to its new number.
    /// </summary>
    const int SamePlaceFrames = 2;

    /// <summary>One Marker or Region of the project as REAPER reports it now.</summary>
    public sealed record Cue(SongKind Kind, int Number, int StartFrames, int? EndFrames, string Name);

    /// <summary>One row of the set list, reduced to what the matching needs.</summary>
    public sealed record SongRef(string Name, SongKind Kind, int Marker, bool IsNoteRow,
        IReadOnlyList<int> HeldMarkers, IReadOnlyList<int> HeldRegions);

    /// <summary>
    /// One row of the rebuilt set list: a kept row (Index points into the refs) with the number
    /// its cue has now, or a cue no row holds (IsNew, Index -1).
    /// </summary>
    public sealed record Entry(bool IsNew, SongKind Kind, int Number, string Name, int Index);

    /// <summary>
    /// The rebuilt set list in order, and the rows whose cue is gone from the project. Orphaned
    /// rows get no entry.
    /// </summary>
    public sealed record Plan(IReadOnlyList<Entry> Entries, IReadOnlyList<SongRef> Orphaned);

    /// <summary>
    /// Kept rows stay in set-list order; each new cue comes right after the kept row whose cue
    /// starts last before it, or first when none does. The maps are the ones held before this
    /// catalogue arrived; names take no part in the matching.
    /// </summary>
    public static Plan BuildPlan(IReadOnlyList<SongRef> refs, IReadOnlyList<Cue> cues,
        IReadOnlyDictionary<int, int> markerPositions, IReadOnlyDictionary<int, string> markerNames,
        IReadOnlyDictionary<int, RegionSpan> regionPositions, IReadOnlyDictionary<int, string> regionNames)
    {
        var found = new Cue?[refs.Count];
        var claimed = new HashSet<Cue>();
        var orphaned = new List<SongRef>();
        for (int i = 0; i < refs.Count; i++)
        {
            var r = refs[i];
            // A note row stands on no cue, so it is always kept where it is.
            if (r.IsNoteRow) continue;
            found[i] = Find(r.Kind, r.Marker, cues, markerPositions, regionPositions);
            if (found[i] is { } cue) claimed.Add(cue);
            else orphaned.Add(r);
            // The cues a Song holds (its length end, its loops' bounds) are part of it, not new Songs.
            foreach (var n in r.HeldMarkers)
                if (Find(SongKind.Marker, n, cues, markerPositions, regionPositions) is { } held)
                    claimed.Add(held);
            foreach (var n in r.HeldRegions)
                if (Find(SongKind.Region, n, cues, markerPositions, regionPositions) is { } held)
                    claimed.Add(held);
        }

        // Each new cue is placed after the kept row that starts last at or before it.
        var after = new Dictionary<int, List<Cue>>();
        foreach (var cue in cues.Where(c => !claimed.Contains(c)).OrderBy(c => c.StartFrames))
        {
            int slot = -1;
            for (int i = 0; i < refs.Count; i++)
                if (found[i] is { } k && k.StartFrames <= cue.StartFrames
                    && (slot < 0 || k.StartFrames >= found[slot]!.StartFrames))
                    slot = i;
            if (!after.TryGetValue(slot, out var list)) after[slot] = list = new();
            list.Add(cue);
        }

        var entries = new List<Entry>(refs.Count + cues.Count);
        void AddNew(int slot)
        {
            if (after.TryGetValue(slot, out var list))
                entries.AddRange(list.Select(c => new Entry(true, c.Kind, c.Number, c.Name, -1)));
        }
        AddNew(-1);
        for (int i = 0; i < refs.Count; i++)
        {
            var r = refs[i];
            if (r.IsNoteRow)
                entries.Add(new Entry(false, r.Kind, r.Marker, r.Name, i));
            else if (found[i] is { } cue)
                entries.Add(new Entry(false, cue.Kind, cue.Number, r.Name, i));
            AddNew(i);
        }
        return new Plan(entries, orphaned);
    }

    /// <summary>
    /// Whether a catalogue is the project the maps were read from: at least half of the mapped
    /// Markers and Regions still have a cue of their kind at their place. Renumbering keeps every
    /// place, so it is recognised; another project open in REAPER shares almost none.
    /// </summary>
    public static bool RecognisesProject(IReadOnlyDictionary<int, int> markerPositions,
        IReadOnlyDictionary<int, RegionSpan> regionPositions, IReadOnlyList<Cue> cues)
    {
        int total = markerPositions.Count + regionPositions.Count;
        if (total == 0) return true;
        int standing = markerPositions.Values.Count(p => cues.Any(c => c.Kind == SongKind.Marker
                && Near(c.StartFrames, p)))
            + regionPositions.Values.Count(s => cues.Any(c => c.Kind == SongKind.Region
                && Near(c.StartFrames, s.Start) && c.EndFrames is { } e && Near(e, s.End)));
        return standing * 2 >= total;
    }

    /// <summary>
    /// The cue that Marker or Region <paramref name="number"/> of the held maps is now. A number
    /// still in the catalogue, of its kind, is the same cue. A vanished one follows the
    /// lowest-numbered cue of its kind at its old place that did not stand there under its own
    /// number before. With no such cue, or no place known, it has none.
    /// </summary>
    static Cue? Find(SongKind kind, int number, IReadOnlyList<Cue> cues,
        IReadOnlyDictionary<int, int> markerPositions, IReadOnlyDictionary<int, RegionSpan> regionPositions)
    {
        var ofKind = cues.Where(c => c.Kind == kind).ToList();
        if (ofKind.FirstOrDefault(c => c.Number == number) is { } same) return same;
        Func<Cue, bool> there;
        if (kind == SongKind.Marker && markerPositions.TryGetValue(number, out var at))
            there = c => Near(c.StartFrames, at)
                && !(markerPositions.TryGetValue(c.Number, out var was) && Near(was, at));
        else if (kind == SongKind.Region && regionPositions.TryGetValue(number, out var span))
            there = c => Near(c.StartFrames, span.Start) && (c.EndFrames is not { } end || Near(end, span.End))
                && !(regionPositions.TryGetValue(c.Number, out var was) && Near(was.Start, span.Start)
                    && Near(was.End, span.End));
        else return null;
        return ofKind.Where(there).MinBy(c => c.Number);
    }

    static bool Near(int a, int b) => Math.Abs(a - b) <= SamePlaceFrames;
}
