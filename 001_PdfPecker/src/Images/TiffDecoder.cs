using System.IO.Compression;
using PdfPecker.Rendering.Content;
using PdfPecker.Rendering.Images;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Images;

/// <summary>
/// Decodes Tagged Image File Format images into PDF images. The directory hands us the tags; reading the chunks,
/// decompressing them, undoing predictors and converting colors lives here.
/// </summary>
internal static class TiffDecoder
{
    // Compression.
    const int CompressionNone = 1;
    const int CompressionCcittRle = 2;
    const int CompressionCcittGroup3 = 3;
    const int CompressionCcittGroup4 = 4;
    const int CompressionLzw = 5;
    const int CompressionJpeg = 7;
    const int CompressionDeflate = 8;
    const int CompressionPackBits = 32773;
    const int CompressionLegacyDeflate = 32946;

    // Photometric interpretation.
    const int WhiteIsZero = 0, BlackIsZero = 1, Rgb = 2, Palette = 3, Cmyk = 5, YCbCr = 6;

    // Planar configuration and fill order.
    const int PlanarSeparate = 2;
    const int FillOrderLeastSignificantBitFirst = 2;

    // Predictors, extra-sample kinds and T.4 options.
    const int PredictorHorizontal = 2, PredictorFloatingPoint = 3;
    const int AssociatedAlpha = 1, UnassociatedAlpha = 2;
    const int T4TwoDimensional = 1;

    // Tiles are sized in multiples of sixteen pixels.
    const int TileAlignment = 16;

    // Decompression bombs are recognised from how much work the decoder would do for the output: LZW and Deflate shrink
    // highly redundant data a thousandfold, so anything that claims far more than that is refused before it is allocated.
    const long MaxExpansion = 2000, LargeImagePixels = 4L << 20;

    public static bool IsTiff(ReadOnlySpan<byte> data)
        => data.Length >= 8 && (data[..4].SequenceEqual("II*\0"u8) || data[..4].SequenceEqual("MM\0*"u8));

    /// <summary>Returns null for files that are not TIFF, use a layout we cannot render, or exceed <paramref name="maxPixels"/>.</summary>
    public static PdfImage? Decode(byte[] data, long maxPixels, int page = 0)
    {
        if (!IsTiff(data))
        {
            return null;
        }

        var directory = TiffDirectory.Read(data, page);
        if (directory == null
            || !TryReadFormat(directory, maxPixels, out var format)
            || !TryReadChunkLayout(directory, format, data.Length, maxPixels, out var layout))
        {
            return null;
        }

        var planes = DecodePlanes(data, directory, format, layout, out bool decodedYCbCr);
        if (planes == null)
        {
            return null;
        }

        // The JPEG decoder has already turned YCbCr samples into RGB.
        int photometric = decodedYCbCr ? Rgb : format.Photometric;
        int width = format.Width, height = format.Height;
        // One-bit gray is passed through packed, without being expanded to 8 bits per pixel.
        bool oneBit = format.BitsPerSample == 1 && format.SamplesPerPixel == 1 && photometric is WhiteIsZero or BlackIsZero;
        if (oneBit)
        {
            return new PdfImage
            {
                Width = width,
                Height = height,
                ColorSpace = "/DeviceGray",
                BitsPerComponent = 1,
                Data = PdfImage.Deflate(planes![0], CompressionLevel.Fastest),
                // White-is-zero is inverted through the decode array.
                Decode = photometric == WhiteIsZero ? "[1 0]" : null
            };
        }

        byte[]? palette = null;
        if (photometric == Palette && (palette = ReadPalette(directory, format.BitsPerSample)) == null)
        {
            return null;
        }

        var samples = new SampleReader(planes!, format.Planar, format.SamplesPerPixel, format.BitsPerSample, layout.PlaneRowBytes, directory.LittleEndian);
        // The alpha buffer is filled while the colors are converted.
        byte[]? alpha = format.Alpha ? new byte[width * height] : null;

        // Gray images stay in DeviceGray; every other photometric is converted to RGB.
        return photometric is WhiteIsZero or BlackIsZero
            ? ToGray(samples, width, height, whiteIsZero: photometric == WhiteIsZero, alpha, format.Premultiplied)
            : ToRgb(samples, width, height, photometric, palette, format.Colors, alpha, format.Premultiplied);
    }

