using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using PdfPecker.Images;

namespace PdfPecker.Rendering.Parsing;

/// <summary>
/// Decodes a stream's encoded bytes into its raw payload (ISO 32000-1 §7.4), covering the
/// filters vector and text content streams actually use: flate (with PNG/TIFF prediction), LZW,
/// run-length, and the ASCII hex/85 pair. The DCT/JPX/CCITT/JBIG2 image filters pass through:
/// <see cref="PdfFile"/> hands the encoded bytes plus the filter name to <see cref="ImageData"/>,
/// which embeds or transcodes them losslessly rather than decoding pixels to flate. Crypt is an
/// identity here because renderer streams are decrypted whole. Output is bounded by
/// <see cref="PdfFile.DecodeLimit"/> (and a hard ceiling of <see cref="MaxDecodedSize"/>) against
/// decompression bombs.
/// </summary>
internal static class Filters
{
    /// <summary>
    /// The whole-process ceiling on one decoded buffer, regardless of a file's
    /// <see cref="PdfFile.DecodeLimit"/>: even a (mis)configured caller can't exceed it.
    /// </summary>
    public const int MaxDecodedSize = 256 * 1024 * 1024;

    /// <summary>
    /// Inflation reads through a stack buffer of this size, so the cap check runs at most one chunk
    /// late: output may exceed the limit by up to this many bytes.
    /// </summary>
    private const int InflateChunkSize = 16 * 1024;

    /// <summary>The two-byte zlib (RFC 1950) header length, skipped to reach the raw DEFLATE stream.</summary>
    private const int ZlibHeaderLength = 2;

    /// <summary>The zlib CM (compression method) value for DEFLATE (RFC 1950 §2.2).</summary>
    private const int ZlibDeflateMethod = 8;

    /// <summary>The run-length length byte that marks end of data.</summary>
    private const int RunLengthEndOfData = 128;

    /// <summary>The predictor number meaning no prediction.</summary>
    private const int NoPredictor = 1;

    /// <summary>The TIFF (Predictor 2) predictor number.</summary>
    private const int TiffPredictor = 2;

    /// <summary>The largest <c>Colors</c> value accepted from the decode parameters.</summary>
    private const int MaxColors = 32;

    /// <summary>The <c>BitsPerComponent</c> default, also used for unsupported depths.</summary>
    private const int DefaultBitsPerComponent = 8;

    /// <summary>The PNG row filter types: <c>None</c> (0) leaves the row as encoded; the rest are the other four PNG filters.</summary>
    private enum PngFilter : byte
    {
        None = 0,
        Sub = 1,
        Up = 2,
        Average = 3,
        Paeth = 4,
    }

    private static int Limit => (int)Math.Min(MaxDecodedSize, PdfFile.DecodeLimit);

    /// <summary>Normalises an abbreviated filter name (<c>Fl</c>/<c>AHx</c>/<c>A85</c>/<c>LZW</c>/<c>RL</c>/<c>CCF</c>/<c>DCT</c>) to its full name; any full name passes through.</summary>
    public static string Canonical(string name) => name switch
    {
        "Fl" => "FlateDecode",
        "AHx" => "ASCIIHexDecode",
        "A85" => "ASCII85Decode",
        "LZW" => "LZWDecode",
        "RL" => "RunLengthDecode",
        "CCF" => "CCITTFaxDecode",
        "DCT" => "DCTDecode",
        _ => name
    };

    /// <summary>Whether a (canonical) filter is an image-specific codec (<c>DCTDecode</c>/<c>JPXDecode</c>/<c>CCITTFaxDecode</c>/<c>JBIG2Decode</c>) that <see cref="ImageData"/> handles losslessly rather than a byte-stream codec applied here.</summary>
    public static bool IsImageFilter(string name) => name is "DCTDecode" or "JPXDecode" or "CCITTFaxDecode" or "JBIG2Decode";

