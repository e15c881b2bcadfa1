using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VelteVo;

/// <summary>
/// One color for a run of text. A fixed palette color carries its RGB; the
/// default color is marked automatic instead of being given a black value,
/// so a lyric with no color of its own keeps following the theme's ink
/// color when the interface switches between dark and light.
/// </summary>
public readonly record struct LyricsColor(byte R, byte G, byte B)
{
    /// <summary>
    /// The reserved color that means "no color is set, use the theme ink".
    /// </summary>
    public static readonly LyricsColor Automatic = new(1, 2, 3);

    /// <summary>
    /// Whether two colors are the same to the nearest value the file can
    /// hold. A color that went through another unit on the way back can
    /// return a shade a unit away from the one that was set.
    /// </summary>
    public bool Near(LyricsColor other) =>
        System.Math.Abs(R - other.R) <= 1 &&
        System.Math.Abs(G - other.G) <= 1 &&
        System.Math.Abs(B - other.B) <= 1;

    /// <summary>
    /// Any colour within one unit of 1, 2, 3 in every channel counts as automatic, so the marker
    /// survives the trip through hundred thousandths.
    /// </summary>
    public bool IsAutomatic => Near(Automatic);
}

/// <summary>
/// A run of text the writer can say something about: its weight, slant,
/// script position and color. The script position keeps only its sign.
/// </summary>
public readonly record struct LyricsRun(
    string Text,
    bool Bold,
    bool Italic,
    int Script,
    LyricsColor? Color)
{
    /// <summary>
    /// The constructor keeps only the sign, so a script of 6 becomes 1 and -3 becomes -1, and
    /// SameLook compares direction only.
    /// </summary>
    public int Script { get; init; } = System.Math.Sign(Script);

    /// <summary>
    /// Two runs can be written as one when they look the same. The text is
    /// not part of the look.
    /// </summary>
    public bool SameLook(LyricsRun other) =>
        Bold == other.Bold && Italic == other.Italic &&
        Script == other.Script && Color == other.Color;
}

/// <summary>
/// Reading and writing RTF lyrics.
///
/// Everything the writer did not produce is dropped on the way. Lyrics are
/// words, and joining one to a document is what turned a document's fonts
/// and sizes into lyrics that would not open.
/// </summary>
public static class LyricsRtf
{
    /// <summary>
    /// Whether the bytes are a rich text document rather than plain text.
    /// Leading white space is allowed, as RTF producers emit it.
    /// </summary>
    public static bool IsRtf(byte[] data)
    {
        // Only tab, LF, CR and space may precede the signature; an empty array is not RTF.
        var start = 0;
        while (start < data.Length && data[start] is 0x09 or 0x0A or 0x0D or 0x20)
            start++;
        return data.Length - start >= 5 &&
               System.MemoryExtensions.SequenceEqual(data.AsSpan(start, 5), "{\\rtf"u8);
    }

    /// <summary>
    /// The words of a lyrics file stripped of every style, for measuring its
    /// length and for any place that wants the plain wording.
    /// </summary>
    public static string PlainText(byte[] rtf) =>
        string.Concat(Parse(rtf).Select(r => r.Text));

    /// <summary>
    /// Whether an entry has anything to say. The markup is always present,
    /// so counting bytes marks a section that consists of spaces as written
    /// when it is not. A thousand spaces silence as much as an empty section.
    /// </summary>
    public static bool HasWords(SectionLyrics? entry) =>
        entry is { Rtf: { Length: > 0 } rtf } &&
        PlainText(rtf).Trim().Length > 0;

    /// <summary>
    /// The characters code page 1252 places in the 0x80-0x9F range.
    /// 0x81, 0x8D, 0x8F, 0x90 and 0x9D are undefined there and are kept as
    /// their own code points.
    /// </summary>
    private static readonly char[] Cp1252High =
    [
        '€', '\u0081', '‚', 'ƒ', '„', '…', '†', '‡',
        'ˆ', '‰', 'Š', '‹', 'Œ', '\u008D', 'Ž', '\u008F',
        '\u0090', '‘', '’', '“', '”', '•', '–', '—',
        '˜', '™', 'š', '›', 'œ', '\u009D', 'ž', 'Ÿ'
    ];