    readonly record struct ImageFormat(
        int Width, int Height, int SamplesPerPixel, int BitsPerSample, int Compression, int Photometric,
        bool Planar, int Predictor, bool ReverseBits, int Colors, bool Alpha, bool Premultiplied);

    #region Layout

    /// <summary>Reads and validates the entries that describe how the samples are laid out and combined.</summary>
    static bool TryReadFormat(TiffDirectory directory, long maxPixels, out ImageFormat format)
    {
        format = default;

        long width = directory.Single(TiffTag.ImageWidth);
        long height = directory.Single(TiffTag.ImageLength);
        // Width times height is checked only after both are known positive and no larger than
        // int.MaxValue, so the product fits in a long.
        if (width <= 0 || height <= 0 || width > int.MaxValue || height > int.MaxValue || width * height > maxPixels)
        {
            return false;
        }

        // BitsPerSample lists a depth for every sample; only images whose samples all share one depth are supported.
        int colors = (int)directory.Single(TiffTag.SamplesPerPixel, 1);
        var bitsPerSample = directory.Values(TiffTag.BitsPerSample);
        int bitsPerSampleValue = bitsPerSample.Length > 0 ? (int)bitsPerSample[0] : 1;
        // Without a photometric tag, three or more samples are read as RGB and fewer as
        // black-is-zero gray.
        int photometric = (int)directory.Single(TiffTag.PhotometricInterpretation, colors >= 3 ? Rgb : BlackIsZero);
        bool planar = directory.Single(TiffTag.PlanarConfiguration, 1) == PlanarSeparate;
        int predictor = (int)directory.Single(TiffTag.Predictor, 1);
        int sampleFormat = (int)directory.Single(TiffTag.SampleFormat, 1);
        int compressionValue = (int)directory.Single(TiffTag.Compression, CompressionNone);
        bool reverseBits = directory.Single(TiffTag.FillOrder, 1) == FillOrderLeastSignificantBitFirst;

        if (colors is < 1 or > 8
            || bitsPerSampleValue is not (1 or 2 or 4 or 8 or 16)
            || sampleFormat is not (1 or 2 or 4))
        {
            return false;
        }

        if (bitsPerSample.Any(b => b != bitsPerSampleValue))
        {
            return false;
        }

        int expectedColors = photometric switch
        {
            Palette or WhiteIsZero or BlackIsZero => 1,
            Rgb or YCbCr => 3,
            Cmyk => 4,
            _ => -1
        };
        // Extra samples beyond the expected colors are allowed; only the first of them can be
        // alpha.
        if (expectedColors < 0 || colors < expectedColors)
        {
            return false;
        }

        // YCbCr only works with JPEG, whose decoder already produces RGB.
        if (photometric == YCbCr && compressionValue != CompressionJpeg)
        {
            return false;
        }

        // The first extra sample, when it is alpha, tells whether the colors were premultiplied by it.
        var extraSamples = directory.Values(TiffTag.ExtraSamples);
        // Pattern precedence groups the "is" test with extraSamples[0], so alpha needs both extra
        // samples and a listed alpha kind.
        bool alpha = colors > expectedColors && extraSamples.Length > 0 && extraSamples[0] is AssociatedAlpha or UnassociatedAlpha;
        bool premultiplied = alpha && extraSamples[0] == AssociatedAlpha;

        format = new ImageFormat(
            (int)width, (int)height, colors, bitsPerSampleValue, compressionValue, photometric,
            planar, predictor, reverseBits, expectedColors, alpha, premultiplied);
        return true;
    }

