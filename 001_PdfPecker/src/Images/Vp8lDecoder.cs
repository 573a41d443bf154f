/*
 * Decodes a WebP lossless stream by reading it bit by bit, least significant bit first. Decode
 * checks the header, while DecodeStream takes a headerless stream of known size; both call
 * DecodeImage. DecodeImage reads the list of transforms, decodes the main image, then undoes the
 * transforms in reverse order. Every entropy-coded image, including transform and meta sub-images,
 * goes through DecodeEntropyCoded. It reads groups of five prefix codes and expands literals,
 * backward references and colour-cache hits into ARGB words. The reading state lives in the
 * instance, and both entry points create a fresh decoder. Malformed input raises
 * InvalidDataException, which both entry points turn into null.
 */
namespace PdfPecker.Images;

/// <summary>
/// Decodes WebP lossless (VP8L) bitstreams into ARGB words: the transforms, the colour cache,
/// the meta prefix codes and the LZ77 backward references of the lossless format.
/// </summary>
internal sealed class Vp8lDecoder
{
    /// <summary>
    /// The first byte of a headed stream must equal this value; Decode rejects anything else before
    /// reading the dimensions.
    /// </summary>
    private const byte Signature = 0x2f;
    private const int NumLiteralCodes = 256;
    /// <summary>
    /// Green symbols 256 to 279 are length prefixes for backward references, and any symbol past
    /// those indexes the colour cache.
    /// </summary>
    private const int NumLengthCodes = 24;
    private const int NumDistanceCodes = 40;
    /// <summary>
    /// The alphabet of the code that codes code lengths: 0 to 15 are literal lengths, 16 to 18 are
    /// repeats.
    /// </summary>
    private const int CodeLengthCodes = 19;
    private const int MaxCacheBits = 11;

    /// <summary>
    /// The i-th three-bit value read belongs to symbol CodeLengthCodeOrder[i]; with fewer than 19
    /// values, the symbols late in this order, such as 15, stay at length zero.
    /// </summary>
    private static readonly byte[] CodeLengthCodeOrder =
        [17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15];

    /// <summary>
    /// The first 120 distance codes name nearby pixels as (x, y) offsets: x to the left, y rows up.
    /// </summary>
    private static readonly sbyte[] DistanceMap =
    [
        0, 1, 1, 0, 1, 1, -1, 1, 0, 2, 2, 0, 1, 2, -1, 2,
        2, 1, -2, 1, 2, 2, -2, 2, 0, 3, 3, 0, 1, 3, -1, 3,
        3, 1, -3, 1, 2, 3, -2, 3, 3, 2, -3, 2, 0, 4, 4, 0,
        1, 4, -1, 4, 4, 1, -4, 1, 3, 3, -3, 3, 2, 4, -2, 4,
        4, 2, -4, 2, 0, 5, 3, 4, -3, 4, 4, 3, -4, 3, 5, 0,
        1, 5, -1, 5, 5, 1, -5, 1, 2, 5, -2, 5, 5, 2, -5, 2,
        4, 4, -4, 4, 3, 5, -3, 5, 5, 3, -5, 3, 0, 6, 6, 0,
        1, 6, -1, 6, 6, 1, -6, 1, 2, 6, -2, 6, 6, 2, -6, 2,
        4, 5, -4, 5, 5, 4, -5, 4, 3, 6, -3, 6, 6, 3, -6, 3,
        0, 7, 7, 0, 1, 7, -1, 7, 5, 5, -5, 5, 7, 1, -7, 1,
        4, 6, -4, 6, 6, 4, -6, 4, 2, 7, -2, 7, 7, 2, -7, 2,
        3, 7, -3, 7, 7, 3, -7, 3, 5, 6, -5, 6, 6, 5, -6, 5,
        8, 0, 4, 7, -4, 7, 7, 4, -7, 4, 8, 1, 8, 2, 6, 6,
        -6, 6, 8, 3, 5, 7, -5, 7, 7, 5, -7, 5, 8, 4, 6, 7,
        -6, 7, 7, 6, -7, 6, 8, 5, 7, 7, -7, 7, 8, 6, 8, 7,
    ];

