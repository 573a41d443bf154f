using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace PdfPecker.Rendering;

/// <summary>
/// Baseline JPEG compression for rendered RGBA output. 8-bit sample precision and up to
/// four-way subsampling of the chroma planes.
/// </summary>
internal static class JpegEncoder
{
    private const int FixedPointBits = 16;
    private const int FixedPointHalf = 1 << (FixedPointBits - 1);
    private const int ChromaOffset = 128 << FixedPointBits;

    public const int MaxDimension = 65535;

    /// <summary>JPEG is lossy even when cranked to its best quality. From this quality onward the
    /// chroma planes are stored at full resolution, which leaves only the DCT to blame.</summary>
    private const int FullChromaQuality = 90;

    private const int BlockSize = 8;
    private const int BlockLength = BlockSize * BlockSize;

    /// <summary>Destinations of the luma and chroma quantization and Huffman tables.</summary>
    private const int LumaTable = 0;
    private const int ChromaTable = 1;

    /// <summary>Sampling factors packed as horizontal nibble, vertical nibble. YCbCr, 4:4:4 and 4:2:0.</summary>
    private const byte FullSampling = 0x11;
    private const byte HalfChromaSampling = 0x22;

    private enum Marker : byte
    {
        StartOfFrameBaseline = 0xC0,
        DefineHuffmanTable = 0xC4,
        StartOfImage = 0xD8,
        EndOfImage = 0xD9,
        StartOfScan = 0xDA,
        DefineQuantizationTable = 0xDB,
        App0 = 0xE0,
    }

    /// <summary>
    /// Table class in the top nibble of a Huffman table's class-and-destination byte.
    /// </summary>
    private const byte DcClass = 0x00;
    private const byte AcClass = 0x10;

    /// <summary>
    /// Planes with no more block rows than this are transformed on one thread, since threads cost
    /// more than they gain there.
    /// </summary>
    private const int ParallelBlockRows = 32;

    /// <summary>Samples arrive with unsigned range 0 to 255. The transform works on signed
    /// values, so each plane is shifted by half that range first.</summary>
    private const float LevelShift = 128f;

    /// <summary>AC symbols for the end of a block and for a run of sixteen zeros; runs longer
    /// than <see cref="MaxRun"/> need the latter.</summary>
    private const int EndOfBlock = 0x00;
    private const int ZeroRunLength = 0xF0;
    private const int MaxRun = 15;

    /// <summary>
    /// Converts the image to padded Y, Cb and Cr planes; rows beyond the image repeat its last row.
    /// </summary>
    private static Planes ToYCbCr(uint[] pixels, Frame frame, uint matte)
    {
        int lumaStride = frame.LumaWidth;
        int lumaHeight = frame.LumaHeight;

        var y = ArrayPool<byte>.Shared.Rent(lumaStride * lumaHeight);
        var cb = ArrayPool<byte>.Shared.Rent(lumaStride * lumaHeight);
        var cr = ArrayPool<byte>.Shared.Rent(lumaStride * lumaHeight);

        for (int row = 0; row < frame.Height; row++)
        {
            ConvertRow(pixels, row * frame.Width, frame.Width, matte,
                y.AsSpan(row * lumaStride, lumaStride),
                cb.AsSpan(row * lumaStride, lumaStride),
                cr.AsSpan(row * lumaStride, lumaStride));
        }

        // Padding rows copy the last image row in all three planes. Each padding row is exactly
        // one stride long.
        int lastRow = (frame.Height - 1) * lumaStride;
        for (int row = frame.Height; row < lumaHeight; row++)
        {
            y.AsSpan(lastRow, lumaStride).CopyTo(y.AsSpan(row * lumaStride));
            cb.AsSpan(lastRow, lumaStride).CopyTo(cb.AsSpan(row * lumaStride));
            cr.AsSpan(lastRow, lumaStride).CopyTo(cr.AsSpan(row * lumaStride));
        }

        return new Planes(y, cb, cr);
    }

    private static void ConvertRow(uint[] pixels, int source, int width, uint matte,
        Span<byte> y, Span<byte> cb, Span<byte> cr)
    {
        uint previous = 0;
        YCbCr converted = default;

        for (int x = 0; x < width; x++)
        {
            uint pixel = pixels[source + x];
            // Runs of identical pixels reuse the previous conversion. The x == 0 test keeps a
            // stale value from the last row out of the first pixel.
            if (x == 0 || pixel != previous)
            {
                converted = Convert(pixel, matte);
                previous = pixel;
            }

            y[x] = converted.Y;
            cb[x] = converted.Cb;
            cr[x] = converted.Cr;
        }

        // Pads the row out to the plane width with the last pixel's values.
        for (int x = width; x < y.Length; x++)
        {
            y[x] = converted.Y;
            cb[x] = converted.Cb;
            cr[x] = converted.Cr;
        }
    }

    /// <summary>
    /// Full-range BT.601 coefficients in 16:16 fixed point. Adding <see cref="FixedPointHalf"/>
    /// before the shift rounds to nearest rather than flooring. Chroma is biased by
    /// <see cref="ChromaOffset"/> once, so the per-pixel work stays three multiply-adds per channel.
    /// </summary>
    private static YCbCr Convert(uint pixel, uint matte)
    {
        int r = (int)pixel & 0xFF;
        int g = ((int)pixel >>> 8) & 0xFF;
        int b = ((int)pixel >>> 16) & 0xFF;
        int alpha = (int)pixel >>> 24;

        if (alpha != 0xFF)
        {
            int uncovered = 255 - alpha;
            // Math.Min caps each channel at 255 before the conversion, so the fixed-point results
            // stay within a byte.
            r = Math.Min(255, r + OverMatte((int)matte >>> 16 & 0xFF, uncovered));
            g = Math.Min(255, g + OverMatte((int)matte >>> 8 & 0xFF, uncovered));
            b = Math.Min(255, b + OverMatte((int)matte & 0xFF, uncovered));
        }

        // The weights are 0.299, 0.587 and 0.114 times 65536. They sum to 65536, so white maps to
        // luma 255 exactly.
        int luma = (19595 * r + 38470 * g + 7471 * b + FixedPointHalf) >> FixedPointBits;
        // The rounding half is one less here so the extremes stay within a byte. For b = 255,
        // 32768 * 255 + 8388608 + 32767 = 16777215, which shifts down to 255. With the full half
        // it would reach 256, and the byte cast would wrap it to 0.
        int cb = (-11059 * r - 21709 * g + 32768 * b + ChromaOffset + FixedPointHalf - 1) >> FixedPointBits;
        int cr = (32768 * r - 27439 * g - 5329 * b + ChromaOffset + FixedPointHalf - 1) >> FixedPointBits;

        return new YCbCr((byte)luma, (byte)cb, (byte)cr);
    }