    /// <summary>Reads and validates the chunk geometry, and bounds how much memory reading them can take.</summary>
    static bool TryReadChunkLayout(
        TiffDirectory directory, in ImageFormat format, int fileLength, long maxPixels, out ChunkLayout layout)
    {
        layout = default;

        int width = format.Width, height = format.Height, bits = format.BitsPerSample;

        // The two layouts differ only in nomenclature: a tiled TIFF is laid out as a grid of smaller images the way a
        // strip TIFF is a stack of full-width bands, so from here on the code treats both as a grid of rectangles.
        bool tiled = directory.Contains(TiffTag.TileWidth);
        int chunkWidth = tiled ? (int)directory.Single(TiffTag.TileWidth) : width;
        int chunkHeight = tiled
            ? (int)directory.Single(TiffTag.TileLength)
            : (int)Math.Clamp(directory.Single(TiffTag.RowsPerStrip, height), 1, height);

        if (chunkWidth <= 0 || chunkHeight <= 0 || (long)chunkWidth * chunkHeight > maxPixels)
        {
            return false;
        }

        // A tile larger than the image rounded up to whole tile sizes cannot belong to this image.
        if (tiled && (chunkWidth > AlignToTile(width) || chunkHeight > AlignToTile(height)))
        {
            return false;
        }

        var offsets = directory.Values(tiled ? TiffTag.TileOffsets : TiffTag.StripOffsets);
        var byteCounts = directory.Values(tiled ? TiffTag.TileByteCounts : TiffTag.StripByteCounts);

        int across = (width + chunkWidth - 1) / chunkWidth;
        int down = (height + chunkHeight - 1) / chunkHeight;
        int planes = format.Planar ? format.SamplesPerPixel : 1;
        int perChunk = format.Planar ? 1 : format.SamplesPerPixel;
        // Byte counts may be shorter than the offsets and are filled in while reading, but every
        // chunk needs an offset.
        if (offsets.Length < (long)across * down * planes)
        {
            return false;
        }

        // Plane rows are padded to whole bytes, e.g. width 10 at 1 bit with one sample takes
        // (10+7)/8 = 2 bytes.
        long planeRowBytes = ((long)width * perChunk * bits + 7) / 8;
        long totalBytes = planeRowBytes * height * planes;
        if (totalBytes > int.MaxValue)
        {
            return false;
        }

        // A large image that would decompress to far more than the whole file could expand to was never produced by a
        // real encoder: it is the tell-tale of a run-length code repeated until memory runs out.
        if ((long)width * height > LargeImagePixels && totalBytes > fileLength * MaxExpansion)
        {
            return false;
        }

        // The chunks, rounded up to whole bytes per row, may take at most four times the image aligned to whole tile
        // sizes.
        long alignedRowBytes = (AlignToTile(width) * perChunk * bits + 7) / 8;
        long decodeBytes = alignedRowBytes * AlignToTile(height) * planes;
        long chunkRowBytes = ((long)chunkWidth * perChunk * bits + 7) / 8;
        long imageBytes = chunkRowBytes * chunkHeight * across * down * planes;
        // Chunks much larger than the image would waste memory on padding, e.g. huge strips over a
        // tiny image.
        if (imageBytes > 4 * decodeBytes)
        {
            return false;
        }

        // Bounds the compressed bytes the chunks may read in total, so that overlapping chunks cannot be read without end.
        long byteBudget = fileLength + 4 * imageBytes;

        layout = new ChunkLayout(chunkWidth, chunkHeight, across, down, planes, perChunk, (int)chunkRowBytes, planeRowBytes, offsets, byteCounts, byteBudget);
        return true;
    }

    /// <summary>Rounds a size up to a multiple of sixteen pixels, the unit TIFF tile dimensions come in.</summary>
    static long AlignToTile(int size) => (size + TileAlignment - 1L) / TileAlignment * TileAlignment;

