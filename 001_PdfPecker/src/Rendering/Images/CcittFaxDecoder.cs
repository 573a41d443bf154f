using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

/// <summary>
/// Decodes CCITT fax data: Group 3 one-dimensional (modified Huffman, ITU T.4), Group 3
/// two-dimensional (T.4 with K > 0) and Group 4 (T.6), into packed 1-bit rows where 1 is black.
/// </summary>
internal static class CcittFaxDecoder
{
    static readonly string[] WhiteTerminating =
    [
        "00110101", "000111", "0111", "1000", "1011", "1100", "1110", "1111",
        "10011", "10100", "00111", "01000", "001000", "000011", "110100", "110101",
        "101010", "101011", "0100111", "0001100", "0001000", "0010111", "0000011", "0000100",
        "0101000", "0101011", "0010011", "0100100", "0011000", "00000010", "00000011", "00011010",
        "00011011", "00010010", "00010011", "00010100", "00010101", "00010110", "00010111", "00101000",
        "00101001", "00101010", "00101011", "00101100", "00101101", "00000100", "00000101", "00001010",
        "00001011", "01010010", "01010011", "01010100", "01010101", "00100100", "00100101", "01011000",
        "01011001", "01011010", "01011011", "01001010", "01001011", "00110010", "00110011", "00110100",
    ];

    // Make-up codes for 64, 128, ... 1728.
    static readonly string[] WhiteMakeup =
    [
        "11011", "10010", "010111", "0110111", "00110110", "00110111", "01100100", "01100101",
        "01101000", "01100111", "011001100", "011001101", "011010010", "011010011", "011010100", "011010101",
        "011010110", "011010111", "011011000", "011011001", "011011010", "011011011", "010011000", "010011001",
        "010011010", "011000", "010011011",
    ];

    static readonly string[] BlackTerminating =
    [
        "0000110111", "010", "11", "10", "011", "0011", "0010", "00011",
        "000101", "000100", "0000100", "0000101", "0000111", "00000100", "00000111", "000011000",
        "0000010111", "0000011000", "0000001000", "00001100111", "00001101000", "00001101100", "00000110111", "00000101000",
        "00000010111", "00000011000", "000011001010", "000011001011", "000011001100", "000011001101", "000001101000", "000001101001",
        "000001101010", "000001101011", "000011010010", "000011010011", "000011010100", "000011010101", "000011010110", "000011010111",
        "000001101100", "000001101101", "000011011010", "000011011011", "000001010100", "000001010101", "000001010110", "000001010111",
        "000001100100", "000001100101", "000001010010", "000001010011", "000000100100", "000000110111", "000000111000", "000000100111",
        "000000101000", "000001011000", "000001011001", "000000101011", "000000101100", "000001011010", "000001100110", "000001100111",
    ];

    static readonly string[] BlackMakeup =
    [
        "0000001111", "000011001000", "000011001001", "000001011011", "000000110011", "000000110100", "000000110101", "0000001101100",
        "0000001101101", "0000001001010", "0000001001011", "0000001001100", "0000001001101", "0000001110010", "0000001110011", "0000001110100",
        "0000001110101", "0000001110110", "0000001110111", "0000001010010", "0000001010011", "0000001010100", "0000001010101", "0000001011010",
        "0000001011011", "0000001100100", "0000001100101",
    ];

    // Make-up codes for 1792, 1856, ... 2560, shared by both colours.
    static readonly string[] ExtendedMakeup =
    [
        "00000001000", "00000001100", "00000001101", "000000010010", "000000010011", "000000010100", "000000010101",
        "000000010110", "000000010111", "000000011100", "000000011101", "000000011110", "000000011111",
    ];

    /// <summary>The white run codes: terminating (0-63) and make-up (64-2560) bit strings with their runs.</summary>
    public static List<(string Bits, int Run)> WhiteCodes() => Codes(WhiteTerminating, WhiteMakeup);

    /// <summary>The black run codes: terminating (0-63) and make-up (64-2560) bit strings with their runs.</summary>
    public static List<(string Bits, int Run)> BlackCodes() => Codes(BlackTerminating, BlackMakeup);

    static List<(string Bits, int Run)> Codes(string[] terminating, string[] makeup)
    {
        var list = new List<(string, int)>(terminating.Length + makeup.Length + ExtendedMakeup.Length);
        for (int i = 0; i < terminating.Length; i++) list.Add((terminating[i], i));
        for (int i = 0; i < makeup.Length; i++) list.Add((makeup[i], (i + 1) * 64));
        for (int i = 0; i < ExtendedMakeup.Length; i++) list.Add((ExtendedMakeup[i], 1792 + i * 64));
        return list;
    }

    // Lookup keyed by (length << 16 | code).
    static readonly Dictionary<int, int> WhiteLookup = Lookup(WhiteCodes());
    static readonly Dictionary<int, int> BlackLookup = Lookup(BlackCodes());

