/*
 * Parses the tokens of a CMap stream into lookup tables and then answers per-code queries against
 * them. Codespace ranges decide how many bytes each character code takes, single-code and ranged
 * tables map codes to CIDs, and a text table comes from bfchar and bfrange sections. Parse runs
 * ParseInto, which walks lexer tokens and keeps the last two operands in a small window. Each
 * keyword goes to Keyword, which hands section keywords to a reader that consumes tokens up to and
 * including the closing keyword. Callers then split a byte string with NextCode and map each code
 * through ToCid or ToUnicode.
 */
namespace PdfPecker.Rendering.Fonts;

/// <summary>Character-code to CID mapping and ToUnicode CMap parsing.</summary>
internal sealed class CMap
{
    /// <summary>
    /// After each codespace section this list is sorted by Bytes, so _codespace[0] is the narrowest
    /// range, and NextCode falls back to its width.
    /// </summary>
    private readonly List<CodespaceRange> _codespace = [];
    /// <summary>
    /// ToCid checks these single-code entries before _ranges, so they win over any range that
    /// overlaps them.
    /// </summary>
    private readonly Dictionary<uint, int> _single = [];
    private readonly List<CidRange> _ranges = [];
    /// <summary>
    /// Holds code-to-text entries from bfchar and bfrange sections; a later entry for the same code
    /// replaces the earlier one.
    /// </summary>
    private readonly Dictionary<uint, string> _unicode = [];
    private const int MaxCodeBytes = 4;
    private const int DefaultCodeBytes = 2;
    // A bfrange may cover at most this many codes beyond its first code.
    private const uint MaxBfRangeLength = 65535;

    public bool IsIdentity { get; private set; }

    public bool Vertical { get; private set; }

    public static CMap Identity(bool vertical) => new() { IsIdentity = true, Vertical = vertical };

    /// <summary>Reads the next code from a string per the codespace ranges.</summary>
    public uint NextCode(ReadOnlySpan<byte> s, ref int pos, out int length)
    {
        // With no codespace, codes are 2 bytes, or fewer at the end of the string: a lone
        // remaining byte 0x41 gives code 0x41 with length 1. At the very end, length is 0 and pos
        // does not move.
        if (_codespace.Count == 0)
        {
            length = Math.Min(DefaultCodeBytes, s.Length - pos);
            uint simple = Code(s, pos, length);
            pos += length;
            return simple;
        }
        uint value = 0;
        // Grows the code one byte at a time and tests only ranges of that width. With ranges
        // <00>-<80> and <8140>-<9FFC>, bytes 81 40 give 0x81 at width 1, which misses, then 0x8140
        // at width 2, which matches, so length is 2.
        for (int width = 1; width <= MaxCodeBytes && pos + width <= s.Length; width++)
        {
            value = (value << 8) | s[pos + width - 1];
            foreach (CodespaceRange range in _codespace)
            {
                if (range.Bytes == width && value >= range.Low && value <= range.High)
                {
                    pos += width;
                    length = width;
                    return value;
                }
            }
        }
        // When no range matches, it takes the narrowest range's width, cut to the bytes left;
        // length is at least 1, so pos always advances.
        int fallback = Math.Min(_codespace[0].Bytes, s.Length - pos);
        uint fallbackValue = Code(s, pos, fallback);
        length = Math.Max(1, fallback);
        pos += length;
        return fallbackValue;
    }

    /// <summary>
    /// Combines count bytes big-endian; callers pass at most MaxCodeBytes, so no byte is shifted
    /// out of the uint.
    /// </summary>
    private static uint Code(ReadOnlySpan<byte> s, int pos, int count)
    {
        uint value = 0;
        for (int i = 0; i < count; i++)
        {
            value = (value << 8) | s[pos + i];
        }
        return value;
    }

    public int ToCid(uint code)
    {
        if (_single.TryGetValue(code, out int cid))
        {
            return cid;
        }
        foreach (CidRange range in _ranges)
        {
            if (code >= range.Low && code <= range.High)
            {
                return range.FirstCid + (int)(code - range.Low);
            }
        }
        // An unmapped code maps to itself in an identity CMap and to CID 0 otherwise.
        return IsIdentity ? (int)code : 0;
    }

