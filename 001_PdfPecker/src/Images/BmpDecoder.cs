using System;
using System.Buffers.Binary;
using System.Numerics;

namespace PdfPecker.Images;

/// <summary>
/// Decoder for Windows and OS/2 bitmap files: uncompressed 1, 2, 4, 8, 16, 24 and 32 bits
/// per pixel, bit-field masks and BI_RLE4/BI_RLE8. Files that only wrap an embedded JPEG
/// or PNG stream are handed back through <see cref="Wrapped"/> instead of being decoded.
/// </summary>
internal static class BmpDecoder
{
    /// <summary>The 14-byte BITMAPFILEHEADER precedes the DIB header.</summary>
    private const int FileHeaderLength = 14;

    /// <summary>BITMAPFILEHEADER.bfOffBits, the file offset of the pixel data.</summary>
    private const int DataOffsetField = 10;

    /// <summary>Smallest file worth looking at: the file header and the smallest DIB header.</summary>
    private const int MinLength = FileHeaderLength + CoreHeaderLength;

    #region DIB header fields
    private const int CoreHeaderLength = 12;
    private const int MinInfoHeaderLength = 16; // width, height, planes, bit count
    private const int InfoHeaderLength = 40;
    private const int V2HeaderLength = 52; // adds RGB masks
    private const int V3HeaderLength = 56; // adds the alpha mask
    private const int Os2V2HeaderLength = 64; // BITMAPINFOHEADER2

    private const int HeaderSizeField = 0;
    private const int WidthField = 4;
    private const int HeightField = 8;
    private const int BitCountField = 14;
    private const int CompressionField = 16;
    private const int ColorsUsedField = 32;
    private const int MasksField = 40;

    private const int CoreWidthField = 4;
    private const int CoreHeightField = 6;
    private const int CoreBitCountField = 10;
    #endregion

    private const int MaxPaletteEntries = 256;

    /// <summary>Escape codes in BI_RLE streams.</summary>
    private const byte EndOfLine = 0, EndOfBitmap = 1, Delta = 2;

    public static bool IsBmp(ReadOnlySpan<byte> data)
        => data.Length >= MinLength && data.StartsWith("BM"u8);

