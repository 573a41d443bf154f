using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;

namespace PdfPecker.Rendering;

// Minimal 8-bit PNG writer for rendered pages.
// Opaque pages take the RGB path; translucent output switches to RGBA.
internal static class PngEncoder
{
    // IHDR payload: width and height, then bit depth and colour type at fixed offsets.
    private const int HeaderLength = 13;
    private const int BitDepthOffset = 8;
    private const int ColorTypeOffset = 9;
    private const byte BitDepth = 8;

    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    private const uint OpaqueAlpha = 0xFF000000u;
    // Every chunk starts with a 4-byte length and a 4-byte type.
    private const int ChunkLengthSize = 4;
    private const int ChunkTypeSize = 4;

    private static readonly uint[] CrcTable = CreateCrcTable();
    private const uint CrcPolynomial = 0xEDB88320u;

    // Packed premultiplied pixels, red in the low byte → straight R,G,B,A bytes for PNG.
    public static byte[] ToStraightRgba(uint[] px)
    {
        var bytes = new byte[px.Length * 4];
        // BlockCopy copies the packed words in memory order. On a little-endian machine, with red
        // in the low byte, this gives R,G,B,A byte order.
        Buffer.BlockCopy(px, 0, bytes, 0, bytes.Length);
        UnpremultiplyTranslucent(px, bytes);
        return bytes;
    }

    // The rasterizer stores premultiplied colour; PNG alpha must be straight or every translucent pixel
    // reads too dark. Opaque and fully transparent pixels are left as copied.
    private static void UnpremultiplyTranslucent(ReadOnlySpan<uint> pixels, Span<byte> bytes)
    {
        for (var i = 0; i < pixels.Length; i++)
        {
            var color = pixels[i];
            var a = color >> 24;
            // Opaque pixels need no change. A zero-alpha pixel would divide by zero and stays as
            // copied.
            if (a == 0xFF || a == 0)
                continue;
            Unpremultiply(color, bytes.Slice(i * 4));
        }
    }

    private static void Unpremultiply(uint color, Span<byte> rgba)
    {
        var a = color >> 24;
        rgba[0] = UnpremultiplyChannel(color & 0xFF, a);
        rgba[1] = UnpremultiplyChannel((color >> 8) & 0xFF, a);
        rgba[2] = UnpremultiplyChannel((color >> 16) & 0xFF, a);
        rgba[3] = (byte)a;
    }

    private static byte UnpremultiplyChannel(uint channel, uint alpha) =>
        (byte)Math.Min(255, (channel * 255 + alpha / 2) / alpha);

    public static byte[] Encode(uint[] pixels, int width, int height, CompressionLevel level = CompressionLevel.Fastest)
    {
        // Treats the page as opaque only if every alpha byte is 0xFF, meaning every value lies in
        // 0xFF000000..0xFFFFFFFF. An empty pixel array also counts as opaque.
        var opaque = pixels.AsSpan().IndexOfAnyExceptInRange(OpaqueAlpha, uint.MaxValue) < 0;
        // The starting capacity guesses about half a byte per pixel after compression; the stream
        // grows if that guess is short.
        var output = new MemoryStream(width * height / 2 + 1024);
        output.Write(Signature);
        WriteHeader(output, width, height, opaque ? ColorType.Rgb : ColorType.Rgba);

        // The compressed rows collect in their own buffer so the IDAT length is known before writing.
        var idat = new MemoryStream(width * height / 2 + 1024);
        // leaveOpen keeps idat usable after the zlib stream is disposed. Disposing is what flushes
        // the final deflate block, so the IDAT is only read after this using block ends.
        using (var zlib = new ZLibStream(idat, level, true))
            WriteRows(zlib, pixels, width, height, opaque);

        // GetBuffer avoids a copy, but the buffer may be longer than the data, so it is cut to
        // idat.Length.
        WriteChunk(output, "IDAT"u8, idat.GetBuffer().AsSpan(0, (int)idat.Length));
        WriteChunk(output, "IEND"u8, []);
        return output.ToArray();
    }

    private static void WriteHeader(Stream output, int width, int height, ColorType colorType)
    {
        Span<byte> header = stackalloc byte[HeaderLength];
        // stackalloc memory is not guaranteed zeroed, so the header is cleared first. This leaves
        // compression, filter and interlace at 0.
        header.Clear();
        // Width and height are written big-endian, as the whole PNG format requires.
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        header[BitDepthOffset] = BitDepth;
        header[ColorTypeOffset] = (byte)colorType;
        WriteChunk(output, "IHDR"u8, header);
    }