    /// <summary>
    /// One group's look and what should still be skipped when its text
    /// arrives. A class rather than a record, so the reader can copy it on
    /// every opening brace without a new record per brace.
    /// </summary>
    private sealed class State
    {
        public bool Bold, Italic, Skip;
        public int Script, ColorIndex;
        public int UnicodeSkip = 1; // `\uc` does not wait for an opening brace
        public int Table;           // 1 `\colortbl`, 2 `\expandedcolortbl`
        /// <summary>
        /// A shallow copy is enough because every field is a value.
        /// </summary>
        public State Copy() => (State)MemberwiseClone();
    }

    /// <summary>
    /// Walks an RTF document byte by byte, collecting its styled runs and
    /// the colours of its colour tables.
    /// </summary>
    private sealed class Reader
    {
        private byte[] _data;
        private List<LyricsRun> _out;
        private int _pos;
        private State _state;
        private readonly Stack<State> _stack = new();
        private readonly StringBuilder _text = new();
        private int _pendingSkip;
        private bool _starred;
        private int _codePage = 1252;
        private char? _highSurrogate;

        // `\colortbl` colours are in 0-255 units. The first entry is the
        // automatic colour, which has no RGB.
        private readonly List<LyricsColor?> _plain = new();
        // `\expandedcolortbl` colours are in hundred thousandths of a unit.
        // Its automatic entry is empty.
        private readonly List<LyricsColor?> _exact = new();
        private int _r, _g, _b;
        private bool _haveRgb;
        private readonly List<int> _components = new();
        private string _space = string.Empty;

        public Reader(byte[] data, List<LyricsRun> runs)
        {
            _data = data;
            _out = runs;
            _state = new State();
        }

        public void Read()
        {
            while (_pos < _data.Length)
            {
                var c = (char)_data[_pos++];
                switch (c)
                {
                    // Pending text is flushed first so it keeps the outer look. The new group
                    // inherits a copy of the state, Skip and Table included, so everything nested
                    // in a skipped group is skipped too. \* marks only the control word that opens
                    // the group.
                    case '{':
                        Flush();
                        _stack.Push(_state);
                        _state = _state.Copy();
                        _starred = false;
                        break;
                    case '}':
                        Flush();
                        // A last colour entry without its ';' is still stored. After a closing ';'
                        // this adds one more empty entry at the end, which shifts no earlier
                        // index.
                        if (_state.Table != 0)
                            EndColor();
                        // The brace that closes the outermost group ends reading, and bytes after
                        // it are ignored.
                        if (_stack.Count == 0)
                        {
                            ResolveColors();
                            return;
                        }
                        _state = _stack.Pop();
                        _starred = false;
                        break;
                    case '\\':
                        Control();
                        break;
                    case '\n':
                    case '\r':
                        break; // raw line breaks are insignificant
                    default:
                        if (_state.Table != 0)
                        {
                            if (c == ';') EndColor();
                            // Commas between colour spaces' components
                            // (`\red15,\green20,\blue25;`) are skipped.
                        }
                        else
                        {
                            Text(Decode((byte)c));
                        }
                        break;
                }
            }
            // Reached only when the outermost group never closes; the text and colours read so far
            // are kept.
            Flush();
            ResolveColors();
        }

