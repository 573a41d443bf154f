using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;
using PdfPecker.Pdf;

namespace PdfPecker.Rendering.Parsing;

/// <summary>
/// Byte-level tokenizer for PDF content streams and, via <see cref="PdfObject"/>, small
/// direct objects. Tokens borrow from the input so the parse path never builds strings for
/// numbers or operators; only dictionary names (tiny, heavily reused set) go through interning.
/// </summary>
internal sealed class PdfLexer
{
    /// <summary>
    /// Nesting deeper than this throws a PdfFormatException, so a hostile run of '[' or '&lt;&lt;'
    /// cannot exhaust the call stack through ReadArray and ReadDictionary recursion.
    /// </summary>
    const int MaxNestingDepth = 200;
    /// <summary>
    /// Exclusive upper bound on the generation number that still turns "n g R" into a reference;
    /// larger generations leave the first integer standing alone.
    /// </summary>
    private const int GenerationLimit = 65536;

    // Below this bound a digit accumulation cannot overflow a signed 64-bit integer, so the
    // common case skips the overflow check entirely. Absurdly long digit runs saturate.
    private const long DigitAccumulationLimit = 100_000_000_000_000_000L;

    /// <summary>
    /// Fraction digits past this count lie beyond double precision. Capping at 15 keeps the
    /// fraction and its scale exact: every value involved is an integer of at most 53 bits
    /// or an exact power of ten.
    /// </summary>
    private const int MaxFractionDigits = 15;

    /// <summary>
    /// Exponent magnitudes are clamped to this bound: exponents past it overflow to infinity
    /// or underflow to zero for any non-zero significand.
    /// </summary>
    private const int MaxExponent = 400;

    /// <summary>
    /// Names at most this long decode their '#' escapes into a stack buffer; longer names fall back
    /// to a heap array of their own length.
    /// </summary>
    private const int MaxStackNameLength = 256;

    private const byte Backspace = 8;
    private const byte Tab = 9;
    private const byte LineFeed = 10;
    private const byte FormFeed = 12;
    private const byte CarriageReturn = 13;

    private enum CharClass : byte
    {
        Regular,
        Whitespace,
        Delimiter
    }

    /// <summary>
    /// Bytes absent from both lists stay Regular, the zero value of the enum, so every byte from
    /// 128 to 255 counts as a regular character.
    /// </summary>
    private static readonly CharClass[] CharClasses = BuildCharClasses();

    /// <summary>
    /// The fast path in ReadLiteralString stops at any of these bytes; a plain '(' inside the body
    /// also lands here and sends the string down the nesting-aware slow path.
    /// </summary>
    private static readonly SearchValues<byte> LiteralStringSpecials = SearchValues.Create("()\\\r"u8);

    private static CharClass[] BuildCharClasses()
    {
        var classes = new CharClass[256];

        // NUL is whitespace here, so a stray zero byte separates tokens instead of joining them.
        foreach (byte whitespace in "\0\t\n\f\r "u8)
            classes[whitespace] = CharClass.Whitespace;

        foreach (byte delimiter in "()<>[]{}/%"u8)
            classes[delimiter] = CharClass.Delimiter;

        return classes;
    }

    private readonly struct Whitespace : IBytePredicate
    {
        public static bool Matches(byte value) => IsWhite(value);
    }

    private readonly struct RegularCharacter : IBytePredicate
    {
        public static bool Matches(byte value) => IsRegular(value);
    }

    private readonly NameCache names;

    /// <summary>
    /// A negative end means the whole array; Scan slices Data to End, so no token ever reads past
    /// it even when Pos is set by hand.
    /// </summary>
    public PdfLexer(byte[] data, int start = 0, int end = -1, NameCache? names = null)
    {
        Data = data;
        Pos = start;
        End = end < 0 ? data.Length : end;
        this.names = names ?? NameCache.Shared;
    }

