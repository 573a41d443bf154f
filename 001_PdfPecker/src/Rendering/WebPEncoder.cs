using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PdfPecker.Rendering;

// A minimal encoder for lossless WebP, following the format specification at
// https://developers.google.com/speed/webp/docs/webp_lossless_bitstream_specification.
//
// Images are coded with backward references and an optional color cache, after either a
// color-indexing transform for images with few colors or a subtract-green transform and
// per-tile spatial prediction. Lossy encoding is out of scope.
internal static partial class WebPEncoder
{
    // Lengths and distances as bitstream prefix codes, per the spec.
    private const int MinCopyLength = 3;
    private const int MaxCopyLength = 4096;
    /// <summary>
    /// A distance not covered by a plane code is sent as itself plus 120. This cap keeps that sum
    /// within 1 &lt;&lt; 20.
    /// </summary>
    private const int MaxCopyDistance = 1_048_456; // (1 << 20) - 120.

    private const int HashBits = 18;

    // The multiplier for the second pixel of the pair hashed for copy matching.
    private const uint SecondPixelHashMultiplier = 2654435761u;

    // Copy distances are encoded as one of these codes, or as the distance plus 120 when no
    // code applies. The codes point a little way backwards on the current or earlier scan
    // lines.
    private const int NumPlaneCodes = 120;
    private const int PlaneColumns = 16;
    private const int PlaneCenter = 8;

    // Each dimension of a WebP canvas is 14 bits, stored one less than its value.
    public const int MaxDimension = 16384;

    // A simple WebP file: "RIFF", the size of everything that follows, "WEBP", a "VP8L"
    // chunk, the size of the bitstreams, and then the bitstreams themselves padded to an
    // even length.
    private const int ContainerHeaderLength = 20;
    private const int RiffSizeOffset = 4;
    private const int FormOffset = 8;
    private const int ChunkSizeOffset = 16;
    private const int RiffSizeBase = 12;

    // The VP8L stream header: the signature, the (width - 1) and (height - 1), whether the
    // image uses alpha, and three bits reserved for the format version.
    private const byte Signature = 0x2f;
    private const int SizeBits = 14;
    private const int VersionBits = 3;

    private const int TransformTypeBits = 2;

    private const int NumLiteralCodes = 256;
    private const int NumLengthCodes = 24;
    private const int NumDistanceCodes = 40;

    // A color cache indexes recently used colors by a hash of the pixel. This encoder uses
    // at most ten bits.
    private const int MaxCacheBits = 10;
    private const int CacheBitsBits = 4;

    // Huffman code lengths are limited to fifteen bits.
    private const int MaxCodeLength = 15;

    // Code lengths are stored as a Huffman code of their own, in the order CodeLengthCodeOrder gives.
    private const int NumCodeLengthCodes = 19;
    private const int MinCodeLengthCodes = 4;
    private const int MaxCodeLengthCodeLength = 7;

    // Symbols of the code length code that repeat a length or give runs of zeros.
    private const int RepeatPreviousCode = 16;
    private const int RepeatZerosCode = 17;
    private const int RepeatZerosLongCode = 18;

    // The previous nonzero length that the repeat code refers to starts at eight.
    private const int InitialPreviousLength = 8;

    // Codes of at most two symbols below this one are sent in the simple form.
    private const int MaxSimpleSymbol = 256;

    // A palette of more than this many colors is sent without one.
    private const int MaxPaletteSize = 256;

    // The palette size is sent in this many bits, one less than the number of colors.
    private const int PaletteSizeBits = 8;

    // Colors are collected in a small hash table while looking for a palette.
    private const int PaletteHashBits = 10;
    private const int PaletteHashSize = 1 << PaletteHashBits;
    private const uint ColorHashMultiplier = 506832829u;

    // A fully opaque black pixel.
    private const uint OpaqueBlack = 0xff000000;

    // Predictor images send the mode of each tile of this many pixels on a side, as the green
    // component of a pixel that is otherwise fully opaque black.
    private const int PredictorBits = 4;
    private const int PredictorTileSize = 16;

    // The tile size is sent in three bits, as its bit count less two.
    private const int TileSizeBits = 3;
    private const int MinTileBits = 2;

    // Above this many rows of tiles, the rows are worked on in parallel.
    private const int ParallelTileRows = 8;

    // The plane code for each pair of scan-line offsets. Codes are one-based.
    private static readonly byte[] PlaneToCode = CreatePlaneToCode();

    // The order in which the lengths of the code length code are sent.
    private static readonly byte[] CodeLengthCodeOrder =
        [17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15];

    private static readonly int[] ResidualCost = CreateResidualCost();

    private static byte[] CreatePlaneToCode()
    {
        byte[] codes = new byte[NumPlaneCodes]
        {
            24, 7, 23, 25, 40, 6, 39, 41, 22, 26,
            38, 42, 56, 5, 55, 57, 21, 27, 54, 58,
            37, 43, 72, 4, 71, 73, 20, 28, 53, 59,
            70, 74, 36, 44, 88, 69, 75, 52, 60, 3,
            87, 89, 19, 29, 86, 90, 35, 45, 68, 76,
            85, 91, 51, 61, 104, 2, 103, 105, 18, 30,
            102, 106, 34, 46, 84, 92, 67, 77, 101, 107,
            50, 62, 120, 1, 119, 121, 83, 93, 17, 31,
            100, 108, 66, 78, 118, 122, 33, 47, 117, 123,
            49, 63, 99, 109, 82, 94, 0, 116, 124, 65,
            79, 16, 32, 98, 110, 48, 115, 125, 81, 95,
            64, 114, 126, 97, 111, 80, 113, 127, 96, 112,
        };
        byte[] codesByDistance = new byte[128];
        for (int i = 0; i < codes.Length; i++)
        {
            // Each code's position in the table is a plane index, yOffset * 16 + 8 - xOffset.
            // Entries are stored one-based, so a zero in codesByDistance means no plane code
            // covers that offset.
            codesByDistance[codes[i]] = (byte)(i + 1);
        }

        return codesByDistance;
    }

    private static References BackwardReferences(uint[] pixels, int width, Settings settings)
    {
        int count = pixels.Length;

        // Room for every pixel on small images, and for a quarter of them otherwise.
        var references = new References(count < MaxCopyLength ? count : count / 4);
        // Fewer than six pixels are sent as literals only, which leaves no room for a useful copy.
        if (count < MinCopyLength * 2)
        {
            for (int i = 0; i < count; i++)
            {
                references.AddLiteral();
            }

            return references;
        }

        // Hash chains invert the match search from "find the best copy here" into "remember
        // where each pixel pair was, and walk back through what came before". Positions are
        // inserted as the scan passes them, so every copy points at an earlier pixel and the
        // whole image can be decoded front to back.
        var head = new int[1 << HashBits];
        // A head entry of -1 marks an empty bucket and also ends a chain walk, since chain entries
        // are copied from head.
        Array.Fill(head, -1);
        // The rented array can be longer than count and can hold old values. An entry is read only
        // after Parse has written it for an earlier position.
        var chain = ArrayPool<int>.Shared.Rent(count);

        try
        {
            // The finally block returns the pool array even when parsing throws.
            Parse(pixels, width, settings, head, chain, references);
        }
        finally
        {
            ArrayPool<int>.Shared.Return(chain);
        }

        return references;
    }

    private static void Parse(
        uint[] pixels,
        int width,
        Settings settings,
        int[] head,
        int[] chain,
        References references)
    {
        int count = pixels.Length;
        int position = 0;
        while (position < count)
        {
            (int length, int distance) = LongestMatch(pixels, position, width, settings, head, chain);
            int advance;
            if (length >= MinCopyLength)
            {
                references.AddCopy(length, PlaneCode(width, distance));
                advance = length;
            }
            else
            {
                references.AddLiteral();
                advance = 1;
            }

            // Every position passed is inserted into the hash chains when it has a following
            // pixel to hash with.
            for (int inserted = 0; inserted < advance; inserted++)
            {
                // The last pixel has no following pixel to pair with, so it is never hashed or
                // inserted.
                if (position + 1 < count)
                {
                    int hash = Hash(pixels[position], pixels[position + 1]);
                    // The new position goes at the front of its bucket's chain, so later walks
                    // meet nearer positions before farther ones.
                    chain[position] = head[hash];
                    head[hash] = position;
                }

                position++;
            }
        }
    }

