using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace VelteVo;

/// <summary>
/// The hotkey settings block as an object. It holds two recorded hotkeys per action (<c>hotkeys</c> and
/// <c>hotkeys2</c>), the actions that are switched off, and the MIDI bindings. It also holds the version of
/// the factory defaults that the block was last seeded against. All reads and writes of the block go
/// through <see cref="Parse"/> and <see cref="ToJson"/>.
/// </summary>
public sealed class HotkeySet
{
    /// <summary>
    /// The version of the factory set this block was last seeded against. A block without the field reads
    /// as version 1. Each migration below stamps the version it brings the block up to.
    /// </summary>
    [JsonPropertyName("keyDefaults")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? KeyDefaults { get; set; }

    [JsonPropertyName("hotkeys")] public Dictionary<string, HotkeyRecord> Hotkeys { get; set; } = new();

    [JsonPropertyName("hotkeys2")] public Dictionary<string, HotkeyRecord> Hotkeys2 { get; set; } = new();

    /// <summary>Actions that are switched off. They stay in the set with their keys.</summary>
    [JsonPropertyName("disabled")] public List<string> Disabled { get; set; } = new();

    [JsonPropertyName("midi")] public Dictionary<string, MidiRecord> Midi { get; set; } = new();

    /// <summary>
    /// KeyDefaults is ignored here, and empty sets are never migrated.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Hotkeys.Count == 0 && Hotkeys2.Count == 0 && Disabled.Count == 0 && Midi.Count == 0;

    /// <summary>Same bindings, same switched-off actions and same MIDI bindings as <paramref name="other"/>.</summary>
    public bool SameAs(HotkeySet? other) =>
        other is not null && SameEntries(Hotkeys, other.Hotkeys) && SameEntries(Hotkeys2, other.Hotkeys2)
        && Disabled.ToHashSet().SetEquals(other.Disabled)
        && SameEntries(Midi, other.Midi);

    /// <summary>
    /// This set with a metronome key on plain <c>M</c>. Scan Markers moves from plain <c>M</c> to plain
    /// <c>S</c> if nothing else holds <c>S</c>. If another binding still holds plain <c>M</c>, the metronome
    /// is switched off.
    /// </summary>
    public HotkeySet WithMetronomeKey()
    {
        if (IsEmpty || Hotkeys.ContainsKey("toggleMetronome")) return this;
        // The copy is shallow. That is enough because the records have only init properties and
        // are never mutated.
        var s = Copy();
        if (s.Hotkeys.TryGetValue("scanMarkers", out var prev) && MakePlainLetterMatch("M")(prev)
            && !s.Hotkeys.Any(p => p.Key != "scanMarkers" && MakePlainLetterMatch("S")(p.Value))
            && !s.Hotkeys2.Values.Any(MakePlainLetterMatch("S")))
            s.Hotkeys["scanMarkers"] = HotkeyRecord.From(new Hotkey(Key.S, ModifierKeys.None, "S"));
        s.Hotkeys["toggleMetronome"] = HotkeyRecord.From(new Hotkey(Key.M, ModifierKeys.None, "M"));
        // Scan Markers may still sit on M because S was taken. Then the metronome keeps its key
        // but is switched off.
        if (s.Hotkeys.Any(p => p.Key != "toggleMetronome" && MakePlainLetterMatch("M")(p.Value))
            || s.Hotkeys2.Values.Any(MakePlainLetterMatch("M")))
        {
            // Keep Disabled free of duplicates.
            if (!s.Disabled.Contains("toggleMetronome")) s.Disabled.Add("toggleMetronome");
        }

        return s;
    }

    /// <summary>
    /// This set brought to key defaults version 2. Always On Top moves from plain <c>A</c> to plain
    /// <c>P</c> if nothing else holds <c>P</c>. The stale switch-off of Queuing is dropped. So is the
    /// switch-off of Always On Top, unless that action is still on plain <c>A</c>.
    /// </summary>
    public HotkeySet WithNewKeyDefaults()
    {
        // A null version counts as 1 and falls through. Empty sets come back as the same instance,
        // without a version stamp.
        if (IsEmpty || KeyDefaults is >= 2) return this;
        var s = Copy();
        if (s.Hotkeys.TryGetValue("toggleAlwaysOnTop", out var prev) && MakePlainKeyMatch("A")(prev)
            && !s.Hotkeys.Any(p => p.Key != "toggleAlwaysOnTop" && MakePlainKeyMatch("P")(p.Value))
            && !s.Hotkeys2.Values.Any(MakePlainKeyMatch("P")))
            s.Hotkeys["toggleAlwaysOnTop"] =
                HotkeyRecord.From(new Hotkey(Key.P, ModifierKeys.None, "P"));
        s.Disabled.Remove("toggleQueuing");
        // If the move above failed because P was taken, Always On Top is still on A and keeps its
        // switch-off.
        if (!s.Hotkeys.TryGetValue("toggleAlwaysOnTop", out var aot) || !MakePlainKeyMatch("A")(aot))
            s.Disabled.Remove("toggleAlwaysOnTop");
        s.KeyDefaults = 2;
        return s;
    }

    /// <summary>
    /// This set brought to key defaults version 3, with the Lyrics key on <c>L</c>. Strip moves from plain
    /// <c>S</c> to <c>B</c>, and Scan Markers moves from plain <c>L</c> or <c>M</c> to <c>S</c>, each only
    /// when the target key is free. If Scan Markers left <c>M</c>, a switched-off metronome on a now-free
    /// <c>M</c> is switched back on. Other actions on plain <c>L</c> get their factory key (<paramref
    /// name="factory"/>), or lose their binding if they have none. A factory key that another action
    /// already holds switches them off.
    /// </summary>
    public HotkeySet WithLyricsKey(Func<string, HotkeyRecord> factory)
    {
        if (IsEmpty || KeyDefaults is >= 3) return this;
        var s = Copy();
        bool Taken(string letter, string besides) =>
            s.Hotkeys.Any(p => p.Key != besides && MakeBareLetterMatch(letter)(p.Value))
            || s.Hotkeys2.Values.Any(MakeBareLetterMatch(letter));
        // A null from the factory falls back to the plain letter.
        HotkeyRecord Letter(string raw, Key key, string label) =>
            factory(raw) ?? HotkeyRecord.From(new Hotkey(key, ModifierKeys.None, label));
        if (s.Hotkeys.TryGetValue("toggleStrip", out var stripPrev) && MakeBareLetterMatch("S")(stripPrev)
            && !Taken("B", "toggleStrip"))
            s.Hotkeys["toggleStrip"] = Letter("toggleStrip", Key.B, "B");
        // Record this before the move below, which would overwrite the value that shows Scan
        // Markers sat on plain M.
        var scanWasOnM = s.Hotkeys.TryGetValue("scanMarkers", out var scanPrevM) && MakeBareLetterMatch("M")(scanPrevM);
        if (s.Hotkeys.TryGetValue("scanMarkers", out var scanPrev)
            && (MakeBareLetterMatch("L")(scanPrev) || MakeBareLetterMatch("M")(scanPrev)) && !Taken("S", "scanMarkers"))
            s.Hotkeys["scanMarkers"] = Letter("scanMarkers", Key.S, "S");
        // The metronome is switched back on only if Scan Markers really left M, the metronome
        // itself is on plain M and is switched off, and nothing else holds M.
        if (scanWasOnM)
        {
            if (!s.Hotkeys.TryGetValue("scanMarkers", out var scanNow) || !MakeBareLetterMatch("M")(scanNow))
            {
                if (s.Hotkeys.TryGetValue("toggleMetronome", out var metPrev) && MakeBareLetterMatch("M")(metPrev)
                    && s.Disabled.Contains("toggleMetronome") && !Taken("M", "toggleMetronome"))
                    s.Disabled.Remove("toggleMetronome");
            }
        }
        // Iterate a snapshot, because the loop removes and replaces entries of the same
        // dictionary.
        foreach (var (action, rec) in s.Hotkeys.ToList())
        {
            if (action == "toggleLyrics" || !MakeBareLetterMatch("L")(rec)) continue;
            var seed = factory(action);
            if (seed is null) s.Hotkeys.Remove(action);
            else
            {
                s.Hotkeys[action] = seed;
                // The seed is stored first and Holds skips this action's own entry, so only other
                // bindings count. Here switched-off actions count too, unlike in WithFactoryKeys.
                if (s.Holds(seed, action) && !s.Disabled.Contains(action)) s.Disabled.Add(action);
            }
        }
        // Secondary bindings on L are dropped, not reseeded.
        foreach (var (action, rec) in s.Hotkeys2.ToList())
            if (action != "toggleLyrics" && MakeBareLetterMatch("L")(rec)) s.Hotkeys2.Remove(action);
        // This runs after the loop, which skips toggleLyrics, so Lyrics always ends up on L and
        // switched on.
        s.Hotkeys["toggleLyrics"] = Letter("toggleLyrics", Key.L, "L");
        s.Disabled.Remove("toggleLyrics");
        s.KeyDefaults = 3;
        return s;
    }

    /// <summary>
    /// This set brought to key defaults version 4. Always On Top on plain <c>P</c>, Scan Markers on plain
    /// <c>S</c> and Mode on plain <c>W</c> each take their factory key (<paramref name="factory"/>), unless
    /// another action already holds that key.
    /// </summary>
    public HotkeySet WithShowScanTopKeys(Func<string, HotkeyRecord> factory)
    {
        // Same test as MakePlainLetterMatch.
        static Func<HotkeyRecord, bool> Plain(string letter) => r =>
            r.Modifiers == 0 && r.WinMods.GetValueOrDefault() == 0 && string.Equals(r.Label, letter, StringComparison.OrdinalIgnoreCase);
        if (IsEmpty || KeyDefaults is >= 4) return this;
        var s = Copy();
        foreach (var (action, letter) in new[]
        {
            ("toggleAlwaysOnTop", "P"), ("scanMarkers", "S"), ("toggleMode", "W"),
        })
            if (s.Hotkeys.TryGetValue(action, out var rec) && Plain(letter)(rec)
                && factory(action) is { } seed && !s.Holds(seed, action))
                s.Hotkeys[action] = seed;
        // The version is stamped even when no key moved, so the migration runs once.
        s.KeyDefaults = 4;
        return s;
    }

    /// <summary>
    /// This set with factory keys for the given actions that have no key yet. A seeded action is switched
    /// off when a switched-on action already holds its key.
    /// </summary>
    public HotkeySet WithFactoryKeys(IEnumerable<string> actions, Func<string, HotkeyRecord> factory)
    {
        var s = Copy();
        foreach (var action in actions)
        {
            if (s.Hotkeys.ContainsKey(action)) continue;
            var seed = factory(action);
            if (seed is null) continue;
            s.Hotkeys[action] = seed;
            // Only switched-on actions count as conflicts here, in both dictionaries.
            if (s.Holds(seed, action, onOnly: true) && !s.Disabled.Contains(action)) s.Disabled.Add(action);
        }

        return s;
    }

    /// <summary>
    /// Some binding holds this exact key with the same Control/Shift/Alt modifiers. This checks the
    /// <c>hotkeys</c> entries of the other actions and all <c>hotkeys2</c> entries. With
    /// <paramref name="onOnly"/> set, switched-off actions don't count.
    /// </summary>
    private bool Holds(HotkeyRecord key, string besides, bool onOnly = false)
    {
        // A record that resolves to no key never conflicts.
        if (key.ToHotkey() is not { } wanted) return false;
        // Only Control, Shift and Alt are compared, so a Windows-key modifier makes no difference.
        bool SameKeyAs(HotkeyRecord other) => other.ToHotkey() is { } h && h.Key == wanted.Key
            && (h.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt))
               == (wanted.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt));
        bool IsEnabledFor(string action) => !onOnly || !Disabled.Contains(action);
        return Hotkeys.Any(p => p.Key != besides && IsEnabledFor(p.Key) && SameKeyAs(p.Value))
               || Hotkeys2.Any(p => IsEnabledFor(p.Key) && SameKeyAs(p.Value));
    }

    private HotkeySet Copy() => new HotkeySet
    {
        Hotkeys = new Dictionary<string, HotkeyRecord>(Hotkeys),
        Hotkeys2 = new Dictionary<string, HotkeyRecord>(Hotkeys2),
        Disabled = new List<string>(Disabled), Midi = new Dictionary<string, MidiRecord>(Midi),
        KeyDefaults = KeyDefaults,
    };

    /// <summary>
    /// Because of WhenWritingNull, a set still at version 1 (null) is written without keyDefaults.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, ShowJson.Options);

    public static HotkeySet? Parse(string? json)
    {
        // Blank input and JSON that fails to deserialize both give null, so callers can't tell
        // them apart.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<HotkeySet>(json, ShowJson.Options); }
        catch { return null; }
    }

    /// <summary>
    /// Entries are matched by key, so insertion order doesn't matter. Values use record value
    /// equality.
    /// </summary>
    internal static bool SameEntries<T>(Dictionary<string, T> a, Dictionary<string, T> b)
    {
        if (a.Count != b.Count) return false;
        foreach (var (key, value) in a)
            if (!b.TryGetValue(key, out var other) || !value!.Equals(other)) return false;
        return true;
    }

    /// <summary>
    /// A match needs zero Mac and zero Windows modifiers (a null WinMods counts as 0). The label is
    /// compared case-insensitively, so "m" matches "M". The key code is not compared.
    /// </summary>
    internal static Func<HotkeyRecord, bool> MakePlainLetterMatch(string letter) => r =>
        r.Modifiers == 0 && r.WinMods.GetValueOrDefault() == 0
        && string.Equals(r.Label, letter, StringComparison.OrdinalIgnoreCase);

    internal static Func<HotkeyRecord, bool> MakePlainKeyMatch(string letter) => r =>
        r.Modifiers == 0 && r.WinMods.GetValueOrDefault() == 0
        && string.Equals(r.Label, letter, StringComparison.OrdinalIgnoreCase);

    internal static Func<HotkeyRecord, bool> MakeBareLetterMatch(string letter) => r =>
        r.Modifiers == 0 && r.WinMods.GetValueOrDefault() == 0
        && string.Equals(r.Label, letter, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One recorded hotkey. <see cref="KeyCode"/>, <see cref="Modifiers"/> and <see cref="Label"/> hold the Mac
/// form of the binding. <see cref="WinKey"/> and <see cref="WinMods"/> hold the same binding as WPF
/// <c>Key</c> and <c>ModifierKeys</c> values.
/// </summary>
public sealed record HotkeyRecord
{
    [JsonPropertyName("keyCode")] public int KeyCode { get; init; }
    [JsonPropertyName("modifiers")] public int Modifiers { get; init; }
    [JsonPropertyName("label")] public string Label { get; init; } = "";

    /// <summary>The binding as WPF values. <see cref="ToHotkey"/> prefers these when they are present and
    /// name a defined key.</summary>
    [JsonPropertyName("winKey")] public int? WinKey { get; init; }
    [JsonPropertyName("winMods")] public int? WinMods { get; init; }

    public static HotkeyRecord From(Hotkey hotkey)
    {
        // A key with no Mac mapping is stored with KeyCode -1 and its WPF label.
        var (code, label) = MacKeys.ToMac(hotkey.Key) ?? (-1, hotkey.Label);
        return new()
        {
            KeyCode = code,
            Modifiers = MacKeys.ModifiersToMac(hotkey.Modifiers),
            Label = label,
            WinKey = (int)hotkey.Key, WinMods = (int)hotkey.Modifiers,
        };
    }

    public Hotkey? ToHotkey()
    {
        // & 7 keeps Alt (1), Control (2) and Shift (4) and drops Windows (8). For example 12
        // (Shift|Windows) becomes 4.
        if (WinKey is { } wk && Enum.IsDefined(typeof(Key), wk))
            return new Hotkey((Key)wk, (ModifierKeys)((WinMods ?? 0) & 7), Hotkey.KeyLabel((Key)wk));
        if (MacKeys.FromMac(KeyCode, Label) is not { } key) return null;
        return new Hotkey(key, MacKeys.ModifiersFromMac(Modifiers), Hotkey.KeyLabel(key));
    }
}

/// <summary>One MIDI trigger as stored: kind, channel, data1.</summary>
public sealed record MidiRecord
{
    [JsonPropertyName("kind")] public int Kind { get; init; }
    [JsonPropertyName("channel")] public int Channel { get; init; }
    [JsonPropertyName("data1")] public int Data1 { get; init; }

    public static MidiRecord From(MidiTrigger trigger) => new()
    {
        Kind = (int)trigger.Kind, Channel = trigger.Channel, Data1 = trigger.Data1,
    };

    /// <summary>
    /// An unknown stored kind gives null, not an exception.
    /// </summary>
    public MidiTrigger? ToTrigger() => Enum.IsDefined(typeof(MidiTriggerKind), Kind)
        ? new MidiTrigger((MidiTriggerKind)Kind, Channel, Data1)
        : null;
}