    /// <summary>
    /// This scales the matte channel by the uncovered fraction and rounds to nearest. For example,
    /// matte 200 with 128 uncovered gives (25600 + 127) / 255 = 100.
    /// </summary>
    private static int OverMatte(int matteChannel, int uncovered) => (matteChannel * uncovered + 127) / 255;

    /// <summary>2x2 box filter averaging for 4:2:0 chroma.</summary>
    private static byte[] Downsample(byte[] plane, int width, int height)
    {
        int halfWidth = width / 2;
        int halfHeight = height / 2;
        var result = ArrayPool<byte>.Shared.Rent(halfWidth * halfHeight);

        for (int y = 0; y < halfHeight; y++)
        {
            // `width` is the full plane stride, so row 2y and row 2y + 1 form each output row. An
            // even width and height are assumed, which the 16-pixel MCU padding provides.
            int top = 2 * y * width;
            int bottom = top + width;
            int destination = y * halfWidth;

            // Rounds up on alternate columns rather than always, so the averages carry no
            // one-sided bias.
            for (int x = 0, lo = 0; x < halfWidth; x++, lo += 2)
            {
                int hi = lo + 1;
                // The bias alternates between 1 and 2. For a sum of 10, column 0 gives 11 >> 2 = 2
                // and column 1 gives 12 >> 2 = 3.
                int bias = 1 + (x & 1);
                result[destination + x] = (byte)((plane[top + lo] + plane[top + hi]
                    + plane[bottom + lo] + plane[bottom + hi] + bias) >> 2);
            }
        }

        return result;
    }

    /// <summary>
    /// Encodes row-major RGBA8888, premultiplied (red in the low byte, little-endian), into a
    /// baseline JPEG (sequential, Huffman, 8-bit, YCbCr 4:2:0 below quality 90 and
    /// 4:4:4 at or above). Transparency is flattened over <paramref name="matte"/>, XRGB in the
    /// same order, because a baked-in background is exactly what a caller choosing JPEG has opted
    /// into. Huffman tables are optimized per image.
    /// </summary>
    public static byte[] Encode(uint[] pixels, int width, int height, int quality, uint matte)
    {
        if (quality is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(quality), "Quality must be between 1 and 100.");
        if (width > MaxDimension || height > MaxDimension)
            throw new NotSupportedException(
                $"JPEG images are limited to {MaxDimension} pixels in each dimension; lower the Dpi or MaxDimension.");

        // Chroma is halved in each dimension only below FullChromaQuality, so the frame geometry
        // and the sampling factors follow the quality.
        var frame = new Frame(width, height, subsample: quality < FullChromaQuality);
        var lumaQuantization = ScaleTable(StdLuminance, quality);
        var chromaQuantization = ScaleTable(StdChrominance, quality);

        var planes = ToYCbCr(pixels, frame, matte);
        short[]? luma;
        short[]? cb;
        short[]? cr;
        try
        {
            if (frame.Subsample)
                planes.Subsample(frame.LumaWidth, frame.LumaHeight);

            luma = Transform(planes.Y, frame.LumaWidth, frame.LumaHeight, lumaQuantization);
            cb = Transform(planes.Cb, frame.ChromaWidth, frame.ChromaHeight, chromaQuantization);
            cr = Transform(planes.Cr, frame.ChromaWidth, frame.ChromaHeight, chromaQuantization);
        }
        finally
        {
            planes.Return();
        }

        try
        {
            // luma, cb and cr are all assigned by the time this runs, because any failure in the
            // first try leaves Encode before it.
            return Write(new Scan(luma, cb, cr, frame), width, height, frame, lumaQuantization, chromaQuantization);
        }
        finally
        {
            // The encoded bytes have been copied out, so the coefficient arrays go back to the pool.
            ArrayPool<short>.Shared.Return(luma);
            ArrayPool<short>.Shared.Return(cb);
            ArrayPool<short>.Shared.Return(cr);
        }
    }

    /// <summary>
    /// Encodes row-major premultiplied RGBA to a single-component baseline JPEG: the luma plane
    /// only, no chroma at all. Grayscale JPEG carries exactly the luma channel, so alpha is
    /// discarded and transparency flattened over matte white.
    /// </summary>
    public static byte[] EncodeGray(uint[] pixels, int width, int height, int quality)
    {
        if (quality is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(quality), "Quality must be between 1 and 100.");
        if (width > MaxDimension || height > MaxDimension)
            throw new NotSupportedException(
                $"JPEG images are limited to {MaxDimension} pixels in each dimension.");

        var frame = new Frame(width, height, subsample: false);
        var quantization = ScaleTable(StdLuminance, quality);

        var planes = ToYCbCr(pixels, frame, matte: 0xFFFFFF);
        short[] luma;
        try
        {
            luma = Transform(planes.Y, frame.LumaWidth, frame.LumaHeight, quantization);
        }
        finally
        {
            planes.Return();
        }

        try
        {
            return Write(new Scan(luma, null, null, frame), width, height, frame, quantization, chromaQuantization: null);
        }
        finally
        {
            ArrayPool<short>.Shared.Return(luma);
        }
    }