    // The longest run of pixels that repeats something seen earlier in the image, searching
    // at most settings.ChainLength positions along the hash chain of the current pair.
    private static (int Length, int Distance) LongestMatch(
        uint[] pixels,
        int position,
        int width,
        Settings settings,
        int[] head,
        int[] chain)
    {
        int count = pixels.Length;
        int bestLength = 0;
        int bestDistance = 0;

        // A copy can run no further than the end of the image or past MaxCopyLength.
        int maxLength = Math.Min(MaxCopyLength, count - position);
        if (maxLength < MinCopyLength)
        {
            return (0, 0);
        }

        uint pixel = pixels[position];

        // Runs and vertical repeats are worth checking before the hash chain, which holds
        // arbitrary pairs rather than neighbours.
        if (position >= 1 && pixels[position - 1] == pixel)
        {
            // With distance 1 the source and the target overlap. The format allows this, because
            // the decoder copies one pixel at a time, so a run of one color becomes a single copy.
            int length = MatchLength(pixels, position - 1, position, maxLength);
            if (length > bestLength)
            {
                bestDistance = 1;
                bestLength = length;
            }
        }

        // The check on width > 1 stops a one-pixel-wide image from testing distance 1 a second
        // time.
        if (position >= width && width > 1 && bestLength < maxLength && pixels[position - width] == pixel)
        {
            int length = MatchLength(pixels, position - width, position, maxLength);
            if (length > bestLength)
            {
                bestDistance = width;
                bestLength = length;
            }
        }

        // The hash needs a following pixel, and the chain search is skipped when the run or
        // vertical match is already good enough.
        if (bestLength < settings.NiceLength && bestLength < maxLength && position + 1 < count)
        {
            int candidate = head[Hash(pixels[position], pixels[position + 1])];
            int tries = settings.ChainLength;
            while (candidate >= 0 && tries > 0)
            {
                int distance = position - candidate;
                // Chains go back to older positions, so distances only grow along a chain, and the
                // first one beyond range ends the walk.
                if (distance > MaxCopyDistance)
                {
                    break;
                }

                // The pixel that would extend the best match, and the first pixel, as cheap
                // rejects before the full comparison.
                if (pixels[candidate + bestLength] == pixels[position + bestLength]
                    && pixels[candidate] == pixel)
                {
                    int length = MatchLength(pixels, candidate, position, maxLength);
                    if (length > bestLength)
                    {
                        bestDistance = distance;
                        bestLength = length;
                        // Once a match is good enough or as long as it can be, searching further
                        // cannot pay off.
                        if (length >= settings.NiceLength || length == maxLength)
                        {
                            break;
                        }
                    }
                }

                candidate = chain[candidate];
                tries--;
            }
        }

        return (bestLength, bestDistance);
    }

    // Both pixels multiplied by different constants, xored, and the top HashBits kept.
    private static int Hash(uint a, uint b) =>
        (int)((a * ColorHashMultiplier ^ b * SecondPixelHashMultiplier) >> 32 - HashBits);

    /// <summary>
    /// Both spans are max long. The caller keeps to + max within the image, and from is always less
    /// than to.
    /// </summary>
    private static int MatchLength(uint[] pixels, int from, int to, int max) =>
        pixels.AsSpan(from, max).CommonPrefixLength(pixels.AsSpan(to, max));

    // The code describing a copy by the two-dimensional offset of its source from the pixel
    // it fills, given the width of the image. Offsets too far away are sent as the distance
    // plus the number of plane codes.
    private static int PlaneCode(int width, int distance)
    {
        // Worked example for width 100. Distance 1 gives yOffset 0 and xOffset 1, so the index is
        // 7. Distance 100 gives yOffset 1 and xOffset 0, so the index is 24.
        int yOffset = distance / width;
        int xOffset = distance - yOffset * width;
        if (xOffset <= PlaneCenter && yOffset < PlaneCenter)
        {
            return PlaneToCode[yOffset * PlaneColumns + PlaneCenter - xOffset];
        }

        // A large xOffset means the source lies to the right on the row above the one yOffset
        // names. For example, width 100 and distance 95 give yOffset 0 and xOffset 95, so the
        // index is 16 + 8 + 5 = 29.
        if (xOffset > width - PlaneCenter && yOffset < PlaneCenter - 1)
        {
            return PlaneToCode[(yOffset + 1) * PlaneColumns + PlaneCenter + (width - xOffset)];
        }

        // No plane code applies here, so the raw distance is shifted past the 120 plane codes.
        return distance + NumPlaneCodes;
    }

    public static byte[] Encode(uint[] pixels, int width, int height, int effort)
    {
        // Values outside 1 to 100 are rejected before any work is done.
        if (effort < 1 || effort > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(effort), "Quality must be between 1 and 100.");
        }

        // Each dimension is stored as value - 1 in 14 bits, so 16384 is written as 16383, the
        // largest value that fits.
        if (width > MaxDimension || height > MaxDimension)
        {
            throw new NotSupportedException(
                $"WebP images are limited to {MaxDimension} pixels in each dimension; "
                + "lower the Dpi or MaxDimension.");
        }

        uint[] argb = ToStraightArgb(pixels, out bool hasAlpha);
        Settings settings = Settings.For(effort);

        // A palette is used when the image has few enough colors.
        uint[]? palette = FindPalette(argb);

        // The predictor path subtracts green from argb in place, so the palette attempt must run
        // first; with the order swapped, the palette lookup would see altered colors that are
        // missing from the index.
        byte[] bitstream = palette is not null
            ? EncodeWithPalette(argb, width, height, hasAlpha, palette, settings)
            : EncodeWithPredictor(argb, width, height, hasAlpha, settings);

        // At the settings that ask for it, an image with a palette is also tried with
        // predictors, and the smaller bitstream is kept.
        if (palette is not null && settings.TryBoth)
        {
            // This call changes argb, so nothing after it may read the original colors.
            byte[] other = EncodeWithPredictor(argb, width, height, hasAlpha, settings);
            if (other.Length < bitstream.Length)
            {
                bitstream = other;
            }
        }