    readonly record struct ChunkLayout(
        int Width, int Height, int Across, int Down, int Planes, int SamplesPerChunk,
        int RowBytes, long PlaneRowBytes, long[] Offsets, long[] ByteCounts, long ReadBudget);

    #endregion

    #region Chunks

    static byte[][]? DecodePlanes(byte[] data, TiffDirectory directory, in ImageFormat format, in ChunkLayout layout, out bool decodedYCbCr)
    {
        decodedYCbCr = false;
        var planes = new byte[layout.Planes][];
        for (int i = 0; i < planes.Length; i++)
        {
            planes[i] = new byte[layout.PlaneRowBytes * format.Height];
        }

        // JPEG chunks may leave their tables out and share the ones stored in the directory.
        byte[]? jpegTables = format.Compression == CompressionJpeg ? directory.Bytes(TiffTag.JpegTables) : null;

        long budget = layout.ReadBudget;
        for (int plane = 0; plane < layout.Planes; plane++)
        {
            for (int down = 0; down < layout.Down; down++)
            {
                for (int across = 0; across < layout.Across; across++)
                {
                    // Chunks are stored plane by plane, then row by row, then column by column,
                    // e.g. plane 1 of a 3 by 2 grid begins at index 6.
                    int index = (plane * layout.Down + down) * layout.Across + across;
                    long offset = layout.Offsets[index];
                    // With no byte count for a chunk, it is taken to run to the end of the file
                    // and is clipped below.
                    long count = index < layout.ByteCounts.Length ? layout.ByteCounts[index] : data.Length - offset;
                    // An offset of zero or outside the file marks a chunk with no data, which is
                    // left as zero bytes.
                    if (offset <= 0 || offset >= data.Length)
                    {
                        continue; // Sparse chunk; already zero.
                    }

                    count = Math.Min(count, data.Length - offset);
                    // Every chunk read is charged to the shared budget, so chunks that point at
                    // the same bytes over and over still run out.
                    if ((budget -= Math.Max(count, 0)) < 0)
                    {
                        return null;
                    }

                    var compressed = data.AsSpan((int)offset, (int)count).ToArray();
                    var chunk = DecompressChunk(compressed, directory, format, layout, jpegTables, ref decodedYCbCr);
                    if (chunk == null || !TryUndoPredictor(chunk, format, layout, directory.LittleEndian))
                    {
                        return null;
                    }

                    CopyIntoPlane(chunk, planes[plane], format, layout, across, down);
                }
            }
        }
        return planes;
    }

    static byte[]? DecompressChunk(
        byte[] compressed, TiffDirectory directory, in ImageFormat format, in ChunkLayout layout,
        byte[]? jpegTables, ref bool decodedYCbCr)
    {
        int expected = layout.RowBytes * layout.Height;
        return format.Compression switch
        {
            CompressionNone => compressed,
            CompressionLzw => compressed is [0x00, { } second, ..] && (second & 1) != 0
                ? null // Old-style LZW, written least significant bit first, is not supported.
                : Filters.Lzw(compressed, earlyChange: true, expected),
            CompressionDeflate or CompressionLegacyDeflate => TiffCodecs.Inflate(compressed, expected),
            CompressionPackBits => TiffCodecs.UnpackBits(compressed, expected),
            CompressionCcittRle or CompressionCcittGroup3 or CompressionCcittGroup4 => DecodeFax(compressed, directory, format, layout),
            CompressionJpeg => DecodeJpeg(compressed, format, layout, jpegTables, expected, ref decodedYCbCr),
            _ => null
        };
    }