    private static byte[] Write(Scan scan, int width, int height, Frame frame,
        byte[] lumaQuantization, byte[]? chromaQuantization)
    {
        var tables = scan.OptimalTables();
        // The initial size is only a guess at the compressed size. JpegWriter grows past it when
        // needed.
        var output = new JpegWriter(width * height / 4 + 1024);

        output.WriteMarker(Marker.StartOfImage);
        WriteJfifHeader(output);
        int components = chromaQuantization is null ? 1 : 3;

        if (chromaQuantization is null)
            WriteQuantizationTable(output, lumaQuantization);
        else
            WriteQuantizationTables(output, lumaQuantization, chromaQuantization);

        WriteFrameHeader(output, width, height, frame.Subsample, components);
        WriteHuffmanTable(output, LumaTable | DcClass, tables.LumaDc);
        WriteHuffmanTable(output, LumaTable | AcClass, tables.LumaAc);

        if (components == 3)
        {
            WriteHuffmanTable(output, ChromaTable | DcClass, tables.ChromaDc!);
            WriteHuffmanTable(output, ChromaTable | AcClass, tables.ChromaAc!);
        }

        WriteScanHeader(output, components);
        scan.Write(output, tables);
        output.WriteMarker(Marker.EndOfImage);

        return output.ToArray();
    }

    /// <summary>
    /// Scales a standard table by the IJG quality formula, clamped to the 1..255 range baseline
    /// sequential JPEG allows.
    /// </summary>
    private static byte[] ScaleTable(byte[] standard, int quality)
    {
        // Quality 50 keeps the tables as they are (scale 100). Quality 75 halves them (scale 50),
        // and quality 10 multiplies them by five (scale 500). For example, entry 16 at quality 75
        // becomes (16 * 50 + 50) / 100 = 8.
        int scale = quality < 50 ? 5000 / quality : 200 - (quality * 2);
        var table = new byte[BlockLength];

        for (int i = 0; i < BlockLength; i++)
            table[i] = (byte)Math.Clamp((standard[i] * scale + 50) / 100, 1, 255);

        return table;
    }

    private static void WriteJfifHeader(JpegWriter output)
    {
        output.WriteMarker(Marker.App0);
        // The length counts itself. Version 1.1, units 0 with a 1:1 density means only the aspect
        // ratio is stated, and the two final bytes give no thumbnail.
        output.WriteUInt16(16);
        output.Write("JFIF\0"u8);
        output.WriteByte(1);
        output.WriteByte(1);
        output.WriteByte(0);
        output.WriteUInt16(1);
        output.WriteUInt16(1);
        output.WriteByte(0);
        output.WriteByte(0);
    }

    /// <summary>A single DQT segment may carry multiple tables, which a second segment marker would
    /// otherwise pay for.</summary>
    private static void WriteQuantizationTables(JpegWriter output, byte[] luma, byte[] chroma)
    {
        output.WriteMarker(Marker.DefineQuantizationTable);
        // Two tables of 1 + 64 bytes, plus the 2-byte length, give 132.
        output.WriteUInt16(2 + ((1 + BlockLength) * 2));
        WriteQuantizationTable(output, LumaTable, luma);
        WriteQuantizationTable(output, ChromaTable, chroma);
    }

    /// <summary>Grayscale needs only the luma table, so a one-table segment spares the decoder an
    /// unused chroma quantizer.</summary>
    private static void WriteQuantizationTable(JpegWriter output, byte[] luma)
    {
        output.WriteMarker(Marker.DefineQuantizationTable);
        output.WriteUInt16(2 + 1 + BlockLength);
        WriteQuantizationTable(output, LumaTable, luma);
    }

    private static void WriteQuantizationTable(JpegWriter output, int destination, byte[] table)
    {
        output.WriteByte((byte)destination);

        for (int i = 0; i < BlockLength; i++)
            output.WriteByte(table[ZigZag[i]]);
    }

    private static void WriteFrameHeader(JpegWriter output, int width, int height, bool subsample, int components)
    {
        output.WriteMarker(Marker.StartOfFrameBaseline);
        // The length is 8 plus 3 per component: 17 for colour and 11 for gray.
        output.WriteUInt16(8 + (3 * components));
        output.WriteByte(8);
        output.WriteUInt16(height);
        output.WriteUInt16(width);
        output.WriteByte((byte)components);

        WriteFrameComponent(output, id: 1, subsample ? HalfChromaSampling : FullSampling, quantizationTable: LumaTable);

        if (components == 1)
            return;

        WriteFrameComponent(output, id: 2, FullSampling, quantizationTable: ChromaTable);
        WriteFrameComponent(output, id: 3, FullSampling, quantizationTable: ChromaTable);
    }

    private static void WriteFrameComponent(JpegWriter output, byte id, byte sampling, int quantizationTable)
    {
        output.WriteByte(id);
        output.WriteByte(sampling);
        output.WriteByte((byte)quantizationTable);
    }

    private static void WriteHuffmanTable(JpegWriter output, int classAndDestination, HuffmanTable table)
    {
        output.WriteMarker(Marker.DefineHuffmanTable);
        // The length is 2 for the length field, 1 for class and destination, 16 counts, and one
        // byte per listed symbol.
        output.WriteUInt16(2 + 1 + 16 + table.Values.Length);
        output.WriteByte((byte)classAndDestination);

        for (int length = 1; length <= HuffmanTable.MaxCodeLength; length++)
            output.WriteByte(table.Counts[length]);

        output.Write(table.Values);
    }

