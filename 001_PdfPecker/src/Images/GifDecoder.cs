using System;
using System.Buffers.Binary;

namespace PdfPecker.Images;

/// <summary>
/// GIF decoding: the first frame of a GIF, LZW with its growing code width, the global and per-frame palettes,
/// transparency, and both row orders. Later frames are ignored.
/// </summary>
internal static class GifDecoder
{
    /// <summary>The introducer of a control block, a comment, or a plain-text block.</summary>
    private const byte ExtensionIntroducer = 0x21;

    /// <summary>The separator of an image descriptor, where a frame's pixels start.</summary>
    private const byte ImageSeparator = 0x2C;

    /// <summary>The byte that ends a GIF stream where a frame was expected.</summary>
    private const byte Trailer = 0x3B;

    /// <summary>The control block that carries transparency and frame delay.</summary>
    private const byte GraphicControlLabel = 0xF9;

    // Sizes and bit layouts from the GIF89a specification.
    private const int HeaderLength = 6;
    private const int ScreenDescriptorLength = 7;
    private const int ImageDescriptorLength = 9;
    private const int GraphicControlLength = 5;
    private const int GraphicControlMinBlockSize = 4;
    private const int HasColorTable = 0x80;
    private const int Interlaced = 0x40;
    private const int ColorTableSizeMask = 0x07;
    private const int HasTransparentColor = 0x01;
    private const int MinLzwCodeSize = 1;
    /// <summary>
    /// This is capped at 11 so the starting width, one bit more, fits the LZW decoder's 12-bit
    /// maximum.
    /// </summary>
    private const int MaxLzwCodeSize = 11;

    /// <summary>Bytes per palette entry and per output pixel.</summary>
    private const int Rgb = 3;

    /// <summary>The alpha of a drawn pixel.</summary>
    private const byte Opaque = 255;

    /// <summary>Canvases up to this many pixels are decoded without weighing them against their compressed size.</summary>
    private const long UncheckedPixels = 4 * 1024 * 1024;

    /// <summary>How far past the most the data could expand to a larger canvas may still reach.</summary>
    private const long MaxExpansion = 4;

    /// <summary>Whether the bytes open with a GIF87a or GIF89a header.</summary>
    public static bool IsGif(ReadOnlySpan<byte> data)
    {
        bool gif = data.Length >= HeaderLength && data[..4].SequenceEqual("GIF8"u8);
        if (gif)
        {
            byte version = data[4];
            gif = version is (byte)'7' or (byte)'9';
        }
        return gif && data[5] is (byte)'a';
    }

    /// <summary>
    /// Decodes the GIF's first frame into straight alpha pixels, placed on the logical screen. Null for anything
    /// malformed or over the pixel budget.
    /// </summary>
    public static DecodedImage? Decode(byte[] data, long maxPixels)
    {
        if (!IsGif(data))
        {
            return null;
        }

        SpanCursor cursor = new(data, HeaderLength);
        if (!cursor.TryRead(ScreenDescriptorLength, out ReadOnlySpan<byte> screen))
        {
            return null;
        }

        // The logical screen size is little-endian. The background and aspect bytes are not used,
        // so canvas that no frame covers stays transparent.
        int screenWidth = BinaryPrimitives.ReadUInt16LittleEndian(screen);
        int screenHeight = BinaryPrimitives.ReadUInt16LittleEndian(screen[2..]);
        byte screenFlags = screen[4];
        ReadOnlySpan<byte> globalPalette = default;
        if (!TryReadColorTable(ref cursor, screenFlags, ref globalPalette))
        {
            return null;
        }

        // -1 never equals a byte index, so no pixel is transparent until a control block names
        // one.
        int transparentIndex = -1;

        // Extension blocks are skipped; the first frame decodes, and any other block ends decoding.
        while (cursor.TryReadByte(out byte block))
        {
            switch (block)
            {
                case ExtensionIntroducer:
                    if (!cursor.TryReadByte(out byte label))
                    {
                        return null;
                    }

                    if (label == GraphicControlLabel)
                    {
                        // A later control block before the frame overrides an earlier one, and a
                        // malformed block keeps the value already held.
                        transparentIndex = ReadTransparentIndex(cursor) ?? transparentIndex;
                    }

                    SkipSubBlocks(ref cursor);
                    break;

                case ImageSeparator:
                    return DecodeFrame(ref cursor, globalPalette, screenWidth, screenHeight, transparentIndex, maxPixels);

                // Reaching the trailer, or any unknown byte, before a frame means there is no
                // image.
                case Trailer:
                    return null;

                default:
                    return null;
            }
        }

        return null;
    }