    /// <summary>
    /// Decodes the CCITT fax codings, which apply only to one-bit images with a single sample per chunk.
    /// TIFF stores rows individually byte-aligned, whereas CCITT codings may straddle row boundaries.
    /// </summary>
    static byte[]? DecodeFax(byte[] compressed, TiffDirectory directory, in ImageFormat format, in ChunkLayout layout)
    {
        if (format.BitsPerSample != 1 || layout.SamplesPerChunk != 1)
        {
            return null;
        }

        if (format.ReverseBits)
        {
            // The fax decoder reads bits most significant first, so reversed fill order is flipped
            // in place first.
            TiffCodecs.ReverseBitOrder(compressed);
        }

        int k = format.Compression switch
        {
            CompressionCcittGroup3 => (directory.Single(TiffTag.T4Options) & T4TwoDimensional) != 0 ? 1 : 0,
            CompressionCcittGroup4 => -1,
            _ => 0
        };
        // A k of -1 selects Group 4, 0 one-dimensional Group 3 and 1 two-dimensional Group 3; the
        // run-length flag marks modified Huffman, whose rows start on byte boundaries.
        return CcittFaxDecoder.Decode(compressed, k, layout.Width, layout.Height, format.Compression == CompressionCcittRle, byteAlign: true);
    }

    /// <summary>Decodes an 8-bit JPEG chunk, converting YCbCr to RGB when the photometric asks for it.</summary>
    static byte[]? DecodeJpeg(byte[] compressed, in ImageFormat format, in ChunkLayout layout, byte[]? jpegTables, int expected, ref bool decodedYCbCr)
    {
        if (format.BitsPerSample != 8)
        {
            return null;
        }

        // The chunk references the file's shared tables rather than embedding its own copies, so they are spliced in
        // between the start-of-image marker and the chunk's own data.
        var stream = compressed;
        // Tables of four bytes or fewer carry nothing between SOI and EOI, and a chunk of two
        // bytes or fewer has no data after its SOI, so the stream is used as it stands.
        if (jpegTables is { Length: > 4 } && compressed.Length > 2)
        {
            // The result holds the two-byte SOI, the tables without their own SOI and EOI, and the
            // chunk without its SOI, e.g. tables of 70 bytes and a chunk of 1000 give 2 + 66 + 998
            // = 1066 bytes.
            stream = new byte[2 + jpegTables.Length - 4 + compressed.Length - 2];
            stream[0] = 0xFF;
            stream[1] = 0xD8; // SOI, which is stripped from both parts
            jpegTables.AsSpan(2, jpegTables.Length - 4).CopyTo(stream.AsSpan(2));
            // The chunk data starts right after the copied tables, at 2 + (tables length - 4) =
            // tables length - 2.
            compressed.AsSpan(2).CopyTo(stream.AsSpan(jpegTables.Length - 2));
        }

        bool yCbCr = format.Photometric == YCbCr;
        if (JpegDecoder.Decode(stream, yCbCr) is not (var pixels, int jpegWidth, int jpegHeight, int jpegChannels)
            || jpegChannels != layout.SamplesPerChunk && !(yCbCr && jpegChannels == 3))
        {
            return null;
        }

        // Once any chunk was decoded from YCbCr the whole image is treated as RGB, so the flag is
        // only ever set, never cleared.
        decodedYCbCr |= yCbCr;

        var chunk = new byte[expected];
        int stride = jpegWidth * jpegChannels;
        // Rows and bytes are clipped to the chunk size, so a JPEG that is larger than its chunk
        // cannot overrun it, and a smaller one leaves zero padding.
        int rows = Math.Min(jpegHeight, layout.Height);
        int elements = Math.Min(stride, layout.RowBytes);
        for (int row = 0; row < rows; row++)
        {
            Array.Copy(pixels, row * stride, chunk, row * layout.RowBytes, elements);
        }
        return chunk;
    }