    private static void WriteScanHeader(JpegWriter output, int components)
    {
        output.WriteMarker(Marker.StartOfScan);
        // The length is 6 plus 2 per component: 12 for colour and 8 for gray.
        output.WriteUInt16(6 + (2 * components));
        output.WriteByte((byte)components);

        WriteScanComponent(output, id: 1, table: LumaTable);

        if (components == 3)
        {
            WriteScanComponent(output, id: 2, table: ChromaTable);
            WriteScanComponent(output, id: 3, table: ChromaTable);
        }

        // Baseline: all coefficients, no successive approximation. The three bytes are the spectral
        // selection start, spectral selection end and successive approximation bit positions.
        output.WriteByte(0x00);
        output.WriteByte(0x3F);
        output.WriteByte(0x00);
    }

    private static void WriteScanComponent(JpegWriter output, byte id, int table)
    {
        output.WriteByte(id);
        // The DC table index goes in the high nibble and the AC table index in the low nibble.
        // Both use the same destination here.
        output.WriteByte((byte)((table << 4) | table));
    }

    /// <summary>
    /// Forward DCT, quantization and zigzag ordering for every block of a plane. The eight-point
    /// transform is the Arai-Agui-Nakajima factorization, whose output scales are folded into the
    /// quantization divisors.
    /// </summary>
    private static short[] Transform(byte[] plane, int width, int height, byte[] quantization)
    {
        float[] divisors = Divisors(quantization);
        int blocksX = width / BlockSize;
        int blockRows = height / BlockSize;
        short[] coefficients = ArrayPool<short>.Shared.Rent(blocksX * blockRows * BlockLength);

        // Each block row writes only its own slice of `coefficients`, and `plane` and `divisors`
        // are only read. The rows can therefore run in any order without locking.
        Parallel.For(0, blockRows,
            new ParallelOptions { MaxDegreeOfParallelism = blockRows > ParallelBlockRows ? Environment.ProcessorCount : 1 },
            blockRow =>
            {
                // Each block-row iteration gets its own scratch block, so parallel rows never
                // share it.
                Span<float> block = stackalloc float[BlockLength];

                for (int column = 0; column < blocksX; column++)
                {
                    int origin = (blockRow * BlockSize * width) + (column * BlockSize);
                    Span<short> output = coefficients.AsSpan((blockRow * blocksX + column) * BlockLength, BlockLength);

                    if (LoadBlock(plane, origin, width, block))
                        TransformBlock(block, divisors, output);
                    else
                        QuantizeFlatBlock(plane[origin], divisors, output);
                }
            });

        return coefficients;
    }

    /// <summary>
    /// Reciprocals of the quantizers multiplied by the row and column output scales and the
    /// transform's gain of eight, in raster order.
    /// </summary>
    private static float[] Divisors(byte[] quantization)
    {
        var result = new float[BlockLength];

        for (int row = 0, i = 0; row < BlockSize; row++)
        {
            for (int column = 0; column < BlockSize; column++, i++)
            {
                // This folds the AAN scales, the gain of eight and the quantizer into one
                // multiplier. For the DC entry with quantizer 16, that is 1 / (16 * 1 * 1 * 8) =
                // 1/128.
                result[i] = (float)(1.0 / (quantization[i] * AanScale[row] * AanScale[column] * 8d));
            }
        }

        return result;
    }

    private static bool LoadBlock(byte[] plane, int origin, int width, Span<float> block)
    {
        byte first = plane[origin];
        bool varied = false;

        for (int v = 0; v < BlockSize; v++)
        {
            var row = plane.AsSpan(origin + (v * width), BlockSize);
            var destination = block.Slice(v * BlockSize, BlockSize);

            for (int u = 0; u < BlockSize; u++)
            {
                byte sample = row[u];
                if (sample != first) varied = true;
                destination[u] = sample - LevelShift;
            }
        }

        return varied;
    }

    /// <summary>
    /// The transform's DC output is the plain sample sum, so a uniform block's AC coefficients are
    /// zero. Quantizing DC alone therefore yields the same block without running the transform.
    /// </summary>
    private static void QuantizeFlatBlock(byte value, float[] divisors, Span<short> output)
    {
        output[1..].Clear();
        // DC is the sum of all 64 level-shifted samples, times the same divisor. For example,
        // value 200 at quantizer 16 gives 72 * 64 / 128 = 36.
        output[0] = (short)MathF.Round((value - LevelShift) * BlockLength * divisors[0]);
    }

    private static void TransformBlock(Span<float> block, float[] divisors, Span<short> output)
    {
        for (int v = 0; v < BlockSize; v++)
        {
            // Rows go first, then columns, and both run in place on the same block.
            Fdct8(block, v * BlockSize, 1);
        }

        for (int u = 0; u < BlockSize; u++)
        {
            Fdct8(block, u, BlockSize);
        }

        for (int i = 0; i < BlockLength; i++)
        {
            int linear = ZigZag[i];
            // Coefficients are written in zigzag order here, so the entropy coder walks them
            // linearly.
            output[i] = (short)MathF.Round(block[linear] * divisors[linear]);
        }
    }