    public byte[] Data { get; }
    public int Pos { get; set; }
    public int End { get; }

    public TokenKind Kind { get; private set; }
    public double Number { get; private set; }
    public long Integer { get; private set; }
    public int TokStart { get; private set; }
    public int TokLen { get; private set; }
    public byte[]? StringValue { get; private set; }
    public string? NameValue { get; private set; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsWhite(byte b) => CharClasses[b] == CharClass.Whitespace;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsRegular(byte b) => CharClasses[b] == CharClass.Regular;

    private static readonly sbyte[] HexValues = BuildHexValues();

    private static sbyte[] BuildHexValues()
    {
        var values = new sbyte[256];
        // -1 marks a non-hex byte; DecodeHex and DecodeNameEscapes test for a negative value to
        // skip or reject it.
        Array.Fill(values, (sbyte)-1);
        for (int i = 0; i < 16; i++)
        {
            char c = "0123456789abcdef"[i];
            values[c] = (sbyte)i;
            values[char.ToUpperInvariant(c)] = (sbyte)i;
        }

        return values;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int HexVal(byte c) => HexValues[c];

    /// <summary>
    /// Non-hex bytes, whitespace included, are ignored. An odd digit count pads the last nibble
    /// with zero, so "ABC" yields 0xAB, 0xC0. Input with no hex digits returns an empty array.
    /// </summary>
    public static byte[] DecodeHex(ReadOnlySpan<byte> digits)
    {
        int count = 0;
        foreach (byte digit in digits)
            if (HexVal(digit) >= 0)
                count++;

        if (count == 0) return [];

        // Rounds up so a trailing lone digit still gets its byte: 3 digits give 2 bytes.
        var result = new byte[(count + 1) / 2];
        int written = 0;
        int hi = -1;
        foreach (byte digit in digits)
        {
            int value = HexVal(digit);
            if (value < 0) continue;
            if (hi < 0)
            {
                hi = value;
                continue;
            }

            result[written++] = (byte)((hi << 4) | value);
            hi = -1;
        }

        if (hi >= 0) result[written] = (byte)(hi << 4);
        return result;
    }

    /// <summary>Skip whitespace and comments at <see cref="Pos"/>.</summary>
    public void SkipWhite()
    {
        var scan = Scan();
        SkipWhite(ref scan);
        Pos = scan.Position;
    }

    public bool KeywordIs(string s) =>
        Kind == TokenKind.Keyword && TokLen == s.Length &&
        Ascii.Equals(Data.AsSpan(TokStart, TokLen), s);

    public string KeywordString() => Encoding.Latin1.GetString(Data, TokStart, TokLen);

    /// <summary>The unscanned tail of the input as a byte scanner.</summary>
    private ByteScanner Scan() => new(Data.AsSpan(0, End), Pos);

    /// <summary>
    /// Reads the next token, updating <see cref="Kind"/>, <see cref="Pos"/> and the token's value.
    /// </summary>
    public TokenKind Next()
    {
        var scan = Scan();

        while (true)
        {
            SkipWhite(ref scan);
            // Eof is reported without consuming anything, so repeated calls at the end keep
            // returning Eof.
            if (scan.AtEnd) return Finish(ref scan, TokenKind.Eof);

            byte c = scan.Current;
            switch (c)
            {
                case (byte)'[': scan.Advance(1); return Finish(ref scan, TokenKind.ArrayStart);
                case (byte)']': scan.Advance(1); return Finish(ref scan, TokenKind.ArrayEnd);
                case (byte)'{': scan.Advance(1); return Finish(ref scan, TokenKind.BraceOpen);
                case (byte)'}': scan.Advance(1); return Finish(ref scan, TokenKind.BraceClose);
                // An unmatched ')' is dropped and scanning goes on, so it never ends up as a
                // token.
                case (byte)')': scan.Advance(1); continue; // stray delimiter
                case (byte)'(':
                    scan.Advance(1);
                    StringValue = ReadLiteralString(scan.Rest, out int literalConsumed);
                    scan.Advance(literalConsumed);
                    return Finish(ref scan, TokenKind.String);
                case (byte)'<':
                    scan.Advance(1);
                    // "<<" opens a dictionary. Any other '<' opens a hex string, even one with no
                    // closing '>'.
                    if (scan.TryConsume((byte)'<')) return Finish(ref scan, TokenKind.DictStart);
                    StringValue = ReadHexString(scan.Rest, out int hexConsumed);
                    scan.Advance(hexConsumed);
                    return Finish(ref scan, TokenKind.HexString);
                case (byte)'>':
                    scan.Advance(1);
                    if (scan.TryConsume((byte)'>')) return Finish(ref scan, TokenKind.DictEnd);
                    // stray '>'
                    break;
                case (byte)'/':
                    scan.Advance(1);
                    NameValue = ReadName(scan.Rest, out int nameConsumed);
                    scan.Advance(nameConsumed);
                    return Finish(ref scan, TokenKind.Name);
                default:
                    // '+', '-' are both number signs and regular characters, so number
                    // detection is tried first and the keyword fallback handles the rest.
                    if (StartsNumber(c) && TryReadNumber(ref scan))
                        return Finish(ref scan, Kind);

                    if (TryReadKeyword(ref scan))
                        return Finish(ref scan, TokenKind.Keyword);
                    // TryReadKeyword has already advanced past one unreadable byte, so this loop
                    // always moves forward.
                    break;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private TokenKind Finish(ref ByteScanner scan, TokenKind kind)
    {
        Pos = scan.Position;
        return Kind = kind;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void SkipWhite(ref ByteScanner scan)
    {
        while (true)
        {
            scan.SkipWhile<Whitespace>();
            if (scan.AtEnd || scan.Current != (byte)'%') return;

            // A comment cannot span a newline, so the span up to the next line break delimits
            // it; with no break left the comment simply runs to the end of the data.
            scan.Advance(CommentLength(scan.Rest));
        }
    }

    private static int CommentLength(ReadOnlySpan<byte> rest)
    {
        // A lone CR counts as a line break here, so "%a\rb" ends the comment before 'b'.
        int endOfLine = rest.IndexOfAny((byte)'\n', (byte)'\r');
        return endOfLine < 0 ? rest.Length : endOfLine;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool StartsNumber(byte b) =>
        b is >= (byte)'0' and <= (byte)'9' or (byte)'+' or (byte)'-' or (byte)'.';

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';

    /// <summary>
    /// Reads a run of regular characters as a keyword. With no such run, one stray byte is
    /// skipped so the caller's scan loop keeps moving.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool TryReadKeyword(ref ByteScanner scan)
    {
        int tokenStart = scan.Position;
        scan.SkipWhile<RegularCharacter>();
        TokStart = tokenStart;
        TokLen = scan.Position - tokenStart;
        if (TokLen > 0)
            return true;

        scan.Advance(1);
        return false;
    }

    /// <summary>
    /// Parse int or real; sets <see cref="Kind"/> to Integer or Real. Returns false if malformed,
    /// leaving the scanner unchanged. Only the exponent may follow an integer's digits
    /// (<c>123abc</c> is a keyword); digit accumulation saturates, fraction digits are capped
    /// and exponents are clamped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool TryReadNumber(ref ByteScanner scan)
    {
        int length = ParseNumber(scan.Rest);
        if (length == 0)
            return false;

        scan.Advance(length);
        return true;
    }

    /// <returns>Input bytes consumed, or 0 when the text holds no number.</returns>
    private int ParseNumber(ReadOnlySpan<byte> text)
    {
        // Each '-' flips the sign, so "--5" reads as 5 and "+-5" reads as -5.
        int signs = CountSigns(text, out bool negative);
        var integerPart = text[signs..];
        long whole = ReadDigits(integerPart, out int digits);
        var fractionPart = integerPart[digits..];
        int consumed = signs + digits;

        if (!fractionPart.IsEmpty && fractionPart[0] == (byte)'.')
        {
            double fraction = ReadFraction(fractionPart[1..], out int fracDigits, out double scale);
            // A lone '.' or "-." has no digits on either side and is not a number; the bytes then
            // fall through to the keyword path.
            if (digits + fracDigits == 0)
                return 0;

            // Regular bytes after a real's fraction are absorbed into the number and ignored:
            // "1.5abc" reads as 1.5 and consumes all six bytes.
            int regular = CountRegular(fractionPart[(1 + fracDigits)..]);
            double pdf = whole + fraction / scale;
            return SetReal(negative ? -pdf : pdf, consumed + 1 + fracDigits + regular);
        }

        if (digits == 0)
            return 0;

        // An integer directly followed by a regular byte must be an exponent form such as "2e3";
        // anything else, like "12abc", returns 0 so the whole run becomes a keyword.
        if (!fractionPart.IsEmpty && IsRegular(fractionPart[0]))
        {
            if (!TryReadExponent(fractionPart, whole, out int exponentLength, out double value))
                return 0;

            return SetReal(negative ? -value : value, consumed + exponentLength);
        }

        Kind = TokenKind.Integer;
        // whole is at most about 10^18, so negating it cannot overflow.
        Integer = negative ? -whole : whole;
        Number = Integer;
        return consumed;
    }

    private int SetReal(double value, int length)
    {
        Kind = TokenKind.Real;
        Number = value;
        return length;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int CountSigns(ReadOnlySpan<byte> text, out bool negative)
    {
        negative = false;
        int count = 0;
        while (count < text.Length && text[count] is (byte)'+' or (byte)'-')
        {
            if (text[count] == (byte)'-') negative = !negative;
            count++;
        }

        return count;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long ReadDigits(ReadOnlySpan<byte> text, out int digits)
    {
        long whole = 0;
        int i = 0;
        for (; i < text.Length && IsDigit(text[i]); i++)
            if (whole < DigitAccumulationLimit)
                whole = whole * 10 + (text[i] - (byte)'0');

        digits = i;
        return whole;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double ReadFraction(ReadOnlySpan<byte> text, out int digits, out double scale)
    {
        double fraction = 0;
        scale = 1;
        int i = 0;
        for (; i < text.Length && IsDigit(text[i]); i++)
            if (i < MaxFractionDigits)
            {
                fraction = fraction * 10 + (text[i] - (byte)'0');
                scale *= 10;
            }

        digits = i;
        return fraction;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int CountRegular(ReadOnlySpan<byte> text)
    {
        int i = 0;
        while (i < text.Length && IsRegular(text[i])) i++;
        return i;
    }

    private static bool TryReadExponent(ReadOnlySpan<byte> text, long whole, out int length, out double value)
    {
        length = 0;
        value = 0;
        // The caller only passes a non-empty span that begins with a regular byte, so text[0] is
        // safe to read.
        if (text[0] is not ((byte)'e' or (byte)'E')) return false;

        int i = 1;
        bool exponentNegative = false;
        if (i < text.Length && text[i] is (byte)'+' or (byte)'-')
        {
            exponentNegative = text[i] == (byte)'-';
            i++;
        }

        int exponent = 0;
        int exponentStart = i;
        for (; i < text.Length && IsDigit(text[i]); i++)
            exponent = Math.Min(MaxExponent, exponent * 10 + (text[i] - (byte)'0'));

        // Trailing junk like "1e5x" rejects the exponent, and the token becomes a keyword.
        bool wellFormed = i >= text.Length || !IsRegular(text[i]);
        if (i == exponentStart || !wellFormed) return false;

        length = i;
        // The exponent only scales the integer part: "2e3" gives 2000. A fraction combined with an
        // exponent, such as "1.5e3", never reaches this method.
        value = whole * Math.Pow(10, exponentNegative ? -exponent : exponent);
        return true;
    }

    private static byte[] ReadLiteralString(ReadOnlySpan<byte> rest, out int consumed)
    {
        int specialRun = rest.IndexOfAny(LiteralStringSpecials);
        if (specialRun < 0)
        {
            // With no ')' anywhere, the string is unterminated and swallows the rest of the input.
            consumed = rest.Length;
            return rest.ToArray();
        }

        // A body free of escapes, carriage returns and nested parentheses decodes to the
        // source bytes verbatim.
        if (rest[specialRun] == (byte)')')
        {
            consumed = specialRun + 1;
            return rest.Slice(0, specialRun).ToArray();
        }

        return ReadComplexLiteralString(rest, specialRun, out consumed);
    }

    /// <summary>
    /// Escape and literal line-break handling: backslash-newline continues the string, a bare
    /// carriage return reads as a line feed (and swallows the LF of a CRLF pair), unknown
    /// escapes keep the escaped byte, and octal escapes take up to three digits. An
    /// unterminated string runs to the end of the input.
    /// </summary>
    private static byte[] ReadComplexLiteralString(ReadOnlySpan<byte> rest, int plainLength, out int consumed)
    {
        var scan = new ByteScanner(rest, plainLength);
        // Bytes before the first special byte are copied in one step, and decoding resumes from
        // that point.
        var text = new ByteBuffer(Math.Max(16, plainLength + 16));
        text.Bytes(rest.Slice(0, plainLength));
        // The opening '(' was already consumed by Next, so depth starts at 1. Balanced inner
        // parentheses are kept as text, and only the matching ')' ends the string.
        int depth = 1;

        while (scan.TryReadByte(out byte b))
        {
            if (b == (byte)'\\')
            {
                if (!TryReadEscape(ref scan, text))
                    break;

                continue;
            }

            if (b == (byte)'(') { depth++; }
            else if (b == (byte)')')
            {
                if (--depth == 0)
                    break;
            }
            else if (b == (byte)'\r')
            {
                // A carriage return reads as a line feed; CRLF is one break.
                scan.TryConsume((byte)'\n');
                text.Byte((byte)'\n');
                continue;
            }

            text.Byte(b);
        }

        consumed = scan.Position;
        return text.Span.ToArray();
    }

    /// <returns>False at end of input (the escape was the string's last characters).</returns>
    private static bool TryReadEscape(ref ByteScanner scan, ByteBuffer text)
    {
        if (!scan.TryReadByte(out byte e))
            return false;

        switch (e)
        {
            case (byte)'n': text.Byte(LineFeed); break;
            case (byte)'r': text.Byte(CarriageReturn); break;
            case (byte)'t': text.Byte(Tab); break;
            case (byte)'b': text.Byte(Backspace); break;
            case (byte)'f': text.Byte(FormFeed); break;

            // Escaped line break: the break vanishes, a CRLF pair included.
            case (byte)'\r':
                scan.TryConsume((byte)'\n');
                break;
            case (byte)'\n':
                break;

            case >= (byte)'0' and <= (byte)'7':
                // Up to two more digits follow the first, so "\0053" yields byte 5 and then the
                // text "3".
                text.Byte(ReadOctalEscape(ref scan, e - (byte)'0'));
                break;

            default:
                text.Byte(e);
                break;
        }

        return true;
    }

    /// <summary>One to three octal digits after a leading one; decodes mod 256.</summary>
    private static byte ReadOctalEscape(ref ByteScanner scan, int value)
    {
        for (int digits = 0; digits < 2 && !scan.AtEnd; digits++)
        {
            byte c = scan.Current;
            if (c is < (byte)'0' or > (byte)'7') break;
            value = value * 8 + (c - (byte)'0');
            scan.Advance(1);
        }

        // Three octal digits can reach 511; the cast keeps the low 8 bits, so "\777" yields 0xFF.
        return (byte)value;
    }

    private static byte[] ReadHexString(ReadOnlySpan<byte> rest, out int consumed)
    {
        // Hex strings cannot nest, so the first '>' closes the string.
        int close = rest.IndexOf((byte)'>');
        if (close < 0)
        {
            consumed = rest.Length;
            return DecodeHex(rest);
        }

        consumed = close + 1;
        return DecodeHex(rest.Slice(0, close));
    }

    private string ReadName(ReadOnlySpan<byte> rest, out int consumed)
    {
        int length = 0;
        while (length < rest.Length && IsRegular(rest[length])) length++;

        consumed = length;
        var raw = rest.Slice(0, length);
        if (!raw.Contains((byte)'#'))
            return names.Get(raw);

        // The stack buffer is always MaxStackNameLength bytes. This is enough because decoding
        // never yields more bytes than the raw name holds.
        Span<byte> decoded = length <= MaxStackNameLength ? stackalloc byte[MaxStackNameLength] : new byte[length];
        int dlen = DecodeNameEscapes(raw, decoded);
        return names.Get(decoded[..dlen]);
    }

    private static int DecodeNameEscapes(ReadOnlySpan<byte> raw, Span<byte> decoded)
    {
        int dlen = 0;
        for (int k = 0; k < raw.Length; k++)
        {
            // Only a '#' followed by two hex digits is an escape; "#G1" or a '#' near the end is
            // copied literally.
            if (raw[k] == (byte)'#' && k + 2 < raw.Length &&
                HexVal(raw[k + 1]) is var hi and >= 0 && HexVal(raw[k + 2]) is var lo and >= 0)
            {
                decoded[dlen++] = (byte)((hi << 4) | lo);
                k += 2;
                continue;
            }

            decoded[dlen++] = raw[k];
        }

        return dlen;
    }

    // --- PdfObject parsing (small-object path) ---

    public PdfObject? ReadObject(int depth = 0)
    {
        var kind = Next();
        return ObjectFromToken(kind, depth);
    }

    public PdfObject? ObjectFromToken(TokenKind kind, int depth = 0)
    {
        if (depth > MaxNestingDepth)
            throw new PdfFormatException("Objects nested too deeply.");

        return kind switch
        {
            TokenKind.Integer => ReadIntegerOrReference(),
            TokenKind.Real => PdfNumber.Real(Number),
            TokenKind.String or TokenKind.HexString => new PdfString(StringValue!, kind == TokenKind.HexString),
            TokenKind.Name => PdfName.Get(NameValue!),
            TokenKind.ArrayStart => ReadArray(depth),
            TokenKind.DictStart => ReadDictionary(depth),
            TokenKind.Keyword => KeywordObject()!,
            _ => null
        };
    }

    private PdfObject? ReadIntegerOrReference()
    {
        long first = Integer;
        int save = Pos;

        if (first >= 0 && Next() == TokenKind.Integer)
        {
            long second = Integer;
            if (Next() == TokenKind.Keyword && KeywordIs("R") &&
                second >= 0 && second < GenerationLimit && first < int.MaxValue)
            {
                // first < int.MaxValue guards the cast. Objects with larger numbers stay plain
                // integers.
                return new PdfRef((int)first, (int)second);
            }
        }

        // If this is not a reference, rewind so the one or two integers that were read ahead are
        // returned by later Next calls. Kind is reset because those lookahead reads overwrote it.
        Pos = save;
        Kind = TokenKind.Integer;
        return PdfNumber.Int(first);
    }

    private PdfArray? ReadArray(int depth)
    {
        var items = new List<PdfObject?>();
        while (true)
        {
            var t = Next();
            if (t is TokenKind.Eof or TokenKind.ArrayEnd) break;
            if (t == TokenKind.DictEnd) continue; // stray
            // obj, endobj and stream end an unterminated array. Pos is rewound to the keyword so
            // the caller sees it next.
            if (t == TokenKind.Keyword && IsStructureKeyword()) { Pos = TokStart; break; }
            var obj = ObjectFromToken(t, depth + 1);
            if (obj != null) items.Add(obj);
        }

        return new PdfArray(items);
    }

    private PdfDict? ReadDictionary(int depth)
    {
        var entries = new Dictionary<string, PdfObject>(StringComparer.Ordinal);

        while (true)
        {
            var t = Next();
            if (t is TokenKind.Eof or TokenKind.DictEnd) break;
            if (t == TokenKind.Keyword && IsStructureKeyword()) { Pos = TokStart; break; }
            if (t != TokenKind.Name) continue; // skip stray tokens
            string key = NameValue!;
            int valueStart = Pos;
            var vt = Next();
            // A key directly followed by ">>" stores null and closes the dictionary.
            if (vt == TokenKind.DictEnd) { entries[key] = PdfNull.Instance; break; }
            if (vt == TokenKind.Keyword && (KeywordIs("endobj") || KeywordIs("stream")))
            {
                Pos = valueStart; // let the caller treat it as the structure keyword
                break;
            }

            var value = ObjectFromToken(vt, depth + 1);
            // Null values are left out, so a key given the value null ends up the same as an
            // absent key.
            if (value != null && !value.IsNull)
                entries[key] = value;
        }

        return new PdfDict(entries);
    }

    private PdfObject? KeywordObject()
    {
        if (KeywordIs("null")) return PdfNull.Instance;
        if (KeywordIs("true")) return PdfBool.True;
        if (KeywordIs("false")) return PdfBool.False;
        return null;
    }

    private bool IsStructureKeyword() =>
        KeywordIs("endobj") || KeywordIs("obj") || KeywordIs("stream");
}

/// <summary>
/// Interns dictionary name spellings. Most PDF files use a tiny recurring set of names,
/// so per-document dictionaries of the same names all reference a single string. The table
/// is a fixed-size, evict-on-collision cache: the hot repeats stay resident, and it cannot
/// grow past its bound when the input supplies high-entropy names.
/// </summary>
internal sealed class NameCache
{
    private const int SlotCount = 4096;

    public static readonly NameCache Shared = new();

    private sealed class Entry(byte[] bytes, string value)
    {
        public byte[] Bytes { get; } = bytes;
        public string Value { get; } = value;
    }

    private readonly Entry?[] slots = new Entry[SlotCount];

    public string Get(byte[] data, int start, int length) =>
        Get(data.AsSpan(start, length));

    public string Get(ReadOnlySpan<byte> name)
    {
        // SlotCount is a power of two, so masking with SlotCount - 1 picks the low 12 bits of the
        // hash.
        int i = (int)(Hash(name) & (SlotCount - 1));
        var entry = slots[i];
        if (entry is not null && name.SequenceEqual(entry.Bytes))
            return entry.Value;

        var bytes = name.ToArray();
        var value = Encoding.Latin1.GetString(bytes);
        // Whatever held this slot before is overwritten. A collision therefore costs a fresh
        // allocation on the next lookup of the evicted name, but it never returns a wrong string,
        // because the bytes are compared first.
        slots[i] = new Entry(bytes, value);
        return value;
    }

    // 32-bit FNV-1a: deterministic, allocation-free, and its low bits disperse common
    // names well across the slot range.
    private const uint FnvOffsetBasis = 0x811C9DC5;
    private const uint FnvPrime = 0x01000193;

    private static uint Hash(ReadOnlySpan<byte> name)
    {
        uint hash = FnvOffsetBasis;
        foreach (byte b in name)
            hash = (hash ^ b) * FnvPrime;

        return hash;
    }
}
