namespace PdfPecker.Rendering;

internal static class TiffEncoder
{
    /// <summary>
    /// Target uncompressed strip size; Split turns it into whole rows, never fewer than one.
    /// </summary>
    private const int StripBytes = 64 * 1024;

    /// <summary>
    /// Holds one page ready for Write: the field values plus the already compressed strips. Write
    /// reads Strips twice, once for layout and once for copying, so they must not change in
    /// between.
    /// </summary>
    internal sealed class Page
    {
        public int Width;
        public int Height;
        public int SamplesPerPixel;
        public int BitsPerSample;
        public int Photometric;
        public int Compression;
        public int RowsPerStrip;
        public bool Predictor;
        public bool Alpha;
        public double DpiX;
        public double DpiY;
        public byte[][] Strips = Array.Empty<byte[]>();
    }

    public static Page EncodePage(
        uint[] premultiplied, int width, int height, double dpiX, double dpiY,
        TiffCompression compression, TiffColorMode mode, uint matte, int threshold)
    {
        // Group 4 only codes bilevel images, so this compression always forces black and white.
        if (compression == TiffCompression.CcittGroup4)
            mode = TiffColorMode.BlackAndWhite;

        var page = new Page
        {
            Width = width, Height = height, DpiX = dpiX, DpiY = dpiY,
            Compression = CompressionTag(compression),
        };

        byte[] data;
        int rowBytes;

        if (mode == TiffColorMode.BlackAndWhite)
        {
            page.SamplesPerPixel = 1;
            page.BitsPerSample = 1;
            // WhiteIsZero, so a set bit in the packed data means black and the bits array can be
            // packed as it stands.
            page.Photometric = 0; // 0 reads as white, 1 as black

            var bits = new byte[width * height]; // 1 = black
            for (int i = 0; i < bits.Length; i++)
                bits[i] = (byte)(Luminance(premultiplied[i], matte) < threshold ? 1 : 0);

            if (compression == TiffCompression.CcittGroup4)
            {
                // The fax encoder gets the whole page, so it is written as a single strip.
                page.RowsPerStrip = height;
                page.Strips = [CcittFaxEncoder.EncodeGroup4(bits, width, height)];
                return page;
            }

            // Packed MSB first; rows are padded to a byte boundary.
            rowBytes = (width + 7) / 8;
            data = new byte[rowBytes * height];
            for (int y = 0; y < height; y++)
            {
                int source = y * width;
                for (int x = 0; x < width; x++)
                    if (bits[source + x] != 0)
                        data[y * rowBytes + (x >> 3)] |= (byte)(0x80 >> (x & 7));
            }
            Split(page, data, rowBytes, compression);
            return page;
        }

        page.BitsPerSample = 8;
        // Predictor is only set where a compressor benefits from small differences; None and
        // PackBits keep raw samples.
        page.Predictor = compression is TiffCompression.Lzw or TiffCompression.Deflate;

        if (mode == TiffColorMode.Grayscale)
        {
            page.SamplesPerPixel = 1;
            // BlackIsZero, so grey values are written as computed luminance with no inversion.
            page.Photometric = 1; // 0 reads as black, 255 as white
            data = new byte[width * height];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)Luminance(premultiplied[i], matte);
        }
        else
        {
            // RGB. When every pixel is opaque the alpha channel is dropped, so
            // plain charts do not grow a fourth sample that claims they are
            // semi-transparent.
            bool opaque = true;
            foreach (uint p in premultiplied)
                if (p < 0xFF00_0000u) { opaque = false; break; }

            page.Photometric = 2;
            page.Alpha = !opaque;
            page.SamplesPerPixel = opaque ? 3 : 4;

            if (opaque)
            {
                // Red, green and blue sit in the low three bytes of each pixel.
                data = new byte[width * height * 3];
                for (int i = 0, j = 0; i < premultiplied.Length; i++, j += 3)
                {
                    uint p = premultiplied[i];
                    data[j] = (byte)p;
                    data[j + 1] = (byte)(p >> 8);
                    data[j + 2] = (byte)(p >> 16);
                }
            }
            else
            {
                // ExtraSamples 2 in Write marks unassociated alpha, so premultiplied pixels are
                // turned into straight RGBA here.
                data = PngEncoder.ToStraightRgba(premultiplied);
            }
        }

        rowBytes = width * page.SamplesPerPixel;

        // Horizontal differencing for LZW and Deflate: each sample is stored as
        // the difference to the same sample of the pixel to its left.
        if (page.Predictor)
        {
            int n = page.SamplesPerPixel;
            for (int row = 0; row < height; row++)
            {
                int start = row * rowBytes;
                // Runs from the right end of the row to the left so each subtraction still sees
                // the original left neighbour; the first pixel of each row stays as is. With n = 3
                // and row bytes 10,12,15,13,... the fourth byte becomes 13 - 10 = 3.
                for (int i = start + rowBytes - 1, end = start + n; i >= end; i--)
                    data[i] -= data[i - n];
            }
        }