        private void Control()
        {
            // A backslash as the last byte is ignored.
            if (_pos >= _data.Length)
                return;
            var c = (char)_data[_pos];

            if (!char.IsAsciiLetter(c))
            {
                _pos++;
                switch (c)
                {
                    case '\\' or '{' or '}':
                        Text(c);
                        break;
                    // Without two hex digits the escape falls to the default case, so the
                    // apostrophe is dropped and what follows reads as plain text.
                    case '\'' when _pos + 2 <= _data.Length &&
                        byte.TryParse(Encoding.ASCII.GetString(_data, _pos, 2),
                            NumberStyles.HexNumber, null, out var hex):
                        _pos += 2;
                        Text(Decode(hex));
                        break;
                    case '\n' or '\r':
                        Paragraph(); // a backslash at the end of a line is a break
                        break;
                    case '~':
                        Text('\u00A0');
                        break;
                    case '_':
                        Text('‑');
                        break;
                    case '*':
                        _starred = true;
                        break;
                    case '\t':
                        Text('\t');
                        break;
                    case '-' or '|':
                    case '\f' or '\v':
                    default:
                        break;
                }
                return;
            }

            var start = _pos;
            while (_pos < _data.Length && char.IsAsciiLetter((char)_data[_pos]))
                _pos++;
            var word = Encoding.ASCII.GetString(_data, start, _pos - start);

            // A parameter is an optional minus and digits. One that overflows int is consumed but
            // read as no parameter.
            int? param = null;
            var numStart = _pos;
            if (_pos < _data.Length &&
                (_data[_pos] == '-' || char.IsAsciiDigit((char)_data[_pos])))
            {
                _pos++;
                while (_pos < _data.Length && char.IsAsciiDigit((char)_data[_pos]))
                    _pos++;
                if (int.TryParse(Encoding.ASCII.GetString(_data, numStart, _pos - numStart),
                        out var n))
                    param = n;
            }
            // Exactly one space belongs to the control word; any further spaces are text.
            if (_pos < _data.Length && _data[_pos] == ' ')
                _pos++; // a space after a control word is consumed

            Word(word, param);
        }

        private void Word(string word, int? param)
        {
            // The colour tables are tested before the \* check, so \*\expandedcolortbl is read
            // rather than dropped. Skip keeps the table's own characters out of the words.
            if (word == "colortbl")
            {
                Flush();
                _state.Table = 1;
                _state.Skip = true;
                ResetColor();
                return;
            }
            if (word == "expandedcolortbl")
            {
                Flush();
                _state.Table = 2;
                _state.Skip = true;
                ResetColor();
                _starred = false;
                return;
            }
            // Any starred destination and every listed group is skipped. Skip lives in the group's
            // state, so the group's closing brace ends it.
            if (_starred || Skipped.Contains(word))
            {
                Flush();
                _state.Skip = true;
                _starred = false;
                return;
            }
            if (_state.Table != 0)
            {
                ColorWord(word, param);
                return;
            }
            // `\u` is followed by a fallback that is skipped, and a control
            // word inside that fallback counts as one skipped unit.
            if (_pendingSkip > 0 && word != "u")
            {
                _pendingSkip--;
                return;
            }
            switch (word)
            {
                case "ansicpg":
                    // Under any code page other than 1252, bytes keep their Latin-1 code points.
                    _codePage = param ?? 1252;
                    break;
                case "uc":
                    // No parameter means 1, and a negative count is held at 0.
                    _state.UnicodeSkip = System.Math.Max(0, param ?? 1);
                    break;
                case "u" when param is { } u:
                    Text((char)(u < 0 ? u + 65536 : u));
                    _pendingSkip = _state.UnicodeSkip;
                    break;
                case "par" or "line" or "sect" or "page":
                    Paragraph();
                    break;
                case "tab":
                    Text('\t');
                    break;
                case "emdash":
                    Text('—');
                    break;
                case "endash":
                    Text('–');
                    break;
                case "lquote":
                    Text('‘');
                    break;
                case "rquote":
                    Text('’');
                    break;
                case "ldblquote":
                    Text('“');
                    break;
                case "rdblquote":
                    Text('”');
                    break;
                case "bullet":
                    Text('•');
                    break;
                case "emspace" or "enspace" or "qmspace":
                    Text(' ');
                    break;
                case "b":
                    // \b with no parameter turns bold on, since null is not 0, and \b0 turns it
                    // off. \i works the same way.
                    Flush(); _state.Bold = param != 0;
                    break;
                case "i":
                    Flush(); _state.Italic = param != 0;
                    break;
                case "super":
                    Flush(); _state.Script = 1;
                    break;
                case "sub":
                    Flush(); _state.Script = -1;
                    break;
                case "nosupersub":
                    Flush(); _state.Script = 0;
                    break;
                case "up":
                    Flush(); _state.Script = (param ?? 6) > 0 ? 1 : 0;
                    break;
                case "dn":
                    Flush(); _state.Script = (param ?? 6) > 0 ? -1 : 0;
                    break;
                case "cf":
                    // \cf without a parameter, like \cf0, means the automatic colour.
                    Flush(); _state.ColorIndex = param ?? 0;
                    break;
                case "plain":
                    Flush();
                    _state.Bold = _state.Italic = false;
                    _state.Script = 0;
                    _state.ColorIndex = 0;
                    break;
                case "bin":
                    // \bin N skips N raw bytes, never past the end; a negative count skips none.
                    _pos = System.Math.Min(_data.Length, _pos + System.Math.Max(0, param ?? 0));
                    break;
            }
        }