    /// <summary>
    /// One eight-point Arai-Agui-Nakajima transform stage over <c>origin</c>, <c>origin + step</c>,
    /// ... <c>origin + 7 * step</c>. The outputs are left unscaled; <see cref="Divisors"/> applies
    /// the scale factors.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Fdct8(Span<float> d, int origin, int step)
    {
        int p = origin;
        float d0 = d[p];
        float d1 = d[p + step];
        float d2 = d[p + (2 * step)];
        float d3 = d[p + (3 * step)];
        float d4 = d[p + (4 * step)];
        float d5 = d[p + (5 * step)];
        float d6 = d[p + (6 * step)];
        float d7 = d[p + (7 * step)];

        float t0 = d0 + d7;
        float t7 = d0 - d7;
        float t1 = d1 + d6;
        float t6 = d1 - d6;
        float t2 = d2 + d5;
        float t5 = d2 - d5;
        float t3 = d3 + d4;
        float t4 = d3 - d4;

        // Even part.
        float ie0 = t0 + t3;
        float ie3 = t0 - t3;
        float ie1 = t1 + t2;
        float ie2 = t1 - t2;

        d[p] = ie0 + ie1;
        d[p + (4 * step)] = ie0 - ie1;
        // 0.70710677 is cos(pi/4). The odd-part constants that follow are the AAN rotation
        // factors.
        float z1 = (ie2 + ie3) * 0.70710677f;
        d[p + (2 * step)] = ie3 + z1;
        d[p + (6 * step)] = ie3 - z1;

        // Odd part.
        float io0 = t4 + t5;
        float io1 = t5 + t6;
        float io2 = t6 + t7;

        float z5 = (io0 - io2) * 0.38268343f;
        float z2 = (0.5411961f * io0) + z5;
        float z4 = (1.306563f * io2) + z5;
        float z3 = io1 * 0.70710677f;

        float z11 = t7 + z3;
        float z13 = t7 - z3;

        d[p + (5 * step)] = z13 + z2;
        d[p + (3 * step)] = z13 - z2;
        d[p + step] = z11 + z4;
        d[p + (7 * step)] = z11 - z4;
    }

    /// <summary>Natural order of the i-th quantized coefficient.</summary>
    private static readonly byte[] ZigZag =
    [
        0,  1,  8,  16, 9,  2,  3,  10,
        17, 24, 32, 25, 18, 11, 4,  5,
        12, 19, 26, 33, 40, 48, 41, 34,
        27, 20, 13, 6,  7,  14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36,
        29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46,
        53, 60, 61, 54, 47, 55, 62, 63,
    ];

    /// <summary>The example quantization tables from Annex K of the specification.</summary>
    private static readonly byte[] StdLuminance =
    [
        16,  11,  10,  16,  24,  40,  51,  61,
        12,  12,  14,  19,  26,  58,  60,  55,
        14,  13,  16,  24,  40,  57,  69,  56,
        14,  17,  22,  29,  51,  87,  80,  62,
        18,  22,  37,  56,  68, 109, 103,  77,
        24,  35,  55,  64,  81, 104, 113,  92,
        49,  64,  78,  87, 103, 121, 120, 101,
        72,  92,  95,  98, 112, 100, 103,  99,
    ];

    private static readonly byte[] StdChrominance =
    [
        17,  18,  24,  47,  99,  99,  99,  99,
        18,  21,  26,  66,  99,  99,  99,  99,
        24,  26,  56,  99,  99,  99,  99,  99,
        47,  66,  99,  99,  99,  99,  99,  99,
        99,  99,  99,  99,  99,  99,  99,  99,
        99,  99,  99,  99,  99,  99,  99,  99,
        99,  99,  99,  99,  99,  99,  99,  99,
        99,  99,  99,  99,  99,  99,  99,  99,
    ];

    /// <summary>
    /// The transform's output scale factors: 1 for k = 0, sqrt(2) * cos(k*pi/16) otherwise.
    /// </summary>
    private static readonly double[] AanScale =
    [
        1.0,
        1.387039845,
        1.306562965,
        1.175875602,
        1.0,
        0.785694958,
        0.5411961,
        0.275899379,
    ];

    private readonly record struct YCbCr(byte Y, byte Cb, byte Cr);

    /// <summary>
    /// Geometry for a 4:4:4 (luma-width) or 4:2:0 (each dimension halved) scan. MCUs are padded to
    /// the sampling factor.
    /// </summary>
    private readonly struct Frame
    {
        public Frame(int width, int height, bool subsample)
        {
            Width = width;
            Height = height;
            Subsample = subsample;
            // In 4:2:0, an MCU spans 16 luma pixels per side. For example, width 100 gives 7 MCUs,
            // luma width 112 and chroma width 56. In 4:4:4, it gives 13 MCUs and a width of 104.
            int mcuSize = subsample ? 16 : 8;
            McusX = (width + mcuSize - 1) / mcuSize;
            McusY = (height + mcuSize - 1) / mcuSize;
            LumaWidth = McusX * mcuSize;
            LumaHeight = McusY * mcuSize;
            ChromaWidth = subsample ? LumaWidth / 2 : LumaWidth;
            ChromaHeight = subsample ? LumaHeight / 2 : LumaHeight;
        }

        public int Width { get; }

        public int Height { get; }

        public bool Subsample { get; }

        public int McusX { get; }

        public int McusY { get; }

        public int LumaWidth { get; }

        public int LumaHeight { get; }

        public int ChromaWidth { get; }

        public int ChromaHeight { get; }

        public int LumaBlocksPerMcuSide => Subsample ? 2 : 1;
    }

    /// <summary>Owns both passes over the coefficient arrays: counting symbol frequencies
    /// once, then replaying the same walk to emit with the usage-built codebooks.</summary>
    private sealed class Scan
    {
        private const int Y = 0, Cb = 1, Cr = 2;

        private readonly short[][] coefficients;
        private readonly int lumaBlocksX, chromaBlocksX;
        private readonly Frame frame;
        private readonly bool gray;

        public Scan(short[] y, short[]? cb, short[]? cr, Frame frame)
        {
            // The chroma entries hold null only for grayscale, and the gray walk never reaches
            // them.
            coefficients = [y, cb!, cr!];
            gray = cb is null;
            this.frame = frame;
            lumaBlocksX = frame.LumaWidth / BlockSize;
            chromaBlocksX = frame.ChromaWidth / BlockSize;
        }

        public EntropyTables OptimalTables()
        {
            var counter = new SymbolCounter();
            Code(ref counter);

            return gray
                ? new EntropyTables(HuffmanTable.FromFrequencies(counter.LumaDc),
                    HuffmanTable.FromFrequencies(counter.LumaAc), null, null)
                : new EntropyTables(HuffmanTable.FromFrequencies(counter.LumaDc),
                    HuffmanTable.FromFrequencies(counter.LumaAc),
                    HuffmanTable.FromFrequencies(counter.ChromaDc),
                    HuffmanTable.FromFrequencies(counter.ChromaAc));
        }