    /// <summary>Undoes horizontal differencing over 8-bit or 16-bit samples; floating-point prediction is not supported.</summary>
    static bool TryUndoPredictor(byte[] chunk, in ImageFormat format, in ChunkLayout layout, bool littleEndian)
    {
        // Fax and JPEG outputs are never differenced, so a predictor tag on them is ignored.
        bool differenced = format.Compression is not (CompressionCcittRle or CompressionCcittGroup3 or CompressionCcittGroup4 or CompressionJpeg);

        switch (format.Predictor)
        {
            case PredictorHorizontal when differenced:
                // Horizontal differencing is only undone for whole-byte samples; other depths
                // refuse the image.
                if (format.BitsPerSample is not (8 or 16))
                {
                    return false;
                }
                TiffCodecs.UndoHorizontalPredictor(chunk, layout.RowBytes, layout.SamplesPerChunk, format.BitsPerSample, littleEndian);
                return true;
            case PredictorFloatingPoint:
                return false;
            default:
                return true;
        }
    }

    static void CopyIntoPlane(byte[] chunk, byte[] plane, in ImageFormat format, in ChunkLayout layout, int chunkX, int chunkY)
    {
        // Only the rows that still fall inside the image are copied, e.g. height 100 with 16-row
        // chunks leaves 4 rows for the seventh band.
        int height = Math.Min(layout.Height, format.Height - chunkY * layout.Height);
        // Byte offset of this chunk column inside a plane row, e.g. chunkX 2, tile width 16, 3
        // samples of 8 bits gives 2*16*3*8/8 = 96 bytes.
        long destinationX = (long)chunkX * layout.Width * layout.SamplesPerChunk * format.BitsPerSample / 8;
        // The last column of chunks can reach past the image edge; the copy is cut at the end of
        // the plane row so padding bytes never spill into the next row.
        int copy = (int)Math.Min(layout.RowBytes, layout.PlaneRowBytes - destinationX);
        for (int row = 0; row < height; row++)
        {
            long source = (long)row * layout.RowBytes;
            // A decoder may return fewer rows than the chunk holds; the remaining rows keep the
            // zeros the plane was allocated with.
            if (source >= chunk.Length)
            {
                break;
            }

            long destination = (chunkY * layout.Height + row) * layout.PlaneRowBytes + destinationX;
            Array.Copy(chunk, source, plane, destination, (int)Math.Min(copy, chunk.Length - source));
        }
    }

    #endregion

    #region Colors

    /// <summary>The palette is 16-bit; PDF's <c>Indexed</c> space wants 8, and the high byte is the one that matters.</summary>
    static byte[]? ReadPalette(TiffDirectory directory, int bitsPerSample)
    {
        var values = directory.Values(TiffTag.ColorMap);
        // The palette must cover every value a sample can take, e.g. 256 entries for 8-bit
        // samples, so any index read later stays inside the table.
        int entries = 1 << bitsPerSample;
        if (values.Length < entries * 3)
        {
            return null;
        }

        var table = new byte[entries * 3];
        for (int i = 0; i < entries; i++)
        {
            for (int channel = 0; channel < 3; channel++)
            {
                // ColorMap holds all reds, then all greens, then all blues, each run being 2^bits
                // entries long, while the output table interleaves them as RGB triples.
                table[i * 3 + channel] = (byte)(values[channel * entries + i] >> 8);
            }
        }
        return table;
    }

    static PdfImage ToGray(in SampleReader samples, int width, int height, bool whiteIsZero, byte[]? alpha, bool premultiplied)
    {
        var gray = new byte[width * height];
        for (int y = 0, index = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++, index++)
            {
                byte value = samples.ReadScaled(x, y, 0);
                if (alpha != null)
                {
                    value = Unpremultiply(value, alpha[index] = samples.ReadScaled(x, y, 1), premultiplied);
                }
                // White-is-zero is inverted after unpremultiplying, so alpha is applied to the
                // stored sample values.
                gray[index] = whiteIsZero ? (byte)(255 - value) : value;
            }
        }

        var image = new PdfImage { Width = width, Height = height, ColorSpace = "/DeviceGray", Data = PdfImage.Deflate(gray, CompressionLevel.Fastest) };
        // Alpha that is fully opaque everywhere is dropped instead of being written as a soft
        // mask.
        if (alpha != null && alpha.AsSpan().ContainsAnyExcept((byte)255))
        {
            image.SMask = new PdfImage { Width = width, Height = height, ColorSpace = "/DeviceGray", Data = PdfImage.Deflate(alpha, CompressionLevel.Fastest) };
        }