        Split(page, data, rowBytes, compression);
        return page;
    }

    private static int CompressionTag(TiffCompression c) => c switch
    {
        TiffCompression.None => 1,
        TiffCompression.CcittGroup4 => 4,
        TiffCompression.Lzw => 5,
        TiffCompression.Deflate => 8,
        TiffCompression.PackBits => 32773,
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, "Unknown TIFF compression."),
    };

    private static int Luminance(uint p, uint matte)
    {
        // a is the transparency left to fill with the matte colour; the pixel is premultiplied, so
        // adding matte * a composites it. An opaque pixel has a = 0 and keeps its colour.
        uint a = 255 - (p >> 24);
        int r = (int)(p & 0xFF) + (int)(((matte >> 16 & 0xFF) * a + 127) / 255);
        int g = (int)((p >> 8) & 0xFF) + (int)(((matte >> 8 & 0xFF) * a + 127) / 255);
        int b = (int)((p >> 16) & 0xFF) + (int)(((matte & 0xFF) * a + 127) / 255);
        // Rec. 601 weights scaled by 1000 with +500 to round; Min keeps the result within a byte
        // if rounding of the matte share pushes a channel over 255.
        return Math.Min(255, (r * 299 + g * 587 + b * 114 + 500) / 1000);
    }

    private static void Split(Page page, byte[] data, int rowBytes, TiffCompression compression)
    {
        // Whole rows per strip, sized to roughly 64 KB of uncompressed data.
        int rowsPerStrip = Math.Max(1, StripBytes / Math.Max(1, rowBytes));
        // Caps at Height so RowsPerStrip never claims more rows than the image has. Example: width
        // 3000 RGB gives rowBytes 9000 and 65536 / 9000 = 7 rows per strip.
        rowsPerStrip = Math.Min(rowsPerStrip, page.Height);
        page.RowsPerStrip = rowsPerStrip;

        int count = (page.Height + rowsPerStrip - 1) / rowsPerStrip;
        page.Strips = new byte[count][];
        for (int s = 0; s < count; s++)
        {
            int at = s * rowsPerStrip * rowBytes;
            // The last strip may hold fewer rows; its length comes from what is left of data.
            var chunk = data.AsSpan(at, Math.Min(rowsPerStrip * rowBytes, data.Length - at));
            page.Strips[s] = compression switch
            {
                TiffCompression.Lzw => Lzw(chunk),
                TiffCompression.Deflate => Deflate(chunk),
                TiffCompression.PackBits => PackBits(chunk, rowBytes),
                _ => chunk.ToArray(),
            };
        }
    }

    public static byte[] Write(IReadOnlyList<Page> pages)
    {
        if (pages.Count == 0)
            throw new ArgumentException("A TIFF file needs at least one page.", nameof(pages));

        byte[] software = System.Text.Encoding.ASCII.GetBytes("PdfPecker\0");

        // Lay out the file first. Image data goes right after the header, then
        // each page's arrays and its IFD follow, all at known offsets.
        long dataAt = 8;
        var ifdOffsets = new long[pages.Count];
        for (int p = 0; p < pages.Count; p++)
        {
            var page = pages[p];
            foreach (byte[] strip in page.Strips)
                dataAt += strip.Length;
            // IFDs and the arrays they point to must start on an even offset.
            dataAt += dataAt & 1; // word alignment

            // Arrays referenced by this page: bits per sample, strip offsets,
            // strip byte counts, X/Y resolution and software name.
            dataAt += ExtraBytes(page, software.Length);

            ifdOffsets[p] = dataAt;
            // An IFD is a 2 byte entry count, 12 bytes per entry and a 4 byte offset to the next
            // IFD.
            dataAt += 2 + TagCount(page, pages.Count > 1) * 12 + 4;
        }

        // Every offset and count is stored as 32 bits, so the whole file must fit below 4 GB.
        if (dataAt > uint.MaxValue)
            throw new NotSupportedException(
                "The TIFF file would be larger than 4 GB, the limit of the format. Use a lower Dpi, compression or fewer pages.");

        var output = new byte[dataAt];
        output[0] = 0x49; output[1] = 0x49; output[2] = 42; // "II*\0"
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(4), (uint)ifdOffsets[0]);

        long at = 8;
        for (int p = 0; p < pages.Count; p++)
        {
            var page = pages[p];

            // Strips.
            var stripOffsets = new long[page.Strips.Length];
            for (int s = 0; s < page.Strips.Length; s++)
            {
                stripOffsets[s] = at;
                page.Strips[s].CopyTo(output, at);
                at += page.Strips[s].Length;
            }
            // Matches the padding in the layout pass so the arrays and IFD land at the planned
            // offsets.
            at += at & 1;

            var tags = new List<(int Tag, int Type, long Count, long Value)>();
            void Short(int tag, int value) => tags.Add((tag, 3, 1, value));
            void Long(int tag, long value) => tags.Add((tag, 4, 1, value));

            if (pages.Count > 1)
            {
                Long(254, 2);                          // NewSubfileType FILETYPE_PAGE
            }
            Long(256, page.Width);
            Long(257, page.Height);

            if (page.SamplesPerPixel == 1)
            {
                Short(258, page.BitsPerSample);
            }
            else
            {
                var bits = new byte[page.SamplesPerPixel * 2];
                for (int i = 0; i < page.SamplesPerPixel; i++)
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(bits.AsSpan(i * 2), (ushort)page.BitsPerSample);
                // Three or four shorts do not fit in the 4 byte value field, so
                // this one points at an array. A count of two fits inline.
                tags.Add((258, 3, page.SamplesPerPixel,
                    page.SamplesPerPixel == 2 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bits) : At(bits)));
            }

            Short(259, page.Compression);
            Short(262, page.Photometric);
            // Values places an array only for more than one strip, which is the case ExtraBytes
            // counts.
            tags.Add((273, 4, stripOffsets.Length, Values(stripOffsets)));
            Short(277, page.SamplesPerPixel);
            Long(278, page.RowsPerStrip);
            tags.Add((279, 4, page.Strips.Length, Values(page.Strips.Select(s => (long)s.Length).ToArray())));
            // Rationals are 8 bytes and never fit inline, which is the fixed 16 bytes in
            // ExtraBytes for X and Y together.
            tags.Add((282, 5, 1, Rational(page.DpiX)));
            tags.Add((283, 5, 1, Rational(page.DpiY)));
            Short(284, 1);                             // PlanarConfiguration chunky
            Short(296, 2);                            // ResolutionUnit Inch

            // Two shorts packed into the value field: the low one is the zero-based page index,
            // the high one the page total.
            tags.Add((297, 3, 2, (uint)(p | pages.Count << 16))); // PageNumber n of pages
            tags.Add((305, 2, software.Length, software.Length <= 4 ? 0 : At(software)));
            if (page.Predictor) Short(317, 2);          // Predictor horizontal differencing
            if (page.Alpha) Short(338, 2);              // ExtraSamples unassociated alpha
            // T6Options 0, with no options; only added for Group 4 pages.
            if (page.Compression == 4) Long(293, 0);    // T6Options

            // Tags must be in ascending order in the IFD.
            tags.Sort((a, b) => a.Tag.CompareTo(b.Tag));

            if (at != ifdOffsets[p])
                throw new InvalidOperationException("TIFF layout mismatch.");

            // Everything the IFD points to has been placed through At before this point, so the
            // entries can refer to known offsets.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan((int)at), (ushort)tags.Count);
            at += 2;
            foreach (var (tag, type, count, value) in tags)
            {
                var entry = output.AsSpan((int)at, 12);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(entry, (ushort)tag);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(entry[2..], (ushort)type);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], (uint)count);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)value);
                at += 12;
            }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan((int)at),
                p + 1 < pages.Count ? (uint)ifdOffsets[p + 1] : 0);
            at += 4;
        }

        return output;

        // Places an array at the running cursor and returns its offset.
        long At(ReadOnlySpan<byte> bytes)
        {
            long offset = at;
            bytes.CopyTo(output.AsSpan((int)at));
            at += bytes.Length + (bytes.Length & 1);
            return offset;
        }

        long Rational(double v)
        {
            Span<byte> bytes = stackalloc byte[8];
            // Stored as a fraction over 100, so 96.5 dpi becomes 9650/100.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)Math.Round(v * 100));
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes[4..], 100);
            return At(bytes);
        }

        // A single value is stored inline; more go into an array.
        long Values(long[] values)
        {
            if (values.Length == 1) return values[0];
            var bytes = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++)
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), (uint)values[i]);
            return At(bytes);
        }
    }

    /// <summary>
    /// Must count exactly the tags Write adds: 15 always, plus the optional ones under the same
    /// conditions.
    /// </summary>
    private static int TagCount(Page p, bool multiPage) =>
        15 + (multiPage ? 1 : 0) + (p.Predictor ? 1 : 0) + (p.Alpha ? 1 : 0) + (p.Compression == 4 ? 1 : 0);

    /// <summary>
    /// Must match the arrays that At places for a page, each padded to an even length.
    /// </summary>
    private static long ExtraBytes(Page p, int softwareLength)
    {
        long even(long n) => n + (n & 1);
        long bytes = 16;
        if (p.SamplesPerPixel > 2)
            bytes += even(p.SamplesPerPixel * 2);
        if (p.Strips.Length > 1)
            bytes += 2 * even(p.Strips.Length * 4);
        if (softwareLength > 4)
            bytes += even(softwareLength);
        return bytes;
    }

    internal static byte[] Lzw(ReadOnlySpan<byte> data)
    {
        // TIFF LZW: MSB first, 256 is the clear code, 257 is end of information,
        // and the dictionary is 4096 entries. The dictionary is a hash table
        // keyed by (prefix << 8) | byte with linear probing.
        var output = new List<byte>(data.Length / 2 + 16);
        ulong held = 0;
        int count = 0, width = 9, nextCode, probe, key, prefix;
        // A slot holds -1 when empty. Keys are at most 20 bits, so a valid key never equals -1.
        var keys = new int[8192];      // -1 empty; dictionary has 4096 codes so this is never over half full
        var values = new short[8192];  // short, not int: codes fit in 12 bits

        void Emit(int code)
        {
            held = (held << width) | (uint)code;
            count += width;
            while (count >= 8)
            {
                count -= 8;
                output.Add((byte)(held >> count));
            }
        }

        // Only the keys are cleared; values are read only where the key matches.
        void Reset() => Array.Fill(keys, -1);

        Reset();
        nextCode = 258;
        Emit(256); // clear code

        if (data.IsEmpty)
        {
            Emit(257);
            return Flush();
        }

        prefix = data[0];
        for (int i = 1; i < data.Length; i++)
        {
            byte b = data[i];
            key = (prefix << 8) | b;
            // Fibonacci hashing: the top 13 bits of the product index the 8192 slots.
            probe = (key * unchecked((int)0x9E3779B1u)) >>> 19;
            while (keys[probe] != -1 && keys[probe] != key)
                probe = (probe + 1) & 8191;

            if (keys[probe] == key)
            {
                // The string with this byte appended is already known, so the match is extended
                // rather than emitted.
                prefix = values[probe];
                continue;
            }

            Emit(prefix);
            keys[probe] = key;
            values[probe] = (short)nextCode++;

            // Clearing at 4094 rather than 4096 keeps the code width at 12 bits, matching readers
            // that grow the width one code early.
            if (nextCode == 4094)
            {
                // The dictionary is full. Clear early and carry on with a fresh
                // one.
                Emit(256);
                Reset();
                nextCode = 258;
                width = 9;
            }
            else if (nextCode > (1 << width) - 1)
            {
                width++;
            }
            prefix = b;
        }

        Emit(prefix);
        nextCode++; // end of information takes the next slot, so the width grows to match
        if (nextCode == 4094)
        {
            Emit(256);
            width = 9;
        }
        else if (nextCode > (1 << width) - 1)
        {
            width++;
        }
        Emit(257); // end of information; Flush() pads the final byte so it is readable
        return Flush();

        byte[] Flush()
        {
            // Moves the remaining bits to the top of the last byte and fills the rest with zeros.
            if (count > 0) output.Add((byte)(held << (8 - count)));
            return output.ToArray();
        }
    }

    private static byte[] Deflate(ReadOnlySpan<byte> data)
    {
        using var output = new MemoryStream(data.Length / 4 + 64);
        // leaveOpen is true so output can still be read after the zlib stream is disposed, which
        // flushes the final block.
        using (var stream = new System.IO.Compression.ZLibStream(output, System.IO.Compression.CompressionLevel.Optimal, true))
            stream.Write(data);
        return output.ToArray();
    }

    private static byte[] PackBits(ReadOnlySpan<byte> data, int rowBytes)
    {
        // Each row is packed separately, as TIFF requires.
        var output = new MemoryStream(data.Length / 2 + 16);

        for (int row = 0; row < data.Length; row += rowBytes)
        {
            var line = data.Slice(row, Math.Min(rowBytes, data.Length - row));
            int i = 0;
            while (i < line.Length)
            {
                int run = 1;
                while (i + run < line.Length && run < 128 && line[i + run] == line[i]) run++;

                // Runs of two or more are written as a repeat of up to 128 bytes with header 1 -
                // run, for example 255 for a run of 2 and 129 for 128.
                if (run >= 2)
                {
                    output.WriteByte((byte)(1 - run));
                    output.WriteByte(line[i]);
                    i += run;
                }
                else
                {
                    int literalStart = i;
                    while (i < line.Length && i - literalStart < 128 &&
                           (i + 1 >= line.Length || line[i + 1] != line[i]))
                        i++;

                    if (i == literalStart) i++; // a literal holds at least one byte
                    // The header holds the literal length minus one, 0 to 127.
                    output.WriteByte((byte)(i - literalStart - 1));
                    output.Write(line.Slice(literalStart, i - literalStart));
                }
            }
        }
        return output.ToArray();
    }
}