    // Drop alpha for the common opaque case: one fewer byte per pixel through both the filter
    // passes and deflate. Two rows of scratch suffice — filtering only ever reads the row above.
    private static void WriteRows(Stream zlib, uint[] pixels, int width, int height, bool opaque)
    {
        // The filters predict from the byte one whole pixel back, so this must match the byte
        // layout ToRgb or ToStraightRgba writes.
        var bytesPerPixel = opaque ? 3 : 4;
        var filter = new RowFilter(width * bytesPerPixel, bytesPerPixel);
        for (var y = 0; y < height; y++)
        {
            var row = pixels.AsSpan(y * width, width);
            if (opaque) ToRgb(row, filter.Current);
            else ToStraightRgba(row, filter.Current);
            // The returned scratch array is reused by the next row, so it must be written out
            // before NextRow.
            zlib.Write(filter.FilterCurrent(y == 0));
            filter.NextRow();
        }
    }

    private static void ToRgb(ReadOnlySpan<uint> row, Span<byte> rgb)
    {
        var p = 0;
        var b = 0;
        while (p < row.Length)
        {
            var color = row[p];
            rgb[b] = (byte)color;
            rgb[b + 1] = (byte)(color >> 8);
            rgb[b + 2] = (byte)(color >> 16);
            p++;
            b += 3;
        }
    }

    private static void ToStraightRgba(ReadOnlySpan<uint> row, Span<byte> rgba)
    {
        MemoryMarshal.AsBytes(row).CopyTo(rgba);
        UnpremultiplyTranslucent(row, rgba);
    }

    // Byte-wise wrapping difference, vectorised where the hardware allows, scalar over the tail.
    private static void Subtract(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, Span<byte> difference)
    {
        var i = 0;
        var length = difference.Length;

        if (Vector.IsHardwareAccelerated)
        {
            for (; i + Vector<byte>.Count <= length; i += Vector<byte>.Count)
                ((new Vector<byte>(a[i..]) - new Vector<byte>(b[i..]))).CopyTo(difference[i..]);
        }

        // This handles the tail shorter than one vector, or every byte when there is no
        // acceleration.
        for (; i < length; i++)
            difference[i] = (byte)(a[i] - b[i]);
    }

    private static long SumAbs(ReadOnlySpan<byte> filtered)
    {
        long total = 0;
        var i = 0;
        var length = filtered.Length;

        if (Vector.IsHardwareAccelerated)
        {
            var lanes = Vector<ushort>.Zero;

            // Min(v, -v) is the magnitude of each byte read as signed. Each step adds at most 256
            // to a ushort lane, so drain to the total every 255 steps.
            var stripes = 0;

            for (; i + Vector<byte>.Count <= length; i += Vector<byte>.Count)
            {
                var v = new Vector<byte>(filtered[i..]);
                // Widening splits the 32 byte-sized magnitudes into two ushort vectors. Adding
                // them puts at most 2 × 128 = 256 into each lane per step.
                Vector.Widen(
                    Vector.Min(v, Vector<byte>.Zero - v),
                    out var odd,
                    out var even);
                lanes += odd + even;

                // After 255 steps a lane holds at most 255 × 256 = 65280, which still fits in a
                // ushort.
                if (++stripes < 255)
                    continue;

                total += Sum(lanes);
                lanes = Vector<ushort>.Zero;
                stripes = 0;
            }

            total += Sum(lanes);
        }

        for (; i < length; i++)
            total += Abs(filtered[i]);

        return total;
    }

    // Widen the halves to 32 bits before summing so the reduction cannot overflow.
    private static long Sum(Vector<ushort> lanes)
    {
        Vector.Widen(lanes, out var odd, out var even);
        return Vector.Sum(odd + even);
    }

    /// <summary>
    /// Reads the byte as signed and returns its magnitude, e.g. 255 → 1 and 128 → 128. This makes
    /// small negative residues score low.
    /// </summary>
    private static int Abs(byte v) => v >= 128 ? 256 - v : v;

    // Try Sub and Up on each row and write whichever leaves the least residue; Paeth is tried
    // only when both leave a large one.
    private sealed class RowFilter(int stride, int bytesPerPixel)
    {
        private byte[] previous = new byte[stride];
        private byte[] current = new byte[stride];