        return image;
    }

    static PdfImage ToRgb(in SampleReader samples, int width, int height, int photometric, byte[]? palette, int colors, byte[]? alpha, bool premultiplied)
    {
        var rgb = new byte[width * height * 3];
        for (int y = 0, index = 0, a = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++, index += 3, a++)
            {
                byte r, g, b;
                if (palette != null)
                {
                    int entry = samples.Read(x, y, 0) * 3;
                    r = palette[entry];
                    g = palette[entry + 1];
                    b = palette[entry + 2];
                }
                else if (photometric == Cmyk)
                {
                    (int r255, int g255, int b255) = DeviceCmyk.Convert(
                        samples.ReadScaled(x, y, 0) / 255f, samples.ReadScaled(x, y, 1) / 255f,
                        samples.ReadScaled(x, y, 2) / 255f, samples.ReadScaled(x, y, 3) / 255f);
                    r = (byte)r255;
                    g = (byte)g255;
                    b = (byte)b255;
                }
                else
                {
                    r = samples.ReadScaled(x, y, 0);
                    g = samples.ReadScaled(x, y, 1);
                    b = samples.ReadScaled(x, y, 2);
                }

                if (alpha != null)
                {
                    // Alpha is the sample right after the color samples, e.g. index 3 for RGB with
                    // alpha and index 4 for CMYK with alpha.
                    byte value = alpha[a] = samples.ReadScaled(x, y, colors);
                    r = Unpremultiply(r, value, premultiplied);
                    g = Unpremultiply(g, value, premultiplied);
                    b = Unpremultiply(b, value, premultiplied);
                }

                rgb[index] = r;
                rgb[index + 1] = g;
                rgb[index + 2] = b;
            }
        }
        return PdfImage.FromPixels(new DecodedImage(width, height, rgb, alpha));
    }

    static byte Unpremultiply(byte color, byte alpha, bool premultiplied)
        => premultiplied && alpha != byte.MaxValue
            ? alpha == 0 ? (byte)0 : (byte)Math.Min(255, (color * 255 + alpha / 2) / alpha)
            : color;

    /// <summary>Reads one sample of pixel <c>x,y</c>, tolerating every bit depth from 1 to 16 and either plane layout.</summary>
    readonly struct SampleReader(byte[][] planes, bool planar, int samplesPerPixel, int bitsPerSample, long rowBytes, bool littleEndian)
    {
        readonly int maxValue = (1 << bitsPerSample) - 1;

        public int Read(int x, int y, int sample)
        {
            var plane = planes[planar ? sample : 0];
            int chunkSample = planar ? x : x * samplesPerPixel + sample;
            // For separate planes each plane row holds one sample per pixel, so x alone indexes
            // it; interleaved rows step over all samples of every pixel.
            long row = y * rowBytes;
            switch (bitsPerSample)
            {
                case 8:
                    return plane[row + chunkSample];
                case 16:
                    return TiffCodecs.ReadUInt16(plane, row + chunkSample * 2, littleEndian);
                default:
                    long bit = (long)chunkSample * bitsPerSample;
                    // Samples are packed most significant bit first, e.g. with 4 bits the sample
                    // at bit 4 is (byte >> 0) & 15 and the one at bit 0 is (byte >> 4) & 15.
                    return plane[row + bit / 8] >> (8 - bitsPerSample - (int)(bit % 8)) & maxValue;
            }
        }

        /// <summary>Maps a sample onto the eight-bit range PDF expects.</summary>
        public byte ReadScaled(int x, int y, int sample)
        {
            int value = Read(x, y, sample);
            return bitsPerSample switch
            {
                8 => (byte)value,
                16 => (byte)(value >> 8),
                _ => (byte)(value * 255 / maxValue)
            };
        }
    }

    #endregion
}
