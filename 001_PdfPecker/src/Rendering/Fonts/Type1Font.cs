/*
 * Loads a Type 1 font program and turns its glyph charstrings into outlines. Parse strips any PFB
 * segment headers, finds where the cleartext ends, reads /FontMatrix and /Encoding from the
 * cleartext, then eexec-decrypts the rest (hex-decoding it first when it looks like hex) and pulls
 * /lenIV, /Subrs and /CharStrings out of the plaintext, decrypting each entry with the charstring
 * key. Glyph ids follow the order in which CharStrings entries are read. GetGlyph runs a
 * Type1Glyph interpreter over a glyph once, caches the path and records the width that Advance
 * returns, while seac components are built by uncached runs that do not expand seac again.
 */
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;
using System.Buffers.Binary;

namespace PdfPecker.Rendering.Fonts;

/// <summary>
/// A Type 1 font program (.pfb, or raw "%!PS" fonts): cleartext, encrypted,
/// and charstring sections, the builtin encoding, and the Type 1 charstring
/// language with its flex and hint-replacement othersubrs.
/// </summary>
internal sealed partial class Type1Font : IGlyphSource
{
    /// <summary>
    /// Indices passed to callothersubr that the interpreter handles itself; FlexPointCount is the
    /// reference point plus the six flex points that become two curves.
    /// </summary>
    private const int OtherSubrFlexEnd = 0;
    private const int OtherSubrFlexStart = 1;
    private const int OtherSubrFlexPoint = 2;
    private const int OtherSubrHintReplacement = 3;
    private const int FlexPointCount = 7;

    /// <summary>
    /// Bounds of the charstring number encoding: lead bytes 32..246 are one-byte values, 247..250
    /// and 251..254 start two-byte positive and negative values, and 255 starts a four-byte value.
    /// Bytes below 32 are operators.
    /// </summary>
    private const int FirstNumberByte = 32;
    private const int LastSmallIntByte = 246;
    private const int SmallIntBias = 139;
    private const int FirstPositiveByte = 247;
    private const int LastPositiveByte = 250;
    private const int FirstNegativeByte = 251;
    private const int LastNegativeByte = 254;
    private const int TwoByteBias = 108;

    /// <summary>
    /// StackCapacity caps the operand stack (extra numbers are dropped), and MaxSubrDepth caps
    /// callsubr nesting so that subrs calling each other cannot recurse without end.
    /// </summary>
    private const int StackCapacity = 64;
    private const int MaxSubrDepth = 10;
    /// <summary>Bounds interpreted charstring bytes per glyph, terminating bad fonts.</summary>
    private const int TokenBudgetPerGlyph = 200000;

    /// <summary>
    /// Cipher seeds: EexecKey decrypts the whole private section and CharstringKey decrypts each
    /// subr and charstring. Both share the C1/C2 recurrence used by Decrypt.
    /// </summary>
    private const int EexecKey = 55665;
    private const int CharstringKey = 4330;
    private const int CipherC1 = 52845;
    private const int CipherC2 = 22719;
    private const int EexecLeadingBytes = 4;
    private const int DefaultLenIV = 4;

    /// <summary>
    /// A PFB segment header is the marker byte, a segment type and a little-endian 32-bit body
    /// length, six bytes in all.
    /// </summary>
    private const byte PfbMarker = 128;
    private const byte PfbTextSegment = 1;
    private const byte PfbBinarySegment = 2;
    private const int PfbHeaderSize = 6;

    /// <summary>
    /// Slack between a declared Length1 and the actual cleartext end, which
    /// producers get wrong often enough.
    /// </summary>
    private const int Length1Tolerance = 64;
    /// <summary>
    /// HexProbeLength is how many leading bytes IsHex checks; MaxSubrs bounds the array that a
    /// declared Subrs count can make ReadSubrs allocate.
    /// </summary>
    private const int HexProbeLength = 4;
    private const int MaxSubrs = 65536;

    /// <summary>
    /// The charstring ops of the Type 1 language.
    /// </summary>
    private static class Op
    {
        /// <summary>
        /// Single-byte operator codes; code 12 is followed by a second byte that Escape dispatches
        /// on.
        /// </summary>
        public const int HStem = 1;
        public const int VStem = 3;
        public const int VMoveTo = 4;
        public const int RLineTo = 5;
        public const int HLineTo = 6;
        public const int VLineTo = 7;
        public const int RRCurveTo = 8;
        public const int ClosePath = 9;
        public const int CallSubr = 10;
        public const int Return = 11;
        public const int Escape = 12;
        public const int Hsbw = 13;
        public const int EndChar = 14;
        public const int RMoveTo = 21;
        public const int HMoveTo = 22;
        public const int VHCurveTo = 30;
        public const int HVCurveTo = 31;
    }