        return WrapInContainer(bitstream);
    }

    private static byte[] WrapInContainer(byte[] bitstream)
    {
        // RIFF chunks must have even length, so an odd bitstream gets one zero byte of padding.
        int padding = bitstream.Length & 1;
        var file = new byte[ContainerHeaderLength + bitstream.Length + padding];

        "RIFF"u8.CopyTo(file);
        // The RIFF size counts "WEBP", "VP8L" and the chunk size field (12 bytes) plus the padded
        // data. For a 101-byte bitstream it is 12 + 101 + 1 = 114, and the file is 122 bytes.
        BinaryPrimitives.WriteInt32LittleEndian(
            file.AsSpan(RiffSizeOffset),
            RiffSizeBase + bitstream.Length + padding);
        "WEBPVP8L"u8.CopyTo(file.AsSpan(FormOffset));
        // The chunk size is the unpadded length; the padding byte is not counted in it.
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(ChunkSizeOffset), bitstream.Length);
        bitstream.CopyTo(file, ContainerHeaderLength);

        return file;
    }

    // Converts premultiplied pixels with red in the low byte into straight ARGB. Fully
    // transparent pixels become zero, so they all share one color; opaque pixels only have
    // red and blue swapped, which vectors do a batch at a time while every pixel of the
    // batch is opaque.
    private static uint[] ToStraightArgb(uint[] pixels, out bool hasAlpha)
    {
        var argb = new uint[pixels.Length];
        hasAlpha = false;
        int i = 0;

        // The vector loop handles only fully opaque batches and stops at the first batch that is
        // not. The scalar loop then carries on from that index to the end. Because of this,
        // hasAlpha is set only in the scalar loop, which is correct since the vector loop never
        // sees alpha below 255.
        if (Vector.IsHardwareAccelerated)
        {
            var opaqueBlack = new Vector<uint>(OpaqueBlack);
            var alphaGreenMask = new Vector<uint>(0xff00ff00u);
            var alphaMask = new Vector<uint>(0xffu);
            for (; i <= pixels.Length - Vector<uint>.Count; i += Vector<uint>.Count)
            {
                Vector<uint> batch = new(pixels, i);

                // A batch with any pixel that is not fully opaque is left to the scalar loop.
                if (!Vector.EqualsAll(batch & opaqueBlack, opaqueBlack))
                {
                    break;
                }

                // Alpha and green pass through; red and blue move past each other.
                Vector<uint> straight =
                    (batch & alphaGreenMask)
                    | Vector.ShiftLeft(batch & alphaMask, 16)
                    | (Vector.ShiftRightLogical(batch, 16) & alphaMask);
                straight.CopyTo(argb, i);
            }
        }

        // The scalar loop converts from i to the end, including any tail too short for a vector
        // batch.
        for (; i < pixels.Length; i++)
        {
            uint pixel = pixels[i];
            uint alpha = pixel >> 24;
            uint red = pixel & 0xff;
            uint green = pixel >> 8 & 0xff;
            uint blue = pixel >> 16 & 0xff;

            if (alpha != 255)
            {
                hasAlpha = true;
                if (alpha == 0)
                {
                    // Skipping a fully transparent pixel leaves its entry at zero from the
                    // allocation, so all such pixels share the color 0.
                    continue;
                }

                red = Unpremultiply(red, alpha);
                green = Unpremultiply(green, alpha);
                blue = Unpremultiply(blue, alpha);
            }

            // The input keeps red in the low byte; the output places red in bits 16 to 23, as
            // ARGB.
            argb[i] = alpha << 24 | red << 16 | green << 8 | blue;
        }

        return argb;
    }

    // Only reached for channel values that were premultiplied into an alpha greater than
    // zero, so the quotient is always within range before the cap.
    private static uint Unpremultiply(uint channel, uint alpha) =>
        Math.Min(255, (channel * 255 + alpha / 2) / alpha);

    private static BitWriter StartBitstream(int width, int height, bool hasAlpha, int capacity)
    {
        var writer = new BitWriter(capacity);
        // The header order is fixed: the signature byte, the width and height less one in 14 bits
        // each, the alpha hint bit, and a version of zero.
        writer.Write(Signature, 8);
        writer.Write((uint)(width - 1), SizeBits);
        writer.Write((uint)(height - 1), SizeBits);
        writer.Write(hasAlpha ? 1u : 0, 1);
        writer.Write(0, VersionBits);
        return writer;
    }

    private static void WriteTransform(BitWriter writer, TransformType type)
    {
        // A set bit announces that a transform follows; EndTransforms writes the clear bit that
        // ends the list.
        writer.Write(1, 1);
        writer.Write((uint)type, TransformTypeBits);
    }

    private static void EndTransforms(BitWriter writer) => writer.Write(0, 1);

    // One image: whether a color cache is used and its width, for a main image a bit saying
    // there is no meta prefix image, then the five prefix codes and the coded pixels.
    private static void EncodeImage(
        BitWriter writer,
        uint[] pixels,
        int width,
        bool isMainImage,
        Settings settings)
    {
        References references = BackwardReferences(pixels, width, settings);
        var histograms = new Histograms();
        var cache = new ColorCache();
        // The cache width has to be decided before anything is written, because the header bit and
        // the green alphabet size depend on it.
        int cacheBits = ChooseCacheBits(pixels, references, settings, histograms, cache);
        if (cacheBits > 0)
        {
            writer.Write(1, 1);
            writer.Write((uint)cacheBits, CacheBitsBits);
        }
        else
        {
            writer.Write(0, 1);
        }

        if (isMainImage)
        {
            // Only the main image carries the meta prefix bit. Palette, mode and other sub-images
            // never have one.
            writer.Write(0, 1);
        }

        // Recording the cache key of each literal here saves recomputing it, with its
        // multiply, once per position when the image is written.
        var cacheHits = new int[references.Count];
        // This pass recounts with the chosen width, so the histograms and cacheHits match what
        // will be written. The last trial in ChooseCacheBits may have used a different width.
        histograms.Count(pixels, references, cacheBits, cache, cacheHits);

        // The green alphabet is cut down to the chosen cache size, because the decoder expects
        // exactly 280 + (1 << cacheBits) symbols.
        PrefixCode green = WriteCode(writer, histograms.Green.AsSpan(0, histograms.GreenAlphabet));
        PrefixCode red = WriteCode(writer, histograms.Red);
        PrefixCode blue = WriteCode(writer, histograms.Blue);
        PrefixCode alpha = WriteCode(writer, histograms.Alpha);
        PrefixCode distance = WriteCode(writer, histograms.Distance);

        // The image is replayed from the references rather than re-reading the pixels,
        // with the pixel position advancing by hand for each copy and cache hit.
        int position = 0;
        for (int i = 0; i < references.Count; i++)
        {
            BackwardReference reference = references[i];
            if (reference.IsLiteral)
            {
                uint pixel = pixels[position++];
                int hit = cacheHits[i];
                if (hit >= 0)
                {
                    // Cache symbols come after the 256 literals and the 24 length symbols in the
                    // green alphabet.
                    green.Put(writer, NumLiteralCodes + NumLengthCodes + hit);
                }
                else
                {
                    // A literal is sent in the order the format reads it: green, red, blue, alpha.
                    green.Put(writer, (int)(pixel >> 8 & byte.MaxValue));
                    red.Put(writer, (int)(pixel >> 16 & byte.MaxValue));
                    blue.Put(writer, (int)(pixel & byte.MaxValue));
                    alpha.Put(writer, (int)(pixel >> 24));
                }
            }
            else
            {
                PrefixCoded length = PrefixEncode(reference.Length);
                green.Put(writer, NumLiteralCodes + length.Symbol);
                writer.Write((uint)length.ExtraValue, length.ExtraBits);

                PrefixCoded dist = PrefixEncode(reference.DistanceCode);
                distance.Put(writer, dist.Symbol);
                writer.Write((uint)dist.ExtraValue, dist.ExtraBits);

                // The copied pixels are not written; only the position moves past them.
                position += reference.Length;
            }
        }
    }

    // The prefix symbol and extra bits of a copy length or distance code.
    private static PrefixCoded PrefixEncode(int value)
    {
        // Values start at 1, and values 1 to 4 map straight to symbols 0 to 3 with no extra bits.
        // For example, 5 gives v = 4 and symbol 4 with one extra bit of 0, and 8 gives v = 7 and
        // symbol 5 with one extra bit of 1.
        int v = value - 1;
        if (v < 4)
        {
            return new PrefixCoded(v, 0, 0);
        }

        int highest = 31 - BitOperations.LeadingZeroCount((uint)v);
        int secondHighest = (v >> highest - 1) & 1;
        int extraBits = highest - 1;
        return new PrefixCoded(2 * highest + secondHighest, extraBits, v & (1 << extraBits) - 1);
    }

    // Picks the color cache width whose literal symbols have the lowest estimated entropy,
    // among the widths the settings allow.
    private static int ChooseCacheBits(
        uint[] pixels,
        References references,
        Settings settings,
        Histograms histograms,
        ColorCache cache)
    {
        int best = 0;
        double bestCost = double.MaxValue;
        foreach (int bits in settings.CacheBits)
        {
            histograms.Count(pixels, references, bits, cache);
            double cost = histograms.LiteralCost();
            // The comparison is strict, so a tie keeps the earlier, narrower width, and zero comes
            // first in every list.
            if (cost < bestCost)
            {
                bestCost = cost;
                best = bits;
            }
        }

        return best;
    }

    // A code with at most two symbols, all below 256, is sent in the simple form, an empty
    // code as the single symbol zero; any other code is sent as its code lengths.
    private static PrefixCode WriteCode(BitWriter writer, ReadOnlySpan<int> histogram)
    {
        int alphabet = histogram.Length;
        var code = new PrefixCode(alphabet);

        int used = 0;
        int first = -1;
        int second = -1;
        for (int symbol = 0; symbol < alphabet; symbol++)
        {
            if (histogram[symbol] <= 0)
            {
                continue;
            }

            if (used == 0)
            {
                first = symbol;
            }
            else if (used == 1)
            {
                second = symbol;
            }

            used++;
        }

        // An empty histogram is still sent, as a one-symbol code for symbol zero.
        if (used == 0)
        {
            first = 0;
        }

        // second is -1 when fewer than two symbols are used, which passes the bound check.
        if (used <= 2 && first < MaxSimpleSymbol && second < MaxSimpleSymbol)
        {
            WriteSimpleCode(writer, code, used == 2, first, second);
            return code;
        }

        var lengths = new int[alphabet];
        BuildLengths(histogram, MaxCodeLength, lengths);
        WriteLengths(writer, lengths);
        // With one used symbol, Lengths and Bits stay zero, so Put writes nothing; the decoder
        // likewise reads no bits for a single-symbol code.
        if (used > 1)
        {
            AssignCanonicalCodes(lengths, code);
        }

        return code;
    }

    // A code with at most two symbols is sent as one bit for the count, the first symbol in
    // one bit when it is below two and in eight bits otherwise, and the second in eight bits.
    private static void WriteSimpleCode(
        BitWriter writer,
        PrefixCode code,
        bool twoSymbols,
        int first,
        int second)
    {
        writer.Write(1, 1);
        writer.Write(twoSymbols ? 1u : 0, 1);

        // A first symbol of 0 or 1 costs one bit, and any other costs eight; the bit before it
        // tells the decoder which form follows.
        if (first < 2)
        {
            writer.Write(0, 1);
            writer.Write((uint)first, 1);
        }
        else
        {
            writer.Write(1, 1);
            writer.Write((uint)first, MaxCodeLengthCodeLength + 1);
        }

        if (!twoSymbols)
        {
            return;
        }

        writer.Write((uint)second, MaxCodeLengthCodeLength + 1);

        // Two symbols take one bit each: zero for the first and one for the second.
        code.Bits[second] = 1;
        code.Lengths[first] = code.Lengths[second] = 1;
    }

    // The code lengths are Huffman coded in their own right, repeats included. The lengths
    // of that code are sent in CodeLengthCodeOrder with trailing zeros elided down to four.
    private static void WriteLengths(BitWriter writer, int[] lengths)
    {
        List<(int Symbol, int Extra)> tokens = RunLengthCode(lengths);

        // Each of the 19 counts is for one symbol: a literal length from 0 to 15, or repeat code
        // 16, 17 or 18.
        var tokenCounts = new int[19];
        foreach ((int symbol, _) in tokens)
        {
            tokenCounts[symbol]++;
        }

        var tokenLengths = new int[NumCodeLengthCodes];
        // The code length code is limited to seven bits, because each of its lengths is sent in
        // three bits.
        BuildLengths(tokenCounts, MaxCodeLengthCodeLength, tokenLengths);

        var tokenCode = new PrefixCode(NumCodeLengthCodes);
        if (CountUsed(tokenCounts) > 1)
        {
            AssignCanonicalCodes(tokenLengths, tokenCode);
        }

        int numCodes = NumCodeLengthCodes;
        // Lengths are dropped from the end of the send order while they are zero, down to the
        // minimum of four the format requires.
        while (numCodes > MinCodeLengthCodes
               && tokenLengths[CodeLengthCodeOrder[numCodes - 1]] == 0)
        {
            numCodes--;
        }

        // A zero bit marks a normal (not simple) code.
        writer.Write(0, 1);
        writer.Write((uint)(numCodes - MinCodeLengthCodes), 4);
        for (int i = 0; i < numCodes; i++)
        {
            writer.Write((uint)tokenLengths[CodeLengthCodeOrder[i]], 3);
        }

        // A zero bit says no max symbol is given, so lengths are read for the whole alphabet.
        writer.Write(0, 1);
        foreach ((int symbol, int extra) in tokens)
        {
            tokenCode.Put(writer, symbol);
            switch (symbol)
            {
                case RepeatPreviousCode:
                    // The extra-bit widths must match the repeat ranges: 2 bits for 3 to 6, 3 bits
                    // for 3 to 10, and 7 bits for 11 to 138.
                    writer.Write((uint)extra, 2);
                    break;
                case RepeatZerosCode:
                    writer.Write((uint)extra, 3);
                    break;
                case RepeatZerosLongCode:
                    writer.Write((uint)extra, 7);
                    break;
            }
        }
    }

    // Splits the lengths into literal lengths and the repeat codes the decoder expands:
    // one code repeats the previous nonzero length three to six times, and two others give
    // runs of three to ten and of eleven to 138 zeros.
    private static List<(int Symbol, int Extra)> RunLengthCode(int[] lengths)
    {
        int length = lengths.Length;
        var tokens = new List<(int Symbol, int Extra)>(length / 2 + 16);
        // The decoder also starts from eight, so a run of eights at the start can use the repeat
        // code without sending a literal first.
        int previousLength = InitialPreviousLength;
        int position = 0;
        while (position < length)
        {
            int current = lengths[position];
            int runEnd = position + 1;
            while (runEnd < length && lengths[runEnd] == current)
            {
                runEnd++;
            }

            int run = runEnd - position;
            position = runEnd;

            if (current == 0)
            {
                while (run >= MinCopyLength)
                {
                    // 114 + 24 is 138, the longest zero run one code can give. For example, 150
                    // zeros become 138 (extra 127) and then 12 (extra 1), while 140 zeros become
                    // 138 and then two literal zeros.
                    int repeat = Math.Min(run, run >= 11 ? 114 + 24 : 10);
                    tokens.Add(run >= 11
                        ? (RepeatZerosLongCode, repeat - 11)
                        : (RepeatZerosCode, repeat - MinCopyLength));
                    run -= repeat;
                }
            }
            else
            {
                // The repeat code copies the previous nonzero length, so a length that differs
                // from it has to be sent once as a literal first.
                if (current != previousLength)
                {
                    tokens.Add((current, 0));
                    previousLength = current;
                    run--;
                }

                while (run >= MinCopyLength)
                {
                    int repeat = Math.Min(run, 6);
                    tokens.Add((RepeatPreviousCode, repeat - MinCopyLength));
                    run -= repeat;
                }
            }

            // Fewer than three left over cannot use a repeat code, so they go out as literals.
            while (run > 0)
            {
                tokens.Add((current, 0));
                run--;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Mirrors the low bits of value. For example, 0b110 over three bits becomes 0b011.
    /// </summary>
    private static uint Reverse(int value, int bits)
    {
        uint reversed = 0;
        for (int i = 0; i < bits; i++)
        {
            reversed = reversed << 1 | (uint)(value & 1);
            value >>= 1;
        }

        return reversed;
    }

    private static int CountUsed(ReadOnlySpan<int> histogram)
    {
        int used = 0;
        foreach (int count in histogram)
        {
            if (count > 0)
            {
                used++;
            }
        }

        return used;
    }

    // Huffman code lengths for the given symbol counts, no longer than maxLength. When the
    // tree comes out too deep, small counts are raised to a floor that doubles until the
    // deepest code fits.
    private static void BuildLengths(ReadOnlySpan<int> histogram, int maxLength, int[] lengths)
    {
        Array.Clear(lengths, 0, lengths.Length);
        int used = CountUsed(histogram);
        if (used <= 1)
        {
            // A lone symbol gets length 1, and an empty histogram gets length 1 on symbol zero, so
            // the code is never empty.
            lengths[used == 0 ? 0 : histogram.IndexOfAnyExcept(0)] = 1;
            return;
        }

        var symbols = new int[used];
        for (int symbol = 0, i = 0; symbol < histogram.Length; symbol++)
        {
            if (histogram[symbol] > 0)
            {
                symbols[i++] = symbol;
            }
        }

        // The floor below which counts are raised.
        long muteBy = 1;
        for (;;)
        {
            // Nodes 0 to used - 1 are the sorted leaves, and merged nodes follow from index used
            // upwards.
            var costs = new long[2 * used - 1];
            var parents = new int[2 * used - 1];
            var depths = new int[2 * used - 1];
            var order = new int[used];
            var values = new long[used];

            for (int symbol = 0; symbol < used; symbol++)
            {
                values[symbol] = Math.Max(histogram[symbols[symbol]], muteBy);
                order[symbol] = symbols[symbol];
            }

            Array.Sort(values, order);
            values.CopyTo(costs, 0);

            // Merge the two least frequent trees until one remains. Leaves are already in
            // ascending order and merged trees come out in ascending order too, so each
            // input is either the next leaf or the next merged tree.
            int leaf = 0;
            int merged = used;
            int nextMerged = used;
            for (int i = 0; i < used - 1; i++)
            {
                // merged == nextMerged means no merged tree is waiting yet, so the next leaf must
                // be taken.
                int left = leaf < used && (merged == nextMerged || costs[leaf] <= costs[merged]) ? leaf++ : merged++;
                int right = leaf < used && (merged == nextMerged || costs[leaf] <= costs[merged]) ? leaf++ : merged++;
                costs[nextMerged] = costs[left] + costs[right];
                parents[left] = parents[right] = nextMerged;
                nextMerged++;
            }

            // The root is written last and so found first, deepening from its two children.
            int root = 2 * used - 2;
            int deepest = 0;
            depths[root] = 0;
            // Every parent has a larger index than its children, so walking downwards always sets
            // a parent's depth before its children's.
            for (int node = root - 1; node >= 0; node--)
            {
                depths[node] = depths[parents[node]] + 1;
                if (node < used && depths[node] > deepest)
                {
                    deepest = depths[node];
                }
            }

            if (deepest <= maxLength)
            {
                for (int symbol = 0; symbol < used; symbol++)
                {
                    // depths is indexed by sorted position, and order maps that position back to
                    // the symbol.
                    lengths[order[symbol]] = depths[symbol];
                }

                return;
            }

            // Raising the small counts flattens the tree. Doubling the floor each pass means only
            // a few passes are needed before the depth fits.
            muteBy *= 2;
        }
    }

    // Finds a sorted palette to index the pixels by, or nothing when there are more colors.
    // A pixel equal to the one before it is skipped, since its color is already recorded.
    private static uint[]? FindPalette(uint[] argb)
    {
        var colors = new uint[PaletteHashSize];
        var used = new bool[PaletteHashSize];
        int count = 0;
        uint last = 0;
        for (int i = 0; i < argb.Length; i++)
        {
            uint color = argb[i];
            // last is set before being compared, because the check on i > 0 keeps the zero
            // starting value from ever mattering.
            if (i > 0 && color == last)
            {
                continue;
            }

            last = color;
            int key = (int)(color * ColorHashMultiplier >>> 32 - PaletteHashBits);

            // Linear probing past buckets holding other colors.
            while (used[key] && colors[key] != color)
            {
                key = key + 1 & PaletteHashSize - 1;
            }

            if (used[key])
            {
                continue;
            }

            if (++count > MaxPaletteSize)
            {
                return null;
            }

            used[key] = true;
            colors[key] = color;
        }

        var palette = new uint[count];
        for (int i = 0, j = 0; i < PaletteHashSize; i++)
        {
            if (used[i])
            {
                palette[j++] = colors[i];
            }
        }

        // Sorting puts similar colors side by side, which keeps the deltas sent for the palette
        // small.
        Array.Sort(palette);
        return palette;
    }

    // A bitstream whose pixels are indexes into the palette, with the palette itself sent
    // as an image of differences between neighbouring entries.
    private static byte[] EncodeWithPalette(
        uint[] argb,
        int width,
        int height,
        bool hasAlpha,
        uint[] palette,
        Settings settings)
    {
        int numColors = palette.Length;

        // The capacity is only a starting guess, because BitWriter grows as needed.
        var writer = StartBitstream(width, height, hasAlpha, argb.Length / 8 + PaletteHashSize);
        WriteTransform(writer, TransformType.ColorIndexing);
        writer.Write((uint)(numColors - 1), PaletteSizeBits);

        // The first entry is stored as it is; every later one as its difference from the
        // entry before, channel by channel.
        var deltas = new uint[numColors];
        deltas[0] = palette[0];
        for (int i = 1; i < numColors; i++)
        {
            deltas[i] = SubtractPixels(palette[i], palette[i - 1]);
        }

        // The palette is coded as an image one row high and numColors wide.
        EncodeImage(writer, deltas, numColors, isMainImage: false, settings);

        // Small palettes pack several indexes into each pixel of a narrower image.
        int packingBits = PackingBits(numColors);
        int widthBits = packingBits;
        // For example, three colors give widthBits 2, so four indexes share one pixel and a width
        // of 10 packs into 3 pixels.
        int packedWidth = (width + (1 << widthBits) - 1) >> widthBits;
        uint[] indexes = PackIndexes(argb, width, height, palette, widthBits, packedWidth);

        EndTransforms(writer);
        EncodeImage(writer, indexes, packedWidth, isMainImage: true, settings);

        return writer.ToArray();
    }

    // Eight indexes go into one pixel for two colors, four for four, two for sixteen, and
    // one otherwise.
    private static int PackingBits(int colors) =>
        colors <= 16 ? colors <= 4 ? colors <= 2 ? 3 : 2 : 1 : 0;

    private static uint[] PackIndexes(
        uint[] argb,
        int width,
        int height,
        uint[] palette,
        int widthBits,
        int packedWidth)
    {
        // The value is the bit width of each index: 1, 2, 4 or 8 for widthBits 3, 2, 1 or 0.
        int pixelsPerByte = 8 >> widthBits;
        int pixelsPerByteMask = (1 << widthBits) - 1;
        var index = new Dictionary<uint, uint>(palette.Length);
        for (int i = 0; i < palette.Length; i++)
        {
            index[palette[i]] = (uint)i;
        }

        // Each index goes into the green channel of its packed pixel, after the indexes of
        // the pixels before it. The index is only looked up again when the color changes.
        var packed = new uint[packedWidth * height];
        // This reads argb[0], so the image must hold at least one pixel. Every color is in the
        // palette, so the lookups always find their key.
        uint current = argb[0];
        uint currentIndex = index[argb[0]];
        for (int y = 0; y < height; y++)
        {
            int source = y * width;
            int destination = y * packedWidth;
            for (int x = 0; x < width; x++)
            {
                uint color = argb[source + x];
                if (color != current)
                {
                    current = color;
                    currentIndex = index[color];
                }

                // For example, with widthBits 2 and x = 6, the index goes into packed pixel 1 at
                // bit 8 + 2 * 2 = 12, inside the green byte.
                packed[destination + (x >> widthBits)] |=
                    currentIndex << 8 + (x & pixelsPerByteMask) * pixelsPerByte;
            }
        }

        // Every packed pixel is made fully opaque.
        for (int i = 0; i < packed.Length; i++)
        {
            // Alpha is set to 255 in every packed pixel, so the alpha channel needs only a
            // one-symbol code.
            packed[i] |= OpaqueBlack;
        }

        return packed;
    }

    private static byte[] EncodeWithPredictor(
        uint[] argb,
        int width,
        int height,
        bool hasAlpha,
        Settings settings)
    {
        var writer = StartBitstream(width, height, hasAlpha, argb.Length + PaletteHashSize);

        uint[] pixels = SubtractGreen(argb);
        WriteTransform(writer, TransformType.SubtractGreen);

        // The tile counts round up, so partial tiles on the right and bottom edges are still
        // counted. For example, a width of 40 gives 3 tiles.
        int tilesX = (width + PredictorTileSize - 1) >> PredictorBits;
        int tilesY = (height + PredictorTileSize - 1) >> PredictorBits;

        var modes = new uint[tilesX * tilesY];
        var residuals = new uint[pixels.Length];

        // Each tile is chosen and transformed on its own from the untransformed pixels, so
        // rows of tiles can run in parallel once there are enough of them.
        var parallelism = new ParallelOptions
        {
            MaxDegreeOfParallelism = tilesY > ParallelTileRows ? Environment.ProcessorCount : 1,
        };
        // Each row of tiles writes only its own entries in modes and its own rows of residuals,
        // and only reads pixels, which no task changes. That is why the rows can run in any order.
        Parallel.For(0, tilesY, parallelism, tileY =>
        {
            for (int tileX = 0; tileX < tilesX; tileX++)
            {
                var tile = new Tile(tileX, tileY, width, height);
                PredictorMode mode = BestMode(pixels, width, tile, settings.Modes);
                // The mode goes in the green byte. Its value is the enum number, which the decoder
                // reads as the format's mode.
                modes[tileY * tilesX + tileX] = OpaqueBlack | (uint)mode << 8;
                Residuals(pixels, width, tile, mode, residuals);
            }
        });

        // The predictor transform: the tile size, then the image of modes.
        WriteTransform(writer, TransformType.Predictor);
        // The tile size is sent as its bit count less two: 4 - 2 = 2, for 16-pixel tiles.
        writer.Write(PredictorBits - MinTileBits, TileSizeBits);
        EncodeImage(writer, modes, tilesX, isMainImage: false, settings);

        EndTransforms(writer);
        EncodeImage(writer, residuals, width, isMainImage: true, settings);

        return writer.ToArray();
    }

    // Subtracts green from red and blue, modulo 256, in place.
    private static uint[] SubtractGreen(uint[] pixels)
    {
        // Red and blue are subtracted together, with guard bits above each of them that
        // take any borrow and are masked off afterwards.
        const uint EvenBytes = 0xff00ff, OddBytes = 0xff00ff00, GreenBytes = OddBytes;
        for (int i = 0; i < pixels.Length; i++)
        {
            uint pixel = pixels[i];
            uint green = pixel >> 8 & 0xff;
            // For example, red 0x10 with green 0x20 becomes 0xF0. The borrow lands in the guard
            // byte above red and is masked away.
            uint wrapped = OddBytes + (pixel & EvenBytes) - (green << 16 | green);
            pixels[i] = pixel & GreenBytes | wrapped & EvenBytes;
        }

        return pixels;
    }

    // The residuals of one tile: pixels on the image's top row and left column use the
    // format's fixed edge predictions, and the rest of the tile the chosen mode.
    private static void Residuals(
        uint[] pixels,
        int width,
        Tile tile,
        PredictorMode mode,
        uint[] residuals)
    {
        if (tile.Y0 == 0)
        {
            // On the top row, the format predicts the first pixel as opaque black and each later
            // pixel from its left neighbour, whatever the mode.
            for (int x = tile.X0; x < tile.X1; x++)
            {
                residuals[x] = SubtractPixels(pixels[x], PredictAt(pixels, x, x, 0, width, mode));
            }
        }

        if (tile.X0 == 0)
        {
            // In the left column below the top row, each pixel is predicted from the pixel above
            // it. Row 0 is skipped here because the top-row loop has already covered it.
            for (int y = Math.Max(tile.Y0, 1); y < tile.Y1; y++)
            {
                int i = y * width;
                residuals[i] = SubtractPixels(pixels[i], PredictAt(pixels, i, 0, y, width, mode));
            }
        }

        int startX = Math.Max(tile.X0, 1);
        int startY = Math.Max(tile.Y0, 1);
        // A tile that lies wholly on the first row or the first column has no interior for the
        // mode to cover.
        if (startX >= tile.X1 || startY >= tile.Y1)
        {
            return;
        }

        switch (mode)
        {
            case PredictorMode.Left:
                Residuals<LeftPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.Top:
                Residuals<TopPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.TopRight:
                Residuals<TopRightPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.TopLeft:
                Residuals<TopLeftPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.AverageLeftTopRightTop:
                Residuals<AverageLeftTopRightTopPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.AverageLeftTopLeft:
                Residuals<AverageLeftTopLeftPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.AverageLeftTop:
                Residuals<AverageLeftTopPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.AverageTopLeftTop:
                Residuals<AverageTopLeftTopPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.AverageTopTopRight:
                Residuals<AverageTopTopRightPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.AverageOfAverages:
                Residuals<AverageOfAveragesPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.Select:
                Residuals<SelectPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.ClampedAddSubtractFull:
                Residuals<ClampedAddSubtractFullPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            case PredictorMode.ClampedAddSubtractHalf:
                Residuals<ClampedAddSubtractHalfPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
            default:
                Residuals<BlackPredictor>(pixels, width, startX, startY, tile.X1, tile.Y1, residuals);
                break;
        }
    }

    private static int[] CreateResidualCost()
    {
        var cost = new int[256];
        for (int value = 1; value < 256; value++)
        {
            // Residuals near 0 or near 256 are small in either direction, so both ends cost
            // little. A residual of 1 or 255 costs 16, 128 costs 16 * 8 = 128, and 0 costs
            // nothing.
            int magnitude = value < 128 ? value : 256 - value;
            cost[value] = (int)(16 * (1 + Math.Log2(magnitude)) + 0.5);
        }

        return cost;
    }

    // The mode with the least estimated cost over the tile's interior. A later mode replaces
    // the best only when it is strictly cheaper, and a cost of zero ends the search.
    private static PredictorMode BestMode(uint[] pixels, int width, Tile tile, PredictorMode[] modes)
    {
        int startX = Math.Max(tile.X0, 1);
        int startY = Math.Max(tile.Y0, 1);
        if (startX >= tile.X1 || startY >= tile.Y1)
        {
            // A tile with no interior pixels is not searched, so any mode would do and Left is
            // taken.
            return PredictorMode.Left;
        }

        PredictorMode best = modes[0];
        long bestCost = long.MaxValue;
        foreach (PredictorMode mode in modes)
        {
            // The best cost so far is passed in as a limit, so that TileCost can be given a bound
            // on how far it needs to go.
            long cost = TileCost(mode, pixels, width, startX, startY, tile.X1, tile.Y1, bestCost);
            if (cost < bestCost)
            {
                bestCost = cost;
                best = mode;
                if (cost == 0)
                {
                    break;
                }
            }
        }

        return best;
    }

    private static long TileCost(PredictorMode mode, uint[] pixels, int width, int startX, int startY, int endX, int endY, long limit) =>
        mode switch
        {
            PredictorMode.Left => TileCost<LeftPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.Top => TileCost<TopPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.TopRight => TileCost<TopRightPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.TopLeft => TileCost<TopLeftPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.AverageLeftTopRightTop => TileCost<AverageLeftTopRightTopPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.AverageLeftTopLeft => TileCost<AverageLeftTopLeftPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.AverageLeftTop => TileCost<AverageLeftTopPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.AverageTopLeftTop => TileCost<AverageTopLeftTopPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.AverageTopTopRight => TileCost<AverageTopTopRightPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.AverageOfAverages => TileCost<AverageOfAveragesPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.Select => TileCost<SelectPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.ClampedAddSubtractFull => TileCost<ClampedAddSubtractFullPredictor>(pixels, width, startX, startY, endX, endY, limit),
            PredictorMode.ClampedAddSubtractHalf => TileCost<ClampedAddSubtractHalfPredictor>(pixels, width, startX, startY, endX, endY, limit),
            _ => TileCost<BlackPredictor>(pixels, width, startX, startY, endX, endY, limit),
        };

    // The prediction at an image edge, where some neighbours are outside the image.
    internal static uint PredictAt(
        uint[] pixels,
        int i,
        int x,
        int y,
        int width,
        PredictorMode mode) =>
        y == 0 ? x == 0 ? OpaqueBlack : pixels[i - 1]
        : x == 0 ? pixels[i - width]
        : Predict(mode, pixels[i - 1], pixels[i - width], pixels[i - width - 1], pixels[i - width + 1]);

    private static uint Predict(PredictorMode mode, uint left, uint top, uint topLeft, uint topRight) =>
        mode switch
        {
            PredictorMode.Left => left,
            PredictorMode.Top => top,
            PredictorMode.TopRight => topRight,
            PredictorMode.TopLeft => topLeft,
            PredictorMode.AverageLeftTopRightTop => Average2(Average2(left, topRight), top),
            PredictorMode.AverageLeftTopLeft => Average2(left, topLeft),
            PredictorMode.AverageLeftTop => Average2(left, top),
            PredictorMode.AverageTopLeftTop => Average2(topLeft, top),
            PredictorMode.AverageTopTopRight => Average2(top, topRight),
            PredictorMode.AverageOfAverages => Average2(Average2(left, topLeft), Average2(top, topRight)),
            PredictorMode.Select => Select(top, left, topLeft),
            PredictorMode.ClampedAddSubtractFull => ClampedAddSubtractFull(left, top, topLeft),
            PredictorMode.ClampedAddSubtractHalf => ClampedAddSubtractHalf(Average2(left, top), topLeft),
            _ => OpaqueBlack,
        };

    private static uint SubtractPixels(uint a, uint b)
    {
        const uint EvenBytes = 0xff00ff, OddBytes = 0xff00ff00;

        // Each channel pair is subtracted with guard bits above both channels, so no borrow
        // travels into the next channel, and the two halves are combined again.
        uint oddByte = EvenBytes + (a & OddBytes) - (b & OddBytes);
        uint evenByte = OddBytes + (a & EvenBytes) - (b & EvenBytes);
        return (oddByte & OddBytes) | (evenByte & EvenBytes);
    }

    // The arithmetic underneath the predictor modes, each for one 32-bit pixel.

    // The per-channel average, rounding down: the low bit of each byte is masked off before
    // the differing bits are halved, so nothing crosses into the byte below.
    private static uint Average2(uint a, uint b) => ((a ^ b) & 0xfefefefeu) / 2 + (a & b);

    /// <summary>
    /// Left is chosen when the sum of |left - topLeft| - |top - topLeft| over the channels is
    /// positive, and top is chosen on a tie.
    /// </summary>
    private static uint Select(uint top, uint left, uint topLeft) =>
        Distance(top, left, topLeft, 24) + Distance(top, left, topLeft, 16)
        + Distance(top, left, topLeft, 8) + Distance(top, left, topLeft, 0)
        > 0 ? left : top;

    private static int Distance(uint top, uint left, uint topLeft, int shift)
    {
        int t = (int)(top >> shift & 0xff);
        int l = (int)(left >> shift & 0xff);
        int tl = (int)(topLeft >> shift & 0xff);
        return Math.Abs(l - tl) - Math.Abs(t - tl);
    }

    private static int Clip255(int v) => v < 0 ? 0 : v > 255 ? 255 : v;

    private static uint ClampedAddSubtractFull(uint a, uint b, uint c)
    {
        uint pixel = 0;
        for (int shift = 0; shift < 32; shift += 8)
        {
            int ai = (int)(a >> shift & 0xff);
            int bi = (int)(b >> shift & 0xff);
            int ci = (int)(c >> shift & 0xff);
            pixel |= (uint)(Clip255(ai + bi - ci) << shift);
        }

        return pixel;
    }

    private static uint ClampedAddSubtractHalf(uint average, uint c)
    {
        uint pixel = 0;
        for (int shift = 0; shift < 32; shift += 8)
        {
            int a = (int)(average >> shift & 0xff);
            int b = (int)(c >> shift & 0xff);
            // The division truncates toward zero. For example, a = 10 and b = 13 give 10 + (-3) /
            // 2 = 9, and a = 10 and b = 50 give -10, which clips to 0.
            pixel |= (uint)(Clip255(a + (a - b) / 2) << shift);
        }

        return pixel;
    }

    // A literal or a copy, without the colour cache hits that literal can become once the
    // cache chosen for the image is known.
    private readonly record struct BackwardReference(int Length, int DistanceCode)
    {
        /// <summary>
        /// Plane codes and shifted distances are always at least 1, so a distance code of 0 can
        /// mark a literal.
        /// </summary>
        public bool IsLiteral => DistanceCode == 0;
    }

    // The sequence of literals and copies describing the image, in pixel order.
    private sealed class References
    {
        private BackwardReference[] items;

        public References(int capacity)
        {
            items = new BackwardReference[Math.Max(capacity, 16)];
        }

        public int Count { get; private set; }

        public BackwardReference this[int index] => items[index];

        public void AddLiteral() => Add(new BackwardReference(1, 0));

        public void AddCopy(int length, int distanceCode) => Add(new BackwardReference(length, distanceCode));

        private void Add(BackwardReference reference)
        {
            if (Count == items.Length)
            {
                // The array starts with at least 16 entries, so doubling always grows it.
                Array.Resize(ref items, Count * 2);
            }

            items[Count++] = reference;
        }
    }

    // Bits are gathered into a 64-bit accumulator and flushed four bytes at a time.
    private sealed class BitWriter
    {
        private const int MinCapacity = 1 << 8;

        private byte[] buffer;
        private int length;
        private ulong pending;
        private int pendingBits;

        public BitWriter(int capacity)
        {
            buffer = new byte[Math.Max(capacity, MinCapacity)];
        }

        // Fewer than 32 bits are ever pending, so a write of up to 32 bits fits the
        // accumulator.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(uint value, int bits)
        {
            if (bits == 0)
            {
                return;
            }

            // Fewer than 32 bits are pending before a write, so even after a 32-bit write the
            // total is at most 63 bits, which fits the 64-bit accumulator.
            pending |= (ulong)value << pendingBits;
            pendingBits += bits;

            if (pendingBits < 32)
            {
                return;
            }

            if (length + 4 > buffer.Length)
            {
                Array.Resize(ref buffer, buffer.Length * 2);
            }

            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(length), (uint)pending);
            length += 4;
            pending >>= 32;
            pendingBits -= 32;
        }

        public byte[] ToArray()
        {
            // Leftover bits are rounded up to whole bytes, and the unused high bits of the last
            // byte are zero.
            var result = new byte[length + ((pendingBits + 7) >> 3)];
            buffer.AsSpan(0, length).CopyTo(result);
            for (int i = length; i < result.Length; i++)
            {
                result[i] = (byte)pending;
                pending >>= 8;
            }

            return result;
        }
    }

    // How hard the encoder works for a given effort: how many hash-chain entries to walk,
    // when a match is good enough to take without comparing more, which predictor modes to
    // try, the color cache bit widths to weigh, and whether to try both kinds of image.
    private sealed class Settings
    {
        private static readonly PredictorMode[] FewModes =
            [PredictorMode.Left, PredictorMode.Top, PredictorMode.Select,
                PredictorMode.ClampedAddSubtractFull];

        private static readonly PredictorMode[] SomeModes =
            [PredictorMode.Left, PredictorMode.Top, PredictorMode.Select,
                PredictorMode.ClampedAddSubtractFull, PredictorMode.ClampedAddSubtractHalf,
                PredictorMode.AverageLeftTop, PredictorMode.AverageLeftTopRightTop,
                PredictorMode.AverageOfAverages];

        // Every mode, the common ones first so that ties keep them.
        private static readonly PredictorMode[] AllModes =
            [PredictorMode.Left, PredictorMode.Top, PredictorMode.Select,
                PredictorMode.ClampedAddSubtractFull, PredictorMode.ClampedAddSubtractHalf,
                PredictorMode.AverageLeftTop, PredictorMode.AverageLeftTopRightTop,
                PredictorMode.AverageOfAverages, PredictorMode.AverageLeftTopLeft,
                PredictorMode.AverageTopLeftTop, PredictorMode.AverageTopTopRight,
                PredictorMode.TopRight, PredictorMode.TopLeft, PredictorMode.Black];

        private static readonly int[] FewCacheBits = [0, 10];
        private static readonly int[] SomeCacheBits = [0, 4, 7, 10];
        private static readonly int[] AllCacheBits = [0, 2, 4, 6, 8, 10];

        private Settings(
            int chainLength,
            int niceLength,
            PredictorMode[] modes,
            int[] cacheBits,
            bool tryBoth)
        {
            ChainLength = chainLength;
            NiceLength = niceLength;
            Modes = modes;
            CacheBits = cacheBits;
            TryBoth = tryBoth;
        }

        public int ChainLength { get; }

        public int NiceLength { get; }

        public PredictorMode[] Modes { get; }

        public int[] CacheBits { get; }

        public bool TryBoth { get; }

        public static Settings For(int effort) =>
            new(1 + effort / 3,
                effort < 50 ? 64 : MaxCopyLength / 16,
                effort >= 90 ? AllModes : effort >= 30 ? SomeModes : FewModes,
                effort >= 90 ? AllCacheBits
                    : effort >= 30 ? SomeCacheBits
                    : FewCacheBits,
                tryBoth: effort >= 90);
    }

    // A value as its prefix symbol and the extra bits that follow it.
    private readonly record struct PrefixCoded(int Symbol, int ExtraBits, int ExtraValue);

    // The recently seen colors, indexed by a hash of each: valid[i] alongside colors[i].
    private sealed class ColorCache
    {
        private readonly uint[] colors = new uint[1 << 10];
        private readonly bool[] valid = new bool[1 << 10];
        private int shift;

        public void Reset(int bits)
        {
            // The arrays hold the widest cache of ten bits.
            shift = 32 - bits;
            Array.Clear(valid, 0, valid.Length);
        }

        public int Key(uint argb) => (int)(ColorHashMultiplier * argb >> shift);

        public bool Contains(int key, uint argb) => valid[key] && colors[key] == argb;

        public void Insert(int key, uint argb)
        {
            colors[key] = argb;
            valid[key] = true;
        }
    }

    // How often each symbol of each alphabet occurs, which is what a prefix code is built
    // from.
    private sealed class Histograms
    {
        // The green alphabet holds the 256 literals, the 24 length symbols and the largest
        // color cache.
        public readonly int[] Green = new int[NumLiteralCodes + NumLengthCodes
            + (1 << MaxCacheBits)];
        public readonly int[] Red = new int[NumLiteralCodes];
        public readonly int[] Blue = new int[NumLiteralCodes];
        public readonly int[] Alpha = new int[NumLiteralCodes];
        public readonly int[] Distance = new int[NumDistanceCodes];

        public int GreenAlphabet { get; private set; }

        public void Count(
            uint[] pixels,
            References references,
            int cacheBits,
            ColorCache cache,
            int[]? cacheHits = null)
        {
            Array.Clear(Green);
            Array.Clear(Red);
            Array.Clear(Blue);
            Array.Clear(Alpha);
            Array.Clear(Distance);

            bool useCache = cacheBits > 0;
            // The green alphabet grows by one symbol for each cache slot.
            GreenAlphabet = NumLiteralCodes + NumLengthCodes + (useCache ? 1 << cacheBits : 0);
            if (useCache)
            {
                cache.Reset(cacheBits);
            }

            int position = 0;
            for (int i = 0; i < references.Count; i++)
            {
                BackwardReference reference = references[i];
                if (reference.IsLiteral)
                {
                    uint pixel = pixels[position++];
                    if (cacheHits is not null)
                    {
                        cacheHits[i] = -1;
                    }

                    if (useCache)
                    {
                        int key = cache.Key(pixel);
                        if (cache.Contains(key, pixel))
                        {
                            if (cacheHits is not null)
                            {
                                cacheHits[i] = key;
                            }

                            Green[NumLiteralCodes + NumLengthCodes + key]++;
                            continue;
                        }

                        cache.Insert(key, pixel);
                    }

                    Green[(int)(pixel >> 8 & 0xff)]++;
                    Red[(int)(pixel >> 16 & 0xff)]++;
                    Blue[(int)(pixel & 0xff)]++;
                    Alpha[(int)(pixel >> 24)]++;
                }
                else
                {
                    Green[NumLiteralCodes + PrefixEncode(reference.Length).Symbol]++;
                    Distance[PrefixEncode(reference.DistanceCode).Symbol]++;

                    // A copy still places its pixels in the cache, so a literal after it can
                    // hit one a copy brought in.
                    if (useCache)
                    {
                        Span<uint> copied = pixels.AsSpan(position, reference.Length);
                        // Only runs of repeated pixels are skipped, and inserting an identical
                        // color again would leave the cache unchanged, so the cache ends up as if
                        // every copied pixel had been inserted.
                        uint last = copied[0];
                        cache.Insert(cache.Key(last), last);
                        foreach (uint pixel in copied)
                        {
                            if (pixel != last)
                            {
                                last = pixel;
                                cache.Insert(cache.Key(pixel), pixel);
                            }
                        }
                    }

                    position += reference.Length;
                }
            }
        }

        // What the literal channels and the rest of the green alphabet cost in bits under
        // an ideal code. Enough to rank cache widths without building every candidate's codes.
        public double LiteralCost() =>
            Entropy(Green.AsSpan(0, GreenAlphabet)) + Entropy(Red) + Entropy(Blue) + Entropy(Alpha);

        private static double Entropy(ReadOnlySpan<int> histogram)
        {
            long total = 0;
            int used = 0;
            foreach (int count in histogram)
            {
                if (count > 0)
                {
                    total += count;
                    used++;
                }
            }

            if (total == 0)
            {
                return 0;
            }

            // Four bits more per used symbol stand in for the cost of sending the code.
            double bits = 0;
            foreach (int count in histogram)
            {
                if (count > 0)
                {
                    // For example, counts 3 and 1 give 3 * log2(4/3) + 1 * 2, about 3.25 bits,
                    // plus 8 for the two used symbols.
                    bits += count * Math.Log2((double)total / count);
                }
            }

            return bits + used * 4;
        }
    }

    // A prefix code as the bits to transmit it by: the codeword for each symbol alongside
    // its length, so a symbol costs one write of value and bit count.
    private sealed class PrefixCode
    {
        public readonly uint[] Bits;
        public readonly byte[] Lengths;

        public PrefixCode(int alphabet)
        {
            Bits = new uint[alphabet];
            Lengths = new byte[alphabet];
        }

        /// <summary>
        /// A symbol with length zero writes nothing; this is how a single-symbol code costs no
        /// bits.
        /// </summary>
        public void Put(BitWriter writer, int symbol) => writer.Write(Bits[symbol], Lengths[symbol]);
    }

    // The pixel bounds of one predictor tile.
    private readonly struct Tile
    {
        public Tile(int tileX, int tileY, int width, int height)
        {
            X0 = tileX << PredictorBits;
            Y0 = tileY << PredictorBits;
            // Edge tiles are clipped to the image. For example, width 40 with tileX 2 gives X0 32
            // and X1 40.
            X1 = Math.Min(width, X0 + PredictorTileSize);
            Y1 = Math.Min(height, Y0 + PredictorTileSize);
        }

        public int X0 { get; }

        public int Y0 { get; }

        public int X1 { get; }

        public int Y1 { get; }
    }

    // Predictor modes, numbered as the format defines them.
    internal enum PredictorMode
    {
        /// <summary>
        /// The order is the format's numbering, and the numbers are what the mode image carries, so
        /// the members must not be reordered.
        /// </summary>
        Black,
        Left,
        Top,
        TopRight,
        TopLeft,
        AverageLeftTopRightTop,
        AverageLeftTopLeft,
        AverageLeftTop,
        AverageTopLeftTop,
        AverageTopTopRight,
        AverageOfAverages,
        Select,
        ClampedAddSubtractFull,
        ClampedAddSubtractHalf,
    }

    // The transforms this encoder writes, numbered as the format defines them.
    private enum TransformType : uint
    {
        Predictor = 0,
        SubtractGreen = 2,
        ColorIndexing = 3,
    }

    // A statically-dispatched predictor for Residuals and TileCost, so the inner cost loop
    // jits the mode's arithmetic directly with no per-pixel branch switch.
    private interface IPredictor
    {
        static abstract uint Predict(uint left, uint top, uint topLeft, uint topRight);
    }

    private struct BlackPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) => OpaqueBlack;
    }

    private struct LeftPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) => left;
    }

    private struct TopPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) => top;
    }

    private struct TopRightPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) => topRight;
    }

    private struct TopLeftPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) => topLeft;
    }

    private struct AverageLeftTopRightTopPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) =>
            Average2(Average2(left, topRight), top);
    }

    private struct AverageLeftTopLeftPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) =>
            Average2(left, topLeft);
    }

    private struct AverageLeftTopPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) =>
            Average2(left, top);
    }

    private struct AverageTopLeftTopPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) =>
            Average2(topLeft, top);
    }

    private struct AverageTopTopRightPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) =>
            Average2(top, topRight);
    }

    private struct AverageOfAveragesPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) =>
            Average2(Average2(left, topLeft), Average2(top, topRight));
    }

    private struct SelectPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) =>
            Select(top, left, topLeft);
    }

    private struct ClampedAddSubtractFullPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) =>
            ClampedAddSubtractFull(left, top, topLeft);
    }

    private struct ClampedAddSubtractHalfPredictor : IPredictor
    {
        public static uint Predict(uint left, uint top, uint topLeft, uint topRight) =>
            ClampedAddSubtractHalf(Average2(left, top), topLeft);
    }
}