    /// <summary>Applies one filter to <paramref name="data"/>, dispatching by (canonical) filter name; <paramref name="parms"/>/<paramref name="file"/> supply the flate/LZW predictor and early-change parameters. Throws <see cref="NotSupportedException"/> for an unknown filter.</summary>
    public static byte[] Decode(string filter, byte[] data, PdfDict? parms, PdfFile? file)
    {
        switch (filter)
        {
            case "FlateDecode":
                return ApplyPredictor(Inflate(data), parms, file);
            case "LZWDecode":
                return ApplyPredictor(Lzw(data, file is null || file.GetInt(parms, "EarlyChange", 1) != 0), parms, file);
            case "ASCIIHexDecode":
                return AsciiHex(data);
            case "ASCII85Decode":
                return Ascii85(data);
            case "RunLengthDecode":
                return RunLength(data);
            case "Crypt":
                return data;
            default:
                throw new NotSupportedException($"Unsupported filter {filter}");
        }
    }

    /// <summary>
    /// Inflates a PDF <c>FlateDecode</c> payload (zlib per RFC 1950, read past its two-byte
    /// header as raw DEFLATE). Some producers emit raw DEFLATE without a zlib header, so data
    /// without a valid header is first inflated as it stands; if that fails before producing
    /// any output, inflation is retried after skipping the first two bytes, and the longer
    /// output wins.
    /// </summary>
    public static byte[] Inflate(byte[] data)
    {
        if (data.Length == 0)
            return data;

        bool hasZlibHeader = HasZlibHeader(data);

        byte[] inflated = InflateCore(data, hasZlibHeader ? ZlibHeaderLength : 0, out bool earlyFailure);
        // The retry runs only when there was no valid header; a header that passed the check but
        // still failed is not retried.
        if (earlyFailure && !hasZlibHeader && data.Length > ZlibHeaderLength)
        {
            // Inflating failed before any output and the data has no valid zlib header,
            // so skip the first two bytes and retry. Keep whichever decode got further.
            byte[] rawFallback = InflateCore(data, ZlibHeaderLength, out _);
            // On equal lengths the first attempt wins.
            return rawFallback.Length > inflated.Length ? rawFallback : inflated;
        }

        return inflated;
    }

    /// <summary>
    /// Checks for a valid RFC 1950 header: CM 8 in the first byte's low nibble, and the two-byte value divisible by 31.
    /// </summary>
    private static bool HasZlibHeader(byte[] data)
        => data.Length >= ZlibHeaderLength
           && (data[0] & 0x0F) == ZlibDeflateMethod
           && (((data[0] << 8) | data[1]) % 31) == 0;

    private static byte[] InflateCore(byte[] data, int offset, out bool failedEarly)
    {
        failedEarly = false;
        using var input = new MemoryStream(data, offset, data.Length - offset, writable: false);
        using var inflate = new DeflateStream(input, CompressionMode.Decompress);
        int max = Limit;
        // Guesses four times the input as a first capacity, at least 256 and never above the
        // limit; e.g. 1000 encoded bytes reserve 4000.
        var output = new ArrayBufferWriter<byte>(Math.Max(1, Math.Min(max, Math.Max(256, data.Length * 4))));
        Span<byte> chunk = stackalloc byte[InflateChunkSize];
        try
        {
            while (inflate.Read(chunk) is var read and > 0)
            {
                output.Write(chunk[..read]);
                // The cap is checked after the write, so a bomb stops within one chunk past the
                // limit rather than exactly at it.
                if (output.WrittenCount > max)
                    break;
            }
        }
        catch (InvalidDataException)
        {
            // Corrupt data after some output keeps what was decoded so far; only a failure with
            // nothing written counts as early, which lets Inflate retry.
            if (output.WrittenCount == 0)
                failedEarly = true;
        }
        return output.WrittenSpan.ToArray();
    }

    // ---- ASCIIHexDecode ----

    private static byte[] AsciiHex(byte[] data)
    {
        ReadOnlySpan<byte> span = data;
        // Everything from the first '>' on is dropped as end-of-data; without one the whole input
        // is decoded.
        int eod = span.IndexOf((byte)'>');
        return PdfLexer.DecodeHex(eod < 0 ? span : span[..eod]);
    }