        private void ResetColor()
        {
            _haveRgb = false;
            _r = _g = _b = 0;
            _components.Clear();
            _space = string.Empty;
        }

        private void ColorWord(string word, int? param)
        {
            switch (word)
            {
                // A channel word without a parameter reads as 0.
                case "red": _r = param ?? 0; _haveRgb = true; break;
                case "green": _g = param ?? 0; _haveRgb = true; break;
                case "blue": _b = param ?? 0; _haveRgb = true; break;
                case "c": _components.Add(param ?? 0); break;
                default:
                    // Any word starting with cs names the colour space of the current expanded
                    // entry.
                    if (word.StartsWith("cs", StringComparison.Ordinal))
                        _space = word;
                    break;
            }
        }

        /// <summary>
        /// Stores the colour just ended at its table position, which is what
        /// an index counts. Entries that say nothing are kept as empty
        /// placeholders so later indices still line up.
        /// </summary>
        private void EndColor()
        {
            // 100000 gives 255 and 50000 gives 128.
            byte Unit(int v) => (byte)System.Math.Clamp(
                (int)System.Math.Round(v / 100000d * 255d), 0, 255);

            if (_state.Table == 1)
            {
                // Channels outside 0-255 are held at the ends. An entry with no channel words,
                // like the leading automatic one, is kept as null.
                _plain.Add(_haveRgb ? new LyricsColor(Clamp(_r), Clamp(_g), Clamp(_b)) : null);
            }
            else if (_state.Table == 2)
            {
                LyricsColor? c = null;
                // Only the sRGB family of spaces is converted. Wide gamut
                // values read as sRGB values come out the wrong colour
                // entirely, which is worse than no colour.
                if (_space is "cssrgb" or "csgenericrgb" && _components.Count >= 3)
                    c = new LyricsColor(Unit(_components[0]), Unit(_components[1]), Unit(_components[2]));
                else if (_space == "csgray" && _components.Count >= 1)
                    c = new LyricsColor(Unit(_components[0]), Unit(_components[0]), Unit(_components[0]));
                _exact.Add(c);
            }
            ResetColor();
        }

        private static byte Clamp(int v) => (byte)System.Math.Clamp(v, 0, 255);

        /// <summary>
        /// Runs refer to colours by index, so conversion waits until the
        /// whole table has been read wherever it appears.
        /// </summary>
        private void ResolveColors()
        {
            for (var i = 0; i < _out.Count; i++)
            {
                var run = _out[i];
                if (run.Color is not { } color)
                    continue;
                // Unpacks the index Flush stored. R 44 and G 1 give 44 + 256 = 300.
                var key = color.R | (color.G << 8);
                LyricsColor? resolved = null;
                // The expanded table wins where it holds an entry at that index. Its empty and
                // unconverted entries fall back to the same position in the plain table.
                if (key < _exact.Count && _exact[key] is { } exact)
                    resolved = exact;
                else if (key < _plain.Count)
                    resolved = _plain[key];
                // A colour that resolves near the automatic marker, or to an empty entry, is
                // stored as no colour. The writer's \cf1 comes back as \c392\c784\c1176, which
                // Unit turns into 1, 2, 3, so it reads as theme ink again.
                var stored = resolved is { IsAutomatic: false } r ? r : (LyricsColor?)null;
                _out[i] = run with { Color = stored };
            }
        }

