using System.Windows.Input;

namespace VelteVo;

/// <summary>
/// Translates between WPF keys and macOS virtual key codes plus
/// <c>NSEvent.modifierFlags</c>, so that one shortcut file works on Windows and Mac alike.
///
/// Each table entry pairs one WPF <see cref="Key"/> with one macOS virtual key
/// code and a display label. Where two WPF keys share a code, the first entry
/// wins in the reverse <c>code→Key</c> map.
/// </summary>
internal static class MacKeys
{
    // NSEvent.ModifierFlags raw values (AppKit).
    private const int Shift = 1 << 17; // 131072
    private const int Control = 1 << 18; // 262144
    private const int Option = 1 << 19; // 524288
    private const int Command = 1 << 20; // 1048576

    private static readonly (Key Key, int Code, string Label)[] Table =
    [
        // letters
        (Key.A, 0, "A"), (Key.S, 1, "S"), (Key.D, 2, "D"), (Key.F, 3, "F"), (Key.H, 4, "H"), (Key.G, 5, "G"),
        (Key.Z, 6, "Z"), (Key.X, 7, "X"), (Key.C, 8, "C"), (Key.V, 9, "V"), (Key.B, 11, "B"), (Key.Q, 12, "Q"),
        (Key.W, 13, "W"), (Key.E, 14, "E"), (Key.R, 15, "R"), (Key.Y, 16, "Y"), (Key.T, 17, "T"),
        (Key.O, 31, "O"), (Key.U, 32, "U"), (Key.I, 34, "I"), (Key.P, 35, "P"), (Key.L, 37, "L"), (Key.J, 38, "J"),
        (Key.K, 40, "K"), (Key.N, 45, "N"), (Key.M, 46, "M"),
        // main-row digits (the WPF names, NOT the NumPad ones)
        (Key.D1, 18, "1"), (Key.D2, 19, "2"), (Key.D3, 20, "3"), (Key.D4, 21, "4"), (Key.D6, 22, "6"), (Key.D5, 23, "5"),
        (Key.D9, 25, "9"), (Key.D7, 26, "7"), (Key.D8, 28, "8"), (Key.D0, 29, "0"),
        // punctuation
        (Key.Oem6, 30, "]"), (Key.Oem4, 33, "["), (Key.Oem7, 39, "'"), (Key.Oem1, 41, ";"),
        (Key.Oem5, 42, "\\"), (Key.OemBackslash, 42, "\\"), // two keys, one macOS code (ISO vs ANSI)
        (Key.OemComma, 43, ","), (Key.OemQuestion, 44, "/"), (Key.OemPeriod, 47, "."), (Key.OemMinus, 27, "-"), (Key.OemPlus, 24, "="), (Key.OemTilde, 50, "`"),
        // named keys
        (Key.Return, 36, "Return"), (Key.Tab, 48, "Tab"), (Key.Space, 49, "Space"), (Key.Back, 51, "Delete"), (Key.Escape, 53, "Esc"),
        // numpad
        (Key.Decimal, 65, "."), (Key.Multiply, 67, "*"), (Key.Add, 69, "+"), (Key.Divide, 75, "/"), (Key.Subtract, 78, "-"),
        (Key.NumPad0, 82, "0"), (Key.NumPad1, 83, "1"), (Key.NumPad2, 84, "2"), (Key.NumPad3, 85, "3"), (Key.NumPad4, 86, "4"),
        (Key.NumPad5, 87, "5"), (Key.NumPad6, 88, "6"), (Key.NumPad7, 89, "7"), (Key.NumPad8, 91, "8"), (Key.NumPad9, 92, "9"),
        // function keys
        (Key.F5, 96, "Key 96"), (Key.F6, 97, "Key 97"), (Key.F7, 98, "Key 98"), (Key.F3, 99, "Key 99"), (Key.F8, 100, "Key 100"),
        (Key.F9, 101, "Key 101"), (Key.F11, 103, "Key 103"), (Key.F10, 109, "Key 109"), (Key.F12, 111, "Key 111"), (Key.F13, 105, "Key 105"),
        (Key.F14, 107, "Key 107"), (Key.F15, 113, "Key 113"), (Key.F16, 106, "Key 106"), (Key.F17, 64, "Key 64"), (Key.F18, 79, "Key 79"),
        (Key.F19, 80, "Key 80"), (Key.F1, 122, "Key 122"), (Key.F2, 120, "Key 120"), (Key.F4, 118, "Key 118"),
        // navigation
        (Key.Home, 115, "Key 115"), (Key.End, 119, "Key 119"), (Key.PageUp, 116, "Key 116"), (Key.PageDown, 121, "Key 121"),
        (Key.Delete, 117, "Key 117"), (Key.Insert, 114, "Key 114"),
        // arrows
        (Key.Left, 123, "←"), (Key.Right, 124, "→"), (Key.Down, 125, "↓"), (Key.Up, 126, "↑")
    ];