    // ---- ASCII85Decode ----

    private static byte[] Ascii85(byte[] data)
    {
        var output = new ArrayBufferWriter<byte>(Math.Max(1, data.Length));
        ReadOnlySpan<byte> s = data;
        if (s.StartsWith("<~"u8))
            s = s[2..];
        int pending = 0;
        uint tuple = 0;
        foreach (byte b in s)
        {
            if (b == (byte)'~') break;
            // 'z' stands for four zero bytes only at a group boundary; mid-group it falls through
            // and is ignored as out of range.
            if (b == (byte)'z' && pending == 0)
            {
                Span<byte> zeros = output.GetSpan(4);
                zeros[..4].Clear();
                output.Advance(4);
                continue;
            }
            if (b is < (byte)'!' or > (byte)'u') continue; // ignore whitespace / noise
            // Five base-85 digits fill at most about 4.4e9, so a malformed group can wrap the
            // uint; the wrap is kept as is.
            tuple = tuple * 85 + (uint)(b - '!');
            if (++pending == 5)
            {
                WriteTuple(output, tuple, 4);
                pending = 0;
                tuple = 0;
            }
        }
        // A final group of n digits (2 to 4) is padded with 'u' (84) and yields n-1 bytes; a lone
        // leftover digit yields nothing.
        if (pending > 1)
        {
            for (int i = pending; i < 5; i++)
                tuple = tuple * 85 + 84;
            WriteTuple(output, tuple, pending - 1);
        }
        return output.WrittenSpan.ToArray();
    }

    private static void WriteTuple(ArrayBufferWriter<byte> output, uint tuple, int byteCount)
    {
        // Writes all four big-endian bytes but advances only byteCount, so a short final group
        // keeps only its high bytes.
        BinaryPrimitives.WriteUInt32BigEndian(output.GetSpan(4), tuple);
        output.Advance(byteCount);
    }

    // ---- RunLengthDecode ----

    private static byte[] RunLength(byte[] data)
    {
        int max = Limit;
        var output = new ArrayBufferWriter<byte>(Math.Max(1, data.Length * 2));
        var input = new SpanCursor(data);
        while (input.TryReadByte(out byte length) && length != RunLengthEndOfData)
        {
            if (length < RunLengthEndOfData)
            {
                // A literal run shorter than announced copies whatever remains rather than
                // failing.
                input.TryRead(Math.Min(length + 1, input.Remaining), out var literal);
                output.Write(literal);
            }
            else if (input.TryReadByte(out byte repeated))
            {
                // Length bytes 129..255 repeat the next byte 257-length times, 128 down to 2; e.g.
                // 255 gives 2 copies.
                int count = 257 - length;
                Span<byte> target = output.GetSpan(count);
                target[..count].Fill(repeated);
                output.Advance(count);
                // Only repeat runs check the cap; a literal run adds at most 128 bytes, so output
                // grows past the limit by a bounded amount.
                if (output.WrittenCount > max)
                    break;
            }
        }
        return output.WrittenSpan.ToArray();
    }

    // ---- LZWDecode ----

    // Decodes through the span-based decoder, bounded by the decode limit and maxOutput.
    internal static byte[] Lzw(byte[] data, bool earlyChange, int maxOutput = int.MaxValue)
    {
        int maxLength = Math.Min(Limit, maxOutput);
        // Capacity guesses three times the input, capped one past the limit; the long math keeps
        // data.Length * 3 from overflowing.
        int capacity = (int)Math.Min((long)data.Length * 3, maxLength + 1L);
        ArgumentOutOfRangeException.ThrowIfNegative(capacity);
        return LzwDecoder.Decode(data, earlyChange, maxLength, Math.Max(1, capacity));
    }

    // ---- Predictors ----