        private void Text(char c)
        {
            if (_state.Skip)
                return;
            if (_pendingSkip > 0)
            {
                _pendingSkip--;
                return;
            }
            // A surrogate pair arrives as two `\u` escapes, so a high
            // surrogate waits for the low one that follows it.
            if (char.IsHighSurrogate(c))
            {
                // A high surrogate not followed by a low one is dropped, and one at the very end
                // is never added.
                _highSurrogate = c;
                return;
            }
            if (_highSurrogate is { } high)
            {
                _highSurrogate = null;
                if (char.IsLowSurrogate(c))
                {
                    _text.Append(high).Append(c);
                    return;
                }
            }
            _text.Append(c);
        }

        private void Paragraph()
        {
            if (_state.Skip)
                return;
            // A line break ends any fallback still pending.
            _pendingSkip = 0;
            _text.Append('\n');
        }

        private void Flush()
        {
            if (_text.Length == 0)
                return;
            // Until the tables are read, a run carries its colour index packed into R (low byte)
            // and G (high byte), with B zero. Index 300 becomes R 44, G 1. An index of zero or
            // less means no colour of its own.
            var ci = _state.ColorIndex;
            _out.Add(new LyricsRun(
                _text.ToString(), _state.Bold, _state.Italic, _state.Script,
                ci > 0 ? new LyricsColor((byte)(ci & 0xFF), (byte)(ci >> 8), 0) : null));
            _text.Clear();
        }

        private char Decode(byte b)
        {
            if (b < 128 || _codePage != 1252)
                return (char)b;
            // From 0xA0 up, code page 1252 matches Latin-1. Below that the table applies, so 0x80
            // gives '€'.
            if (b > 159)
                return (char)b;
            return Cp1252High[b - 128];
        }

        /// <summary>
        /// Groups whose contents are never words.
        /// </summary>
        private static readonly HashSet<string> Skipped = new()
        {
            "fonttbl", "stylesheet", "info", "pict", "object", "header", "headerl",
            "headerr", "headerf", "footer", "footerl", "footerr", "footerf",
            "footnote", "listtable", "listoverridetable", "rsidtbl", "generator",
            "themedata", "colorschememapping", "latentstyles", "datastore",
            "xmlnstbl", "mmathPr", "filetbl", "revtbl", "fldinst", "NeXTGraphic",
            "nonshppict", "shppict", "bkmkstart", "bkmkend", "annotation",
            "atnid", "atnauthor", "comment", "doccomm", "title", "author",
            "operator", "keywords", "subject", "pgdsctbl", "protusertbl"
        };
    }

    /// <summary>
    /// Reads the words out of an RTF document as a sequence of styled runs.
    ///
    /// Only text is recognised. Picture data, font names, field
    /// instructions, stylesheets and document metadata are discarded, along
    /// with every control word this reader does not know. Colour is read,
    /// so a lyric can be more than black bold.
    /// </summary>
    public static List<LyricsRun> Parse(byte[] rtf)
    {
        var runs = new List<LyricsRun>();
        // Null or non-RTF input gives an empty list rather than its plain text.
        if (rtf == null || !IsRtf(rtf))
            return runs;

        try
        {
            new Reader(rtf, runs).Read();
        }
        catch
        {
            // A failure part way through gives no runs at all, never part of a lyric.
            runs.Clear();
        }
        return Merge(runs);
    }

    /// <summary>
    /// Joins adjacent runs that look the same and drops empty ones.
    /// </summary>
    public static List<LyricsRun> Merge(IEnumerable<LyricsRun> runs)
    {
        var merged = new List<LyricsRun>();
        foreach (var run in runs)
        {
            // Empty runs are dropped before comparing, so runs on either side of one can still
            // join.
            if (run.Text.Length == 0)
                continue;
            if (merged.Count > 0)
            {
                var last = merged[^1];
                if (last.SameLook(run))
                {
                    merged[^1] = last with { Text = last.Text + run.Text };
                    continue;
                }
            }
            merged.Add(run);
        }
        return merged;
    }