    /// <summary>
    /// Second-byte codes after the escape byte.
    /// </summary>
    private static class EscOp
    {
        public const int Seac = 6;
        public const int Sbw = 7;
        public const int Div = 12;
        public const int CallOtherSubr = 16;
        public const int Pop = 17;
        public const int SetCurrentPoint = 33;
    }

    /// <summary>
    /// _charStrings, _glyphNames and the values in _names all share one glyph id space, assigned by
    /// ReadCharStrings in read order. _subrs is indexed by subr number for callsubr.
    /// </summary>
    private readonly List<byte[]> _charStrings = [];
    private readonly List<byte[]> _subrs = [];
    private readonly Dictionary<string, int> _names = new(StringComparer.Ordinal);
    private readonly List<string> _glyphNames = [];
    /// <summary>
    /// _cache and _widths are sized to the glyph count only at the end of Load. A NaN width means
    /// the glyph has not been run yet.
    /// </summary>
    private PathData?[] _cache = [];
    private double[] _widths = [];
    /// <summary>
    /// Count of leading random bytes dropped from each decrypted charstring; ParsePrivate may
    /// replace it with the font's /lenIV value.
    /// </summary>
    private int _lenIV = DefaultLenIV;

    /// <summary>The font matrix, normally 0.001.</summary>
    public Matrix FontMatrix { get; private set; } = Matrix.Scale(0.001, 0.001);

    /// <summary>The font's own built-in encoding (code to glyph name).</summary>
    public string?[] BuiltinEncoding { get; } = new string?[256];

    /// <summary>
    /// Number of charstrings read; valid glyph ids are 0 up to this count minus one.
    /// </summary>
    public int GlyphCount => _charStrings.Count;