    private enum TransformType
    {
        Predictor = 0,
        Color = 1,
        SubtractGreen = 2,
        ColorIndexing = 3,
    }

    private sealed class Transform
    {
        public TransformType Type;
        // The image width before this transform, which its inverse restores.
        public int Width;
        /// <summary>
        /// Log2 of the block size for the predictor and colour sub-images, or for colour indexing
        /// the log2 of how many pixels share one packed word.
        /// </summary>
        public int Bits;
        /// <summary>
        /// The decoded sub-image for predictor and colour transforms, the palette for colour
        /// indexing, and empty for subtract-green.
        /// </summary>
        public uint[] Data = [];
    }

    private readonly byte[] _data;
    private readonly int _end;
    private int _position;
    /// <summary>
    /// Unread bits sit at the low end, oldest first, and _bitCount says how many are valid.
    /// </summary>
    private ulong _bits;
    private int _bitCount;
    /// <summary>
    /// Checked for every entropy-coded image, sub-images included, not just the final picture.
    /// </summary>
    private readonly long _maxPixels;

    private Vp8lDecoder(byte[] data, int offset, int length, long maxPixels)
    {
        _data = data;
        _position = offset;
        // Clamps the end to the array, so an oversize length cannot read beyond data; running out
        // raises InvalidDataException from ReadBits.
        _end = Math.Min(data.Length, offset + length);
        _maxPixels = maxPixels;
    }

