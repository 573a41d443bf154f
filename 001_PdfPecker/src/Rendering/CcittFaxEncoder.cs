namespace PdfPecker.Rendering;

/// <summary>Encodes a 1bpp raster into CCITT Group 4 (T.6) bytes — the writing side of the CCITT decoder.</summary>
/// <remarks>The code tables are built from the decoder's code tables.</remarks>
internal static class CcittFaxEncoder
{
    // Terminating codes are indexed by run length; make-up codes by run/64 (up to 2560).
    private static readonly (int Code, int Bits)[] WhiteTerminating = new (int, int)[64];
    /// <summary>
    /// Index 40 of a make-up table holds the 2560 code, which WriteRun repeats for longer runs.
    /// </summary>
    private static readonly (int Code, int Bits)[] BlackTerminating = new (int, int)[64];
    private static readonly (int Code, int Bits)[] WhiteMakeup = new (int, int)[41];
    private static readonly (int Code, int Bits)[] BlackMakeup = new (int, int)[41];
    static CcittFaxEncoder()
    {
        Fill(Images.CcittFaxDecoder.WhiteCodes(), WhiteTerminating, WhiteMakeup);
        Fill(Images.CcittFaxDecoder.BlackCodes(), BlackTerminating, BlackMakeup);
    }

    /// <summary>
    /// Bit strings become (value, length) pairs, e.g. "0111" gives (7, 4), so leading zeros are
    /// kept by the length.
    /// </summary>
    private static void Fill(List<(string Bits, int Run)> codes, (int, int)[] terminating, (int, int)[] makeup)
    {
        foreach (var (bits, run) in codes)
        {
            var entry = (Convert.ToInt32(bits, 2), bits.Length);
            if (run < 64)
            {
                terminating[run] = entry;
            }
            else
            {
                makeup[run / 64] = entry;
            }
        }
    }

    /// <summary>Encodes one page of 1bpp rows (0 = white, 1 = black) as bare G4 data.</summary>
    public static byte[] EncodeGroup4(byte[] pixels, int width, int height)
    {
        // The initial size is only a guess; BitWriter doubles its buffer as needed.
        var writer = new BitWriter(pixels.Length / 40 + 64);
        var blank = new byte[width]; // the imaginary all-white row above the first
        for (var y = 0; y < height; y++)
        {
            // pixels holds one byte per pixel, row-major, width bytes per row; any byte other than
            // 0 counts as black in the first-pixel checks.
            var reference = y == 0 ? blank : pixels.AsSpan(((y - 1) * width), width);
            EncodeRow(writer, pixels.AsSpan(y * width, width), reference);
        }
        writer.Write(0b000000000001, 12); // EOFB: two back-to-back EOL codes
        writer.Write(0b000000000001, 12);
        return writer.ToArray();
    }

    /// <summary>Encodes one coding line against the reference line (both <c>width</c> long).</summary>
    private static void EncodeRow(BitWriter w, ReadOnlySpan<byte> cur, ReadOnlySpan<byte> reference)
    {
        var width = cur.Length;
        var a0 = 0;
        // a1 is the first black pixel, since a0 begins on an imaginary white pixel; a black first
        // pixel makes a1 = 0.
        var a1 = cur[0] != 0 ? 0 : FindDiff(cur, 0, 0);
        var b1 = reference[0] != 0 ? 0 : FindDiff(reference, 0, 0);
        while (true)
        {
            // b2 is the next change after b1 on the reference line, or width when b1 is past the
            // end.
            var b2 = b1 >= width ? width : FindDiff(reference, b1, reference[b1]);
            // Pass mode when the reference run b1..b2 ends before a1; a0 moves under b2 and the
            // coding-line color stays the same.
            if (b2 < a1)
            {
                w.Write(0b0001, 4); // pass mode
                a0 = b2;
            }
            else
            {
                var d = a1 - b1;
                if (d is >= -3 and <= 3)
                {
                    WriteVertical(w, d);
                    a0 = a1; // a vertical code puts a0 under the new changing element
                }
                else // horizontal mode: two run lengths in one code
                {
                    var a2 = a1 >= width ? width : FindDiff(cur, a1, cur[a1]);
                    w.Write(0b001, 3);
                    // At the start of the row a0 sits on the imaginary white pixel, so the first
                    // run is white even when cur[0] is black.
                    var white = (a0 + a1 == 0) || cur[a0] == 0; // the imaginary a0 before the row counts as white
                    WriteRun(w, a1 - a0, white);
                    WriteRun(w, a2 - a1, !white);
                    a0 = a2;
                }
            }
            if (a0 >= width)
            {
                break;
            }
            var color = cur[a0]; // the color at a0; a1 is the next element of the other color
            a1 = FindDiff(cur, a0, color);
            // b1 is the first change on the reference line after a0 to the color opposite a0's,
            // found in two steps.
            b1 = FindDiff(reference, a0, (byte)(color ^ 1));
            b1 = FindDiff(reference, b1, color);
        }
    }