        // One scratch per filter, a row plus its filter byte: nothing allocated after construction.
        private readonly byte[] sub = new byte[stride + 1];
        private readonly byte[] up = new byte[stride + 1];
        private readonly byte[] paeth = new byte[stride + 1];

        public byte[] Current => current;

        /// <summary>
        /// Swapping the arrays reuses the old previous row as the next current row; it is fully
        /// overwritten before it is read again.
        /// </summary>
        public void NextRow() => (previous, current) = (current, previous);

        public byte[] FilterCurrent(bool firstRow)
        {
            // A duplicated row filters to a stripe of zeros under Up.
            if (!firstRow && current.AsSpan().SequenceEqual(previous))
            {
                up[0] = (byte)FilterType.Up;
                up.AsSpan(1).Clear();
                return up;
            }

            // The first row has no row above; a Sub residue of zero cannot be beaten.
            var subScore = ApplySub();
            // Only Sub is scored on the first row; Up and Paeth would read the previous row, which
            // has not been filled yet.
            if (firstRow || subScore == 0)
                return sub;

            var upScore = ApplyUp();
            // On a tie, Sub is kept.
            var best = upScore < subScore ? up : sub;
            var bestScore = Math.Min(upScore, subScore);

            // Paeth is tried only if the best residue averages more than 4 per byte. Its per-byte
            // predictor is scalar and slower than Sub and Up.
            if (bestScore > current.Length * 4 && ApplyPaeth() < bestScore)
                best = paeth;

            return best;
        }

        private long ApplySub()
        {
            var length = current.Length;
            sub[0] = (byte)FilterType.Sub;
            // The first pixel has no left neighbour, so its bytes are stored raw.
            current.AsSpan(0, bytesPerPixel).CopyTo(sub.AsSpan(1));
            // Each byte is reduced by the byte bytesPerPixel earlier in the same row.
            Subtract(current.AsSpan(bytesPerPixel), current.AsSpan(0, length - bytesPerPixel), sub.AsSpan(1 + bytesPerPixel));
            return SumAbs(sub.AsSpan(1));
        }

        private long ApplyUp()
        {
            up[0] = (byte)FilterType.Up;
            Subtract(current, previous, up.AsSpan(1));
            return SumAbs(up.AsSpan(1));
        }

        private long ApplyPaeth()
        {
            paeth[0] = (byte)FilterType.Paeth;
            var residual = paeth.AsSpan(1);
            long score = 0;

            for (var i = 0; i < bytesPerPixel; i++)
            {
                // With no left pixel, left and above-left count as zero, so the predictor falls
                // back to the byte above.
                var diff = (byte)(current[i] - previous[i]);
                residual[i] = diff;
                score += Abs(diff);
            }

            for (var i = bytesPerPixel; i < current.Length; i++)
            {
                var byteValue = (byte)(current[i] - PaethPredictor(
                    current[i - bytesPerPixel], previous[i], previous[i - bytesPerPixel]));
                residual[i] = byteValue;
                score += Abs(byteValue);
            }

            return score;
        }
    }

    private static int PaethPredictor(int left, int above, int aboveLeft)
    {
        var p = left + above - aboveLeft;
        var pa = Math.Abs(p - left);
        var pb = Math.Abs(p - above);
        var pc = Math.Abs(p - aboveLeft);
        // Ties go to left, then above, then above-left; the PNG Paeth order requires this for the
        // decoder to agree.
        if (pa <= pb && pa <= pc) return left;
        return pb <= pc ? above : aboveLeft;
    }

    private static void WriteChunk(Stream output, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> header = stackalloc byte[ChunkLengthSize + ChunkTypeSize];
        BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
        type.CopyTo(header[4..]);
        output.Write(header);
        output.Write(data);

        // The CRC covers the chunk type and data, but not the length field.
        var crc = UpdateCrc(0xFFFFFFFF, type);
        crc = UpdateCrc(crc, data) ^ 0xFFFFFFFF;
        Span<byte> checksum = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(checksum, crc);
        output.Write(checksum);
    }

    private static uint UpdateCrc(uint crc, ReadOnlySpan<byte> data)
    {
        var table = CrcTable;
        foreach (var b in data)
            crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? CrcPolynomial ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    // PNG colour types and the row filter codes written at the start of each filtered row.
    private enum ColorType : byte { Rgb = 2, Rgba = 6 }
    private enum FilterType : byte { Sub = 1, Up = 2, Paeth = 4 }
}