    public string? ToUnicode(uint code) => _unicode.TryGetValue(code, out string? value) ? value : null;

    /// <summary>
    /// Always returns a CMap; if one of the caught exception types is thrown partway, the sections
    /// read before it are kept.
    /// </summary>
    public static CMap Parse(byte[] data, Parsing.PdfFile? file = null, int depth = 0)
    {
        CMap cmap = new();
        try
        {
            cmap.ParseInto(data);
        }
        catch (Exception ex) when (ex is Parsing.PdfFormatException or IndexOutOfRangeException or ArgumentException)
        {
            // partial CMap
        }
        return cmap;
    }

    /// <summary>The kind of an operand in an open CMap section dictionary.</summary>
    private enum OperandKind : byte
    {
        None,
        Integer,
        Name,
        Other,
    }

    /// <summary>
    /// The two most recent operands of an open CMap section dictionary, oldest first. CMap
    /// sections only consult these two operands.
    /// </summary>
    private struct OperandWindow
    {
        public OperandKind LastKind;
        public OperandKind PreviousKind;
        public long LastInteger;
        public string? LastName;
        public string? PreviousName;

        /// <summary>
        /// Moves the last operand into the previous slot; only the last one keeps its integer
        /// value.
        /// </summary>
        public void Push(OperandKind kind, long integer = 0, string? name = null)
        {
            PreviousKind = LastKind;
            PreviousName = LastName;
            LastKind = kind;
            LastInteger = integer;
            LastName = name;
        }

        public void Clear() => this = default;
    }

    private void ParseInto(byte[] data)
    {
        Parsing.PdfLexer lexer = new(data);
        OperandWindow operands = default;
        while (true)
        {
            Parsing.TokenKind token = lexer.Next();
            switch (token)
            {
                case Parsing.TokenKind.Eof:
                    return;
                case Parsing.TokenKind.Integer:
                    operands.Push(OperandKind.Integer, integer: lexer.Integer);
                    break;
                // Reals are dropped without entering the window, so they do not push out an
                // earlier operand.
                case Parsing.TokenKind.Real:
                    break;
                case Parsing.TokenKind.String:
                case Parsing.TokenKind.HexString:
                    operands.Push(OperandKind.Other);
                    break;
                case Parsing.TokenKind.Name:
                    operands.Push(OperandKind.Name, name: lexer.NameValue);
                    break;
                case Parsing.TokenKind.ArrayStart:
                    // The array counts as one Other operand. Skipping ends at the first ArrayEnd,
                    // so for a nested array the tokens after the inner end are then read as
                    // ordinary operands.
                    SkipArray(lexer);
                    operands.Push(OperandKind.Other);
                    break;
                case Parsing.TokenKind.Keyword:
                    Keyword(lexer, operands);
                    // Clearing after each keyword keeps operands from one operator from reaching
                    // the next.
                    operands.Clear();
                    break;
            }
        }
    }

    private static void SkipArray(Parsing.PdfLexer lexer)
    {
        while (true)
        {
            Parsing.TokenKind token = lexer.Next();
            if (token == Parsing.TokenKind.Eof || token == Parsing.TokenKind.ArrayEnd)
            {
                return;
            }
        }
    }

    private void Keyword(Parsing.PdfLexer lexer, in OperandWindow operands)
    {
        if (lexer.KeywordIs("begincodespacerange"))
        {
            ReadCodespace(lexer);
        }
        else if (lexer.KeywordIs("begincidrange"))
        {
            ReadCidRange(lexer);
        }
        else if (lexer.KeywordIs("begincidchar"))
        {
            ReadCidChar(lexer);
        }
        else if (lexer.KeywordIs("beginbfchar"))
        {
            ReadBfChar(lexer);
        }
        else if (lexer.KeywordIs("beginbfrange"))
        {
            ReadBfRange(lexer);
        }
        else if (lexer.KeywordIs("usecmap"))
        {
            // Only a name operand starting with "Identity" takes effect; a name ending in "-V",
            // such as /Identity-V, also sets Vertical. Other usecmap names are ignored.
            if (operands.LastKind == OperandKind.Name
                && operands.LastName!.StartsWith("Identity", StringComparison.Ordinal))
            {
                IsIdentity = true;
                Vertical = operands.LastName.EndsWith("-V", StringComparison.Ordinal);
            }
        }
        else if (lexer.KeywordIs("def") && operands.PreviousKind == OperandKind.Name
            && operands.PreviousName == "WMode" && operands.LastKind == OperandKind.Integer)
        {
            Vertical = operands.LastInteger == 1;
        }
    }

