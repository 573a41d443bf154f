using System;
using System.Buffers.Binary;

namespace PdfPecker.Images;

/// <summary>
/// Hand-written WebP decoder: the container layer plus the alpha layer, and the VP8L entropy decoder from
/// <c>Vp8lDecoder</c>. Lossy VP8 pixels are decoded by <c>Vp8Decoder</c>. Only still images and the first
/// animation frame are decoded.
/// </summary>
internal static class WebPDecoder
{
    private const int RiffHeaderLength = 12;
    private const int RiffSizeField = 4;               // RIFF fourcc, then this u32, then "WEBP".
    private const int MinLength = 16;
    private const int CanvasHeaderLength = 10;         // flags, 3 reserved bytes, canvas width, canvas height.
    private const int CanvasWidthField = 4;
    private const int CanvasHeightField = 7;
    private const int FrameHeaderLength = 16;          // frame x, frame y, frame width, frame height, features.
    private const int FrameXField = 0;
    private const int FrameYField = 3;
    // Frame x/y are stored halved, so the offsets reach the full canvas.
    private const int AlphaCompressionMask = 0b11;     // the low two bits of the ALPH header byte.
    private const int AlphaFilterShift = 2;
    private const int AlphaFilterMask = 0b11;
    private const int AlphaReservedShift = 6;          // the top two bits must be zero.
    private const int RawAlpha = 0;
    private const int LosslessAlpha = 1;
    private const uint Vp8Tag = 0x2038_5056;           // "VP8 ", lossy bitstream.
    private const uint Vp8LTag = 0x4C38_5056;          // "VP8L", lossless bitstream.
    private const uint Vp8XTag = 0x5838_5056;          // "VP8X", extended-format header.
    private const uint AlphTag = 0x4850_4C41;          // "ALPH", lossy-alpha plane.
    private const uint AnmfTag = 0x464D_4E41;          // "ANMF", one frame of an animation.
    private const long DrawBufferMinPixels = 4_194_304;
    private const long DrawOverdrawCap = 4;
    private const long OverdrawPerInputByte = 1000;

    /// <summary>One RIFF chunk: its fourcc and the bounds of its payload.</summary>
    /// <param name="Tag">The four CC fourcc as a little-endian value, see <c>*Tag</c>.</param>
    private readonly record struct Chunk(uint Tag, int Offset, int Length);

    /// <summary>Whether the stream is a RIFF container whose form type is WEBP.</summary>
    public static bool IsWebP(ReadOnlySpan<byte> data) =>
        data.Length >= MinLength && data.StartsWith("RIFF"u8) && data.Slice(8, 4).SequenceEqual("WEBP"u8);