        public void Write(JpegWriter output, EntropyTables tables)
        {
            var writer = new SymbolWriter(new BitWriter(output), tables);
            Code(ref writer);
            writer.Bits.Flush();
        }

        /// <summary>The one MCU walk both passes replay, so a counter and a writer are built from
        /// the same code by construction rather than by keeping two copies in step.</summary>
        private void Code<TSink>(ref TSink sink) where TSink : struct, ISymbolSink
        {
            // DC predictions start at zero for each component at the start of the scan, and only
            // there.
            Span<int> predictions = stackalloc int[3];
            predictions.Clear();
            int lumaSide = frame.LumaBlocksPerMcuSide;

            for (int mcuRow = 0; mcuRow < frame.McusY; mcuRow++)
            {
                for (int mcuColumn = 0; mcuColumn < frame.McusX; mcuColumn++)
                {
                    for (int v = 0; v < lumaSide; v++)
                    {
                        for (int u = 0; u < lumaSide; u++)
                        {
                            // This is the luma block index in raster order. In 4:2:0, each MCU
                            // covers a 2x2 group of blocks, so for MCU (r, c) the blocks are rows
                            // 2r and 2r + 1, columns 2c and 2c + 1.
                            int block = ((mcuRow * lumaSide + v) * lumaBlocksX) + (mcuColumn * lumaSide) + u;
                            CodeBlock(ref sink, Y, block, ref predictions[Y]);
                        }
                    }

                    if (gray)
                        continue;

                    // The chroma plane has exactly McusX blocks per row in both modes. That is
                    // LumaWidth / 2 / 8 with subsampling and LumaWidth / 8 without. So each MCU
                    // owns exactly one Cb block and one Cr block.
                    int chromaMcu = mcuRow * chromaBlocksX + mcuColumn;
                    CodeBlock(ref sink, Cb, chromaMcu, ref predictions[Cb]);
                    CodeBlock(ref sink, Cr, chromaMcu, ref predictions[Cr]);
                }
            }
        }

        /// <summary>DC is differenced against the component's previous block; one zig-zag walk then
        /// collects the run lengths, which is all the information the symbol and its bits need.</summary>
        private void CodeBlock<TSink>(ref TSink sink, int component, int block, ref int prediction)
            where TSink : struct, ISymbolSink
        {
            var coefficients = this.coefficients[component].AsSpan(block * BlockLength, BlockLength);
            bool luma = component == Y;

            // The DC difference is taken against the previous block of the same component, in MCU
            // order. The stored prediction is the raw DC, not the difference.
            int dc = coefficients[0] - prediction;
            prediction = coefficients[0];
            sink.Dc(luma, BitLength(dc), dc);

            int run = 0;
            for (int i = 1; i < BlockLength; i++)
            {
                int value = coefficients[i];
                if (value == 0)
                {
                    run++;
                    continue;
                }

                // Runs of sixteen zeros code as ZRL rather than overflowing the four run bits.
                while (run > MaxRun)
                {
                    sink.Ac(luma, ZeroRunLength, size: 0, value: 0);
                    run -= MaxRun + 1;
                }

                int size = BitLength(value);
                sink.Ac(luma, (run << 4) | size, size, value);
                run = 0;
            }

            // EOB is sent only when the block ends in zeros. When coefficient 63 is non-zero, the
            // block ends without it.
            if (run > 0)
                sink.Ac(luma, EndOfBlock, size: 0, value: 0);
        }

        /// <summary>Category among 0..11, the magnitude bit count of a coefficient.</summary>
        private static int BitLength(int value) => 32 - BitOperations.LeadingZeroCount((uint)Math.Abs(value));
    }

    /// <summary>Growable byte buffer for the JPEG stream, with big-endian 16-bit fields and
    /// markers.</summary>
    private sealed class JpegWriter
    {
        private const int MinCapacity = 4096;
        private byte[] buffer;
        private int length;

        /// <summary>
        /// Small images still get at least MinCapacity, so the headers alone never force early
        /// resizes.
        /// </summary>
        public JpegWriter(int capacity) => buffer = new byte[Math.Max(capacity, MinCapacity)];

        public void WriteByte(byte value)
        {
            // Doubling keeps appends amortized constant.
            if (length == buffer.Length)
                Array.Resize(ref buffer, buffer.Length * 2);

            buffer[length++] = value;
        }

        public void WriteUInt16(int value)
        {
            WriteByte((byte)(value >> 8));
            WriteByte((byte)value);
        }

        public void WriteMarker(Marker marker)
        {
            WriteByte(0xFF);
            WriteByte((byte)marker);
        }

        public void Write(ReadOnlySpan<byte> bytes)
        {
            foreach (byte value in bytes)
                WriteByte(value);
        }

        public byte[] ToArray() => buffer.AsSpan(0, length).ToArray();
    }

    /// <summary>MSB-first bit packing with the JPEG 0xFF-stuffing rule.</summary>
    private sealed class BitWriter
    {
        private JpegWriter output;
        private ulong accumulator;
        private int count;

        public BitWriter(JpegWriter output) => this.output = output;

        public void Write(uint code, int size)
        {
            // Codes are at most 16 bits and magnitudes at most 11 bits. Fewer than 8 bits are ever
            // left over, so at most 34 meaningful bits are held. Bits above that shift out of the
            // ulong, and the byte cast only reads the low bits anyway.
            accumulator = (accumulator << size) | code;
            count += size;

            while (count >= 8)
            {
                count -= 8;
                byte value = (byte)(accumulator >> count);
                output.WriteByte(value);
                // A 0xFF byte in entropy-coded data is followed by a stuffed 0x00, so a decoder
                // does not read it as a marker.
                if (value == 0xFF)
                    output.WriteByte(0x00);
            }
        }