    /// <summary>
    /// Reads at most the first four bytes big-endian; an empty array gives 0.
    /// </summary>
    private static uint Code(byte[] bytes)
    {
        uint value = 0;
        for (int i = 0; i < Math.Min(MaxCodeBytes, bytes.Length); i++)
        {
            value = (value << 8) | bytes[i];
        }
        return value;
    }

    private static bool IsString(Parsing.TokenKind kind) =>
        kind is Parsing.TokenKind.String or Parsing.TokenKind.HexString;

    private static bool NextIsString(Parsing.PdfLexer lexer) => IsString(lexer.Next());

    /// <summary>
    /// Reads low/high string pairs until Eof or any keyword, which it consumes; other tokens are
    /// skipped. For &lt;8140&gt; &lt;9FFC&gt;, the width comes from the low string's length clamped
    /// to 1..4, giving Bytes 2, Low 0x8140 and High 0x9FFC.
    /// </summary>
    private void ReadCodespace(Parsing.PdfLexer lexer)
    {
        while (true)
        {
            Parsing.TokenKind token = lexer.Next();
            if (token == Parsing.TokenKind.Eof || token == Parsing.TokenKind.Keyword)
            {
                break;
            }
            if (IsString(token))
            {
                byte[] low = lexer.StringValue;
                if (!NextIsString(lexer))
                {
                    break;
                }
                byte[] high = lexer.StringValue;
                _codespace.Add(new CodespaceRange(Math.Clamp(low.Length, 1, MaxCodeBytes), Code(low), Code(high)));
            }
        }
        _codespace.Sort((a, b) => a.Bytes.CompareTo(b.Bytes));
    }

    private void ReadCidRange(Parsing.PdfLexer lexer)
    {
        while (true)
        {
            Parsing.TokenKind token = lexer.Next();
            if (token == Parsing.TokenKind.Eof || token == Parsing.TokenKind.Keyword)
            {
                break;
            }
            if (IsString(token))
            {
                byte[] low = lexer.StringValue;
                if (!NextIsString(lexer))
                {
                    break;
                }
                byte[] high = lexer.StringValue;
                if (lexer.Next() != Parsing.TokenKind.Integer)
                {
                    break;
                }
                uint lowCode = Code(low), highCode = Code(high);
                // Equal bounds are stored as a single entry, so ToCid finds them by dictionary
                // lookup instead of a range scan.
                if (lowCode == highCode)
                {
                    _single[lowCode] = (int)lexer.Integer;
                }
                else
                {
                    _ranges.Add(new CidRange(lowCode, highCode, (int)lexer.Integer));
                }
            }
        }
    }

    private void ReadCidChar(Parsing.PdfLexer lexer)
    {
        while (true)
        {
            Parsing.TokenKind token = lexer.Next();
            if (token == Parsing.TokenKind.Eof || token == Parsing.TokenKind.Keyword)
            {
                break;
            }
            if (IsString(token))
            {
                byte[] code = lexer.StringValue;
                if (lexer.Next() != Parsing.TokenKind.Integer)
                {
                    break;
                }
                // A cidchar entry replaces any earlier single entry for the same code.
                _single[Code(code)] = (int)lexer.Integer;
            }
        }
    }