    /// <summary>
    /// Decodes a VP8L chunk payload (signature and size header included) into ARGB pixels.
    /// <c>null</c> for a malformed stream or more than maxPixels pixels.
    /// </summary>
    public static uint[]? Decode(byte[] data, int offset, int length, long maxPixels, out int width, out int height, out bool alphaUsed)
    {
        width = height = 0;
        alphaUsed = false;
        try
        {
            var decoder = new Vp8lDecoder(data, offset, length, maxPixels);
            if (decoder.ReadBits(8) != Signature)
            {
                return null;
            }
            // Width and height are stored minus one in 14 bits each, so each lies between 1 and
            // 16384.
            int w = (int)decoder.ReadBits(14) + 1;
            int h = (int)decoder.ReadBits(14) + 1;
            bool alpha = decoder.ReadBits(1) == 1;
            // Only version 0 exists.
            if (decoder.ReadBits(3) != 0 || (long)w * h > maxPixels)
            {
                return null;
            }
            // The out values are set only after a full decode, so a null result leaves width and
            // height at zero.
            uint[] pixels = decoder.DecodeImage(w, h);
            (width, height, alphaUsed) = (w, h, alpha);
            return pixels;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes a lossless stream without header, as the alpha layer of a lossy picture holds it,
    /// of the given size.
    /// </summary>
    public static uint[]? DecodeStream(byte[] data, int offset, int length, int width, int height, long maxPixels)
    {
        // Rejects non-positive sizes before any reading; the pixel limit is checked again inside
        // each entropy-coded image.
        if (width <= 0 || height <= 0 || (long)width * height > maxPixels)
        {
            return null;
        }
        try
        {
            return new Vp8lDecoder(data, offset, length, maxPixels).DecodeImage(width, height);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    private uint ReadBits(int count)
    {
        // A zero-bit read returns without touching the buffer or the stream.
        if (count == 0)
        {
            return 0;
        }
        // Refills one byte at a time: after bytes 0xA5 then 0x01, ReadBits(4) gives 5 and the next
        // ReadBits(8) gives 0x1A.
        while (_bitCount < count)
        {
            if (_position >= _end)
            {
                throw new InvalidDataException("VP8L data ended early.");
            }
            _bits |= (ulong)_data[_position++] << _bitCount;
            _bitCount += 8;
        }
        uint value = (uint)(_bits & ((1UL << count) - 1));
        _bits >>= count;
        _bitCount -= count;
        return value;
    }

    private int ReadBit() => (int)ReadBits(1);

    private uint[] DecodeImage(int width, int height)
    {
        var transforms = new List<Transform>();
        int xsize = width;
        int seen = 0;
        // Each set bit introduces one more transform; a clear bit ends the list, and the main
        // image follows.
        while (ReadBits(1) == 1)
        {
            // Two bits cover all four types; subtract-green has no case below because it carries
            // no data.
            var type = (TransformType)ReadBits(2);
            // Each transform may be used only once.
            if ((seen & (1 << (int)type)) != 0)
            {
                throw new InvalidDataException("VP8L transform repeated.");
            }
            seen |= 1 << (int)type;
            var transform = new Transform { Type = type, Width = xsize };
            switch (type)
            {
                case TransformType.Predictor:
                case TransformType.Color:
                    // Blocks are 4 to 512 pixels square; the sub-image has one entry per block, so
                    // width 100 with Bits 3 gives 13 columns.
                    transform.Bits = (int)ReadBits(3) + 2;
                    transform.Data = DecodeEntropyCoded(DivRoundUp(xsize, transform.Bits), DivRoundUp(height, transform.Bits), false);
                    break;
                case TransformType.ColorIndexing:
                {
                    // The palette holds 1 to 256 colours.
                    int size = (int)ReadBits(8) + 1;
                    uint[] table = DecodeEntropyCoded(size, 1, false);
                    // The table is delta coded: each entry adds to the one before it, byte by byte.
                    for (int i = 1; i < size; i++)
                    {
                        table[i] = AddPixels(table[i], table[i - 1]);
                    }
                    transform.Data = table;
                    // Small palettes pack several indexes into one pixel's green byte: up to 2
                    // colours give 8 per pixel, up to 4 give 4, up to 16 give 2, larger palettes
                    // 1.
                    transform.Bits = size <= 2 ? 3 : size <= 4 ? 2 : size <= 16 ? 1 : 0;
                    // Later transforms and the main image use the packed width, while
                    // Transform.Width keeps the unpacked one for the inverse; with Bits 0 the
                    // width is unchanged.
                    xsize = DivRoundUp(xsize, transform.Bits);
                    break;
                }
            }
            transforms.Add(transform);
        }

        uint[] pixels = DecodeEntropyCoded(xsize, height, true);
        // Transforms were read in stream order but are undone last first, each restoring the input
        // of the one read before it.
        for (int i = transforms.Count - 1; i >= 0; i--)
        {
            pixels = Inverse(transforms[i], pixels, height);
        }
        return pixels;
    }

    /// <summary>
    /// Ceiling of size divided by 2^bits, so size 100 with bits 3 gives 13.
    /// </summary>
    private static int DivRoundUp(int size, int bits) => (size + (1 << bits) - 1) >> bits;

    /// <summary>
    /// An entropy-coded image: the colour cache and, for the main image, the meta prefix codes,
    /// then the prefix code groups and the pixels.
    /// </summary>
    private uint[] DecodeEntropyCoded(int width, int height, bool isMain)
    {
        // The product is taken as long so that large sub-image sizes cannot overflow below the
        // limit.
        if ((long)width * height > _maxPixels)
        {
            throw new InvalidDataException("VP8L image too large.");
        }
        int cacheBits = 0;
        if (ReadBits(1) == 1)
        {
            // A set flag means a cache of 2^1 to 2^11 entries; a size field of zero or above 11 is
            // rejected.
            cacheBits = (int)ReadBits(4);
            if (cacheBits < 1 || cacheBits > MaxCacheBits)
            {
                throw new InvalidDataException("VP8L colour cache size out of range.");
            }
        }

        int metaBits = 0;
        uint[]? meta = null;
        int metaWidth = 0;
        int groups = 1;
        // Only the main image may carry a meta image that chooses a code group per block;
        // sub-images use one group.
        if (isMain && ReadBits(1) == 1)
        {
            metaBits = (int)ReadBits(3) + 2;
            metaWidth = DivRoundUp(width, metaBits);
            meta = DecodeEntropyCoded(metaWidth, DivRoundUp(height, metaBits), false);
            for (int i = 0; i < meta.Length; i++)
            {
                // The group number sits in the red and green bytes of each meta pixel; the largest
                // number sets how many groups are read, so unused numbers still get codes.
                int group = (int)((meta[i] >> 8) & 0xffff);
                meta[i] = (uint)group;
                groups = Math.Max(groups, group + 1);
            }
        }

        int cacheSize = cacheBits > 0 ? 1 << cacheBits : 0;
        // Each group holds five codes: green with lengths and cache indexes, then red, blue, alpha
        // and distance.
        var codes = new PrefixCode[groups][];
        for (int g = 0; g < groups; g++)
        {
            codes[g] =
            [
                ReadPrefixCode(NumLiteralCodes + NumLengthCodes + cacheSize),
                ReadPrefixCode(NumLiteralCodes),
                ReadPrefixCode(NumLiteralCodes),
                ReadPrefixCode(NumLiteralCodes),
                ReadPrefixCode(NumDistanceCodes),
            ];
        }

        var pixels = new uint[width * height];
        uint[]? cache = cacheSize > 0 ? new uint[cacheSize] : null;
        int cacheShift = 32 - cacheBits;
        int total = pixels.Length;
        int pos = 0;
        int x = 0, y = 0;
        // Without a meta image every pixel uses group 0.
        PrefixCode[] current = codes[0];
        while (pos < total)
        {
            // The group is looked up again only when x enters a new block column, which includes
            // the start of each row.
            if (meta != null && (x & ((1 << metaBits) - 1)) == 0)
            {
                current = codes[meta[(y >> metaBits) * metaWidth + (x >> metaBits)]];
            }
            // The green symbol decides the kind of item: below 256 a literal pixel, then a length
            // prefix, then a cache index.
            int green = current[0].Read(this);
            if (green < NumLiteralCodes)
            {
                uint red = (uint)current[1].Read(this);
                uint blue = (uint)current[2].Read(this);
                uint alpha = (uint)current[3].Read(this);
                uint argb = (alpha << 24) | (red << 16) | ((uint)green << 8) | blue;
                pixels[pos++] = argb;
                if (cache != null)
                {
                    cache[(0x1e35a7bd * argb) >> cacheShift] = argb;
                }
                if (++x == width)
                {
                    x = 0;
                    y++;
                }
            }
            else if (green < NumLiteralCodes + NumLengthCodes)
            {
                // Length and distance both use the prefix-plus-extra-bits scheme of PrefixValue;
                // the distance is then mapped to a linear offset.
                int length = PrefixValue(green - NumLiteralCodes);
                int distanceSymbol = current[4].Read(this);
                int distance = PlaneDistance(PrefixValue(distanceSymbol), width);
                // A reference may not reach before the first pixel or copy past the last one;
                // overlapping copies are allowed and repeat recent pixels, since each step reads a
                // pixel already written.
                if (distance > pos || length > total - pos)
                {
                    throw new InvalidDataException("VP8L backward reference out of range.");
                }
                for (int i = 0; i < length; i++, pos++)
                {
                    uint argb = pixels[pos - distance];
                    pixels[pos] = argb;
                    if (cache != null)
                    {
                        cache[(0x1e35a7bd * argb) >> cacheShift] = argb;
                    }
                }
                // A long copy can span several rows, so x is reduced one row at a time.
                x += length;
                while (x >= width)
                {
                    x -= width;
                    y++;
                }
                // The group may change within the copied run; the next pixel looks it up again.
                if (meta != null && pos < total)
                {
                    current = codes[meta[(y >> metaBits) * metaWidth + (x >> metaBits)]];
                }
            }
            else
            {
                if (cache == null)
                {
                    throw new InvalidDataException("VP8L colour cache code without a cache.");
                }
                // Symbols past the 280 literal and length symbols index the cache directly, so
                // green 283 reads slot 3.
                uint argb = cache[green - NumLiteralCodes - NumLengthCodes];
                pixels[pos++] = argb;
                cache[(0x1e35a7bd * argb) >> cacheShift] = argb;
                if (++x == width)
                {
                    x = 0;
                    y++;
                }
            }
        }
        return pixels;
    }

    // Lengths and distances: a prefix symbol, then extra bits for the larger ones.
    private int PrefixValue(int symbol)
    {
        // Symbols 0 to 3 are the values 1 to 4; higher symbols give a base and an extra-bit count:
        // symbols 4 and 5 read one bit for 5 to 6 or 7 to 8, and symbol 6 reads two bits for 9 to
        // 12.
        if (symbol < 4)
        {
            return symbol + 1;
        }
        int extraBits = (symbol - 2) >> 1;
        int offset = (2 + (symbol & 1)) << extraBits;
        return offset + (int)ReadBits(extraBits) + 1;
    }

    private static int PlaneDistance(int code, int width)
    {
        // Codes above 120 are plain distances in pixel order, so code 121 means one pixel back.
        if (code > 120)
        {
            return code - 120;
        }
        // Codes 1 to 120 take a (dx, dy) pair from the table: code 1 is (0, 1), one row up,
        // distance width; code 2 is (1, 0), the previous pixel.
        int dx = DistanceMap[(code - 1) * 2], dy = DistanceMap[(code - 1) * 2 + 1];
        int distance = dx + dy * width;
        // A pair that works out to zero or less on a narrow image, such as (-1, 1) at width 1, is
        // clamped to the previous pixel.
        return distance >= 1 ? distance : 1;
    }

    private PrefixCode ReadPrefixCode(int alphabetSize)
    {
        var lengths = new byte[alphabetSize];
        // A set first bit selects the simple form, with one or two symbols, each given code length
        // 1.
        if (ReadBits(1) == 1)
        {
            // Simple code: one or two symbols.
            int count = (int)ReadBits(1) + 1;
            // A flag chooses 1 or 8 bits for the first symbol, so the short form can name only 0
            // or 1; the second symbol always takes 8 bits.
            int first = (int)ReadBits(ReadBit() == 1 ? 8 : 1);
            if (first >= alphabetSize)
            {
                throw new InvalidDataException("VP8L symbol out of range.");
            }
            lengths[first] = 1;
            if (count == 2)
            {
                int second = (int)ReadBits(8);
                if (second >= alphabetSize)
                {
                    throw new InvalidDataException("VP8L symbol out of range.");
                }
                // If both symbols are equal, only one length is set, and PrefixCode treats that as
                // a zero-bit code.
                lengths[second] = 1;
            }
            return new PrefixCode(lengths);
        }

        var codeLengthLengths = new byte[CodeLengthCodes];
        // Between 4 and 19 code-length-code lengths follow, 3 bits each.
        int numCodes = (int)ReadBits(4) + 4;
        for (int i = 0; i < numCodes; i++)
        {
            codeLengthLengths[CodeLengthCodeOrder[i]] = (byte)ReadBits(3);
        }
        var codeLengthCode = new PrefixCode(codeLengthLengths);

        int maxSymbol = alphabetSize;
        // An optional limit on how many code-length tokens are read: lengthBits is 2 to 16, and
        // the limit is 2 plus that many bits; symbols not reached keep length 0.
        if (ReadBits(1) == 1)
        {
            int lengthBits = 2 + 2 * (int)ReadBits(3);
            maxSymbol = 2 + (int)ReadBits(lengthBits);
            if (maxSymbol > alphabetSize)
            {
                throw new InvalidDataException("VP8L code length count out of range.");
            }
        }

        int symbol = 0;
        // Repeat code 16 copies the last non-zero length, or 8 if none has come yet.
        int previous = 8;
        while (symbol < alphabetSize)
        {
            // Each token, literal or repeat, uses one unit of the limit.
            if (maxSymbol-- == 0)
            {
                break;
            }
            int code = codeLengthCode.Read(this);
            if (code < 16)
            {
                lengths[symbol++] = (byte)code;
                if (code != 0)
                {
                    previous = code;
                }
                continue;
            }
            // 16 repeats the previous length 3 to 6 times, 17 writes 3 to 10 zeros, and 18 writes
            // 11 to 138 zeros.
            int repeat = code switch
            {
                16 => 3 + (int)ReadBits(2),
                17 => 3 + (int)ReadBits(3),
                _ => 11 + (int)ReadBits(7),
            };
            // A repeat may not run past the end of the alphabet.
            if (symbol + repeat > alphabetSize)
            {
                throw new InvalidDataException("VP8L code lengths overflow.");
            }
            byte value = code == 16 ? (byte)previous : (byte)0;
            for (int i = 0; i < repeat; i++)
            {
                lengths[symbol++] = value;
            }
        }
        return new PrefixCode(lengths);
    }

    /// <summary>A canonical prefix code read bit by bit, first bit the code's most significant.</summary>
    private sealed class PrefixCode
    {
        /// <summary>
        /// Lengths come from symbols 0 to 15 or from repeats of them, so 15 is the largest; _counts
        /// has one slot per length.
        /// </summary>
        private const int MaxLength = 15;
        private readonly int[] _counts = new int[MaxLength + 1];
        private readonly int[] _symbols;
        // The only symbol when the code has one: it takes no bits.
        private readonly int _single = -1;

        public PrefixCode(byte[] lengths)
        {
            int used = 0, last = 0;
            for (int s = 0; s < lengths.Length; s++)
            {
                if (lengths[s] != 0)
                {
                    // Counts symbols per code length and keeps the last used symbol in case it is
                    // the only one.
                    _counts[lengths[s]]++;
                    used++;
                    last = s;
                }
            }
            _symbols = new int[used];
            if (used == 0)
            {
                throw new InvalidDataException("VP8L prefix code without symbols.");
            }
            if (used == 1)
            {
                _single = last;
                return;
            }
            // The code must be complete: every bit string ends in a symbol.
            int left = 1;
            for (int len = 1; len <= MaxLength; len++)
            {
                // Left is the number of unused codes at each length: lengths {1, 2, 2} leave 2 - 1
                // = 1, then 2 - 2 = 0, which is complete.
                left = (left << 1) - _counts[len];
                if (left < 0)
                {
                    throw new InvalidDataException("VP8L prefix code over-subscribed.");
                }
            }
            if (left != 0)
            {
                throw new InvalidDataException("VP8L prefix code incomplete.");
            }
            // offsets[len] is where codes of that length start in _symbols; filling in symbol
            // order sorts by length, then by symbol, the canonical order.
            var offsets = new int[MaxLength + 2];
            for (int len = 1; len <= MaxLength; len++)
            {
                offsets[len + 1] = offsets[len] + _counts[len];
            }
            for (int s = 0; s < lengths.Length; s++)
            {
                if (lengths[s] != 0)
                {
                    _symbols[offsets[lengths[s]]++] = s;
                }
            }
        }

        public int Read(Vp8lDecoder reader)
        {
            if (_single >= 0)
            {
                return _single;
            }
            // Code collects the bits read so far, first is the first code of the current length,
            // and index counts the shorter symbols, so a code within count of first maps straight
            // into _symbols.
            int code = 0, first = 0, index = 0;
            for (int len = 1; len <= MaxLength; len++)
            {
                code |= reader.ReadBit();
                int count = _counts[len];
                if (code - first < count)
                {
                    return _symbols[index + code - first];
                }
                index += count;
                first = (first + count) << 1;
                code <<= 1;
            }
            throw new InvalidDataException("VP8L prefix code not matched.");
        }
    }

    /// <summary>
    /// Adds channels independently modulo 256: alpha with green, and red with blue, are summed in
    /// separate masked words, and carries into the masked-out gaps are dropped, so blue 0xFF plus
    /// 0x01 gives 0x00 without changing green.
    /// </summary>
    private static uint AddPixels(uint a, uint b)
    {
        uint alphaGreen = (a & 0xff00ff00u) + (b & 0xff00ff00u);
        uint redBlue = (a & 0x00ff00ffu) + (b & 0x00ff00ffu);
        return (alphaGreen & 0xff00ff00u) | (redBlue & 0x00ff00ffu);
    }

    private static uint[] Inverse(Transform t, uint[] pixels, int height)
    {
        int width = t.Width;
        switch (t.Type)
        {
            case TransformType.SubtractGreen:
                // Adding green back to both red and blue at once, modulo 256, undoes the
                // subtraction.
                for (int i = 0; i < pixels.Length; i++)
                {
                    uint p = pixels[i];
                    uint green = (p >> 8) & 0xff;
                    uint redBlue = (p & 0x00ff00ffu) + ((green << 16) | green);
                    pixels[i] = (p & 0xff00ff00u) | (redBlue & 0x00ff00ffu);
                }
                return pixels;
            case TransformType.Color:
            {
                int blocksWide = DivRoundUp(width, t.Bits);
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        uint element = t.Data[(y >> t.Bits) * blocksWide + (x >> t.Bits)];
                        // The three multipliers are signed bytes; each product with a signed
                        // channel is shifted down by 5.
                        sbyte greenToRed = (sbyte)element;
                        sbyte greenToBlue = (sbyte)(element >> 8);
                        sbyte redToBlue = (sbyte)(element >> 16);
                        int i = y * width + x;
                        uint p = pixels[i];
                        sbyte green = (sbyte)(p >> 8);
                        int red = (int)(p >> 16) & 0xff;
                        int blue = (int)p & 0xff;
                        red = (red + ((greenToRed * green) >> 5)) & 0xff;
                        blue = (blue + ((greenToBlue * green) >> 5)) & 0xff;
                        // This step uses the red value restored two lines above, so the order of
                        // the three updates matters.
                        blue = (blue + ((redToBlue * (sbyte)red) >> 5)) & 0xff;
                        pixels[i] = (p & 0xff00ff00u) | ((uint)red << 16) | (uint)blue;
                    }
                }
                return pixels;
            }
            case TransformType.Predictor:
            {
                int blocksWide = DivRoundUp(width, t.Bits);
                // Pixels are restored in place in raster order, so each prediction sees neighbours
                // that are already final.
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int i = y * width + x;
                        // The predictor mode is the low four bits of the block's green byte.
                        int mode = (int)((t.Data[(y >> t.Bits) * blocksWide + (x >> t.Bits)] >> 8) & 0xf);
                        // The top-right of the last pixel in a row is the first pixel of the row.
                        uint predicted = Rendering.WebPEncoder.PredictAt(pixels, i, x, y, width, (Rendering.WebPEncoder.PredictorMode)mode);
                        pixels[i] = AddPixels(pixels[i], predicted);
                    }
                }
                return pixels;
            }
            case TransformType.ColorIndexing:
            {
                // Packed rows are packedWidth words long; with Bits 1, each green byte holds two
                // 4-bit indexes, so x = 5 reads word 2 and shifts by 4 for the upper index.
                int packedWidth = DivRoundUp(width, t.Bits);
                int bitsPerPixel = 8 >> t.Bits;
                int mask = (1 << bitsPerPixel) - 1;
                int perByte = (1 << t.Bits) - 1;
                // Unlike the other inverses, which overwrite pixels in place, colour indexing
                // needs a new, wider buffer.
                var output = new uint[width * height];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        uint packed = pixels[y * packedWidth + (x >> t.Bits)];
                        int index = (int)((packed >> 8) >> ((x & perByte) * bitsPerPixel)) & mask;
                        // Indexes past the table give transparent black.
                        output[y * width + x] = index < t.Data.Length ? t.Data[index] : 0;
                    }
                }
                return output;
            }
        }
        return pixels;
    }
}