    /// <summary>The first index at or after <paramref name="from"/> where <paramref name="line"/> differs from <paramref name="color"/>.</summary>
    private static int FindDiff(ReadOnlySpan<byte> line, int from, byte color)
    {
        if (from >= line.Length)
        {
            // Returning width here makes the imaginary changing element past the row end.
            return line.Length; // a0 can sit one past the end (a2 after a full-width run)
        }
        var i = line.Slice(from).IndexOfAnyExcept(color);
        return i >= 0 ? from + i : line.Length;
    }

    /// <summary>The (0 | ±1..±3) code for a changing element <paramref name="d"/> columns right of or left of the reference one.</summary>
    private static void WriteVertical(BitWriter w, int d)
    {
        switch (d)
        {
            case 0: w.Write(0b1, 1); break;
            case 1: w.Write(0b011, 3); break;
            case 2: w.Write(0b000011, 6); break;
            case 3: w.Write(0b0000011, 7); break;
            case -1: w.Write(0b010, 3); break;
            case -2: w.Write(0b000010, 6); break;
            default: w.Write(0b0000010, 7); break; // -3
        }
    }

    /// <summary>One white or black run: any make-up codes, then the terminating one (a zero-length one after an exact multiple of 64).</summary>
    private static void WriteRun(BitWriter w, int run, bool white)
    {
        var makeup = white ? WhiteMakeup : BlackMakeup;
        var terminating = white ? WhiteTerminating : BlackTerminating;
        // 2624 = 2560 + 64: below it one make-up plus one terminating code suffice, e.g. 2623 =
        // 2560 + 63.
        while (run >= 2624)
        {
            w.Write(makeup[40].Code, makeup[40].Bits);
            run -= 2560;
        }
        // For example a run of 130 writes the 128 make-up code, then terminating 2.
        if (run >= 64)
        {
            var entry = makeup[run / 64];
            w.Write(entry.Code, entry.Bits);
            run %= 64;
        }
        w.Write(terminating[run].Code, terminating[run].Bits);
    }

    /// <summary>MSB-first bit accumulator with a growable byte buffer.</summary>
    private sealed class BitWriter
    {
        private byte[] _buffer;
        private int _length;
        private ulong _bits;
        private int _count;

        public BitWriter(int capacity)
        {
            _buffer = new byte[Math.Max(64, capacity)];
        }

        public void Write(int code, int length)
        {
            // Only the bits still owed are meaningful; earlier bits shifted into the ulong are
            // dropped when bytes are taken.
            _bits = (_bits << length) | (uint)code;
            _count += length;
            while (_count >= 8)
            {
                _count -= 8;
                if (_length == _buffer.Length)
                {
                    Array.Resize(ref _buffer, _buffer.Length * 2);
                }
                // Takes the oldest 8 pending bits, MSB-first.
                _buffer[_length++] = (byte)(_bits >> _count);
            }
        }

        /// <summary>The bytes written so far, padded with zero bits to a byte boundary.</summary>
        public byte[] ToArray()
        {
            if (_count > 0)
            {
                // Padding goes through Write so a final partial byte is flushed with zero low
                // bits.
                Write(0, 8 - _count);
            }
            return _buffer.AsSpan(0, _length).ToArray();
        }
    }
}