    private static Dictionary<Key, (int Code, string Label)> Build(bool byKey)
    {
        var dict = new Dictionary<Key, (int, string)>();
        // TryAdd keeps the first entry for a key, so any later duplicate of that key is ignored.
        foreach (var (key, code, label) in Table)
            dict.TryAdd(key, (code, label));
        return dict;
    }

    private static Dictionary<int, Key> BuildByCode()
    {
        var dict = new Dictionary<int, Key>();
        // TryAdd keeps the first key for each code, so code 42 always reads back as Key.Oem5,
        // never Key.OemBackslash.
        foreach (var (key, code, _) in Table)
            dict.TryAdd(code, key);
        return dict;
    }

    /// <summary>
    /// Static initializers run in textual order, so Table must stay declared above these two
    /// fields. If it were moved below them, Table would still be null when Build runs.
    /// </summary>
    private static readonly Dictionary<Key, (int Code, string Label)> ByKey = Build(true);
    private static readonly Dictionary<int, Key> ByCode = BuildByCode();

    /// <summary>
    /// A key absent from the table returns null rather than a code.
    /// </summary>
    public static (int Code, string Label)? ToMac(Key key)
        => ByKey.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Resolves a macOS code back to a WPF key using the code first, then,
    /// for a code not in the table, a single-letter or single-digit label.
    /// </summary>
    public static Key? FromMac(int code, string label)
    {
        if (ByCode.TryGetValue(code, out var key))
            return key;
        // An unknown code: fall back to a label that is a letter or a digit.
        if (label.Length == 1)
        {
            var c = char.ToUpperInvariant(label[0]);
            // This relies on WPF's Key values for A–Z and D0–D9 being consecutive. Label "q" gives
            // Key.A + 16 = Key.Q, and a digit label always yields a main-row key, never a NumPad
            // one.
            if (c is >= 'A' and <= 'Z') return Key.A + (c - 'A');
            if (c is >= '0' and <= '9') return Key.D0 + (c - '0');
        }
        // An empty label, a longer label or a single non-alphanumeric character ends here.
        return null;
    }

    public static int ModifiersToMac(ModifierKeys modifiers)
    {
        var f = 0;
        // The Windows key has no mapping and is dropped, and ⌃ is never written. Ctrl+Shift gives
        // 1048576 | 131072 = 1179648.
        if (modifiers.HasFlag(ModifierKeys.Control)) f |= Command; // mac ⌘ == win Ctrl
        if (modifiers.HasFlag(ModifierKeys.Alt)) f |= Option;
        if (modifiers.HasFlag(ModifierKeys.Shift)) f |= Shift;
        return f;
    }

    public static ModifierKeys ModifiersFromMac(int bits)
    {
        // Flag bits other than these four are ignored. Because ⌃ and ⌘ both become Ctrl, ⌃+A read
        // in and written back out becomes ⌘+A.
        var m = ModifierKeys.None;
        // Both ⌘ and ⌃ map to Ctrl.
        if ((bits & (Command | Control)) != 0) m |= ModifierKeys.Control;
        if ((bits & Option) != 0) m |= ModifierKeys.Alt;
        if ((bits & Shift) != 0) m |= ModifierKeys.Shift;
        return m;
    }
}