    /// <summary>
    /// Writes styled runs back as RTF.
    ///
    /// The font and colour tables state the declared look once, and the
    /// body uses the control words directly.
    /// </summary>
    /// <param name="align">left, center or right</param>
    public static byte[] Write(IReadOnlyList<LyricsRun> runs, string align)
    {
        // 255 maps to 100000 and 128 to 50196, which the reader rounds back to 128.
        int Hundred(byte value) => (int)System.Math.Round(value / 255d * 100000d);

        var merged = Merge(runs);

        // Colour 1 is the automatic colour, so a run without a colour of its
        // own never reaches the file as RGB.
        var table = new List<LyricsColor> { LyricsColor.Automatic };
        // Table entry i is written as \cf(i + 1), because the leading ';' leaves entry 0 empty.
        // The automatic marker is therefore \cf1 and the first colour of a run's own is \cf2.
        // Contains is exact equality, so two colours a unit apart get separate entries.
        foreach (var run in merged)
        {
            // Colours near the automatic marker are left out, and their runs are written with
            // \cf1.
            if (run.Color is { } c && !c.IsAutomatic && !table.Contains(c))
                table.Add(c);
        }

        // `\colortbl` is in 0-255 units and `\expandedcolortbl` in hundred
        // thousandths of a unit. Both rows are written so a reader that only
        // understands one of them still gets a colour.
        var rtf = new StringBuilder();
        rtf.Append("{\\rtf1\\ansi\\ansicpg1252\\uc0\\deff0{\\fonttbl\\f0\\fnil\\fcharset0 HelveticaNeue;}").Append('\n');
        rtf.Append("{\\colortbl;");
        foreach (var c in table)
            rtf.Append(CultureInfo.InvariantCulture, $"\\red{c.R}\\green{c.G}\\blue{c.B};");
        rtf.Append("}\n");
        rtf.Append("{\\*\\expandedcolortbl;");
        foreach (var c in table)
            rtf.Append(CultureInfo.InvariantCulture, $"\\cssrgb\\c{Hundred(c.R)}\\c{Hundred(c.G)}\\c{Hundred(c.B)};");
        rtf.Append("}\n");

        // Any align other than left or right, null included, centres the text.
        rtf.Append(@"\pard").Append(align switch { "left" => @"\ql", "right" => @"\qr", _ => @"\qc" })
            .Append(@"\f0\fs40 \cf1 ");

        // These start at what the preamble already states (\cf1, no bold, italic or script), so
        // the first run writes only what differs.
        bool bold = false, italic = false;
        int script = 0, currentColor = 1;
        foreach (var run in merged)
        {
            var styleOut = new StringBuilder();
            if (run.Bold != bold)
            {
                styleOut.Append(run.Bold ? @"\b" : @"\b0");
                bold = run.Bold;
            }
            if (run.Italic != italic)
            {
                styleOut.Append(run.Italic ? @"\i" : @"\i0");
                italic = run.Italic;
            }
            if (run.Script != script)
            {
                styleOut.Append(run.Script > 0 ? @"\super" : run.Script < 0 ? @"\sub" : @"\nosupersub");
                script = run.Script;
            }
            int index = run.Color is { } c && !c.IsAutomatic ? table.IndexOf(c) + 1 : 1;
            if (index != currentColor)
            {
                styleOut.Append(CultureInfo.InvariantCulture, $"\\cf{index}");
                currentColor = index;
            }
            if (styleOut.Length > 0)
                rtf.Append(styleOut).Append(' ');

            foreach (var ch in run.Text)
            {
                switch (ch)
                {
                    // Dropping '\r' turns a CRLF pair into one \par.
                    case '\r':
                        break; // the run's own breaks are already \n
                    case '\\':
                        rtf.Append(@"\\");
                        break;
                    case '{':
                        rtf.Append(@"\{");
                        break;
                    case '}':
                        rtf.Append(@"\}");
                        break;
                    case '\n':
                        rtf.Append(@"\par").Append('\n');
                        break;
                    case '\t':
                        rtf.Append(@"\tab ");
                        break;
                    default:
                        if (ch < 128)
                        {
                            rtf.Append(ch);
                        }
                        else
                        {
                            // `\u` takes the UTF-16 code unit, and `\uc0`
                            // says no ASCII fallback follows it.
                            rtf.Append(CultureInfo.InvariantCulture, $"\\u{(int)ch} ");
                        }
                        break;
                }
            }
        }
        rtf.Append('}');
        // Every character from 128 up was escaped, so ASCII encoding loses nothing.
        return Encoding.ASCII.GetBytes(rtf.ToString());
    }
}