    /// <summary>
    /// Parses a Type 1 font program, ignoring any wrapper. pfb sections are
    /// stripped, the cleartext is read for /Encoding and /FontMatrix, and the
    /// encrypted section provides /lenIV, /Subrs and the charstrings themselves.
    /// </summary>
    public static Type1Font? Parse(byte[] data, int length1)
    {
        // Malformed input surfaces as one of the caught exception types, for example a negative
        // PFB segment length that makes MemoryStream.Write throw; those fonts yield null rather
        // than propagating.
        try
        {
            var font = new Type1Font();
            // A font with no charstrings is also rejected.
            return font.Load(data, length1) ? font : null;
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or OverflowException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns -1 for an unknown name, which Seac relies on to skip missing components.
    /// </summary>
    public int GlyphByName(string name) => _names.TryGetValue(name, out var gid) ? gid : -1;

    /// <summary>
    /// Returns null for an out-of-range id instead of throwing.
    /// </summary>
    public string? GlyphName(int gid) => gid < 0 || gid >= _glyphNames.Count ? null : _glyphNames[gid];

    public double Advance(int gid)
    {
        // Out-of-range ids give -1, which stays apart from any real width of zero.
        if (gid < 0 || gid >= _widths.Length) return -1;
        // The width is only known after the charstring runs hsbw or sbw, so an unrun glyph is
        // built first; a glyph that never sets one ends up with width 0.
        if (double.IsNaN(_widths[gid])) GetGlyph(gid);
        return _widths[gid];
    }

    /// <summary>
    /// The glyph's outline in glyph space, run once and kept; running it also fills in the
    /// glyph's width.
    /// </summary>
    public PathData? GetGlyph(int gid)
    {
        // Out-of-range ids give null.
        if (gid < 0 || gid >= _cache.Length) return null;
        if (_cache[gid] is { } cached) return cached;
        // A top-level build expands seac, so accented glyphs come back composed.
        var glyph = Build(gid, true);
        _widths[gid] = glyph.Width;
        // The cached path is shared with every caller, and later calls return this same object.
        return _cache[gid] = glyph.Finish();
    }

    /// <summary>
    /// Components are built fresh each time and never cached. Because seacComponents is false, a
    /// component that itself uses seac adds nothing, which keeps seac to one level.
    /// </summary>
    private PathData? SeacComponent(int gid)
        => gid >= 0 && gid < _cache.Length ? Build(gid, false).Finish() : null;

    private Type1Glyph Build(int gid, bool seacComponents)
    {
        // Each build gets its own interpreter state, so glyphs never share stack, position or flex
        // data.
        var glyph = new Type1Glyph(this, gid, seacComponents);
        try
        {
            // Starts at subr depth 0; nested callsubr runs share this glyph's stack, budget and
            // end flag.
            glyph.Run(_charStrings[gid], 0);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException)
        {
            // A broken charstring keeps what was drawn so far.
        }
        // A glyph whose charstring threw still returns its partial path and whatever width was set
        // before the error.
        return glyph;
    }

    private static ReadOnlySpan<byte> EexecKeyword => "eexec"u8;

    private bool Load(byte[] data, int length1)
    {
        // Order matters: PFB stripping can replace length1 with the first segment's length, which
        // CleartextEnd then checks against the eexec keyword.
        data = StripPfb(data, ref length1);
        var cleartextEnd = CleartextEnd(data, length1);
        // The cleartext parse is clamped to the data length, while cleartextEnd itself may equal
        // data.Length, which leaves no encrypted section.
        ParseCleartext(data, Math.Min(cleartextEnd, data.Length));

        // The encrypted section follows eexec: whitespace, then the
        // ciphertext, whose first four decrypted bytes are discarded.
        var encrypted = cleartextEnd;
        // Whitespace after eexec is skipped so that neither the hex probe nor the cipher sees it.
        while (encrypted < data.Length && (data[encrypted] == ' ' || data[encrypted] is (byte)'\r' or (byte)'\n' or (byte)'\t'))
            encrypted++;
        // A font with nothing after the cleartext has no charstrings, so it fails here.
        if (encrypted >= data.Length) return false;
        var body = data.AsSpan(encrypted).ToArray();
        // The probe looks only at the first four bytes; FromHex then skips any non-hex byte, such
        // as line breaks.
        if (IsHex(body)) body = FromHex(body);
        // The first four decrypted bytes are random padding and are dropped.
        ParsePrivate(Decrypt(body, EexecKey, EexecLeadingBytes));
        // Caches are sized only now, because ParsePrivate has just set the glyph count.
        _cache = new PathData?[_charStrings.Count];
        _widths = new double[_charStrings.Count];
        Array.Fill(_widths, double.NaN);
        return _charStrings.Count > 0;
    }

    /// <summary>
    /// Declared lengths are often wrong, so Length1 is trusted only when it
    /// lands near the real eexec keyword.
    /// </summary>
    private static int CleartextEnd(byte[] data, int length1)
    {
        // Only the first "eexec" in the data is used.
        var keyword = IndexOf(data, EexecKeyword, 0);
        // Example: a keyword at offset 1000 gives afterKeyword 1005. With length1 0 the result is
        // 1005. With 950 the result is also 1005, raised by the last check. With 900, 1005 exceeds
        // 900 + 64, so it resets to 1005. A length1 of 2000 is kept as is.
        var afterKeyword = keyword + EexecKeyword.Length;
        if (length1 <= 0 || length1 > data.Length
            || keyword >= 0 && afterKeyword > length1 + Length1Tolerance)
        {
            // With no keyword and an unusable length1, the whole data counts as cleartext, which
            // leaves no encrypted section and makes Load fail.
            length1 = keyword >= 0 ? afterKeyword : data.Length;
        }

        // The result never stops short of the keyword's end, so the lexer never reads into
        // ciphertext and the ciphertext never starts inside the keyword.
        if (keyword >= 0 && afterKeyword <= data.Length && length1 < afterKeyword) length1 = afterKeyword;
        return length1;
    }

    private static byte[] StripPfb(byte[] data, ref int length1)
    {
        // Data that does not start with a PFB text-segment header is taken as a raw font and
        // returned unchanged.
        if (data.Length < PfbHeaderSize || data[0] != PfbMarker || data[1] != PfbTextSegment)
        {
            return data;
        }

        var output = new MemoryStream(data.Length);
        var p = 0;
        var segment = 0;
        // Segments are joined until a header has some other type, such as the end-of-file segment,
        // or too few bytes remain.
        while (p + PfbHeaderSize <= data.Length && data[p] == PfbMarker && data[p + 1] is PfbTextSegment or PfbBinarySegment)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p + 2, 4));
            p += 6;
            // A declared length beyond the data is cut to what remains, so a truncated file still
            // yields its bytes.
            length = Math.Min(length, data.Length - p);
            output.Write(data, p, length);
            // The first segment is the cleartext, so its real length overrides the caller's
            // length1.
            if (segment == 0) length1 = length;
            p += length;
            segment++;
        }
        return output.ToArray();
    }

    private static int IndexOf(byte[] data, ReadOnlySpan<byte> keyword, int from)
    {
        var found = data.AsSpan(from).IndexOf(keyword);
        // Turns the span-relative result back into an offset into the whole array.
        return found < 0 ? -1 : found + from;
    }

    /// <summary>
    /// Some producers hex-encode the encrypted section instead of writing raw
    /// bytes; hex text still decrypts to the same result.
    /// </summary>
    private static bool IsHex(byte[] data)
    {
        // An empty body would pass this check, but Load never passes one here.
        for (var i = 0; i < Math.Min(HexProbeLength, data.Length); i++)
            if (PdfLexer.HexVal(data[i]) < 0) return false;
        return true;
    }

    private static byte[] FromHex(byte[] data)
    {
        // Two hex digits make one byte; a trailing odd digit is dropped.
        var bytes = new List<byte>(data.Length / 2);
        var high = -1;
        foreach (var b in data)
        {
            var d = PdfLexer.HexVal(b);
            // Whitespace and other non-hex bytes are skipped, so line-wrapped hex decodes the same
            // as unbroken hex.
            if (d < 0) continue;
            if (high < 0) high = d;
            else { bytes.Add((byte)((high << 4) | d)); high = -1; }
        }
        return [.. bytes];
    }

    /// <summary>
    /// The Type 1 cipher: plain = cipher ^ (r >> 8), r = (cipher + r) *
    /// 52845 + 22719, with <paramref name="skip"/> leading bytes discarded.
    /// </summary>
    private static byte[] Decrypt(ReadOnlySpan<byte> data, int key, int skip)
    {
        // r is a 16-bit state that each cipher byte feeds forward, so every byte must be run in
        // order, including the skipped ones.
        var r = key;
        // Input no longer than skip gives an empty array, for example a 3-byte charstring with
        // lenIV 4.
        var output = new byte[Math.Max(0, data.Length - skip)];
        for (var i = 0; i < data.Length; i++)
        {
            var cipher = data[i];
            var v = cipher ^ (r >> 8);
            // The & 0xffff keeps r to 16 bits after each step.
            r = ((cipher + r) * CipherC1 + CipherC2) & 0xffff;
            if (i >= skip) output[i - skip] = (byte)v;
        }
        return output;
    }

    private void ParseCleartext(byte[] data, int end)
    {
        // The lexer is bounded by end, so it never tokenizes the binary encrypted section.
        var lexer = new PdfLexer(data, 0, end);
        while (true)
        {
            var kind = lexer.Next();
            if (kind == TokenKind.End) break;
            // Only name tokens are keys; values and other tokens are passed over.
            if (kind != TokenKind.Name) continue;
            var key = lexer.NameValue;
            if (key == "FontMatrix") ReadFontMatrix(lexer);
            else if (key == "Encoding") ReadEncoding(lexer);
        }
    }

    private void ReadFontMatrix(PdfLexer lexer)
    {
        var kind = lexer.Next();
        // Accepts both the [ ] and { } array forms.
        if (kind is not (TokenKind.ArrayStart or TokenKind.BraceOpen)) return;
        var values = new double[6];
        var count = 0;
        // Reading stops at the first non-number, so fewer than six numbers leave the matrix
        // unchanged.
        while (count < 6 && lexer.Next() is TokenKind.Integer or TokenKind.Real)
            values[count++] = lexer.Number;
        // A zero first element is rejected, which keeps the default 0.001 scale instead of
        // flattening glyphs.
        if (count == 6 && values[0] != 0)
            FontMatrix = new Matrix(values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    /// <summary>
    /// StandardEncoding is copied from the standard table; otherwise the
    /// "dup code /name put" entries are read.
    /// </summary>
    private void ReadEncoding(PdfLexer lexer)
    {
        // The position is saved so that a non-StandardEncoding token can be read again by the loop
        // below.
        var mark = lexer.Pos;
        if (lexer.Next() == TokenKind.Keyword && lexer.KeywordIs("StandardEncoding"))
        {
            Array.Copy(Encodings.Standard, BuiltinEncoding, 256);
            return;
        }
        lexer.Pos = mark;
        while (true)
        {
            var kind = lexer.Next();
            // The array ends at def or readonly. A later dup for the same code replaces an earlier
            // one, and codes outside 0..255 are ignored.
            if (kind == TokenKind.End || kind == TokenKind.Keyword && (lexer.KeywordIs("def") || lexer.KeywordIs("readonly"))) break;
            if (kind != TokenKind.Keyword || !lexer.KeywordIs("dup")) continue;
            // Each entry must read dup, an integer, then a name; a broken entry is skipped and the
            // loop moves on.
            if (lexer.Next() != TokenKind.Integer) continue;
            var code = (int)lexer.Integer;
            if (lexer.Next() != TokenKind.Name) continue;
            if (code is >= 0 and < 256) BuiltinEncoding[code] = lexer.NameValue;
        }
    }

    private static ReadOnlySpan<byte> LenIVKeyword => "/lenIV"u8;
    private static ReadOnlySpan<byte> SubrsKeyword => "/Subrs"u8;
    private static ReadOnlySpan<byte> CharStringsKeyword => "/CharStrings"u8;
    private static ReadOnlySpan<byte> DupKeyword => "dup"u8;

    private void ParsePrivate(byte[] text)
    {
        // lenIV has to be set before ReadSubrs and ReadCharStrings, because both decrypt through
        // DecryptCharstring, which reads _lenIV.
        var lenIV = IndexOf(text, LenIVKeyword, 0);
        if (lenIV >= 0)
        {
            var lexer = new PdfLexer(text, lenIV + LenIVKeyword.Length);
            // The value is used as read, and DecryptCharstring takes a negative one as unencrypted
            // charstrings.
            if (lexer.Next() == TokenKind.Integer) _lenIV = (int)lexer.Integer;
        }

        var subrsPos = IndexOf(text, SubrsKeyword, 0);
        var charStringsPos = IndexOf(text, CharStringsKeyword, 0);
        // Subrs are read only when they come before CharStrings, and their scan is limited to end
        // at the CharStrings offset.
        if (subrsPos >= 0 && (charStringsPos < 0 || subrsPos < charStringsPos))
            ReadSubrs(text, subrsPos + SubrsKeyword.Length, charStringsPos);
        if (charStringsPos >= 0)
            ReadCharStrings(text, charStringsPos + CharStringsKeyword.Length);
    }

    private void ReadSubrs(byte[] text, int position, int charStrings)
    {
        var scan = new PrivateScanner(text, position);
        // The declared count sets the array size, clamped to 0..MaxSubrs; a missing count reads as
        // 0.
        var count = Math.Clamp(scan.ReadInteger(), 0, MaxSubrs);
        var entries = new byte[count][];
        for (var filled = 0; filled < count; filled++)
        {
            var dup = IndexOf(text, DupKeyword, scan.Position);
            // A dup after CharStrings would belong to the glyph table, so the scan stops there.
            if (dup < 0 || charStrings >= 0 && dup > charStrings) break;
            scan.Position = dup + DupKeyword.Length;
            var index = scan.ReadInteger();
            if (!scan.TryReadCharstring(out var encrypted)) break;
            // An index outside the declared count is dropped; a repeated index replaces the
            // earlier entry.
            if (index >= 0 && index < entries.Length) entries[index] = DecryptCharstring(encrypted);
        }
        // Missing entries become empty charstrings so that subr numbers still line up with array
        // indices.
        foreach (var entry in entries) _subrs.Add(entry ?? []);
    }

    private void ReadCharStrings(byte[] text, int position)
    {
        var scan = new PrivateScanner(text, position);
        var count = scan.ReadInteger();
        // Stops at the declared count, at the end of the text, or at the first entry that cannot
        // be read.
        for (var read = 0; read < count && scan.Position < text.Length; read++)
        {
            if (!scan.TryReadName(out var glyphName) || !scan.TryReadCharstring(out var encrypted)) break;
            // For a repeated glyph name, only the first charstring is kept.
            if (_names.ContainsKey(glyphName)) continue;
            _names[glyphName] = _charStrings.Count;
            _glyphNames.Add(glyphName);
            _charStrings.Add(DecryptCharstring(encrypted));
        }
    }

    /// <summary>
    /// A negative lenIV means the charstrings are stored unencrypted and are copied as they are.
    /// </summary>
    private byte[] DecryptCharstring(ReadOnlySpan<byte> encrypted)
        => _lenIV < 0 ? encrypted.ToArray() : Decrypt(encrypted, CharstringKey, _lenIV);

    /// <summary>
    /// Byte-level access to the Private dictionary, which is ordinary
    /// PostScript rather than data that follows a fixed grammar.
    /// </summary>
    private ref struct PrivateScanner(byte[] text, int position)
    {
        /// <summary>
        /// The shared cursor; each read moves it forward past what it consumed.
        /// </summary>
        public int Position = position;

        /// <summary>
        /// Skips to the first digit or minus sign and returns 0 if none is left. No decimal point
        /// is read, so "1.5" gives 1 and leaves the cursor at the point.
        /// </summary>
        public int ReadInteger()
        {
            while (Position < text.Length && !IsDigit(text[Position]) && text[Position] != '-') Position++;
            var negative = Position < text.Length && text[Position] == '-';
            if (negative) Position++;
            var value = 0;
            while (Position < text.Length && IsDigit(text[Position])) value = value * 10 + (text[Position++] - '0');
            return negative ? -value : value;
        }

        public bool TryReadName(out string name)
        {
            // Searches for the next slash from the cursor, which skips any tokens in between.
            var slash = Array.IndexOf(text, (byte)'/', Position);
            if (slash < 0) { name = ""; return false; }
            var start = slash + 1;
            var end = start;
            while (end < text.Length && PdfLexer.IsRegular(text[end])) end++;
            // Latin-1 maps each byte to one char, so names match the cleartext names read through
            // the lexer.
            name = System.Text.Encoding.Latin1.GetString(text, start, end - start);
            Position = end;
            return true;
        }

        /// <summary>
        /// Expects "length token byte data": the token is the RD-style operator, and exactly one
        /// separator byte follows it before the binary data. For example, with length 5 the five
        /// bytes after the one following the token are taken.
        /// </summary>
        public bool TryReadCharstring(out ReadOnlySpan<byte> bytes)
        {
            var length = ReadInteger();
            // Fails on a negative length, on a missing token, or when the data would run past the
            // text.
            if (!SkipToken() || length < 0 || Position + 1 + length > text.Length)
            {
                bytes = default;
                return false;
            }
            // Skips the single separator byte; binary data that starts with a whitespace byte must
            // not be trimmed.
            Position++;
            bytes = text.AsSpan(Position, length);
            Position += length;
            return true;
        }

        private bool SkipToken()
        {
            while (Position < text.Length && PdfLexer.IsWhite(text[Position])) Position++;
            var start = Position;
            while (Position < text.Length && !PdfLexer.IsWhite(text[Position])) Position++;
            // False when no token is found or the token runs to the end of the text, which leaves
            // no room for data.
            return Position > start && Position < text.Length;
        }

        private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';
    }

    /// <summary>
    /// The Type 1 charstring interpreter, with othersubrs (flex and hint
    /// replacement), seac, and flex beziers.
    /// </summary>
    private sealed class Type1Glyph(Type1Font font, int gid, bool seacComponents)
    {
        /// <summary>
        /// State for one glyph run. _stack and _depth make up the operand stack shared across
        /// nested subr calls, _postScript holds othersubr results for pop, _x and _y are the
        /// current point, and _open tracks an unclosed contour.
        /// </summary>
        private readonly PathData _path = new();
        private readonly double[] _stack = new double[StackCapacity];
        private readonly Stack<double> _postScript = new();
        private readonly List<(double X, double Y)> _flexPoints = [];
        private int _depth;
        private double _x, _y, _sidebearingX;
        private bool _open, _ended, _flex;
        /// <summary>
        /// The budget is shared across nested subr runs, so a subr loop ends once the glyph's total
        /// byte allowance is used up.
        /// </summary>
        private int _budget = TokenBudgetPerGlyph;

        public double Width { get; private set; }

        public PathData Finish()
        {
            // Closes the last contour if the charstring never did.
            if (_open) _path.ClosePath();
            return _path;
        }

        public void Run(byte[] charstring, int depth)
        {
            // Deeper calls return without running, which ends runaway callsubr chains.
            if (depth > MaxSubrDepth) return;
            var stack = _stack;
            var p = 0;
            // Loops until this charstring ends, endchar or seac sets _ended, or the budget runs
            // out. _ended also stops every outer Run as the calls return.
            while (p < charstring.Length && !_ended && --_budget > 0)
            {
                var b0 = charstring[p++];
                if (b0 >= FirstNumberByte)
                {
                    var number = ReadNumber(charstring, b0, ref p);
                    // Numbers beyond the stack capacity are dropped.
                    if (_depth < stack.Length) stack[_depth++] = number;
                    continue;
                }
                switch (b0)
                {
                    // Stem hints only clear their operands; hinting is not used for outlines.
                    case Op.HStem or Op.VStem: _depth = 0; break;
                    case Op.Hsbw: // sbx wx
                        if (_depth >= 2)
                        {
                            _sidebearingX = stack[0];
                            Width = stack[1];
                            // hsbw puts the current point at the sidebearing on the baseline, the
                            // origin for the relative moves that follow.
                            _x = stack[0];
                            _y = 0;
                        }
                        _depth = 0;
                        break;
                    case Op.ClosePath:
                        if (_open) { _path.ClosePath(); _open = false; }
                        _depth = 0;
                        break;
                    case Op.RMoveTo:
                        // rmoveto takes the top two operands as relative offsets from the current
                        // point.
                        if (_depth >= 2) MoveTo(_x + stack[_depth - 2], _y + stack[_depth - 1]);
                        _depth = 0;
                        break;
                    case Op.HMoveTo:
                        if (_depth >= 1) MoveTo(_x + stack[_depth - 1], _y);
                        _depth = 0;
                        break;
                    case Op.VMoveTo:
                        if (_depth >= 1) MoveTo(_x, _y + stack[_depth - 1]);
                        _depth = 0;
                        break;
                    case Op.RLineTo:
                        if (_depth >= 2) LineTo(_x + stack[0], _y + stack[1]);
                        _depth = 0;
                        break;
                    case Op.HLineTo:
                        if (_depth >= 1) LineTo(_x + stack[0], _y);
                        _depth = 0;
                        break;
                    case Op.VLineTo:
                        if (_depth >= 1) LineTo(_x, _y + stack[0]);
                        _depth = 0;
                        break;
                    case Op.RRCurveTo:
                        // Operands are chained deltas: each control point is relative to the one
                        // before it.
                        if (_depth >= 6) Curve(stack[0], stack[1], stack[2], stack[3], stack[4], stack[5]);
                        _depth = 0;
                        break;
                    case Op.VHCurveTo:
                        if (_depth >= 4) Curve(0, stack[0], stack[1], stack[2], stack[3], 0);
                        _depth = 0;
                        break;
                    case Op.HVCurveTo:
                        if (_depth >= 4) Curve(stack[0], 0, stack[1], stack[2], 0, stack[3]);
                        _depth = 0;
                        break;
                    case Op.CallSubr:
                    {
                        // The index is popped, but the rest of the stack is kept, so operands pass
                        // into the subr and its results stay for the caller.
                        if (_depth < 1) break;
                        var index = (int)stack[--_depth];
                        if (index >= 0 && index < font._subrs.Count) Run(font._subrs[index], depth + 1);
                        break;
                    }
                    // Ends only the current level, so the calling charstring carries on after its
                    // callsubr.
                    case Op.Return: return;
                    case Op.EndChar:
                        if (_open) { _path.ClosePath(); _open = false; }
                        // _ended makes every enclosing Run stop as well.
                        _ended = true;
                        return;
                    case Op.Escape:
                        // The escape operand is the next byte; seac returns true to end this run
                        // at once.
                        if (Escape(charstring[p++])) return;
                        break;
                    default:
                        // Unknown operators clear the stack so that stray operands do not reach
                        // the next operator.
                        _depth = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Charstring number encoding: 1 to 2 bytes for small values, a
        /// 32-bit form for big ones.
        /// </summary>
        private static double ReadNumber(byte[] charstring, int b, ref int p)
        {
            // Examples: 32 gives -107, 139 gives 0 and 246 gives 107.
            if (b <= LastSmallIntByte) return b - SmallIntBias;
            // Example: 247 followed by 0 gives 108, and 250 followed by 255 gives 3*256+255+108 =
            // 1131.
            if (b <= LastPositiveByte) return (b - FirstPositiveByte) * 256 + charstring[p++] + TwoByteBias;
            // Example: 251 followed by 0 gives -108, and 254 followed by 255 gives -1131.
            if (b <= LastNegativeByte) return -((b - FirstNegativeByte) * 256) - charstring[p++] - TwoByteBias;
            // Lead byte 255: the next four bytes form a big-endian signed 32-bit integer.
            var value = (charstring[p] << 24) | (charstring[p + 1] << 16) | (charstring[p + 2] << 8) | charstring[p + 3];
            p += 4;
            return value;
        }

        /// <summary>
        /// Returns true when the charstring ends (seac).
        /// </summary>
        private bool Escape(int op)
        {
            var stack = _stack;
            switch (op)
            {
                case EscOp.Sbw: // sbx sby wx wy
                    if (_depth >= 4)
                    {
                        _sidebearingX = stack[0];
                        // sbw sets the current point to the full sidebearing vector, and wx
                        // becomes the width; wy is not kept.
                        _x = stack[0];
                        _y = stack[1];
                        Width = stack[2];
                    }
                    _depth = 0;
                    return false;

                case EscOp.Seac: // asb adx ady bchar achar
                    // With too few operands nothing is composed, but the glyph still ends.
                    if (_depth >= 5) Seac(stack[0], stack[1], stack[2], (int)stack[3], (int)stack[4]);
                    _ended = true;
                    return true;

                case EscOp.Div:
                    if (_depth >= 2)
                    {
                        // Replaces the two top operands with their quotient. Example: 10 4 div
                        // leaves 2.5, and a zero divisor gives 0 instead of infinity.
                        stack[_depth - 2] = stack[_depth - 1] == 0 ? 0 : stack[_depth - 2] / stack[_depth - 1];
                        _depth--;
                    }
                    return false;

                case EscOp.CallOtherSubr: // args n idx --, results on PostScript
                    CallOtherSubr();
                    return false;

                case EscOp.Pop:
                    // Takes the next othersubr result, or 0 when none is left, so a pop never
                    // underflows.
                    if (_depth < stack.Length) stack[_depth++] = _postScript.Count > 0 ? _postScript.Pop() : 0;
                    return false;

                case EscOp.SetCurrentPoint:
                    if (_depth >= 2)
                    {
                        // Moves the current point without drawing; after flex, pop pop
                        // setcurrentpoint restores the point that flex end pushed.
                        _x = stack[0];
                        _y = stack[1];
                    }
                    _depth = 0;
                    return false;

                default:
                    _depth = 0;
                    return false;
            }
        }

        /// <summary>
        /// The flex othersubrs collect seven points into two curves; hint
        /// replacement pushes its own index back for the following pop.
        /// Other othersubrs hand their arguments back unchanged.
        /// </summary>
        private void CallOtherSubr()
        {
            var stack = _stack;
            // Fewer than two operands cannot hold a count and an index, so the stack is cleared.
            if (_depth < 2) { _depth = 0; return; }
            var index = (int)stack[--_depth];
            // The count is clamped to the operands actually present, so a bad count cannot read
            // below the stack.
            var count = Math.Clamp((int)stack[--_depth], 0, _depth);
            var args = new double[count];
            for (var i = 0; i < count; i++) args[i] = stack[_depth - count + i];
            _depth -= count;
            switch (index)
            {
                case OtherSubrFlexStart:
                    // While _flex is set, MoveTo records the rmoveto points instead of drawing
                    // them.
                    _flex = true;
                    _flexPoints.Clear();
                    break;
                case OtherSubrFlexEnd:
                    _flex = false;
                    // Point 0 is the reference point and is skipped; points 1 to 3 and 4 to 6
                    // become the two curves. With fewer than seven points nothing is drawn.
                    if (_flexPoints.Count >= FlexPointCount)
                    {
                        var pts = _flexPoints;
                        CurveTo(pts[1], pts[2], pts[3]);
                        CurveTo(pts[4], pts[5], pts[6]);
                    }
                    // y is pushed before x, so the two pops that follow yield x then y for
                    // setcurrentpoint.
                    _postScript.Push(_y);
                    _postScript.Push(_x);
                    break;
                case OtherSubrHintReplacement:
                    // The following pop yields 3, so a pop callsubr sequence then calls subr 3.
                    _postScript.Push(OtherSubrHintReplacement);
                    break;
                case OtherSubrFlexPoint:
                    // Each flex point is already recorded by the rmoveto before it.
                    break;
                default:
                    // Arguments are pushed in order, so the first pop returns the last argument.
                    for (var i = 0; i < count; i++) _postScript.Push(args[i]);
                    break;
            }
        }

        /// <summary>
        /// seac maps both codes through the standard encoding: the accent is
        /// drawn over the base, shifted by its offset less the sidebearing.
        /// </summary>
        private void Seac(double accentSidebearingX, double adx, double ady, int baseChar, int accentChar)
        {
            // Components are only drawn in a top-level build. Codes outside 0..255 draw nothing.
            if (!seacComponents || baseChar is < 0 or > 255 || accentChar is < 0 or > 255) return;
            var baseName = Encodings.Standard[baseChar];
            var baseGid = baseName is null ? -1 : font.GlyphByName(baseName);
            var accentName = Encodings.Standard[accentChar];
            var accentGid = accentName is null ? -1 : font.GlyphByName(accentName);
            // A component equal to the glyph being built is skipped so that it cannot draw itself.
            // The base is added without any shift.
            if (baseGid != gid) font.SeacComponent(baseGid)?.AppendTransformed(_path, Matrix.Identity);
            if (accentGid != gid)
                font.SeacComponent(accentGid)?.AppendTransformed(_path,
                    Matrix.Translation(adx - accentSidebearingX, ady));
        }

        private void MoveTo(double x, double y)
        {
            _x = x;
            _y = y;
            // During flex the point is stored and becomes the new current point, but no contour
            // starts.
            if (_flex) { _flexPoints.Add((x, y)); return; }
            // A new moveto closes any open contour first, so every subpath is closed.
            if (_open) _path.ClosePath();
            _path.Move(x, y);
            _open = true;
        }

        private void LineTo(double x, double y)
        {
            // Drawing with no open contour, for example after closepath, starts a new one at the
            // current point.
            BeginContour();
            _x = x;
            _y = y;
            _path.Line(x, y);
        }

        private void Curve(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
        {
            // Example: from (0,0) with deltas 10 0 20 10 0 30, c1 is (10,0), c2 is (30,10) and the
            // end point is (30,40).
            var c1x = _x + dx1;
            var c1y = _y + dy1;
            var c2x = c1x + dx2;
            var c2y = c1y + dy2;
            var ex = c2x + dx3;
            var ey = c2y + dy3;
            CurveTo((c1x, c1y), (c2x, c2y), (ex, ey));
        }

        private void CurveTo((double X, double Y) c1, (double X, double Y) c2, (double X, double Y) end)
        {
            // The flex curves also come through here, so they open a contour the same way.
            BeginContour();
            _path.Cubic(c1.X, c1.Y, c2.X, c2.Y, end.X, end.Y);
            _x = end.X;
            _y = end.Y;
        }

        private void BeginContour()
        {
            // An already open contour continues unchanged.
            if (_open) return;
            _path.Move(_x, _y);
            _open = true;
        }
    }
}