        /// <summary>Pads the final partial byte with one-bits, the reference encoder's convention.</summary>
        public void Flush()
        {
            // This writes the 8 - count bits needed to finish the byte, all ones. For example,
            // with count 3, five one-bits (0x1F) are written.
            if (count > 0)
                Write((1u << (8 - count)) - 1, 8 - count);
        }
    }

    /// <summary>Receives the symbols of the MCU walk, so the counting and the
    /// emitting pass visit the same symbols in the same order.</summary>
    private interface ISymbolSink
    {
        void Dc(bool luma, int size, int difference);

        /// <summary><paramref name="value"/> carries the raw coefficient for the magnitude bits.</summary>
        void Ac(bool luma, int symbol, int size, int value);
    }

    /// <summary>Pure: only records frequencies.</summary>
    private struct SymbolCounter : ISymbolSink
    {
        public readonly long[] LumaDc = new long[HuffmanTable.FrequencyCount];
        public readonly long[] LumaAc = new long[HuffmanTable.FrequencyCount];
        public readonly long[] ChromaDc = new long[HuffmanTable.FrequencyCount];
        public readonly long[] ChromaAc = new long[HuffmanTable.FrequencyCount];

        public SymbolCounter()
        {
        }

        /// <summary>
        /// DC symbols are the size category alone, so only indices 0 to 11 are ever counted.
        /// </summary>
        public readonly void Dc(bool luma, int size, int difference)
            => (luma ? LumaDc : ChromaDc)[size]++;

        public readonly void Ac(bool luma, int symbol, int size, int value)
            => (luma ? LumaAc : ChromaAc)[symbol]++;
    }

    /// <summary>Extra bits of a symbol carry the JPEG magnitude-category convention: the
    /// difference or coefficient as-is when non-negative, its decrement's low bits otherwise.</summary>
    private readonly struct SymbolWriter : ISymbolSink
    {
        private readonly EntropyTables tables;

        public SymbolWriter(BitWriter bits, EntropyTables tables)
        {
            this.tables = tables;
            Bits = bits;
        }

        public BitWriter Bits { get; }

        public void Dc(bool luma, int size, int difference)
        {
            var table = luma ? tables.LumaDc : tables.ChromaDc!;
            Bits.Write(table.Code[size], table.Size[size]);

            if (size > 0)
                Bits.Write(Magnitude(difference, size), size);
        }

        public void Ac(bool luma, int symbol, int size, int value)
        {
            var table = luma ? tables.LumaAc : tables.ChromaAc!;
            Bits.Write(table.Code[symbol], table.Size[symbol]);

            if (size > 0)
                Bits.Write(Magnitude(value, size), size);
        }

        /// <summary>
        /// Negative values are coded as value - 1, keeping only the low size bits. For example, -3
        /// with size 2 gives -4, whose low bits are 00. The value 3 gives 11, so the leading bit
        /// tells the sign.
        /// </summary>
        private static uint Magnitude(int value, int size)
            => unchecked((uint)(value < 0 ? value - 1 : value)) & ((1u << size) - 1);
    }

    /// <summary>The Huffman tables of one scan; the chroma pair is absent for grayscale.</summary>
    private sealed record EntropyTables(HuffmanTable LumaDc, HuffmanTable LumaAc,
        HuffmanTable? ChromaDc, HuffmanTable? ChromaAc);

    /// <summary>Symbol frequencies in, a baseline-valid Huffman code out, in the DHT segment's
    /// own shape: a 16-entry code-length-indexed count array plus the symbols in code order.</summary>
    private sealed class HuffmanTable
    {
        /// <summary>DHT listing constraint: no code exceeds 16 bits.</summary>
        public const int MaxCodeLength = 16;

        /// <summary>Every byte symbol plus the reserved symbol 256, which keeps any real code from
        /// being all ones.</summary>
        public const int FrequencyCount = 257;
        private const int ReservedSymbol = 256;

        /// <summary>Longest code length counted before the 16-bit limit is applied.</summary>
        private const int MaxUnlimitedLength = 32;

        /// <summary>Builds a length-limited Huffman code from symbol frequencies (Annex K).</summary>
        public static HuffmanTable FromFrequencies(long[] frequencies)
        {
            var codeSize = CodeSizes(frequencies);
            var counts = CountsByLength(codeSize);

            var table = new HuffmanTable();
            for (int i = 1; i <= MaxCodeLength; i++)
                table.Counts[i] = (byte)counts[i];

            table.Values = SymbolsByCodeSize(codeSize);
            table.AssignCanonicalCodes();
            return table;
        }

        /// <summary>Huffman tree construction (Annex K Figure K.1), codeSize[i] being symbol i's
        /// code length.</summary>
        private static int[] CodeSizes(long[] frequencies)
        {
            var frequency = (long[])frequencies.Clone();
            // The reserved symbol always gets frequency 1. It takes part in the tree, but it is
            // never listed or written.
            frequency[ReservedSymbol] = 1;

            // With no real symbol counted, symbol 0 gets a frequency so the table still holds one
            // listed code. The DHT segment is then never empty.
            if (frequency.AsSpan(0, ReservedSymbol).IndexOfAnyExcept(0L) < 0)
                frequency[0] = 1;

            var codeSize = new int[FrequencyCount];
            var others = new int[FrequencyCount];
            Array.Fill(others, -1);

            while (true)
            {
                int smallest = -1, second = -1;
                long smallestFrequency = long.MaxValue, secondFrequency = long.MaxValue;

                // The `<=` makes the last index win among equal frequencies. This is the tie rule
                // of Figure K.1.
                for (int i = 0; i < FrequencyCount; i++)
                    if (frequency[i] != 0 && frequency[i] <= smallestFrequency)
                    {
                        smallestFrequency = frequency[i];
                        smallest = i;
                    }

                // This is the second-smallest frequency, excluding the node just found, with the
                // same tie rule.
                for (int i = 0; i < FrequencyCount; i++)
                    if (frequency[i] != 0 && frequency[i] <= secondFrequency && i != smallest)
                    {
                        secondFrequency = frequency[i];
                        second = i;
                    }

                // Only one node with a non-zero frequency is left, so the tree is complete.
                if (second < 0) break;

                // The merged node keeps the smaller index and carries the combined frequency. The
                // other node is retired by zeroing its frequency.
                frequency[smallest] += frequency[second];
                frequency[second] = 0;

                // Every symbol chained behind the smallest node moves one level deeper. `others`
                // links the members of a merged node into a list ending at -1.
                codeSize[smallest]++;
                while (others[smallest] >= 0)
                {
                    smallest = others[smallest];
                    codeSize[smallest]++;
                }

                // This appends the second node's chain to the tail of the smallest node's chain.
                // The next merge then deepens both chains together.
                others[smallest] = second;
                codeSize[second]++;
                while (others[second] >= 0)
                {
                    second = others[second];
                    codeSize[second]++;
                }
            }

            return codeSize;
        }

