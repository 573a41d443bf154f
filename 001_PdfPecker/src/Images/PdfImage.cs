namespace PdfPecker.Images;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfPecker.Pdf;

internal sealed class PdfImage
{
    public string ColorSpace = "/DeviceRGB";
    public int BitsPerComponent = 8;
    public string Filter = "/FlateDecode";
    public byte[] Data = [];
    public int Width, Height;
    public string? DecodeParms, Decode;

    /// <summary>An optional DeviceGray soft mask of the same size.</summary>
    public PdfImage? SMask;

    /// <summary>
    /// The PDF object this image was read from, or 0 for any other image.
    /// </summary>
    public int ObjectNumber;

    internal const string DeviceRgb = "/DeviceRGB", DeviceGray = "/DeviceGray",
                         DeviceCmyk = "/DeviceCMYK";

    private const string FlateFilter = "/FlateDecode", DctFilter = "/DCTDecode";
    private const string InvertedCmykDecode = "[1 0 1 0 1 0 1 0]";
    private const long MaxPixels = 100_000_000L;

    /// <summary>
    /// How far into the file HasLaterAdobeSegment looks for an APP14 segment.
    /// </summary>
    private const int AdobeSearchLimit = 64 * 1024;

    // JPEG marker codes, without the leading 0xFF.
    private const byte JpegMarkerPrefix = 0xFF,
                       JpegStartOfImage = 0xD8, JpegStartOfScan = 0xDA,
                       JpegApp1 = 0xE1, JpegApp13 = 0xED, JpegApp14 = 0xEE,
                       JpegComment = 0xFE;

    /// <summary>The shortest APP14 segment that carries the Adobe transform byte.</summary>
    private const int AdobeSegmentMinLength = 12;

    /// <summary>The quality an upright copy of a rotated JPEG is encoded at.</summary>
    private const int UprightJpegQuality = 95;

    /// <summary>
    /// The result is capped at maxLength, so a small zlib stream cannot expand without limit. The
    /// starting capacity is four times the input, at least 256 bytes and never more than the cap.
    /// </summary>
    private static byte[] Inflate(byte[] zlib, long maxLength)
    {
        using MemoryStream source = new(zlib);
        using System.IO.Compression.ZLibStream zip = new(
            source, System.IO.Compression.CompressionMode.Decompress);
        using MemoryStream target = new(
            (int)Math.Min(maxLength, Math.Max(256L, zlib.Length * 4L)));
        byte[] chunk = new byte[16 * 1024];
        int got;
        while ((got = zip.Read(chunk, 0, chunk.Length)) > 0)
        {
            // The check comes before the write, so the buffer never holds more than maxLength
            // bytes.
            if (target.Length + got > maxLength)
                throw new FormatException(
                    "The PNG image decompresses to more data than its size allows.");
            target.Write(chunk, 0, got);
        }
        return target.ToArray();
    }

    /// <summary>
    /// Apply PNG filter type 4 (Paeth) to whole rows and deflate the result,
    /// for FlateDecode's DecodeParms /Predictor 15. Paeth decorrelates the
    /// smooth rows of a photographic scan, so the deflater spends its time
    /// on the rest.
    /// </summary>
    /// <param name="colors">Samples of 8 bits each in one pixel.</param>
    /// <returns>The deflated data.</returns>
    internal static byte[] DeflatePredicted(byte[] pixels, int width, int height,
        int colors, out string decodeParms)
    {
        int row = width * colors;
        // Each row gets one extra byte for the filter type. The count is long so the size does not
        // overflow int.
        byte[] filtered = new byte[(row + 1L) * height];
        for (int y = 0; y < height; y++)
        {
            int source = y * row, up = source - row,
                destination = y * (row + 1) + 1;
            if (y == 0)
            {
                // The first row has nothing above it, so Paeth reduces to
                // the predecessor and the Sub filter does the same job.
                filtered[destination - 1] = 1;
                // Within the first pixel there is no left neighbour, so the raw sample is stored
                // as it is.
                for (int index = 0; index < row; index++)
                    filtered[destination + index] = (byte)(pixels[index]
                        - (index < colors ? 0 : pixels[index - colors]));
                continue;
            }
            filtered[destination - 1] = 4;
            // Until a full pixel exists the left neighbour is absent and
            // Paeth picks the value above.
            for (int index = 0; index < colors; index++)
                filtered[destination + index]
                    = (byte)(pixels[source + index] - pixels[up + index]);
            for (int index = colors; index < row; index++)
                filtered[destination + index] = (byte)(pixels[source + index]
                    - Paeth(pixels[source + index - colors],
                            pixels[up + index],
                            pixels[up + index - colors]));
        }
        // The numbers use the invariant culture so that PDF syntax never picks up local digit
        // grouping.
        decodeParms = "<< /Predictor 15 /Colors "
            + colors.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " /BitsPerComponent 8 /Columns "
            + width.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " >>";
        // The output is compressed at Optimal because it is written only once.
        return Deflate(filtered, System.IO.Compression.CompressionLevel.Optimal);
    }

    internal static byte[] Deflate(byte[] data,
        System.IO.Compression.CompressionLevel level
        = System.IO.Compression.CompressionLevel.Fastest)
    {
        using MemoryStream target = new(data.Length / 2 + 64);
        // leaveOpen keeps target usable. Disposing the zlib stream flushes its last block, which
        // must happen before ToArray.
        using (System.IO.Compression.ZLibStream zip = new(
            target, level, true))
            zip.Write(data, 0, data.Length);
        return target.ToArray();
    }

    /// <summary>Whether any pixel of the alpha buffer is not fully opaque.</summary>
    private static bool HasTransparency(byte[] alpha)
        => ((ReadOnlySpan<byte>)alpha).IndexOfAnyExcept((byte)255) >= 0;