    /// <summary>
    /// A BMP whose pixel data is an embedded JPEG or PNG stream: returns that stream,
    /// or <c>null</c> for any other file.
    /// </summary>
    public static byte[]? Wrapped(byte[] data)
    {
        if (!IsBmp(data))
            return null;
        ReadOnlySpan<byte> header = data.AsSpan(FileHeaderLength);
        // The header size must be at least 40 bytes, and the file must contain them, before the
        // compression field at offset 16 is read.
        if (BinaryPrimitives.ReadInt32LittleEndian(header) < InfoHeaderLength
            || data.Length < FileHeaderLength + InfoHeaderLength)
            return null;
        var compression = (Compression)BinaryPrimitives.ReadUInt32LittleEndian(header[CompressionField..]);
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(DataOffsetField));
        // The embedded stream is everything from bfOffBits to the end of the file.
        return compression is Compression.Jpeg or Compression.Png && offset < (uint)data.Length
            ? data.AsSpan((int)offset).ToArray()
            : null;
    }

    /// <summary>Decodes a BMP to top-down RGB, or <c>null</c> if the header, the pixel count or the data are unsupported.</summary>
    public static DecodedImage? Decode(byte[] data, long maxPixels)
    {
        if (!IsBmp(data))
            return null;
        // The offset is clamped to int.MaxValue so a huge unsigned value can't turn negative when
        // cast.
        int dataOffset = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(DataOffsetField)), int.MaxValue);
        if (!TryReadHeader(data, out BmpHeader header))
            return null;
        int width = header.Width, height = header.Height, bits = header.BitsPerPixel;
        // The product is taken as long so the pixel limit check itself can't overflow.
        if (width <= 0 || height <= 0 || (long)width * height > maxPixels)
            return null;

        int afterHeader = FileHeaderLength + header.Size;
        BitMasks masks = default;
        // Masks are needed only for bit-field compression. Plain RGB takes the defaults below.
        if (header.Compression is Compression.BitFields or Compression.AlphaBitFields
            && !TryReadMasks(data, in header, ref afterHeader, out masks))
            return null;
        // Windows defaults: 1555 for 16bpp, 888 for 32bpp
        if (header.Compression is Compression.Rgb or Compression.BitFields or Compression.AlphaBitFields)
            masks = masks.WithDefaultColors(bits);

        byte[]? palette = null;
        if (bits <= 8)
        {
            // Only these depths have a colour table.
            if (bits is not (1 or 2 or 4 or 8))
                return null;
            palette = ReadPalette(data, in header, afterHeader, dataOffset);
            if (palette == null)
                return null;
        }
        else if (bits is not (16 or 24 or 32))
        {
            return null;
        }

        // bfOffBits may point anywhere, including back into the header
        if (dataOffset <= 0 || dataOffset >= data.Length)
            return null;

        bool rle = header.Compression is Compression.Rle8 or Compression.Rle4;
        long pixel_count = (long)width * height;
        long data_length = data.Length - dataOffset;
        // Above 4,194,304 pixels the data must hold at least one byte per 16 pixels, or one per
        // 128 for RLE, so a small file can't claim a huge canvas. For example, 4096 × 4096
        // uncompressed needs at least 1,048,576 bytes after the pixel offset.
        if (pixel_count > 1 << 22 && pixel_count > data_length * (rle ? 128 : 16))
            return null;

        if (rle)
        {
            int run_bits = header.Compression == Compression.Rle8 ? 8 : 4;
            // RLE8 needs 8 bpp and RLE4 needs 4 bpp, together with a palette.
            if (palette == null || bits != run_bits)
                return null;
            var canvas = new RleCanvas(width, height, header.TopDown, palette);
            // The RLE canvas starts fully transparent, and only pixels actually written get alpha
            // 255. Skipped areas therefore stay transparent.
            DecodeRle(data.AsSpan(dataOffset), header.Compression == Compression.Rle8, ref canvas);
            return new DecodedImage(width, height, canvas.Rgb, canvas.Alpha);
        }

        // JPEG, PNG and unknown codings reach this point and are rejected.
        if (header.Compression is not (Compression.Rgb or Compression.BitFields or Compression.AlphaBitFields))
            return null;
        byte[] rgb = new byte[width * height * 3];
        byte[]? alpha = DecodeRows(data, dataOffset, in header, palette, in masks, rgb);
        return new DecodedImage(width, height, rgb, alpha);
    }

    /// <summary>
    /// Fields common to BITMAPCOREHEADER (12) and the larger headers.
    /// </summary>
    private static bool TryReadHeader(ReadOnlySpan<byte> data, out BmpHeader header)
    {
        header = default;
        ReadOnlySpan<byte> dib = data[FileHeaderLength..];
        int size = BinaryPrimitives.ReadInt32LittleEndian(dib[HeaderSizeField..]);

        int width, height, bitCount;
        var compression = Compression.Rgb;
        uint colorsUsed = 0;
        // Core headers store width as unsigned 16-bit and height as signed 16-bit, and have no
        // compression or colour-count fields.
        bool IsCore = size == CoreHeaderLength;
        if (IsCore)
        {
            width = BinaryPrimitives.ReadUInt16LittleEndian(dib[CoreWidthField..]);
            height = BinaryPrimitives.ReadInt16LittleEndian(dib[CoreHeightField..]);
            bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib[CoreBitCountField..]);
        }
        else
        {
            if (size < MinInfoHeaderLength || FileHeaderLength + size > data.Length || data.Length < InfoHeaderLength + FileHeaderLength)
                return false;
            width = BinaryPrimitives.ReadInt32LittleEndian(dib[WidthField..]);
            height = BinaryPrimitives.ReadInt32LittleEndian(dib[HeightField..]);
            bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib[BitCountField..]);
            if (size >= InfoHeaderLength)
            {
                compression = (Compression)BinaryPrimitives.ReadUInt32LittleEndian(dib[CompressionField..]);
                colorsUsed = BinaryPrimitives.ReadUInt32LittleEndian(dib[ColorsUsedField..]);
            }
            // With the 64-byte OS/2 header, compression values 3 and 4 do not mean bit fields or
            // JPEG, so they are rejected.
            if (size == Os2V2HeaderLength && compression is Compression.BitFields or Compression.Jpeg)
                return false; // OS/2 uses these numbers for other codings
        }
        // Math.Abs of int.MinValue throws, so that height is rejected here.
        if (height == int.MinValue)
            return false;

        header = new BmpHeader(size, IsCore, width, Math.Abs(height), height < 0, bitCount, compression, colorsUsed);
        return true;
    }

    /// <summary>
    /// Reads the colour masks, which sit inside V2+ headers and right after a 40-byte header.
    /// </summary>
    private static bool TryReadMasks(ReadOnlySpan<byte> data, in BmpHeader header, ref int afterHeader, out BitMasks masks)
    {
        masks = default;
        // Headers of 52 bytes and more contain the masks at offset 40. Smaller headers have them
        // right after the header.
        int maskStart = header.Size >= V2HeaderLength ? FileHeaderLength + MasksField : afterHeader;
        // Four masks are read for alpha bit fields or for headers of 56 bytes and more. Otherwise
        // three are read, and alpha stays empty.
        int maskBytes = header.Compression == Compression.AlphaBitFields || header.Size >= V3HeaderLength ? 4 : 3;
        if (maskStart + maskBytes * 4 > data.Length)
            return false;

        ReadOnlySpan<byte> fields = data[maskStart..];
        masks = new BitMasks(
            new ChannelMask(BinaryPrimitives.ReadUInt32LittleEndian(fields)),
            new ChannelMask(BinaryPrimitives.ReadUInt32LittleEndian(fields[4..])),
            new ChannelMask(BinaryPrimitives.ReadUInt32LittleEndian(fields[8..])),
            new ChannelMask(maskBytes == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(fields[12..]) : 0));
        if (header.Size == InfoHeaderLength)
            afterHeader += maskBytes * 4; // the palette follows the masks in 40-byte headers only
        return true;
    }

    /// <summary>
    /// Reads the colour table into tightly packed RGB. Palettes are not confined to the
    /// header's extent, so the count is capped by what actually precedes the pixel data.
    /// </summary>
    private static byte[]? ReadPalette(ReadOnlySpan<byte> data, in BmpHeader header, int start, int dataOffset)
    {
        int entrySize = header.IsCore ? 3 : 4;
        int count = header.ColorsUsed is > 0 and <= MaxPaletteEntries ? (int)header.ColorsUsed : 1 << header.BitsPerPixel;
        // The count is capped by how many whole entries fit between the palette start and the
        // pixel data, or the end of the file if that comes first.
        count = Math.Min(count, Math.Max(0, (Math.Min(dataOffset, data.Length) - start) / entrySize));
        if (count <= 0)
            return null;

        // The palette always holds 256 entries, so any 8-bit index stays in range. Entries beyond
        // count stay zero, which is black.
        var palette = new byte[MaxPaletteEntries * 3];
        for (int i = 0; i < count; i++)
        {
            int p = start + i * entrySize;
            palette[i * 3] = data[p + 2]; // stored B,G,R,(reserved)
            palette[i * 3 + 1] = data[p + 1];
            palette[i * 3 + 2] = data[p];
        }
        return palette;
    }

    /// <summary>
    /// Converts uncompressed rows from bottom-up storage (or top-down, with a negative height)
    /// into rows of consecutive RGB. Rows are padded to four bytes.
    /// </summary>
    private static byte[]? DecodeRows(ReadOnlySpan<byte> data, int offset, in BmpHeader header, byte[]? palette, in BitMasks masks, byte[] rgb)
    {
        int width = header.Width, height = header.Height, bits = header.BitsPerPixel;
        // Rows are padded to a multiple of four bytes. For example, width 3 at 24 bpp gives (72 +
        // 31) / 32 × 4 = 12 bytes. The long arithmetic keeps the product from overflowing for wide
        // images.
        long stride = ((long)width * bits + 31) / 32 * 4;

        // 32bpp with plain 888 masks may keep alpha in the fourth byte.
        bool maybe_alpha = bits == 32 && masks.Alpha.IsEmpty && masks is { Red.Value: 0xFF0000, Green.Value: 0xFF00, Blue.Value: 0xFF };
        // The alpha array exists only when an alpha mask is present or alpha may be guessed.
        byte[]? alpha = !masks.Alpha.IsEmpty || maybe_alpha ? new byte[width * height] : null;
        bool any_alpha = false;

        for (int y = 0; y < height; y++)
        {
            long row_start = offset + y * stride;
            // A truncated file leaves the remaining rows zero rather than failing.
            if (row_start >= data.Length)
                break; // truncated, lower rows stay black
            // Stored rows are bottom-up unless the height was negative.
            int out_row = header.TopDown ? y : height - 1 - y;
            ReadOnlySpan<byte> source = data[(int)row_start..];
            Span<byte> dest = rgb.AsSpan(out_row * width * 3, width * 3);
            Span<byte> out_alpha = alpha is null ? Span<byte>.Empty : alpha.AsSpan(out_row * width, width);
            if (palette != null)
                DecodeIndexedRow(source, bits, palette, dest, out_alpha);
            else if (bits == 24)
                DecodeBgrRow(source, dest, out_alpha);
            else
                any_alpha |= DecodeMaskedRow(source, bits / 8, in masks, maybe_alpha, dest, out_alpha);
        }

        // A guessed alpha byte that is zero in every pixel is treated as unused. The image is then
        // returned without alpha instead of fully transparent.
        return !maybe_alpha || any_alpha ? alpha : null;
    }

    /// <summary>Pixels are packed most significant bits first.</summary>
    private static void DecodeIndexedRow(ReadOnlySpan<byte> source, int bitsPerPixel, byte[] palette, Span<byte> rgb, Span<byte> alpha)
    {
        // The pixel count is limited by the bytes available, so a short last row is read only as
        // far as its data.
        int pixels = (int)Math.Min(rgb.Length / 3, (8L * source.Length + bitsPerPixel - 1) / bitsPerPixel);
        int mask = (1 << bitsPerPixel) - 1;
        for (int x = 0; x < pixels; x++)
        {
            long bit = (long)x * bitsPerPixel;
            // Packing starts at the most significant bit. For example, at 4 bpp pixel 1 starts at
            // bit 4, so its shift is 8 − 4 − 4 = 0, the low nibble.
            int shift = 8 - bitsPerPixel - (int)(bit & 7);
            int index = ((source[(int)(bit >> 3)] >> shift) & mask) * 3;
            rgb[x * 3] = palette[index];
            rgb[x * 3 + 1] = palette[index + 1];
            rgb[x * 3 + 2] = palette[index + 2];
            if (!alpha.IsEmpty)
                alpha[x] = 255;
        }
    }

    private static void DecodeBgrRow(ReadOnlySpan<byte> source, Span<byte> rgb, Span<byte> alpha)
    {
        // This counts only whole 3-byte pixels that fit in the source.
        int pixels = Math.Min(rgb.Length / 3, source.Length / 3);
        for (int x = 0, i = 0; x < pixels; x++, i += 3)
        {
            rgb[i] = source[i + 2];
            rgb[i + 1] = source[i + 1];
            rgb[i + 2] = source[i];
            if (!alpha.IsEmpty)
                alpha[x] = 255;
        }
    }

    /// <summary>Returns whether the row's alpha channel was nonzero anywhere.</summary>
    private static bool DecodeMaskedRow(ReadOnlySpan<byte> source, int bytesPerPixel, in BitMasks masks, bool guessAlpha, Span<byte> rgb, Span<byte> alpha)
    {
        // A partial trailing pixel is never read.
        int pixels = Math.Min(rgb.Length / 3, source.Length / bytesPerPixel);
        bool any = false;
        for (int x = 0; x < pixels; x++)
        {
            ReadOnlySpan<byte> p = source[(x * bytesPerPixel)..];
            uint value = bytesPerPixel == 2
                ? BinaryPrimitives.ReadUInt16LittleEndian(p)
                : BinaryPrimitives.ReadUInt32LittleEndian(p);
            rgb[x * 3] = masks.Red.Extract(value);
            rgb[x * 3 + 1] = masks.Green.Extract(value);
            rgb[x * 3 + 2] = masks.Blue.Extract(value);
            if (!alpha.IsEmpty)
            {
                // When guessing, alpha is the top byte. Otherwise it comes from the alpha mask.
                byte a = guessAlpha ? (byte)(value >> 24) : masks.Alpha.Extract(value);
                alpha[x] = a;
                any |= a != 0;
            }
        }
        return any;
    }

    /// <summary>
    /// Decodes a BI_RLE8 or BI_RLE4 stream onto the canvas, stopping at the end of the
    /// bitmap, the end of the data or a full canvas.
    /// </summary>
    private static void DecodeRle(ReadOnlySpan<byte> data, bool rle8, ref RleCanvas canvas)
    {
        var reader = new SpanCursor(data, 0);
        // Decoding ends at a full canvas or when a command pair can't be read. Missing data leaves
        // the rest unwritten.
        while (!canvas.IsFull && reader.TryRead(2, out ReadOnlySpan<byte> pair))
        {
            int count = pair[0];
            byte value = pair[1];
            if (count > 0)
            {
                // Encoded run.
                for (int i = 0; i < count; i++)
                    canvas.Put(rle8 ? value : Nibble(value, i));
            }
            else if (value == EndOfLine)
            {
                canvas.NextLine();
            }
            else if (value == EndOfBitmap)
            {
                break;
            }
            else if (value == Delta)
            {
                // A truncated delta ends decoding.
                if (!reader.TryRead(2, out ReadOnlySpan<byte> delta))
                    break;
                // Delta offsets are unsigned bytes, so they only move right and onward to later
                // rows.
                canvas.Move(delta[0], delta[1]);
            }
            else
            {
                // Absolute: raw pixels, padded to a word.
                int bytes = rle8 ? value : (value + 1) / 2;
                if (!reader.TryRead(bytes, out ReadOnlySpan<byte> literals))
                    break;
                for (int i = 0; i < value; i++)
                    canvas.Put(rle8 ? literals[i] : Nibble(literals[i / 2], i));
                // This skips the padding byte after an odd-length literal run.
                reader.Skip(bytes & 1);
            }
        }
    }

    /// <summary>Even pixels live in the four most significant bits.</summary>
    private static int Nibble(byte pair, int i)
        => (i & 1) == 0 ? pair >> 4 : pair & 0xF;

    /// <summary>
    /// The DIB header fields the decoder uses; <see cref="TopDown"/> is set when the stored height was negative.
    /// </summary>
    private readonly record struct BmpHeader(
        int Size, bool IsCore, int Width, int Height, bool TopDown, int BitsPerPixel,
        Compression Compression, uint ColorsUsed);

    /// <summary>biCompression values.</summary>
    private enum Compression : uint
    {
        Rgb = 0,
        Rle8 = 1,
        Rle4 = 2,
        BitFields = 3,
        Jpeg = 4,
        Png = 5,
        AlphaBitFields = 6
    }

    /// <summary>The three colour masks and the alpha mask.</summary>
    private readonly record struct BitMasks(ChannelMask Red, ChannelMask Green, ChannelMask Blue, ChannelMask Alpha)
    {
        /// <summary>Empty colour masks fall back to 555 for 16bpp and 888 for 32bpp.</summary>
        public BitMasks WithDefaultColors(int bitsPerPixel) => Red.IsEmpty && Green.IsEmpty && Blue.IsEmpty
            ? this switch
            {
                _ when bitsPerPixel == 16 => this with { Red = new ChannelMask(0x7C00), Green = new ChannelMask(0x3E0), Blue = new ChannelMask(0x1F) },
                _ when bitsPerPixel == 32 => this with { Red = new ChannelMask(0xFF0000), Green = new ChannelMask(0xFF00), Blue = new ChannelMask(0xFF) },
                _ => this
            }
            : this;
    }

    /// <summary>One colour mask, scaling its component up to a byte.</summary>
    private readonly struct ChannelMask
    {
        private readonly int shift, bits;

        public ChannelMask(uint value)
        {
            Value = value;
            if (value == 0)
                return;
            // The shift moves the mask's lowest set bit to bit 0. The bit count then comes from
            // popcount, which assumes the mask bits are contiguous.
            shift = BitOperations.TrailingZeroCount(value);
            bits = BitOperations.PopCount(value >> shift);
        }

        public uint Value { get; }
        public bool IsEmpty => Value == 0;

        public byte Extract(uint pixel)
        {
            // An empty mask yields 0 for every pixel.
            if (Value == 0)
                return 0;
            uint raw = (pixel & Value) >> shift;
            // Wider components keep only their top eight bits. For example, a 10-bit value is
            // shifted right by 2.
            if (bits >= 8)
                return (byte)(raw >> (bits - 8));
            uint max = (1u << bits) - 1;
            // Values narrower than a byte are scaled so the maximum maps to 255, with rounding.
            // For example, with 5 bits, raw 31 gives (31·255 + 15) / 31 = 255 and raw 16 gives
            // 132.
            return (byte)((raw * 255 + max / 2) / max);
        }
    }

    /// <summary>
    /// Writes RLE pixels against the canvas, clipping to the image instead of throwing.
    /// </summary>
    private struct RleCanvas
    {
        private readonly int width, height;
        private readonly bool topDown;
        private readonly byte[] palette;
        private int x, row;

        public RleCanvas(int width, int height, bool topDown, byte[] palette)
        {
            this.width = width;
            this.height = height;
            this.topDown = topDown;
            this.palette = palette;
            Rgb = new byte[width * height * 3];
            Alpha = new byte[width * height];
        }

        public byte[] Rgb { get; }
        public byte[] Alpha { get; }
        /// <summary>
        /// The canvas is full once the row index passes the last row, which also stops further
        /// commands.
        /// </summary>
        public readonly bool IsFull => row >= height;

        public void Put(int index)
        {
            // Out-of-range writes are dropped, but x still advances, so long runs clip instead of
            // wrapping to the next row.
            if (x < width && row < height)
            {
                // Rows are counted in storage order and flipped here unless the image is top-down.
                int at = (topDown ? row : height - 1 - row) * width + x;
                Rgb[at * 3] = palette[index * 3];
                Rgb[at * 3 + 1] = palette[index * 3 + 1];
                Rgb[at * 3 + 2] = palette[index * 3 + 2];
                Alpha[at] = 255;
            }
            x++;
        }

        /// <summary>
        /// End of line resets x to zero whether or not the row was complete.
        /// </summary>
        public void NextLine() => (x, row) = (0, row + 1);

        public void Move(int right, int down)
        {
            x += right;
            row += down;
        }
    }

}