    /// <summary>One image block: its own palette if it has one, interlaced rows back in order, placed on the screen.</summary>
    private static DecodedImage? DecodeFrame(ref SpanCursor cursor, ReadOnlySpan<byte> globalPalette, int screenWidth, int screenHeight, int transparentIndex, long maxPixels)
    {
        if (!cursor.TryRead(ImageDescriptorLength, out ReadOnlySpan<byte> descriptor))
        {
            return null;
        }

        int left = BinaryPrimitives.ReadUInt16LittleEndian(descriptor);
        int top = BinaryPrimitives.ReadUInt16LittleEndian(descriptor[2..]);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(descriptor[4..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(descriptor[6..]);
        byte flags = descriptor[8];

        ReadOnlySpan<byte> palette = globalPalette;
        if (!TryReadColorTable(ref cursor, flags, ref palette))
        {
            return null;
        }

        // There is no image without a palette from either table, with an empty frame, or with no
        // data after the descriptor.
        if (palette.IsEmpty || width == 0 || height == 0 || cursor.AtEnd)
        {
            return null;
        }

        bool interlaced = (flags & Interlaced) != 0;

        // A frame placed past the screen's edge grows the canvas instead of being cropped.
        int canvasWidth = Math.Max(screenWidth, left + width);
        int canvasHeight = Math.Max(screenHeight, top + height);

        long outputPixels = (long)canvasWidth * canvasHeight;
        // Both the canvas and the frame's own index buffer are held to the budget.
        if (outputPixels > maxPixels || (long)width * height > maxPixels)
        {
            return null;
        }

        // The LZW minimum code size byte comes right before the data sub-blocks.
        cursor.TryReadByte(out byte minCodeSize);
        if (minCodeSize is < MinLzwCodeSize or > MaxLzwCodeSize)
        {
            return null;
        }

        // An LZW code carries at least minCodeSize + 1 bits, and each code expands to at most one pixel more than
        // the one before it, up to 4,096.
        long codes = SubBlockDataLength(cursor) * 8 / (minCodeSize + 1);
        // For example, 1,000 data bytes at minimum size 8 give 888 codes, which yield at most 888
        // × 891 / 2 = 395,604 pixels.
        long expectedPixels = codes <= 4096 ? codes * (codes + 3) / 2 : 4096 * codes;

        // Only canvases over 4 Mi pixels are weighed. A canvas of 16,777,216 pixels needs data
        // able to yield at least 4,194,304.
        if (outputPixels > UncheckedPixels && outputPixels > MaxExpansion * expectedPixels)
        {
            return null;
        }

        var indices = new byte[width * height];
        // Decoding may stop short of width × height when the data ends. The pixels it did produce
        // are still drawn, and the rest stay transparent.
        int produced = new GifLzwDecoder(cursor, minCodeSize).Decode(indices);
        if (produced == 0)
        {
            return null;
        }

        var rgb = new byte[canvasWidth * canvasHeight * Rgb];
        var alpha = new byte[canvasWidth * canvasHeight];
        int entries = palette.Length / Rgb;
        int source = 0;
        for (int row = 0; row < height && source < produced; row++)
        {
            // Interlaced rows arrive in pass order and are put back at their screen row.
            int sourceRow = interlaced ? InterlacedRow(row, height) : row;
            int target = (((top + sourceRow) * canvasWidth) + left) * Rgb;
            int ar = ((top + sourceRow) * canvasWidth) + left;

            for (int column = 0; column < width && source < produced; column++)
            {
                int index = indices[source++];
                // Transparent indices and indices past the palette leave both planes at zero.
                if (index != transparentIndex && index < entries)
                {
                    palette.Slice(index * Rgb, Rgb).CopyTo(rgb.AsSpan(target, Rgb));
                    alpha[ar] = Opaque;
                }

                target += Rgb;
                ar++;
            }
        }

        return new DecodedImage(canvasWidth, canvasHeight, rgb, alpha);
    }

    /// <summary>Reads a color table into <paramref name="palette"/> when the flags say one follows, leaving it alone otherwise.</summary>
    private static bool TryReadColorTable(ref SpanCursor cursor, byte flags, ref ReadOnlySpan<byte> palette)
    {
        if ((flags & HasColorTable) == 0)
        {
            return true;
        }

        // The 3-bit size field n gives 2^(n+1) entries, so 0 gives 2 and 7 gives 256, which is 6
        // to 768 bytes.
        int entries = 2 << (flags & ColorTableSizeMask);
        if (!cursor.TryRead(entries * Rgb, out ReadOnlySpan<byte> table))
        {
            return false;
        }

        palette = table;
        return true;
    }

    /// <summary>The index the control block designates as transparent, -1 when it designates none, or null for a malformed block.</summary>
    private static int? ReadTransparentIndex(SpanCursor cursor)
    {
        // control[0] is the block's size byte, so the flags are control[1] and the transparent
        // index is control[4]. A size under 4 is malformed.
        if (!cursor.TryRead(GraphicControlLength, out ReadOnlySpan<byte> control) || control[0] < GraphicControlMinBlockSize)
        {
            return null;
        }

        return (control[1] & HasTransparentColor) != 0 ? control[4] : -1;
    }

    /// <summary>The pixel-data bytes a sub-block sequence carries, for sizing the output against its own claim.</summary>
    private static long SubBlockDataLength(SpanCursor cursor)
    {
        long total = 0;
        while (cursor.TryReadByte(out byte length) && length != 0)
        {
            // A final block cut short counts only the bytes actually present.
            total += Math.Min(length, cursor.Remaining);
            cursor.Skip(length);
        }

        return total;
    }

    /// <summary>Skips a block's sub-blocks up to and past its terminating zero length.</summary>
    private static void SkipSubBlocks(ref SpanCursor cursor)
    {
        while (cursor.TryReadByte(out byte length) && length != 0)
        {
            cursor.Skip(length);
        }
    }

    /// <summary>Where an interlaced frame's row sits on screen, the spec's four passes of every eighth, fourth, and second row.</summary>
    private static int InterlacedRow(int row, int height)
    {
        // For height 10, pass one takes rows 0 and 8, pass two row 4, pass three rows 2 and 6, and
        // pass four the five odd rows. Stream row 3 lands on screen row 2.
        int pass1 = (height + 7) / 8;
        int pass2 = (height + 3) / 8;
        int pass3 = (height + 1) / 4;

        if (row < pass1)
        {
            return row * 8;
        }

        row -= pass1;
        if (row < pass2)
        {
            return (row * 8) + 4;
        }

        row -= pass2;
        return row < pass3 ? (row * 4) + 2 : ((row - pass3) * 2) + 1;
    }
}

/// <summary>One decoded image: straight alpha pixels as interleaved 8-bit RGB and a parallel alpha plane.</summary>
internal readonly record struct DecodedImage(int Width, int Height, byte[] Rgb, byte[] Alpha);

/// <summary>
/// GIF's LZW decoder: bits packed least significant first into a width that starts one above the minimum code size
/// and widens as the dictionary fills, clear codes resetting it. Each code's sequence is expanded backwards through
/// a reversal buffer; the dictionary stops growing at 4,096 codes.
/// </summary>
internal ref struct GifLzwDecoder
{
    private const int MaxCodes = 4096;
    private const int MaxCodeSize = 12;

    private SpanCursor cursor;
    private readonly int minCodeSize;
    private readonly int clearCode;
    private readonly int endCode;
    private readonly short[] prefix;
    private readonly byte[] suffix;
    private readonly byte[] firstPixel;
    private readonly byte[] reversed;
    private int bitBuffer;
    private int bitCount;
    private int blockBytesLeft;

    public GifLzwDecoder(SpanCursor cursor, int minCodeSize)
    {
        bitBuffer = 0;
        bitCount = 0;
        blockBytesLeft = 0;
        prefix = new short[MaxCodes];
        suffix = new byte[MaxCodes];
        firstPixel = new byte[MaxCodes];

        // Wider than the dictionary so a maximal run, which fills every free code, expands without testing.
        reversed = new byte[MaxCodes + 1];

        this.cursor = cursor;
        this.minCodeSize = minCodeSize;
        // For example, minimum size 8 gives clear 256 and end 257, so new codes start at 258.
        clearCode = 1 << minCodeSize;
        endCode = clearCode + 1;

        // The single-pixel codes stand for themselves and have nothing before them.
        for (int code = 0; code < clearCode; code++)
        {
            suffix[code] = (byte)code;
            firstPixel[code] = (byte)code;
            prefix[code] = -1;
        }
    }

    /// <summary>Decodes pixel indices into the output until it is full or the data ends, returning how many were written.</summary>
    public int Decode(Span<byte> output)
    {
        int codeSize = minCodeSize + 1;
        int nextCode = clearCode + 2;

        // The code before this one; -1 right after a clear.
        int previous = -1;
        int produced = 0;

        while (produced < output.Length)
        {
            if (!TryReadCode(codeSize, out int code))
            {
                break;
            }

            if (code == clearCode)
            {
                // The dictionary resets to the single-pixel codes, and the next code starts a fresh sequence.
                codeSize = minCodeSize + 1;
                nextCode = clearCode + 2;
                previous = -1;
                continue;
            }

            if (code == endCode)
            {
                break;
            }

            if (previous < 0)
            {
                // The first code after a clear has nothing before it to extend, only itself.
                if (code >= clearCode)
                {
                    break;
                }

                output[produced++] = (byte)code;
                previous = code;
                continue;
            }

            // Expanding the code's sequence backwards, through the reversal buffer.
            int depth = 0;
            int walker = code;
            byte pixel;

            // A defined code already has its first pixel recorded.
            if (code < nextCode)
            {
                pixel = firstPixel[code];
            }
            else if (code == nextCode)
            {
                // The special case: the code is the sequence being defined now — the previous one plus its own first pixel.
                pixel = firstPixel[previous];
                reversed[depth++] = pixel;
                walker = previous;
            }
            else
            {
                // A code beyond the next undefined one is corrupt. Decoding stops and keeps what
                // was produced.
                break;
            }

            // The walk follows suffixes back to a single-pixel code, whose prefix is -1, storing
            // them last pixel first.
            while (walker >= 0 && depth < reversed.Length)
            {
                reversed[depth++] = suffix[walker];
                walker = prefix[walker];
            }

            // When the output fills mid-sequence, the rest of the sequence is dropped.
            while (depth > 0 && produced < output.Length)
            {
                output[produced++] = reversed[--depth];
            }

            // Defining the new code and widening once the table hits the next power of two.
            if (nextCode < MaxCodes)
            {
                // The new entry is the previous sequence plus this one's first pixel.
                prefix[nextCode] = (short)previous;
                suffix[nextCode] = pixel;
                firstPixel[nextCode] = firstPixel[previous];
                nextCode++;

                // With minimum size 2, the width starts at 3 and the first new code is 6. Once
                // code 7 is defined the width becomes 4. At 12 bits and 4,096 codes the table is
                // frozen and codes keep their width.
                if (nextCode == 1 << codeSize && codeSize < MaxCodeSize)
                {
                    codeSize++;
                }
            }

            previous = code;
        }

        return produced;
    }

    /// <summary>The next code of this many bits, crossing block boundaries; false when the input runs out.</summary>
    private bool TryReadCode(int codeSize, out int code)
    {
        while (bitCount < codeSize)
        {
            if (blockBytesLeft == 0)
            {
                // A zero-length sub-block ends the image data, as does running out of bytes.
                if (!cursor.TryReadByte(out byte length) || length == 0)
                {
                    code = 0;
                    return false;
                }

                blockBytesLeft = length;
            }

            if (!cursor.TryReadByte(out byte next))
            {
                code = 0;
                return false;
            }

            // Bits arrive least significant first. At most 11 pending bits plus 8 new ones are
            // held, so the int never overflows.
            bitBuffer |= next << bitCount;
            bitCount += 8;
            blockBytesLeft--;
        }

        code = bitBuffer & ((1 << codeSize) - 1);
        bitBuffer >>= codeSize;
        bitCount -= codeSize;
        return true;
    }
}