    /// <summary>Decodes the first image or animation frame. <c>null</c> when the data is not WebP or is unsupported.</summary>
    public static DecodedImage? Decode(byte[] data, long maxPixels)
    {
        if (!IsWebP(data))
        {
            return null;
        }
        // The declared RIFF size is capped to the file: a short stream must not run its chunk walk past its end.
        var riffEnd = RiffSizeField + 4 + (long)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(RiffSizeField));
        // The chunk walk stops at the smaller of the file length and the declared RIFF end, so a
        // padded file ignores trailing bytes and a truncated one ends at its last whole chunk
        // header.
        var reader = new ChunkReader(data, RiffHeaderLength, (int)Math.Min(data.Length, riffEnd));
        var canvasWidth = 0;
        var canvasHeight = 0;
        Chunk? alphaChunk = null;
        while (reader.TryRead(out var chunk))
        {
            switch (chunk.Tag)
            {
                case AlphTag:
                    // A later ALPH chunk replaces an earlier one; only the most recent one is
                    // passed with the image.
                    alphaChunk = chunk; // Belongs to the next VP8 image chunk.
                    break;
                case Vp8LTag or Vp8Tag: // The image being decoded: first frame, or the only one.
                    return DecodeFrame(data, chunk, alphaChunk, maxPixels);
                case AnmfTag:
                    // An ANMF chunk is only read after a VP8X header has set the canvas size; a
                    // frame before the header, or one too short for its own header, yields no
                    // image.
                    if (chunk.Length < FrameHeaderLength || canvasWidth <= 0)
                        return null;
                    return FirstFrame(data, chunk, canvasWidth, canvasHeight, maxPixels);
                case Vp8XTag:
                    {
                        if (chunk.Length < CanvasHeaderLength)
                            break;
                        var header = data.AsSpan(chunk.Offset, CanvasHeaderLength);
                        // The stored canvas sizes are one less than the real ones, so a stored 0
                        // means one pixel.
                        canvasWidth = ReadUInt24(header.Slice(CanvasWidthField)) + 1;
                        canvasHeight = ReadUInt24(header.Slice(CanvasHeightField)) + 1;
                        // A canvas above the pixel budget is refused before any frame is decoded.
                        if ((long)canvasWidth * canvasHeight > maxPixels)
                            return null;
                        break;
                    }
            }
        }
        return null;
    }

    /// <summary>
    /// Draws one decoded frame onto a transparent canvas-sized surface, the canvas a full animation decoder
    /// would start from. <c>null</c> when the frame holds no image or the canvas would cost too much.
    /// </summary>
    private static DecodedImage? FirstFrame(byte[] data, Chunk frameChunk, int canvasWidth, int canvasHeight, long maxPixels)
    {
        var header = data.AsSpan(frameChunk.Offset, FrameHeaderLength);
        // A stored offset of 5 places the frame at pixel 10.
        var offsetX = 2 * ReadUInt24(header.Slice(FrameXField));
        var offsetY = 2 * ReadUInt24(header.Slice(FrameYField));
        var reader = new ChunkReader(data, frameChunk.Offset + FrameHeaderLength, frameChunk.Offset + frameChunk.Length);
        Chunk? alphaChunk = null;
        DecodedImage? frame = null;
        while (reader.TryRead(out var chunk))
        {
            if (chunk.Tag == AlphTag)
            {
                alphaChunk = chunk;
                continue;
            }
            if (chunk.Tag is not Vp8Tag and not Vp8LTag)
            {
                continue; // A frame may carry several chunks; the image is the VP8 or VP8L one.
            }
            frame = DecodeFrame(data, chunk, alphaChunk, maxPixels);
            break;
        }
        if (frame is not { } decoded)
        {
            return null;
        }
        if (offsetX == 0 && offsetY == 0 && decoded.Width == canvasWidth && decoded.Height == canvasHeight)
        {
            return decoded; // The frame is the whole canvas: no canvas to draw into.
        }
        var canvasPixels = (long)canvasWidth * canvasHeight;
        // The cap stops a malformed tail frame from costing a full canvas: an honest animation's final
        // delta frame can be tiny while its canvas is huge, so a small canvas always pays up to its own cost.
        if (canvasPixels > DrawBufferMinPixels && canvasPixels > DrawOverdrawCap * decoded.Width * decoded.Height
            && canvasPixels > data.Length * OverdrawPerInputByte)
        {
            return null;
        }
        var rgb = new byte[canvasWidth * canvasHeight * 3];
        var alpha = new byte[canvasWidth * canvasHeight]; // zero is transparent where the frame does not reach.
        // The copy is clipped to the canvas; a negative result from a frame starting past the
        // right edge is handled just below.
        var copiedWidth = Math.Min(decoded.Width, canvasWidth - offsetX);
        var copiedHeight = Math.Min(decoded.Height, canvasHeight - offsetY);
        if (copiedWidth <= 0) // A frame entirely past the canvas's right edge overlaps nothing.
        {
            copiedHeight = 0;
        }
        for (var y = 0; y < copiedHeight; y++)
        {
            var source = y * decoded.Width;
            var target = (offsetY + y) * canvasWidth + offsetX;
            decoded.Rgb.AsSpan(source * 3, copiedWidth * 3).CopyTo(rgb.AsSpan(target * 3));
            var coverage = alpha.AsSpan(target, copiedWidth);
            if (decoded.Alpha is null)
            {
                coverage.Fill(byte.MaxValue);
            }
            else
            {
                decoded.Alpha.AsSpan(source, copiedWidth).CopyTo(coverage);
            }
        }
        return new DecodedImage(canvasWidth, canvasHeight, rgb, alpha);
    }

    /// <summary>
    /// One picture, or the first ANMF frame: VP8L is itself the RGBA image, VP8 gets its alpha layer.
    /// <c>null</c>: an unsupported bitstream or limits overrun.
    /// </summary>
    private static DecodedImage? DecodeFrame(byte[] data, Chunk image, Chunk? alpha, long maxPixels)
    {
        if (image.Tag == Vp8LTag) // VP8L pixels are already ARGB; there is no separate alpha layer.
        {
            var pixels = Vp8lDecoder.Decode(data, image.Offset, image.Length, maxPixels, out var width, out var height, out _);
            if (pixels is null)
            {
                return null;
            }
            var rgb = new byte[width * height * 3];
            var alphaPlane = new byte[width * height];
            // Each ARGB word is split into three colour bytes in R, G, B order and a separate
            // alpha byte.
            for (var pixel = 0; pixel < pixels.Length; pixel++)
            {
                var argb = pixels[pixel];
                rgb[pixel * 3] = (byte)(argb >> 16);
                rgb[pixel * 3 + 1] = (byte)(argb >> 8);
                rgb[pixel * 3 + 2] = (byte)argb;
                alphaPlane[pixel] = (byte)(argb >> 24);
            }
            return new DecodedImage(width, height, rgb, alphaPlane);
        }
        DecodedImage? decoded = Vp8Decoder.Decode(data, image.Offset, image.Length, maxPixels);
        if (decoded is not { } picture || alpha is not { } alphaChunk)
        {
            return decoded;
        }
        var alphaLayer = DecodeAlpha(data, alphaChunk, picture.Width, picture.Height, maxPixels);
        // An alpha layer that fails to decode leaves the picture opaque instead of discarding it.
        return alphaLayer is null ? picture : picture with { Alpha = alphaLayer };
    }

    /// <summary>
    /// The ALPH layer: raw, or a lossless image whose green channel is the alpha, then its unfiltering.
    /// </summary>
    private static byte[]? DecodeAlpha(byte[] data, Chunk chunk, int width, int height, long maxPixels)
    {
        if (chunk.Length <= 1)
        {
            return null; // The header byte alone is no plane; the decoder would read past the chunk.
        }
        var header = data[chunk.Offset];
        var method = header & AlphaCompressionMask;
        var filter = (AlphaFilter)((header >> AlphaFilterShift) & AlphaFilterMask);
        // Compression methods other than raw and lossless, or any set reserved bits, give no alpha
        // layer.
        if (method is not (RawAlpha or LosslessAlpha) || header >> AlphaReservedShift != 0)
        {
            return null;
        }
        var pixels = width * height;
        var plane = new byte[pixels];
        var payload = chunk.Offset + 1;
        var payloadLength = chunk.Length - 1;
        if (method == RawAlpha)
        {
            // A raw plane needs one byte per pixel; any surplus bytes after that are ignored.
            if (payloadLength < pixels)
            {
                return null;
            }
            data.AsSpan(payload, pixels).CopyTo(plane);
        }
        else
        {
            // The lossless payload carries no image header; its size is the picture's.
            var decoded = Vp8lDecoder.DecodeStream(data, payload, payloadLength, width, height, maxPixels);
            if (decoded is null)
            {
                return null;
            }
            for (var i = 0; i < pixels; i++)
            {
                plane[i] = (byte)(decoded[i] >> 8); // Only the green byte holds the alpha.
            }
        }
        if (filter != AlphaFilter.None)
        {
            // Unfiltering runs after decompression, on the whole plane, because each prediction
            // reads samples that have already been restored.
            Unfilter(plane, width, height, filter);
        }
        return plane;
    }

    /// <summary>Reverses one alpha filter: each sample plus a prediction from its decoded neighbors, wrapping mod 256.</summary>
    private static void Unfilter(Span<byte> plane, int width, int height, AlphaFilter filter)
    {
        for (var row = 0; row < height; row++)
        {
            var current = plane.Slice(row * width, width);
            if (row == 0)
            {
                // The first sample of the first row is stored as-is, since the left prediction
                // starts at zero.
                AddLeftPrediction(current, 0); // The first row has only the left neighbor, in every filter.
                continue;
            }
            var above = plane.Slice((row - 1) * width, width);
            if (filter == AlphaFilter.Horizontal)
            {
                AddLeftPrediction(current, above[0]); // The first pixel predicts from the sample above.
                continue;
            }
            if (filter == AlphaFilter.Vertical)
            {
                for (var x = 0; x < width; x++)
                {
                    current[x] += above[x];
                }
                continue;
            }
            // Seeding both left and upper-left with the sample above makes the first pixel's
            // prediction equal to that sample.
            var left = above[0]; // Gradient: left + above - upper left, clamped; the first pixel predicts from above.
            var upperLeft = above[0];
            for (var x = 0; x < width; x++)
            {
                var aboveSample = above[x];
                // For left 200, above 100 and upper-left 50, the prediction is 250. For left 10,
                // above 5 and upper-left 40, it clamps to 0.
                var predicted = Math.Clamp(left + aboveSample - upperLeft, 0, 0xFF);
                // The byte addition wraps modulo 256, so 200 plus 100 stores 44.
                left = current[x] += (byte)predicted; // Now this pixel's resolved left neighbor for the next one.
                upperLeft = aboveSample;
            }
        }
    }

    private static void AddLeftPrediction(Span<byte> row, byte start)
    {
        var left = start;
        for (var x = 0; x < row.Length; x++)
        {
            left = row[x] += left;
        }
    }

    /// <summary>
    /// The value is little-endian, so the bytes 01 02 00 read as 513.
    /// </summary>
    private static int ReadUInt24(ReadOnlySpan<byte> bytes) => bytes[0] | bytes[1] << 8 | bytes[2] << 16;

    private const int ChunkHeaderLength = 8; // fourcc and the little-endian size.

    /// <summary>Reads the chunk sequence of the RIFF body: fourcc, u32 size, payload, one pad byte above an odd size.</summary>
    private ref struct ChunkReader(ReadOnlySpan<byte> data, int start, int end)
    {
        private readonly ReadOnlySpan<byte> data = data;
        private readonly int end = end;
        private int position = start;

        public bool TryRead(out Chunk chunk)
        {
            // A trailing fragment shorter than a chunk header ends the walk without producing a
            // chunk.
            if ((long)position + ChunkHeaderLength > end)
            {
                chunk = default;
                return false;
            }
            var header = data.Slice(position, ChunkHeaderLength);
            var tag = BinaryPrimitives.ReadUInt32LittleEndian(header);
            var length = (long)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(4));
            var offset = position + ChunkHeaderLength;
            // A declared length past the container end is cut to the bytes present, so payload
            // slices stay inside the data.
            chunk = new Chunk(tag, offset, (int)Math.Min(length, end - offset));
            // The position is capped near int.MaxValue so that a huge declared size ends the walk
            // on the next bounds check instead of wrapping negative.
            position = offset + (int)Math.Min(length + (length & 1), int.MaxValue - offset); // A spec pad byte is written when odd.
            return true;
        }
    }

    private enum AlphaFilter
    {
        None,
        Horizontal,
        Vertical,
        Gradient,
    }
}