    /// <summary>
    /// Undoes PDF's Flate/LZW predictors into a new buffer: TIFF (8/16-bit
    /// only; other depths pass through) and PNG's per-row filters, reading the shared
    /// <c>DecodeParms</c> <c>Colors</c>/<c>BitsPerComponent</c>/<c>Columns</c> defaults (1/8 bpc/1).
    /// </summary>
    private static byte[] ApplyPredictor(byte[] data, PdfDict? parms, PdfFile? file)
    {
        if (parms is null || file is null)
            return data;
        int predictor = file.GetInt(parms, "Predictor", NoPredictor);
        if (predictor <= NoPredictor)
            return data;
        int colors = Math.Clamp(file.GetInt(parms, "Colors", 1), 1, MaxColors);
        int bpc = file.GetInt(parms, "BitsPerComponent", DefaultBitsPerComponent);
        if (bpc is not (1 or 2 or 4 or 8 or 16))
            bpc = DefaultBitsPerComponent;
        int columns = Math.Max(1, file.GetInt(parms, "Columns", 1));
        long rowBits = (long)colors * bpc * columns;
        // Rows wider than about 1e9 bits skip prediction and return the data unchanged rather than
        // overflow the row size.
        if (rowBits > int.MaxValue / 2)
            return data;
        int rowBytes = (int)((rowBits + 7) / 8);
        // Sub-byte pixels round up to one byte; e.g. 3 colours at 8 bpc give 3, 1 colour at 4 bpc
        // gives 1.
        int bpp = Math.Max(1, colors * bpc / 8); // bytes per pixel, for PNG's Sub/Average/Paeth
        // Any predictor other than 2 and above 1 is treated as PNG, since the PNG path reads the
        // row filter from each row's own byte.
        return predictor == TiffPredictor
            ? UndoTiffPredictor(data, bpc, rowBytes, bpp)
            : UndoPngPredictor(data, rowBytes, bpp);
    }

    /// <summary>
    /// TIFF Predictor 2 (horizontal differencing): each sample is the previous sample plus
    /// the residual. Defined for 8- and 16-bit samples; sub-byte depths pass through
    /// unchanged, as most decoders do.
    /// </summary>
    private static byte[] UndoTiffPredictor(byte[] data, int bitsPerComponent, int rowBytes, int bytesPerPixel)
    {
        System.Span<byte> working = data;
        byte[] result = working.ToArray();
        if (bitsPerComponent is not (8 or 16))
            return result;
        // A trailing partial row shorter than rowBytes is left unpredicted.
        for (int row = 0; row + rowBytes <= result.Length; row += rowBytes)
        {
            var span = result.AsSpan(row, rowBytes);
            if (bitsPerComponent == 8)
                AddLeftBytes(span, bytesPerPixel);
            else
                AddLeftWords(span, bytesPerPixel);
        }
        return result;
    }

    /// <summary>Adds the byte <paramref name="distance"/> to the left to each byte, mod 256 (TIFF predictor, 8-bit).</summary>
    private static void AddLeftBytes(Span<byte> row, int distance)
    {
        for (int i = distance; i < row.Length; i++)
            row[i] = (byte)(row[i] + row[i - distance]);
    }

    /// <summary>Adds the 16-bit big-endian sample <paramref name="distance"/> to the left to each sample, mod 65536 (TIFF predictor, 16-bit).</summary>
    private static void AddLeftWords(Span<byte> row, int distance)
    {
        // For 16-bit samples distance is bytes per pixel, a multiple of 2, so each word pairs with
        // the same component one pixel left.
        for (int i = distance; i + 1 < row.Length; i += 2)
        {
            ushort value = (ushort)(
                BinaryPrimitives.ReadUInt16BigEndian(row[i..]) +
                BinaryPrimitives.ReadUInt16BigEndian(row[(i - distance)..]));
            BinaryPrimitives.WriteUInt16BigEndian(row[i..], value);
        }
    }