    static Dictionary<int, int> Lookup(List<(string Bits, int Run)> codes)
    {
        var map = new Dictionary<int, int>(codes.Count);
        foreach (var (bits, run) in codes) map[bits.Length << 16 | Convert.ToInt32(bits, 2)] = run;
        return map;
    }

    /// <summary>
    /// Decodes a CCITTFaxDecode stream of a PDF with its parameters (K, Columns, Rows,
    /// EncodedByteAlign, BlackIs1, EndOfBlock); rows are padded to whole bytes and, unless
    /// BlackIs1, 0 is black. Null when not a single row decodes.
    /// </summary>
    public static byte[]? Decode(byte[] data, PdfDict? parms, PdfFile file, int width, int height)
    {
        int k = file.GetInt(parms, "K", 0);
        int columns = file.GetInt(parms, "Columns", width > 0 ? width : 1728);
        int rows = file.GetInt(parms, "Rows", 0);
        bool encodedByteAlign = file.GetBool(parms, "EncodedByteAlign", false);
        bool blackIs1 = file.GetBool(parms, "BlackIs1", false);
        if (height <= 0) height = rows;
        if (columns <= 0 || height <= 0) return null;
        var reader = new Reader(data, 0, data.Length);
        byte[]? bits = Run(reader, k, columns, height, rle: false, encodedByteAlign, padRows: true, out int decoded);
        if (bits is null || decoded == 0) return null;
        if (!blackIs1)
            for (int i = 0; i < bits.Length; i++) bits[i] = (byte)~bits[i];
        return bits;
    }

    /// <summary>
    /// Decodes fax data with k &lt; 0 for Group 4, 0 for one-dimensional and k &gt; 0 for
    /// two-dimensional Group 3; rle marks modified Huffman (rows start on byte boundaries, no EOL
    /// codes). With byteAlign each output row starts on a byte, otherwise the rows follow one
    /// another bit by bit. 1 is black.
    /// </summary>
    public static byte[]? Decode(byte[] data, int k, int width, int height, bool rle, bool byteAlign = false)
    {
        if (width <= 0 || height <= 0) return null;
        var reader = new Reader(data, 0, data.Length);
        byte[]? bits = Run(reader, rle ? 0 : k, width, height, rle, encodedByteAlign: rle, byteAlign, out int decoded);
        return decoded == 0 ? null : bits;
    }

    /// <summary>
    /// The MMR (Group 4) coding of a JBIG2 generic region, from start: packed rows padded to
    /// bytes, 1 black; end is the byte after the data, its end-of-block code included.
    /// </summary>
    public static byte[] DecodeMmr(byte[] data, int start, int width, int height, out int end)
    {
        var reader = new Reader(data, start, data.Length);
        byte[] bits = Run(reader, -1, width, height, rle: false, encodedByteAlign: false, padRows: true, out _)!;
        end = Math.Min(data.Length, (int)((reader.Position + 7) >> 3));
        return bits;
    }

    static byte[]? Run(Reader reader, int k, int width, int height, bool rle, bool encodedByteAlign, bool padRows, out int decoded)
    {
        long rowBits = padRows ? ((long)width + 7) / 8 * 8 : width;
        var output = new byte[(rowBits * height + 7) / 8];
        var reference = new List<int> { width, width, width };
        var coding = new List<int>();
        decoded = 0;
        bool group3 = k >= 0;
        for (int y = 0; y < height; y++)
        {
            PdfFile.CheckCancel();
            if (encodedByteAlign && !group3) reader.Align();
            bool twoDimensional = k < 0;
            if (group3)
            {
                if (encodedByteAlign) reader.Align();
                if (!rle)
                {
                    // An EOL (with any fill bits before it) may start the row; two in a row end the data.
                    if (reader.SkipEol())
                    {
                        if (k > 0 && reader.Peek(13) == 0b0000000000011 || k == 0 && reader.Peek(12) == 1)
                            break;
                    }
                    if (k > 0) twoDimensional = reader.Bit() == 0;
                }
            }
            else if (reader.Peek(12) == 1)
            {
                // EOFB: two EOL codes end a Group 4 block.
                reader.Skip(12);
                if (reader.Peek(12) == 1) reader.Skip(12);
                break;
            }
            if (reader.Exhausted) break;
            coding.Clear();
            bool ok = twoDimensional ? Row2D(reader, reference, coding, width) : Row1D(reader, coding, width);
            if (!ok) break;
            Paint(output, coding, y * rowBits, width);
            decoded++;
            reference.Clear();
            reference.AddRange(coding);
            reference.Add(width); reference.Add(width); reference.Add(width);
            if (rle) reader.Align();
        }
        // A Group 4 block ends with EOFB, which is consumed when it follows the last row.
        if (!group3 && decoded == height && reader.Peek(12) == 1)
        {
            reader.Skip(12);
            if (reader.Peek(12) == 1) reader.Skip(12);
        }
        return output;
    }

