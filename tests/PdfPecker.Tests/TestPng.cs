/*
 * Decodes a PNG into a flat pixel array so tests can compare pixels directly. The signature is
 * checked first. The code then walks the chunks after the 8-byte header, reads size and channel
 * count from IHDR, and joins every IDAT payload. It inflates the joined data with zlib and undoes
 * each row's filter before copying the pixels out at the requested width.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Xunit;

namespace PdfPecker.Tests;

/// <summary>Reads the 8-bit RGB or RGBA PNGs the library writes, for pixel checks.</summary>
internal static class TestPng
{
    /// <summary>The pixels, 3 bytes each (RGB, alpha dropped) or 4 (RGBA, opaque when the PNG has no alpha).</summary>
    public static (int Width, int Height, byte[] Pixels) Decode(byte[] png, int bytesPerPixel)
    {
        // Only the first four of the eight signature bytes are checked.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        int pos = 8, width = 0, height = 0, channels = 0;
        var idat = new MemoryStream();
        while (pos < png.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos));
            string type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
            if (type == "IHDR")
            {
                (width, height) = (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos + 8)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos + 12)));
                // Bit depth must be 8, and colour type 6 means RGBA. Any other colour type is read
                // as 3 channels.
                Assert.Equal(8, png[pos + 16]);
                channels = png[pos + 17] == 6 ? 4 : 3;
            }
            else if (type == "IDAT")
                idat.Write(png, pos + 8, length);
            // Each chunk is 4 bytes of length, 4 of type, the data and a 4-byte CRC, hence 12 plus
            // the length.
            pos += 12 + length;
        }
        var raw = new MemoryStream();
        using (var z = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress))
            z.CopyTo(raw);
        byte[] data = raw.ToArray(), pixels = new byte[width * height * bytesPerPixel];
        int stride = width * channels;
        // The row above the first row is all zeros, as the filters require.
        var prev = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            // Each scanline starts with a filter-type byte, so rows are stride + 1 bytes apart in
            // the inflated data.
            int filter = data[y * (stride + 1)];
            var row = data.AsSpan(y * (stride + 1) + 1, stride).ToArray();
            for (int i = 0; i < stride; i++)
            {
                // a is the already-decoded byte one pixel to the left, b the byte above, and c the
                // byte above-left. Each is 0 when it falls outside the image.
                int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                // Adding to a byte wraps modulo 256. For Paeth with a=10, b=20, c=15: p=15, pa=5,
                // pb=5, pc=0, so c is used. Filter 0 or any unknown value adds nothing.
                row[i] += (byte)(filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
            }
            for (int x = 0; x < width; x++)
            {
                row.AsSpan(x * channels, 3).CopyTo(pixels.AsSpan((y * width + x) * bytesPerPixel));
                if (bytesPerPixel == 4)
                    pixels[(y * width + x) * 4 + 3] = channels == 4 ? row[x * channels + 3] : (byte)255;
            }
            // The decoded row becomes the "above" row for the next scanline.
            prev = row;
        }
        return (width, height, pixels);
    }
}