    /// <summary>
    /// PNG predictors (Predictor 10-15): each encoded row is prefixed by its filter type
    /// byte (none/sub/up/average/paeth), undone against the previous row. A ragged final
    /// row pads the missing tail with zeros; stray trailing data is dropped.
    /// </summary>
    private static byte[] UndoPngPredictor(byte[] data, int rowBytes, int bytesPerPixel)
    {
        // The encoded stream is ceil(len/(rowBytes+1)) rows, each one filter byte plus
        // rowBytes of data; each result row is rowBytes wide.
        int rows = (data.Length + rowBytes) / (rowBytes + 1);
        // rows * rowBytes is at most about data.Length, so allocation follows the input size.
        var result = new byte[rows * rowBytes];
        var above = new byte[rowBytes];
        var input = new SpanCursor(data);
        int total = 0;
        for (int row = 0; row < rows && input.TryReadByte(out byte filter); row++)
        {
            Span<byte> current = result.AsSpan(total, rowBytes);
            input.TryRead(Math.Min(rowBytes, input.Remaining), out var encoded);
            encoded.CopyTo(current); // a truncated final row leaves its tail zero
            UndoPngFilter((PngFilter)filter, current, above, bytesPerPixel);
            // The decoded row, not the encoded one, becomes the next row's 'above', as PNG
            // requires.
            current.CopyTo(above);
            total += rowBytes;
        }
        // Trimmed only if the input ran out of filter bytes before the computed row count.
        return total == result.Length ? result : result.AsSpan(0, total).ToArray();
    }

    /// <summary>Undoes one PNG-encoded scanline in place: apply its filter (none or an unknown type leaves it), using <paramref name="above"/> as the preceding row.</summary>
    private static void UndoPngFilter(PngFilter filter, Span<byte> row, ReadOnlySpan<byte> above, int bytesPerPixel)
    {
        switch (filter)
        {
            case PngFilter.Sub:
                AddLeftBytes(row, bytesPerPixel);
                break;
            case PngFilter.Up:
                AddAbove(row, above);
                break;
            case PngFilter.Average:
                UndoAverage(row, above, bytesPerPixel);
                break;
            case PngFilter.Paeth:
                UndoPaeth(row, above, bytesPerPixel);
                break;
        }
    }

    /// <summary>PNG Up: add the preceding row's bytes, mod 256.</summary>
    private static void AddAbove(Span<byte> row, ReadOnlySpan<byte> above)
    {
        for (int i = 0; i < row.Length; i++)
            row[i] = (byte)(row[i] + above[i]);
    }

    /// <summary>PNG Average: add the floor mean of the left and above bytes, mod 256.</summary>
    private static void UndoAverage(Span<byte> row, ReadOnlySpan<byte> above, int bytesPerPixel)
    {
        for (int i = 0; i < row.Length; i++)
        {
            // Pixels in the first column have no left neighbour and use 0, as PNG defines.
            int left = i < bytesPerPixel ? 0 : row[i - bytesPerPixel];
            row[i] = (byte)(row[i] + ((left + above[i]) >> 1));
        }
    }

    /// <summary>PNG Paeth: add <see cref="PaethPredictor"/> of the left, above, and upper-left bytes, mod 256.</summary>
    private static void UndoPaeth(Span<byte> row, ReadOnlySpan<byte> above, int bytesPerPixel)
    {
        for (int i = 0; i < row.Length; i++)
        {
            int left = i < bytesPerPixel ? 0 : row[i - bytesPerPixel];
            int upperLeft = i < bytesPerPixel ? 0 : above[i - bytesPerPixel];
            row[i] = (byte)(row[i] + PaethPredictor(left, above[i], upperLeft));
        }
    }

    /// <summary>PNG's Paeth predictor: the left, upper, or upper-left input closest to the <c>left + upper - upperLeft</c> estimate, preferring left then upper on ties.</summary>
    private static int PaethPredictor(int left, int upper, int upperLeft)
    {
        int estimate = left + upper - upperLeft;
        int dl = Math.Abs(estimate - left), du = Math.Abs(estimate - upper), dd = Math.Abs(estimate - upperLeft);
        if (dl <= du && dl <= dd) return left;
        return du <= dd ? upper : upperLeft;
    }
}