    // Sets the black runs: from every even change to the next odd one.
    static void Paint(byte[] output, List<int> changes, long rowStart, int width)
    {
        for (int i = 0; i + 1 <= changes.Count; i += 2)
        {
            int from = changes[i], to = i + 1 < changes.Count ? changes[i + 1] : width;
            for (int x = from; x < to && x < width; x++)
            {
                long bit = rowStart + x;
                output[bit >> 3] |= (byte)(0x80 >> (int)(bit & 7));
            }
        }
    }

    static bool Row1D(Reader reader, List<int> coding, int width)
    {
        int a0 = 0;
        int color = 0;
        while (a0 < width)
        {
            int run = ReadRun(reader, color);
            if (run < 0) return false;
            a0 = Math.Min(width, a0 + run);
            coding.Add(a0);
            color ^= 1;
        }
        return true;
    }

    static bool Row2D(Reader reader, List<int> reference, List<int> coding, int width)
    {
        int a0 = -1;
        int color = 0;
        while (a0 < width)
        {
            // b1: the first change on the reference line right of a0 whose colour is opposite to
            // a0's (even changes turn black, odd ones white); b2 the change after it.
            int i = FirstAfter(reference, a0);
            if ((i & 1) != color) i++;
            int b1 = reference[Math.Min(i, reference.Count - 1)], b2 = reference[Math.Min(i + 1, reference.Count - 1)];
            int mode = ReadMode(reader);
            switch (mode)
            {
                case ModePass:
                    a0 = b2;
                    break;
                case ModeHorizontal:
                {
                    if (a0 < 0) a0 = 0;
                    int run1 = ReadRun(reader, color);
                    if (run1 < 0) return false;
                    int run2 = ReadRun(reader, color ^ 1);
                    if (run2 < 0) return false;
                    int a1 = Math.Min(width, a0 + run1), a2 = Math.Min(width, a1 + run2);
                    coding.Add(a1);
                    coding.Add(a2);
                    a0 = a2;
                    break;
                }
                case >= -3 and <= 3:
                {
                    int a1 = b1 + mode;
                    if (a1 < 0 || a1 > width || a1 < a0) return false;
                    coding.Add(a1);
                    a0 = a1;
                    color ^= 1;
                    break;
                }
                default:
                    return false;
            }
        }
        return true;
    }

    // The index of the first reference change right of a0.
    static int FirstAfter(List<int> reference, int a0)
    {
        int lo = 0, hi = reference.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (reference[mid] > a0) hi = mid;
            else lo = mid + 1;
        }
        return lo;
    }

    const int ModePass = 10, ModeHorizontal = 11, ModeError = 12;

    // Two-dimensional mode codes (T.4 table 4): vertical modes are returned as the offset
    // of a1 from b1.
    static int ReadMode(Reader reader)
    {
        if (reader.Bit() == 1) return 0;                   // 1: V0
        if (reader.Bit() == 1) return reader.Bit() == 1 ? 1 : -1;   // 011 VR1, 010 VL1
        if (reader.Bit() == 1) return ModeHorizontal;      // 001
        if (reader.Bit() == 1) return ModePass;            // 0001
        if (reader.Bit() == 1) return reader.Bit() == 1 ? 2 : -2;   // 000011 VR2, 000010 VL2
        if (reader.Bit() == 1) return reader.Bit() == 1 ? 3 : -3;   // 0000011 VR3, 0000010 VL3
        // Extensions and EOL are not pixel codes.
        return ModeError;
    }

    // A run: make-up codes followed by one terminating code; -1 when no code matches.
    static int ReadRun(Reader reader, int color)
    {
        Dictionary<int, int> lookup = color == 0 ? WhiteLookup : BlackLookup;
        int total = 0;
        while (true)
        {
            int code = 0, run = -1;
            for (int length = 1; length <= 13; length++)
            {
                code = code << 1 | reader.Bit();
                if (length >= 2 && lookup.TryGetValue(length << 16 | code, out run)) break;
                run = -1;
            }
            if (run < 0 || reader.Exhausted) return -1;
            total += run;
            if (run < 64) return total;
        }
    }

    /// <summary>Reads bits most significant first; past the end it reads zeros.</summary>
    sealed class Reader(byte[] data, int start, int end)
    {
        public long Position = (long)start * 8;
        readonly long _end = (long)end * 8;

        public bool Exhausted => Position > _end;

        public int Bit()
        {
            long p = Position++;
            if (p >= _end) return 0;
            return data[p >> 3] >> (7 - (int)(p & 7)) & 1;
        }

        public int Peek(int count)
        {
            long saved = Position;
            int v = 0;
            for (int i = 0; i < count; i++) v = v << 1 | Bit();
            Position = saved;
            return v;
        }

        public void Skip(int count) => Position += count;

        public void Align() => Position = (Position + 7) & ~7L;

        // An EOL: eleven or more zeros (fill bits included) and a one.
        public bool SkipEol()
        {
            long saved = Position;
            int zeros = 0;
            while (Position < _end && Bit() == 0) zeros++;
            if (zeros >= 11 && Position <= _end) return true;
            Position = saved;
            return false;
        }
    }
}
