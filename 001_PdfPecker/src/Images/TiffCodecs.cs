using System.IO.Compression;

namespace PdfPecker.Images;

/// <summary>
/// The byte-level codecs the TIFF decoder applies after its IFD walk: Deflate, PackBits,
/// the <c>FillOrder</c> rewrite, and the horizontal predictor that delta-codes packed
/// samples.
/// </summary>
internal static class TiffCodecs
{
    /// <summary>A zlib stream (Deflate, compression 8). Decoding stops at the expected
    /// length or where the data runs out. Cut-short or damaged data is returned as far as
    /// it decodes rather than rejected.</summary>
    public static byte[] Inflate(byte[] compressed, int expected)
    {
        using var stream = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress);
        var result = new byte[expected];
        int filled = 0;
        try
        {
            while (filled < expected)
            {
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full or the stream ends.
                int read = stream.Read(result, filled, expected - filled);
                if (read == 0)
                {
                    break;
                }
                filled += read;
            }
        }
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            // The tail may be missing: keep what decoded.
        }
        return result;
    }

    /// <summary>PackBits, runs included; truncated input leaves the tail zeroed.</summary>
    public static byte[] UnpackBits(ReadOnlySpan<byte> packed, int expected)
    {
        var result = new byte[expected];
        int input = 0, output = 0;
        while (input < packed.Length && output < expected)
        {
            // The header is signed: 0 to 127 copies header+1 literal bytes, and -1 to -127 repeats
            // the next byte 1-header times.
            int header = unchecked((sbyte)packed[input++]);
            if (header >= 0)
            {
                int count = Math.Min(Math.Min(header + 1, packed.Length - input), expected - output);
                packed.Slice(input, count).CopyTo(result.AsSpan(output));
                // The input advances by the full literal count even when the copy was clipped, so
                // a truncated run ends the loop.
                input += header + 1;
                output += count;
            }
            else if (header != -128 && input < packed.Length)
            {
                int count = Math.Min(1 - header, expected - output);
                result.AsSpan(output, count).Fill(packed[input++]);
                output += count;
            }
        }
        return result;
    }

    /// <summary>Mirrors each byte's bit order (FillOrder = 2).</summary>
    public static void ReverseBitOrder(Span<byte> data)
    {
        foreach (ref byte b in data)
        {
            int v = b;
            // The bits are swapped in nibbles, then in pairs, then singly. For example, 0x01
            // becomes 0x80.
            v = ((v & 0xF0) >> 4) | ((v & 0x0F) << 4);
            v = ((v & 0xCC) >> 2) | ((v & 0x33) << 2);
            b = (byte)(((v & 0xAA) >> 1) | ((v & 0x55) << 1));
        }
    }

    /// <summary>TIFF 6.0's horizontal differencing, undone in place. Each sample adds the
    /// sample one pixel to its left. Bytes are summed modulo 256 (8-bit); otherwise 16-bit
    /// values are summed in the given byte order.</summary>
    public static void UndoHorizontalPredictor(byte[] data, int rowBytes, int samplesPerPixel, int bitsPerSample, bool littleEndian)
    {
        // A trailing partial row is left untouched.
        for (int start = 0; start + rowBytes <= data.Length; start += rowBytes)
        {
            int end = start + rowBytes;
            if (bitsPerSample == 8)
            {
                // Each row runs left to right, so the left sample has already been restored before
                // it is added.
                for (int i = start + samplesPerPixel; i < end; i++)
                {
                    data[i] += data[i - samplesPerPixel];
                }
                continue;
            }
            int pixel = samplesPerPixel * 2;
            for (int i = start + pixel; i + 1 < end; i += 2)
            {
                int left = ReadUInt16(data, i - pixel, littleEndian), here = ReadUInt16(data, i, littleEndian);
                WriteUInt16(data, i, littleEndian, unchecked((ushort)(left + here)));
            }
        }
    }

    public static int ReadUInt16(byte[] data, long at, bool littleEndian)
        => littleEndian ? data[at] | (data[at + 1] << 8) : (data[at] << 8) | data[at + 1];

    private static void WriteUInt16(byte[] data, int at, bool littleEndian, ushort value)
    {
        data[littleEndian ? at : at + 1] = (byte)value;
        data[littleEndian ? at + 1 : at] = (byte)(value >> 8);
    }
}