        /// <summary>Counts the codes of each length and limits them to 16 bits (Annex K
        /// Figure K.3), then removes the reserved symbol's code from the longest length.</summary>
        private static int[] CountsByLength(int[] codeSize)
        {
            var bits = new int[MaxUnlimitedLength + 1];

            foreach (int length in codeSize)
                if (length > 0)
                    bits[length]++;

            // Length limiting follows Annex K Figure K.3. Each pass takes two codes at length i
            // and one code at a shorter length j. One of the pair moves up to i - 1, and the code
            // at j splits into two codes at j + 1, so the code stays complete. For example,
            // bits[18] = 2 and bits[15] = 1 become bits[17] = 1, bits[16] = 2 and bits[15] = 0.
            for (int i = MaxUnlimitedLength; i > MaxCodeLength; i--)
            {
                while (bits[i] > 0)
                {
                    // Codes at length i come in pairs, so j starts two below i. It walks down to
                    // the nearest length that still has a code to split.
                    int j = i - 2;
                    while (bits[j] == 0)
                        j--;

                    bits[i] -= 2;
                    bits[i - 1]++;
                    bits[j + 1] += 2;
                    bits[j]--;
                }
            }

            // Symbol 256 has frequency 1 and the highest index, so it always sorts last at the
            // longest length. Removing one code there drops the all-ones code that symbol held, so
            // no real symbol is left with an all-ones code.
            int longest = MaxCodeLength;
            while (bits[longest] == 0)
                longest--;
            bits[longest]--;

            return bits;
        }

        /// <summary>The DHT segment's symbol list: symbols ordered by code length, ascending
        /// within a length.</summary>
        private static byte[] SymbolsByCodeSize(int[] codeSize)
        {
            int codedSymbols = 0;
            for (int i = 0; i < ReservedSymbol; i++)
                if (codeSize[i] > 0)
                    codedSymbols++;

            var values = new byte[codedSymbols];
            int ordinal = 0;
            // Symbols are ordered by their unlimited length, ascending index within a length.
            // Length limiting keeps that order, so the list still lines up with the limited
            // Counts. Symbol 256 is left out, matching the code removed in CountsByLength.
            for (int length = 1; length <= MaxUnlimitedLength; length++)
                for (int i = 0; i < ReservedSymbol; i++)
                    if (codeSize[i] == length)
                        values[ordinal++] = (byte)i;

            return values;
        }

        /// <summary>Canonical code assignment (Annex C): codes count upward and double on each
        /// length change, in symbol-list order, matching the table's own DHT serialization.</summary>
        private void AssignCanonicalCodes()
        {
            // Canonical codes are built here. Codes count upward within a length and shift left by
            // one when the length grows. For example, counts of 0, 2, 1 give the codes 00, 01 and
            // 100.
            uint code = 0;
            int ordinal = 0;

            for (int length = 1; length <= MaxCodeLength; length++)
            {
                // Values and Counts describe the same symbol order, so ordinal walks Values
                // exactly once.
                for (int i = 0; i < Counts[length]; i++)
                {
                    Code[Values[ordinal]] = code++;
                    Size[Values[ordinal]] = (byte)length;
                    ordinal++;
                }

                code <<= 1;
            }
        }

        /// <summary>DHT counts, index 1..16.</summary>
        public readonly byte[] Counts = new byte[MaxCodeLength + 1];

        /// <summary>DHT symbols in code order.</summary>
        public byte[] Values { get; private set; } = [];

        /// <summary>Symbol to canonical code.</summary>
        public readonly uint[] Code = new uint[256];

        /// <summary>Symbol to code length, 0 for symbols without a code.</summary>
        public readonly byte[] Size = new byte[256];
    }

    /// <summary>
    /// The Y, Cb and Cr planes, rented from the pool. Subsample replaces the chroma planes with
    /// their downsampled versions and returns the originals.
    /// </summary>
    private sealed class Planes
    {
        public Planes(byte[] y, byte[] cb, byte[] cr)
        {
            Y = y;
            Cb = cb;
            Cr = cr;
        }

        public byte[] Y { get; }

        public byte[] Cb { get; private set; }

        public byte[] Cr { get; private set; }

        public void Subsample(int width, int height)
        {
            var luma = Cb;
            // Downsample rents a fresh quarter-size array. The full-size original goes back to the
            // pool only after the property points at its replacement, so Return later never sees
            // an array twice.
            Cb = Downsample(luma, width, height);
            ArrayPool<byte>.Shared.Return(luma);

            var chroma = Cr;
            Cr = Downsample(chroma, width, height);
            ArrayPool<byte>.Shared.Return(chroma);
        }

        public void Return()
        {
            ArrayPool<byte>.Shared.Return(Y);
            ArrayPool<byte>.Shared.Return(Cb);
            ArrayPool<byte>.Shared.Return(Cr);
        }
    }
}