    /// <summary>A deep copy whose SMask carries over.</summary>
    public PdfImage Copy()
    {
        // The clone starts with the same field values, so ObjectNumber is reset to 0 to keep the
        // copy from claiming the stored object. SMask and AsStored are copied again below so the
        // copy gets its own instances of them.
        PdfImage copy = (PdfImage)MemberwiseClone();
        copy.ObjectNumber = 0;
        copy.SMask = SMask?.Copy();
        copy.AsStored = AsStored?.Copy();
        return copy;
    }

    /// <summary>
    /// The SMask as one 8-bit gray sample per pixel. True with a null alpha
    /// when there is no mask, false when the mask cannot be read.
    /// </summary>
    public bool TryAlpha(out byte[]? alpha)
    {
        alpha = null;
        if (SMask == null)
            return true;
        try
        {
            // A mask of another size cannot be matched to pixels one by one, so it counts as
            // unreadable.
            if (SMask.Width != Width || SMask.Height != Height
                || SMask.Samples() is not (byte[] pixels, { } alphaColors)
                || alphaColors != 1)
                return false;
            alpha = pixels;
            // The count is a hostile value and the buffer may be shorter
            // than claimed.
            return alpha.Length >= (long)Width * Height;
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException
            or ArgumentException or InvalidDataException or FormatException
            or EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// The image as its samples so TryAlpha can read an SMask. Filters it
    /// cannot undo yield null.
    /// </summary>
    private (byte[] Pixels, int Colors)? Samples()
    {
        // Only 8-bit samples with no Decode array can be handed out as plain bytes. The pixel cap
        // also keeps the length computations below inside the range of int.
        if (BitsPerComponent != 8 || Decode != null
            || (long)Width * Height > MaxPixels)
            return null;
        // An Indexed image has one palette index per pixel, so it counts as one sample.
        int colors = ColorSpace == DeviceRgb ? 3
            : ColorSpace == DeviceGray || ColorSpace.StartsWith("[/Indexed", StringComparison.Ordinal)
                ? 1
                : 0;
        if (colors == 0)
            return null;
        long length = (long)Width * Height * colors;
        if (Filter == DctFilter)
        {
            if (PdfPecker.Rendering.Images.JpegDecoder.Decode(Data) is not var (pixels, imageWidth, imageHeight, components)
                || imageWidth != Width || imageHeight != Height
                || components != colors || pixels.Length < length)
                return null;
            return (pixels, colors);
        }
        if (Filter != FlateFilter)
            return null;
        if (DecodeParms == null)
        {
            byte[] pixels = Inflate(Data, length);
            if (pixels.Length < length)
                return null;
            return (pixels, colors);
        }
        // Only the PNG Paeth predictor PdfImage itself writes.
        if (!DecodeParms.StartsWith("<< /Predictor 15 ", StringComparison.Ordinal))
            return null;
        int row = Width * colors;
        // The budget allows one filter-type byte before every row.
        byte[] raw = Inflate(Data, (row + 1L) * Height);
        // Each row keeps the prediction of the row above, so rows are unfiltered from the top down
        // before the filter bytes are dropped.
        UnfilterInPlace(raw, row, Height, colors);
        byte[] filtered = new byte[length];
        for (int y = 0; y < Height; y++)
            System.Buffer.BlockCopy(raw, y * (row + 1) + 1, filtered, y * row, row);
        return (filtered, colors);
    }

    public PdfImage[] Cut((int X, int Y, int W, int H)[] rects)
    {
        try
        {
            // An image whose samples cannot be read yields null for the whole cut.
            if (Samples() is not var (pixels, colors))
                return null;
            // A mask that cannot be read fails the whole cut rather than
            // being dropped.
            byte[] mask = null;
            if (SMask != null)
            {
                if (SMask.Width != Width || SMask.Height != Height
                    || SMask.Samples() is not (var mpx, 1))
                    return null;
                mask = mpx;
            }

            PdfImage[] cuts = new PdfImage[rects.Length];
            for (int index = 0; index < rects.Length; index++)
            {
                (int x, int y, int w, int h) = rects[index];
                // A rectangle that is empty or reaches outside the image leaves a null entry, so
                // the indexes of cuts still match those of rects.
                if (w <= 0 || h <= 0 || x < 0 || y < 0
                    || x + w > Width || y + h > Height)
                    continue;
                // The parts are always plain 8-bit Flate data without DecodeParms, whatever the
                // source filter was.
                PdfImage sub = new()
                {
                    Width = w, Height = h, ColorSpace = ColorSpace,
                    Data = Deflate(CopyRect(pixels, colors, x, y, w, h)),
                };
                if (mask != null)
                    sub.SMask = new PdfImage()
                    {
                        Width = w, Height = h, ColorSpace = DeviceGray,
                        Data = Deflate(CopyRect(mask, 1, x, y, w, h)),
                    };
                cuts[index] = sub;
            }
            return cuts;
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException
            or ArgumentException or InvalidDataException
            or FormatException or EndOfStreamException)
        {
            return null;
        }
    }

    private byte[] CopyRect(byte[] pixels, int colors, int x, int y, int w, int h)
    {
        // Rows are copied one by one. For example, with Width = 100, colors = 3, x = 10 and y = 5,
        // the first copy starts at byte (5 * 100 + 10) * 3 = 1530.
        byte[] sub = new byte[w * h * colors];
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(
                pixels, ((y + row) * Width + x) * colors,
                sub, row * w * colors, w * colors);
        return sub;
    }

    /// <summary>
    /// The image in DeviceRGB: itself when it is not CMYK, a converted copy
    /// of a CMYK JPEG, and null for other CMYK data.
    /// </summary>
    public PdfImage ToRgb()
    {
        if (ColorSpace != DeviceCmyk)
            return this;
        if (Filter != DctFilter)
            return null;
        if (PdfPecker.Rendering.Images.JpegDecoder.Decode(Data) is not var (cmyk, width, height, components)
            || components != 4)
            return null;
        // A Decode array is only set on inverted Adobe CMYK, so any Decode here flips every sample
        // before conversion.
        bool inverted = Decode != null;
        byte[] rgb = new byte[width * height * 3];
        // Converted colours are cached, up to 65536 of them.
        Dictionary<int, int> cache = new();
        // Both bounds are checked because the decoder's buffer may be shorter or longer than width
        // * height * 4. Pixels past the shorter buffer stay black.
        for (int source = 0, destination = 0;
             source + 3 < cmyk.Length && destination + 2 < rgb.Length;
             source += 4, destination += 3)
        {
            // All four CMYK bytes are packed into one int key, so each distinct colour is
            // converted only once.
            int key = cmyk[source] << 24 | cmyk[source + 1] << 16
                | cmyk[source + 2] << 8 | cmyk[source + 3];
            if (!cache.TryGetValue(key, out int packed))
            {
                float cyan = cmyk[source] / 255f,
                    magenta = cmyk[source + 1] / 255f,
                    yellow = cmyk[source + 2] / 255f,
                    black = cmyk[source + 3] / 255f;
                if (inverted)
                {
                    cyan = 1f - cyan;
                    magenta = 1f - magenta;
                    yellow = 1f - yellow;
                    black = 1f - black;
                }
                (int red, int green, int blue)
                    = PdfPecker.Rendering.Content.DeviceCmyk.Convert(cyan, magenta, yellow, black);
                packed = red << 16 | green << 8 | blue;
                // The cache stops growing at 65536 entries, which bounds its memory on photographs
                // with many colours. Colours seen after that point are converted again each time
                // they occur.
                if (cache.Count < 65536)
                    cache[key] = packed;
            }
            rgb[destination] = (byte)(packed >> 16);
            rgb[destination + 1] = (byte)(packed >> 8);
            rgb[destination + 2] = (byte)packed;
        }
        return new PdfImage
        {
            Width = width, Height = height, ColorSpace = DeviceRgb,
            BitsPerComponent = 8, Data = Deflate(rgb), SMask = SMask,
        };
    }

    /// <summary>
    /// The image decoded to 8-bit samples by the renderer, which reads it
    /// from a small PDF written around it; null when it cannot be read.
    /// </summary>
    public (byte[] Rgb, int Width, int Height)? DecodeRgb()
    {
        // The image becomes object 1 of a small PDF. Objects 2 and 3 are a catalog and an empty
        // page tree, so the file parses as a document.
        ByteBuffer buffer = new(Data.Length + 1024);
        PdfXref xref = new();
        buffer.Ascii("%PDF-1.4\n");
        xref.Begin(buffer, 1).Ascii("<< /Type /XObject /Subtype /Image /Width ").Int(Width)
            .Ascii(" /Height ").Int(Height)
            .Ascii(" /ColorSpace ").Ascii(ColorSpace)
            .Ascii(" /BitsPerComponent ").Int(BitsPerComponent);
        if (Filter.Length > 0)
            buffer.Ascii(" /Filter ").Ascii(Filter);
        if (DecodeParms != null)
            buffer.Ascii(" /DecodeParms ").Ascii(DecodeParms);
        if (Decode != null)
            buffer.Ascii(" /Decode ").Ascii(Decode);
        buffer.Ascii(" /Length ").Int(Data.Length).Ascii(" >>\nstream\n")
            .Bytes(Data).Ascii("\nendstream");
        PdfXref.End(buffer);
        xref.Begin(buffer, 2).Ascii("<< /Type /Catalog /Pages 3 0 R >>");
        PdfXref.End(buffer);
        xref.Begin(buffer, 3).Ascii("<< /Type /Pages /Count 0 /Kids [] >>");
        PdfXref.End(buffer);
        // The trailer needs the byte offset where the xref table starts, so it is taken before the
        // table is written.
        long xrefOffset = buffer.Length;
        // The table gets four entries: the free entry 0 and objects 1 to 3.
        xref.WriteTable(buffer, 4);
        PdfXref.WriteTrailer(buffer, 4, 2, 0, 0, default, default, false, xrefOffset);
        try
        {
            PdfPecker.Rendering.Parsing.PdfFile file
                = PdfPecker.Rendering.Parsing.PdfFile.Open(buffer.Span.ToArray(), null);
            if (file.GetObject(1) is not PdfPecker.Rendering.Parsing.PdfStream stream)
                return null;
            PdfPecker.Rendering.Images.DecodedImage decoded
                = PdfPecker.Rendering.Images.PdfImageDecoder.Decode(
                    file, stream, Array.Empty<byte>(), false, null, false, 0u);
            uint[] pixels = decoded?.Pixels;
            if (pixels == null)
                return null;
            byte[] rgb = new byte[pixels.Length * 3];
            for (int index = 0, offset = 0; index < pixels.Length; index++, offset += 3)
            {
                uint pixel = pixels[index];
                // The renderer packs red in the low byte, green in the next and blue in bits 16 to
                // 23.
                rgb[offset] = (byte)pixel;
                rgb[offset + 1] = (byte)(pixel >> 8);
                rgb[offset + 2] = (byte)(pixel >> 16);
            }
            return (rgb, decoded.Width, decoded.Height);
        }
        catch (Exception exception) when (exception is InvalidDataException
            or IndexOutOfRangeException or ArgumentException
            or NotSupportedException or FormatException
            or PdfPecker.Rendering.Parsing.PdfFormatException)
        {
            return null;
        }
    }

    public bool IsDct => Filter == DctFilter;

    /// <summary>
    /// The JPEG without its APP1, APP13 and comment segments; anything that
    /// is not a readable JPEG comes back unchanged.
    /// </summary>
    public static byte[]? WithoutMetadata(byte[] d)
    {
        if (!IsJpeg(d))
            return d;

        // Segments worth removing, as (marker position, end).
        List<(int From, int To)> remove = [];
        // Parsing starts after the two-byte SOI marker.
        int offset = 2;
        while (true)
        {
            if (offset + 4 > d.Length || d[offset] != JpegMarkerPrefix)
                return d;
            byte marker = d[offset + 1];
            // A doubled 0xFF is a fill byte, so parsing moves on by one.
            if (marker == JpegMarkerPrefix) { offset++; continue; }
            if (IsJpegStandalone(marker)) { offset += 2; continue; }
            if (marker == JpegStartOfScan)
                break; // the scan data itself runs to the end
            // The segment length counts its own two bytes but not the marker. Length 16 at offset
            // 20, for example, ends at 38.
            int length = d[offset + 2] << 8 | d[offset + 3];
            // A length that is impossible or truncated leaves the whole file untouched rather than
            // cutting it blindly.
            if (length < 2 || offset + 2 + length > d.Length)
                return d;
            if (marker == JpegApp1 || marker == JpegApp13
                || marker == JpegComment)
                remove.Add((offset, offset + 2 + length));
            offset += 2 + length;
        }
        if (remove.Count == 0)
            return d;
        // Segments are listed in file order and never overlap, so the pieces between them can be
        // copied in one pass.
        byte[] kept = new byte[
            d.Length - remove.Sum(r => r.To - r.From)];
        int from = 0, write = 0;
        foreach ((int cutFrom, int to) in remove)
        {
            d.AsSpan(from, cutFrom - from).CopyTo(kept.AsSpan(write));
            write += cutFrom - from;
            from = to;
        }
        d.AsSpan(from).CopyTo(kept.AsSpan(write));
        return kept;
    }

    private static bool IsJpeg(byte[] data)
        => data.Length > 3 && data[0] == JpegMarkerPrefix
        && data[1] == JpegStartOfImage;

    /// <summary>Frame markers other than DHT, JPG and DAC.</summary>
    private static bool IsJpegFrame(byte marker)
        => marker is >= 0xC0 and <= 0xCF
        && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;

    private static bool IsJpegStandalone(byte marker)
        => marker == 0x01 || marker is >= 0xD0 and <= 0xD7
        || marker == JpegStartOfImage;

    /// <summary>
    /// Reads the frame header for the size and colour space. The JPEG
    /// payload itself is kept unchanged.
    /// </summary>
    private static PdfImage FromJpeg(byte[] d)
    {
        int offset = 2;
        bool adobe = false;
        // Bytes that are not markers are skipped one by one, so stray data between segments does
        // not stop the search.
        while (offset + 4 <= d.Length)
        {
            if (d[offset] != JpegMarkerPrefix)
            {
                offset++;
                continue;
            }
            byte marker = d[offset + 1];
            if (marker == JpegMarkerPrefix) { offset++; continue; }
            if (IsJpegStandalone(marker)) { offset += 2; continue; }
            int length = d[offset + 2] << 8 | d[offset + 3];
            // An Adobe APP14 segment seen before the frame marks the CMYK data as inverted.
            if (marker == JpegApp14 && length >= AdobeSegmentMinLength
                && IsAdobeSegment(d, offset + 4))
                adobe = true;
            if (IsJpegFrame(marker))
                return FromJpegFrame(d, offset + 4, adobe);
            // No frame before the scan: not an image that can be shown.
            if (marker == JpegStartOfScan)
                break;
            offset += 2 + length;
        }
        return null;
    }

    /// <summary>Whether the bytes at the position spell the Adobe label.</summary>
    private static bool IsAdobeSegment(byte[] d, int at)
        => d[at] == 0x41 && d[at + 1] == 0x64 && d[at + 2] == 'o'
        && d[at + 3] == 'b' && d[at + 4] == 'e';

    private static PdfImage FromJpegFrame(byte[] d, int p, bool adobe)
    {
        // The frame header holds, in order, the precision, a 16-bit height, a 16-bit width and the
        // number of components.
        int precision = d[p], height = d[p + 1] << 8 | d[p + 2],
            width = d[p + 3] << 8 | d[p + 4], components = d[p + 5];
        // A zero height means the size is set by a later DNL marker, which is not read, so no
        // image is made.
        if (width == 0 || height == 0)
            return null;
        PdfImage image = new()
        {
            Width = width, Height = height,
            // PDF allows only 1, 2, 4, 8 or 16 bits, so 12-bit data is
            // declared as 8.
            BitsPerComponent = precision == 12 ? 8 : precision,
            Filter = DctFilter, Data = d,
            ColorSpace = components switch
            {
                1 => DeviceGray, 4 => DeviceCmyk, _ => DeviceRgb,
            },
        };
        if (components == 4
            // CMYK JPEGs from Adobe encoders are stored inverted, so the
            // inversion comes back as a Decode array.
            && (adobe || HasLaterAdobeSegment(d, p - 4)))
            image.Decode = InvertedCmykDecode;
        return image;
    }

    /// <summary>
    /// Looks for an APP14 segment behind the frame header, within the first
    /// AdobeSearchLimit bytes of the file.
    /// </summary>
    private static bool HasLaterAdobeSegment(byte[] d, int start)
    {
        // The bound keeps d[i + 5] inside the array. The search stops at AdobeSearchLimit so a
        // large file is not scanned in full.
        for (int i = start; i + 5 + 4 < d.Length && i < AdobeSearchLimit; i++)
            if (d[i] == JpegMarkerPrefix && d[i + 1] == JpegApp14
                && d[i + 4] == 0x41 && d[i + 5] == 0x64)
                return true;
        return false;
    }

    // Rewrite the JPEG payload visually upright when its Exif says the file
    // stores the picture rotated.
    private static PdfImage Upright(PdfImage image, byte[] jpeg)
    {
        if (image == null)
            return null;
        int orientation = ExifReader.ReadOrientation(jpeg);
        // Orientation 1 means upright. Values outside 2 to 8 are not defined, so both leave the
        // image as it is.
        if (orientation is < 2 or > 8)
            return image;
        // Do not decode a CMYK JPEG: its pixel is four samples wide and would
        // be read as three-colour RGB.
        if (image.ColorSpace == DeviceCmyk
            || (long)image.Width * image.Height > MaxPixels)
            return image;
        if (PdfPecker.Rendering.Images.JpegDecoder.Decode(jpeg) is not var (
                decoded, decodedW, decodedH, components)
            || decodedW != image.Width || decodedH != image.Height
            || components is not (1 or 3)
            || decoded.Length < (long)decodedW * decodedH * components)
            return image;
        int w = decodedW, h = decodedH,
            channels = components,
            outW = orientation >= 5 ? h : w,
            outH = orientation >= 5 ? w : h;
        // Larger sides cannot be stored in a JPEG frame header, so the rotated image is not
        // produced.
        if (outW > 65535 || outH > 65535)
            return image;
        // This cannot overflow, because MaxPixels has already bounded outW * outH.
        uint[] pixels = new uint[outW * outH];

        byte[] source = decoded;
        for (int outY = 0; outY < outH; outY++)
            for (int outX = 0; outX < outW; outX++)
            {
                (int x, int y) = orientation switch
                {
                    // 2 horizontal flip, 3 rotate 180, 4 vertical flip
                    2 => (w - 1 - outX, outY),
                    3 => (w - 1 - outX, h - 1 - outY),
                    4 => (outX, h - 1 - outY),
                    // 5 rotate 90 + mirror, 6 rotate 90, 7 rotate 270 + mirror, 8 rotate 270
                    5 => (outY, outX),
                    6 => (outY, h - 1 - outX),
                    7 => (w - 1 - outY, h - 1 - outX),
                    _ => (w - 1 - outY, outX),
                };
                int sourceOffset = (y * w + x) * channels;
                // The first decoded sample goes into the low byte and the third into bits 16 to
                // 23. A gray sample is repeated into all three.
                uint blue = source[sourceOffset], green = channels == 3
                    ? source[sourceOffset + 1] : blue, red = channels == 3
                    ? source[sourceOffset + 2] : blue;
                // The upright copy is fully opaque, because any SMask is kept separately.
                pixels[outY * outW + outX] = 0xff000000u | red << 16 | green << 8 | blue;
            }

        byte[] upright = channels == 1
            ? PdfPecker.Rendering.JpegEncoder.EncodeGray(pixels, outW, outH, UprightJpegQuality)
            : PdfPecker.Rendering.JpegEncoder.Encode(pixels, outW, outH, UprightJpegQuality, 0xFFFFFFu);

        byte[] marker = ExifReader.UprightSegment(jpeg);
        if (marker != null)
        {
            // Insert the Exif segment immediately after SOI. Every other
            // byte of the JPEG stream remains unchanged.
            upright = [.. upright.AsSpan(0, 2), .. marker, .. upright.AsSpan(2)];
        }

        // The new stream is parsed again so that its size and colour space come from its own frame
        // header.
        PdfImage replacement = FromJpeg(upright);
        if (replacement == null)
            return image;
        // The file's own stream is kept so a caller can still reach the image exactly as stored.
        replacement.AsStored = image;
        return replacement;
    }

    private static bool IsPng(byte[] data)
        => data.Length > 8 && data[0] == 137 && data[1] == 80
        && data[2] == 78 && data[3] == 71;

    /// <summary>
    /// Arrange a PNG in the form PDF can carry: the IDAT data as it is, with
    /// its PNG predictors, when PDF can read it directly, and decoded samples
    /// otherwise.
    /// </summary>
    private static PdfImage FromPng(byte[] d)
    {
        PngInfo png = default;
        using MemoryStream idat = new();
        ReadChunks(d, ref png, idat);
        // The decompression budget below assumes dimensions that fit the
        // pixel budget, and arithmetic further down would overflow without.
        if (png.Width <= 0 || png.Height <= 0 || idat.Length == 0
            || (long)png.Width * png.Height > MaxPixels)
            return null;

        // This is the number of samples per pixel for each PNG colour type. An undefined type
        // gives 0 and is rejected.
        int colors = png.ColorType switch
        {
            Grayscale => 1, Truecolor => 3, Indexed => 1, GrayscaleAlpha => 2, TruecolorAlpha => 4, _ => 0,
        };
        if (colors == 0 || png.BitDepth is not (1 or 2 or 4 or 8 or 16)
            || (png.ColorType == Indexed && png.Palette == null))
            return null;
        // An alpha channel or a transparency block has to be split off into
        // an SMask, and interlaced rows have to be put in order, so those
        // images are decoded here.
        bool hasAlpha = png.ColorType is GrayscaleAlpha or TruecolorAlpha || png.Transparency != null;
        // Without alpha or interlacing, the PNG row filters match FlateDecode's Predictor 15, so
        // the IDAT bytes pass through without being decoded.
        if (!hasAlpha && png.Interlace == 0)
            return new PdfImage
            {
                Width = png.Width, Height = png.Height,
                BitsPerComponent = png.BitDepth,
                Data = idat.ToArray(),
                DecodeParms = $"<< /Predictor 15 /Colors {colors}"
                    + $" /BitsPerComponent {png.BitDepth} /Columns {png.Width} >>",
                ColorSpace = png.ColorType == Grayscale ? DeviceGray
                    : png.ColorType == Truecolor ? DeviceRgb
                    : IndexedColorSpace(png.Palette),
            };
        return DecodePng(in png, idat.ToArray(), colors, hasAlpha);
    }

    // The PNG signature is eight bytes long.
    private const int PngSignatureLength = 8;

    // Each chunk is a four-byte length, a four-byte type, the data and
    // then a four-byte CRC.
    private const int ChunkHeaderLength = 8, ChunkCrcLength = 4;

    // Fields at fixed offsets inside the IHDR chunk's data.
    private const int BitDepthOffset = 8, ColorTypeOffset = 9, InterlaceOffset = 12;

    // PNG colour types.
    private const int Grayscale = 0, Truecolor = 2, Indexed = 3,
                      GrayscaleAlpha = 4, TruecolorAlpha = 6;

    // PNG row filter types.
    private const byte FilterSub = 1, FilterUp = 2, FilterAverage = 3, FilterPaeth = 4;

    private static void ReadChunks(byte[] d, ref PngInfo png, MemoryStream idat)
    {
        int offset = PngSignatureLength;
        while (offset + ChunkHeaderLength <= d.Length)
        {
            // Chunk layout: a 4-byte big-endian length, then the type at offset 4. ChunkCrcLength
            // doubles as that offset because both are 4.
            int length = BinaryPrimitives.ReadInt32BigEndian(
                d.AsSpan(offset));
            ReadOnlySpan<byte> type = d.AsSpan(offset + ChunkCrcLength,
                ChunkCrcLength);
            int content = offset + ChunkHeaderLength;
            // A negative or oversized length ends parsing, and whatever was read so far is used.
            if (length < 0 || content + length > d.Length)
                break;
            if (type.SequenceEqual("IHDR"u8))
            {
                png.Width = BinaryPrimitives.ReadInt32BigEndian(
                    d.AsSpan(content));
                png.Height = BinaryPrimitives.ReadInt32BigEndian(
                    d.AsSpan(content + ChunkCrcLength));
                png.BitDepth = d[content + BitDepthOffset];
                png.ColorType = d[content + ColorTypeOffset];
                png.Interlace = d[content + InterlaceOffset];
            }
            else if (type.SequenceEqual("PLTE"u8))
                png.Palette = d.AsSpan(content, length).ToArray();
            else if (type.SequenceEqual("tRNS"u8))
                png.Transparency = d.AsSpan(content, length).ToArray();
            else if (type.SequenceEqual("IDAT"u8))
                idat.Write(d, content, length);
            else if (type.SequenceEqual("IEND"u8))
                break;
            // The CRC is skipped without being checked.
            offset = content + length + ChunkCrcLength;
        }
    }

    private static PdfImage DecodePng(in PngInfo png, byte[] zlib,
                                        int colors, bool hasAlpha)
    {
        int width = png.Width, height = png.Height;
        // This is the packed row size. For example, width 10 with one 4-bit sample gives (40 + 7)
        // / 8 = 5 bytes.
        long rowBytes = ((long)width * colors * png.BitDepth + 7) / 8;
        // The slack covers the extra filter bytes and byte padding of the seven Adam7 passes.
        byte[] raw = Inflate(zlib, (rowBytes + 1) * height
            + 8 * height + 1024);
        // Colour and alpha go to separate 8-bit buffers; the alpha becomes
        // the SMask.
        int channels = png.ColorType is Grayscale or GrayscaleAlpha ? 1 : 3;
        byte[] color = new byte[width * height * channels];
        byte[] alpha = hasAlpha ? new byte[width * height] : null;
        // Pixels start opaque, so only tRNS matches or alpha samples lower them.
        if (alpha != null)
            alpha.AsSpan().Fill(0xff);

        int bitsPerPixel = colors * png.BitDepth,
            bpp = Math.Max(1, bitsPerPixel / 8);
        PngTarget target = new(png, width, color, alpha);
        // Non-interlaced 8-bit images with alpha are unfiltered in place and then split, with no
        // per-row copying.
        if (png.Interlace == 0 && png.BitDepth == 8
            && png.ColorType is GrayscaleAlpha or TruecolorAlpha)
            SplitAlpha8(raw, width, height, colors, color, alpha);
        else if (png.Interlace == 0)
        {
            int offset = 0;
            UnfilterRows(raw, ref offset, width, height, bitsPerPixel, bpp,
                target, new(0, 0, 1, 1));
        }
        else
        {
            int offset = 0;
            foreach (Pass pass in Adam7)
            {
                // The sizes round up. For example, width 10 on the pass with X 4 and Dx 8 gives
                // (10 - 4 + 7) / 8 = 1 column.
                int w = (width - pass.X + pass.Dx - 1) / pass.Dx,
                    h = (height - pass.Y + pass.Dy - 1) / pass.Dy;
                // A pass with no pixels has no rows in the stream, so it is skipped.
                if (w > 0 && h > 0)
                    UnfilterRows(raw, ref offset, w, h, bitsPerPixel, bpp, target, pass);
            }
        }

        // The decoded buffers are memory the file never held, and a scan's
        // pixel count dwarfs the encoded input, so deflate them; memory
        // proportional to the input is what rejecting a compression bomb
        // is for.
        PdfImage decoded = new()
        {
            Width = width, Height = height, BitsPerComponent = 8,
            ColorSpace = channels == 1 ? DeviceGray : DeviceRgb,
            Data = Deflate(color),
        };
        // A fully opaque alpha channel gets no SMask.
        if (alpha != null && HasTransparency(alpha))
            decoded.SMask = new PdfImage
            {
                Width = width, Height = height, BitsPerComponent = 8,
                ColorSpace = DeviceGray, Data = Deflate(alpha),
            };
        return decoded;
    }

    private static void SplitAlpha8(byte[] raw, int width, int height,
        int colors, byte[] color, byte[] alpha)
    {
        int stride = width * colors;
        UnfilterInPlace(raw, stride, height, colors);
        // The last sample of each pixel is alpha, and the ones before it are colour.
        int coded = colors - 1;
        for (int y = 0, c = 0, a = 0; y < height; y++)
        {
            int row = y * (stride + 1) + 1;
            for (int x = 0; x < width; x++)
            {
                for (int k = 0; k < coded; k++)
                    color[c++] = raw[row + k];
                alpha[a++] = raw[row + coded];
                row += colors;
            }
        }
    }

    private static string IndexedColorSpace(byte[] palette)
    {
        // The hival is entries - 1. Any trailing bytes that do not make a whole entry are left
        // out.
        int entries = palette.Length / 3;
        StringBuilder text = new("[/Indexed /DeviceRGB ", 30 + palette.Length * 2);
        text.Append(entries - 1).Append(" <")
            .Append(Convert.ToHexString(palette, 0, entries * 3)).Append(">]");
        return text.ToString();
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c,
            pa = Math.Abs(p - a),
            pb = Math.Abs(p - b),
            pc = Math.Abs(p - c);
        // Ties resolve in the order a, b, c, which the encoder and decoder must share.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// Reverse the PNG row filters on rows that are already in memory,
    /// overwriting them. Safe because each row needs only its own earlier
    /// bytes and the row above, which is already unfiltered.
    /// </summary>
    private static void UnfilterInPlace(byte[] raw, int stride, int height, int bpp)
    {
        // The rows are checked in full up front, so the loop needs no bounds tests of its own.
        if (raw.Length < (long)(stride + 1) * height)
            throw new InvalidDataException("Truncated PNG data");
        for (int y = 0; y < height; y++)
        {
            int row = y * (stride + 1), type = raw[row],
                offset = row + 1, above = offset - (stride + 1);
            bool top = y == 0;
            switch (type)
            {
                case FilterSub:
                    for (int i = bpp; i < stride; i++)
                        raw[offset + i] = (byte)(raw[offset + i] + raw[offset + i - bpp]);
                    break;
                case FilterUp:
                    // On the top row the row above counts as zero, so Up leaves the bytes
                    // unchanged.
                    if (top)
                        break;
                    for (int i = 0; i < stride; i++)
                        raw[offset + i] = (byte)(raw[offset + i] + raw[above + i]);
                    break;
                case FilterAverage:
                    for (int i = 0; i < stride; i++)
                    {
                        int left = i < bpp ? 0 : raw[offset + i - bpp],
                            up = top ? 0 : raw[above + i];
                        raw[offset + i] = (byte)(raw[offset + i] + ((left + up) >> 1));
                    }
                    break;
                case FilterPaeth:
                    for (int i = 0; i < stride; i++)
                    {
                        int left = i < bpp ? 0 : raw[offset + i - bpp],
                            up = top ? 0 : raw[above + i],
                            upLeft = top || i < bpp ? 0 : raw[above + i - bpp];
                        raw[offset + i] = (byte)(raw[offset + i] + Paeth(left, up, upLeft));
                    }
                    break;
            }
        }
    }

    private static void UnfilterRows(byte[] raw, ref int offset,
        int width, int height, int bitsPerPixel, int bpp, in PngTarget target, Pass pass)
    {
        // The packed byte count of one row in this pass, rounded up.
        int bytesPerRow = (width * bitsPerPixel + 7) / 8;
        byte[]
            previous = new byte[bytesPerRow],
            current = new byte[bytesPerRow];

        for (int y = 0; y < height; y++)
        {
            // The row's filter byte and data must both be present before anything is read.
            if (offset + 1 + bytesPerRow > raw.Length)
                throw new InvalidDataException("Truncated PNG data");
            byte type = raw[offset++];
            Buffer.BlockCopy(raw, offset, current, 0, bytesPerRow);
            offset += bytesPerRow;

            switch (type)
            {
                case FilterSub:
                    for (int i = bpp; i < bytesPerRow; i++)
                        current[i] += current[i - bpp];
                    break;
                case FilterUp:
                    for (int i = 0; i < bytesPerRow; i++)
                        current[i] += previous[i];
                    break;
                case FilterAverage:
                    for (int i = 0; i < bytesPerRow; i++)
                        current[i] += (byte)(
                            ((i < bpp ? 0 : current[i - bpp]) + previous[i]) >> 1);
                    break;
                case FilterPaeth:
                    for (int i = 0; i < bytesPerRow; i++)
                        current[i] += (byte)Paeth(
                            i < bpp ? 0 : current[i - bpp],
                            previous[i],
                            i < bpp ? 0 : previous[i - bpp]);
                    break;
            }

            StoreRow(current, width, pass.Y + y * pass.Dy, pass, target);

            // Swap the two buffers instead of copying: the previous row is
            // overwritten by this one's bytes anyway.
            (current, previous) = (previous, current);
        }
    }

    private static void StoreRow(byte[] row, int count, int y, Pass pass, in PngTarget target)
    {
        PngInfo png = target.Png;
        int bitDepth = png.BitDepth;
        int Sample(int index)
        {
            if (bitDepth == 8)
                return row[index];
            if (bitDepth == 16)
                return row[index * 2];
            int bit = index * bitDepth;
            // For example, at bit depth 2 and index 5 the sample starts at bit 10, so byte 1 is
            // shifted right by 8 - 2 - 2 = 4 and masked with 3.
            return row[bit >> 3] >> 8 - bitDepth - (bit & 7) & (1 << bitDepth) - 1;
        }
        byte[] color = target.Color;
        byte[] alpha = target.Alpha;
        byte[] transparency = png.Transparency;
        for (int index = 0; index < count; index++)
        {
            int destination = y * target.Width + pass.X + index * pass.Dx;
            switch (png.ColorType)
            {
                case Grayscale: {
                    int gray = Sample(index);
                    // Short samples are scaled to the full range. For example, a 4-bit 15 becomes
                    // 15 * 255 / 15 = 255.
                    color[destination] = (byte)(bitDepth >= 8
                        ? gray : gray * 255 / ((1 << bitDepth) - 1));
                    // tRNS gray is the full 16-bit value at every bit depth.
                    if (alpha != null && transparency != null && transparency.Length >= 2
                        && (bitDepth == 16
                        ? row[index * 2] << 8 | row[index * 2 + 1] : gray)
                        == (transparency[0] << 8 | transparency[1]))
                        alpha[destination] = 0;
                    break;
                }
                case Truecolor:
                    color[destination * 3] = (byte)Sample(index * 3);
                    color[destination * 3 + 1] = (byte)Sample(index * 3 + 1);
                    color[destination * 3 + 2] = (byte)Sample(index * 3 + 2);
                    // In 8 bits the tRNS colour is three two-byte samples
                    // and only the low byte can equal a pixel.
                    if (alpha != null && transparency != null && transparency.Length >= 6
                        && bitDepth == 8
                        && color[destination * 3] == transparency[1]
                        && color[destination * 3 + 1] == transparency[3]
                        && color[destination * 3 + 2] == transparency[5])
                        alpha[destination] = 0;
                    break;
                case Indexed: {
                    int entry = Sample(index);
                    byte[] palette = png.Palette;
                    // An index past the palette's end leaves the pixel at zero.
                    if (entry * 3 + 2 < palette.Length)
                    {
                        color[destination * 3] = palette[entry * 3];
                        color[destination * 3 + 1] = palette[entry * 3 + 1];
                        color[destination * 3 + 2] = palette[entry * 3 + 2];
                    }
                    // Indexes past the end of tRNS stay opaque.
                    if (alpha != null && transparency != null
                        && entry < transparency.Length)
                        alpha[destination] = transparency[entry];
                    break;
                }
                case GrayscaleAlpha:
                    color[destination] = (byte)Sample(index * 2);
                    alpha[destination] = (byte)Sample(index * 2 + 1);
                    break;
                case TruecolorAlpha:
                    color[destination * 3] = (byte)Sample(index * 4);
                    color[destination * 3 + 1] = (byte)Sample(index * 4 + 1);
                    color[destination * 3 + 2] = (byte)Sample(index * 4 + 2);
                    alpha[destination] = (byte)Sample(index * 4 + 3);
                    break;
            }
        }
    }

    private readonly record struct Pass(int X, int Y, int Dx, int Dy);
    private readonly record struct PngTarget(PngInfo Png, int Width, byte[] Color, byte[] Alpha);
    /// <summary>Decode-relevant facts about a PNG.</summary>
    private struct PngInfo
    {
        public int Width, Height, BitDepth, ColorType, Interlace;
        public byte[] Palette, Transparency;
    }
    private static readonly Pass[] Adam7 =
    [
        new(0, 0, 8, 8), new(4, 0, 8, 8), new(0, 4, 4, 8), new(2, 0, 4, 4),
        new(0, 2, 2, 4), new(1, 0, 2, 2), new(0, 1, 1, 2)
    ];

    /// <summary>
    /// The image as the file stored it, when Upright replaced a rotated JPEG
    /// with an upright copy.
    /// </summary>
    public PdfImage? AsStored;

    /// <summary>Reads an image file into the form a PDF image object carries.</summary>
    /// <param name="data">The bytes of a JPEG, PNG, GIF, WebP, BMP or TIFF file.</param>
    /// <returns>The image, or null when they are not one of those or cannot be read.</returns>
    public static PdfImage? FromBytes(byte[] data, bool asStored = false)
    {
        try
        {
            // With asStored the JPEG is kept as stored and no upright copy is made.
            if (IsJpeg(data))
                return asStored ? FromJpeg(data) : Upright(FromJpeg(data), data);
            if (IsPng(data))
                return FromPng(data);
            if (GifDecoder.IsGif(data))
                return FromPixels(GifDecoder.Decode(data, MaxPixels));
            if (WebPDecoder.IsWebP(data))
                return FromPixels(WebPDecoder.Decode(data, MaxPixels));
            if (BmpDecoder.IsBmp(data))
            {
                // A BMP that wraps data of another format is read as that
                // format.
                if (BmpDecoder.Wrapped(data) is { } wrapped
                    && !BmpDecoder.IsBmp(wrapped))
                    return FromBytes(wrapped);
                return FromPixels(BmpDecoder.Decode(data, MaxPixels));
            }
            // TIFF decoding goes straight to a PdfImage rather than through FromPixels.
            if (TiffDecoder.IsTiff(data))
                // Page 0 of a multi-page file.
                return TiffDecoder.Decode(
                    data, MaxPixels, 0);
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException
            or ArgumentException or InvalidDataException
            or EndOfStreamException or OverflowException
            or FormatException) { }
        return null;
    }

    internal static PdfImage? FromPixels(DecodedImage? decoded)
    {
        if (decoded is not { } image)
            return null;
        PdfImage result = new()
        {
            Width = image.Width, Height = image.Height,
            BitsPerComponent = 8, ColorSpace = DeviceRgb,
            Data = Deflate(image.Rgb),
        };
        // An SMask is added only when some pixel is not fully opaque.
        if (image.Alpha != null && HasTransparency(image.Alpha))
            result.SMask = new PdfImage
            {
                Width = image.Width, Height = image.Height,
                BitsPerComponent = 8, ColorSpace = DeviceGray,
                Data = Deflate(image.Alpha),
            };
        return result;
    }

}