    private void ReadBfChar(Parsing.PdfLexer lexer)
    {
        while (true)
        {
            Parsing.TokenKind token = lexer.Next();
            if (token == Parsing.TokenKind.Eof || token == Parsing.TokenKind.Keyword)
            {
                break;
            }
            if (IsString(token))
            {
                byte[] code = lexer.StringValue;
                Parsing.TokenKind value = lexer.Next();
                if (IsString(value))
                {
                    _unicode[Code(code)] = Utf16(lexer.StringValue);
                }
                else if (value == Parsing.TokenKind.Name)
                {
                    // A name destination is converted through Encodings.NameToUnicode; a negative
                    // result means no code point, and the entry is skipped.
                    int cp = Encodings.NameToUnicode(lexer.NameValue);
                    if (cp >= 0)
                    {
                        _unicode[Code(code)] = char.ConvertFromUtf32(cp);
                    }
                }
                else
                {
                    break;
                }
            }
        }
    }

    private void ReadBfRange(Parsing.PdfLexer lexer)
    {
        while (true)
        {
            Parsing.TokenKind token = lexer.Next();
            if (token == Parsing.TokenKind.Eof || token == Parsing.TokenKind.Keyword)
            {
                return;
            }
            if (!IsString(token))
            {
                continue;
            }
            byte[] low = lexer.StringValue;
            if (!NextIsString(lexer))
            {
                return;
            }
            byte[] high = lexer.StringValue;
            uint lowCode = Code(low), highCode = Code(high);
            // Reversed ranges, and ranges longer than MaxBfRangeLength, shrink to their first
            // code. A span of exactly 65535 is allowed, so <0000> <FFFF> covers 65536 codes.
            if (highCode < lowCode || highCode - lowCode > MaxBfRangeLength)
            {
                highCode = lowCode;
            }

            Parsing.TokenKind value = lexer.Next();
            if (IsString(value))
            {
                // Increment changes its array in place, so the loop steps a copy of the
                // destination string.
                byte[] start = (byte[])lexer.StringValue.Clone();
                // The equality test comes after the store, so a range ending at uint.MaxValue
                // still stops without wrapping. Example: <0041> <0043> <0061> gives 0x41 "a", 0x42
                // "b" and 0x43 "c".
                for (uint code = lowCode; ; code++)
                {
                    _unicode[code] = Utf16(start);
                    Increment(start);
                    if (code == highCode)
                    {
                        break;
                    }
                }
            }
            else if (value == Parsing.TokenKind.ArrayStart)
            {
                // Each string element goes to the next code in turn; strings beyond highCode are
                // ignored, and elements that are not strings are skipped.
                uint code = lowCode;
                while (true)
                {
                    Parsing.TokenKind element = lexer.Next();
                    if (element == Parsing.TokenKind.Eof || element == Parsing.TokenKind.ArrayEnd)
                    {
                        break;
                    }
                    if (IsString(element))
                    {
                        if (code <= highCode)
                        {
                            _unicode[code++] = Utf16(lexer.StringValue);
                        }
                    }
                }
            }
            else
            {
                return;
            }
        }
    }

    /// <summary>
    /// Adds one to the bytes as a big-endian number with carry: 00 FF becomes 01 00, and all FF
    /// bytes wrap to all zeros.
    /// </summary>
    private static void Increment(byte[] text)
    {
        for (int i = text.Length - 1; i >= 0; i--)
        {
            if (++text[i] != 0)
            {
                return;
            }
        }
    }

    /// <summary>
    /// A single byte becomes one char. Longer input is read as big-endian UTF-16 units, so
    /// &lt;D83DDE00&gt; yields a surrogate pair. An odd trailing byte is dropped, and an empty
    /// array gives an empty string.
    /// </summary>
    private static string Utf16(byte[] b) => b.Length == 1
        ? ((char)b[0]).ToString()
        : new string([.. Enumerable.Range(0, b.Length / 2)
            .Select(i => (char)((b[2 * i] << 8) | b[(2 * i) + 1]))]);

    /// <summary>
    /// Bytes is the code width that NextCode must be reading before Low and High apply.
    /// </summary>
    private readonly record struct CodespaceRange(int Bytes, uint Low, uint High);

    /// <summary>
    /// Codes from Low to High map to consecutive CIDs: with Low 0x20 and FirstCid 1, code 0x21 maps
    /// to CID 2.
    /// </summary>
    private readonly record struct CidRange(uint Low, uint High, int FirstCid);
}
