/*
 * Decodes one VP8 intra keyframe from a byte range into an interleaved RGB8 buffer, returning null
 * for input it rejects. Decode builds a fresh instance, and DecodeFrame checks the frame tag,
 * start code and size before reading the first partition's headers through one BoolDecoder. The
 * headers are read in a fixed order: segments, loop filter, token partition count, quantizers,
 * then coefficient probabilities. Each read advances the same arithmetic decoder, so that order
 * cannot change. Macroblocks are then decoded in raster order, while the top and left context
 * arrays carry modes and non-zero flags between neighbours. The loop filter then runs over the
 * finished Y, U and V planes, and ToRgb crops and converts them with chroma upsampling.
 */
using System.Buffers.Binary;

namespace PdfPecker.Images;

////
// Decodes VP8 keyframes into RGB8 pixels.
//
// Only intra keyframes are supported; the frame is reconstructed into
// Y, U and V planes, loop-filtered and converted to RGB.
////
internal sealed partial class Vp8Decoder
{
    // Extra-bit probabilities for coefficient categories 3 to 6, most
    // significant bit first.
    private static readonly byte[][] Category3To6Probas =
    [
        [173, 148, 140],
        [176, 155, 140, 135],
        [180, 157, 141, 134, 130],
        [254, 254, 243, 230, 196, 177, 153, 140, 133, 130, 129],
    ];

    ////
    // Dequantization factors per segment.
    //
    // Without segmentation, entry zero is copied to all segments.
    ////
    private readonly Quantizer[] _quantizers = new Quantizer[NumSegments];

    // Token probabilities by block type, band, context and tree node.
    private readonly byte[] _coeffProbas = new byte[NumBlockTypes * NumBands * NumContexts * NumProbas];

    // Segment tree probabilities reset to 255.
    //
    // Values remain 255 unless the frame updates the segment tree.
    private readonly byte[] _segmentProbas = [255, 255, 255];

    // Segment adjustment mode.
    //
    // When segment values are absolute, the frame's base values are not
    // added to the segment values.
    private bool _absoluteSegmentValues = true;

    // Segment quantizer values.
    //
    // These are added to the frame baseline, or used directly when absolute
    // segment values are enabled by the bitstream.
    private readonly int[] _segmentQuantizers = new int[NumSegments];

    // Segment loop-filter level values.
    //
    // These are added to the frame level unless the frame uses absolute
    // segment values.
    private readonly int[] _segmentFilterLevels = new int[NumSegments];

    // Reference frame filter deltas.
    //
    // Only the intra-frame entry is applied.
    private readonly int[] _referenceFilterDeltas = new int[NumFilterDeltas];

    // Macroblock mode filter deltas.
    //
    // Only the first entry is applied, to macroblocks with 4 x 4 prediction.
    private readonly int[] _modeFilterDeltas = new int[NumFilterDeltas];

    // Loop-filter limits by segment and whether inner edges are filtered.
    private readonly FilterStrength[,] _filterStrengths = new FilterStrength[4, 2];

    // Macroblock prediction modes.
    //
    // 4 x 4 predicted macroblocks store sixteen luma modes here; other
    // macroblocks store their 16 x 16 luma mode in the first entry.
    private readonly byte[] _modes = new byte[16];

    // Top edge mode context for luma 4 x 4 prediction, four per macroblock column.
    private byte[] _topModes = Array.Empty<byte>();

    // Left edge mode context for luma 4 x 4 prediction.
    private readonly byte[] _leftModes = new byte[4];

    // Filter limits chosen for each macroblock.
    private FilterStrength[] _macroblockFilters = Array.Empty<FilterStrength>();

    // Scratch storage for one macroblock.  Reconstructed samples are copied
    // to the destination planes after prediction.
    private readonly byte[] _work = new byte[832];

    // Coefficients for one macroblock.
    //
    // Layout: sixteen luma blocks, four U blocks and four V blocks of sixteen
    // coefficients each.  Values are already scaled for the inverse transform.
    private readonly short[] _coeffs = new short[384];

    // Non-zero coefficient contexts above each macroblock column.
    private ushort[] _topNonZero = Array.Empty<ushort>();

    ////
    // Creates a VP8 decoder instance.
    ////
    public Vp8Decoder()
    {
    }

    ////
    // Decodes a VP8 keyframe into RGB8 pixels.
    //
    // Returns null for malformed or unsupported frames and for frames whose
    // pixel count exceeds maxPixels.
    ////
    public static DecodedImage? Decode(byte[] data, int offset, int length, long maxPixels)
    {
        // Only IndexOutOfRangeException and InvalidDataException are turned into null; any other
        // exception reaches the caller.
        try
        {
            // A new instance per call means probabilities, deltas, segment values and contexts all
            // start from their field initialisers, so no state leaks from a previous frame.
            return new Vp8Decoder().DecodeFrame(data, offset, length, maxPixels);
        }
        catch (Exception exception) when
            (exception is IndexOutOfRangeException or InvalidDataException)
        {
            return null;
        }
    }

    // RFC 6386 section 9.1 keyframe tag constants.
    //
    // The first three bytes contain frame type, version, show-frame, and
    // payload length; the start code and 14-bit size fields follow.
    private const int KeyFrameHeaderLength = 10;
    /// <summary>
    /// Byte offsets inside the 10-byte tag: the start code begins at 3, the 16-bit width field at 6
    /// and the height field at 8.
    /// </summary>
    private const int StartCodeField = 3;
    private const int WidthField = 6;
    private const int HeightField = 8;
    private const int MaxProfile = 3;
    /// <summary>
    /// Keeps the low 14 bits of each size field and drops the top two.
    /// </summary>
    private const int SizeMask = 0x3FFF;
    private const int FirstPartitionSizeShift = 5;
    /// <summary>
    /// Caps the macroblock count at 32 per byte of the first partition, so a header of a few bytes
    /// cannot ask for planes of a very large frame.
    /// </summary>
    private const long MaxMacroblocksPerPartitionByte = 32;
    // Token partition count and partition size fields.
    private const int PartitionCountBits = 2;
    /// <summary>
    /// Each size of a token partition other than the last is stored in three bytes.
    /// </summary>
    private const int PartitionSizeLength = 3;

    /// <summary>
    /// Compared byte for byte against the tag at StartCodeField; any mismatch rejects the frame.
    /// </summary>
    private static ReadOnlySpan<byte> StartCode => [157, 1, 42];

    // Frame-level macroblock state parsed from the VP8 header.
    //
    // These fields are set before macroblock decoding begins and remain
    // read-only while DecodeMacroblock consumes their context.
    private int _mbWidth;
    private int _mbHeight;
    /// <summary>
    /// True only when the segment header's enable flag was set; otherwise every segment uses the
    /// frame base values.
    /// </summary>
    private bool _useSegments;
    /// <summary>
    /// When set, each macroblock header reads its segment number through the segment tree;
    /// otherwise every macroblock is in segment 0.
    /// </summary>
    private bool _updateSegmentMap;
    /// <summary>
    /// None whenever the frame filter level is zero, which also skips PrecomputeFilterStrengths,
    /// the per-macroblock filter array and the filtering pass.
    /// </summary>
    private LoopFilter _filter;
    private int _filterLevel;
    private int _sharpness;
    private bool _useFilterDeltas;
    /// <summary>
    /// When false, no skip bit is read and ParseMacroblockHeader reports every macroblock as not
    /// skipped.
    /// </summary>
    private bool _useSkipProba;
    private int _skipProba;

    /// <summary>
    /// Validates the tag, parses the headers in bitstream order, decodes every macroblock row by
    /// row, filters, then converts to RGB. Any rejection returns null before the planes are
    /// allocated. Because _y, _u, _v and the context arrays are assigned here, nothing that reads
    /// them may run before this method reaches the macroblock loop.
    /// </summary>
    private DecodedImage? DecodeFrame(byte[] data, int offset, int length, long maxPixels)
    {
        // Clamps the requested range to the array, so a length that runs past the data only
        // shortens the usable payload.
        int end = Math.Min(data.Length, offset + length);
        // Fewer than 10 bytes cannot hold the tag, start code and both size fields.
        if (end - offset < KeyFrameHeaderLength)
        {
            return null;
        }

        Span<byte> tag = data.AsSpan(offset, KeyFrameHeaderLength);
        // Example: tag bytes 0x10, 0x0A, 0x00 give 0x000A10, which is a keyframe of profile 0 that
        // is shown, with a first partition of 0xA10 >> 5 = 80 bytes.
        int frameTag = ReadUInt24(tag);
        // Bit 0 is clear for keyframes; interframes are rejected because no reference frame exists
        // here.
        bool keyframe = (frameTag & 1) == 0;
        bool shown = (frameTag & 0x10) != 0;
        // Bits 1 to 3 hold the profile; any value above 3 is rejected.
        int profile = (frameTag >> 1) & 7;
        // The remaining 19 bits give the byte length of the first partition.
        int partitionZeroSize = frameTag >> FirstPartitionSizeShift;
        if (!keyframe || profile > MaxProfile || !shown)
        {
            return null;
        }

        if (!StartCode.SequenceEqual(tag.Slice(StartCodeField, StartCode.Length)))
        {
            return null;
        }

        // Example: a stored field of 0xC064 yields width 0x64 = 100, because the upper two bits
        // are masked off.
        int width = BinaryPrimitives.ReadUInt16LittleEndian(tag[WidthField..]) & SizeMask;
        int height = BinaryPrimitives.ReadUInt16LittleEndian(tag[HeightField..]) & SizeMask;
        // The product is taken in long, so the comparison against the caller's maxPixels limit
        // cannot wrap.
        if (width == 0 || height == 0 || (long)width * height > maxPixels)
        {
            return null;
        }

        int partitionZeroStart = offset + KeyFrameHeaderLength;
        // The first partition must lie completely inside the clamped payload after the tag.
        if (partitionZeroSize > end - partitionZeroStart)
        {
            return null;
        }

        // Rounds each dimension up to whole 16 x 16 macroblocks; for example, width 100 gives (100
        // + 15) >> 4 = 7 columns.
        _mbWidth = (width + 15) >> 4;
        _mbHeight = (height + 15) >> 4;
        // Example: an 80-byte first partition allows at most 2560 macroblocks, so a 7 x 7 frame of
        // 49 passes.
        if ((long)_mbWidth * _mbHeight > partitionZeroSize * MaxMacroblocksPerPartitionByte)
        {
            return null;
        }

        // The first partition starts right after the 10-byte tag and holds the frame headers and
        // the per-macroblock mode data.
        var partitionZero = new BoolDecoder(data,
            partitionZeroStart, partitionZeroSize);
        // Two one-bit fields are consumed and ignored so that the following read starts at the
        // segment header.
        partitionZero.GetValue(1);
        partitionZero.GetValue(1);
        ParseSegmentHeader(partitionZero);
        ParseFilterHeader(partitionZero);
        // Two bits select 1, 2, 4 or 8 token partitions, whose data begins right after the first
        // partition. This read must come after the filter header and before the quantizers, to
        // match the bitstream order.
        BoolDecoder[]? tokenPartitions = CreateTokenPartitions(data,
            partitionZeroStart + partitionZeroSize, end, 1 << partitionZero.GetValue(PartitionCountBits));
        if (tokenPartitions == null)
        {
            return null;
        }

        // Quantizers depend on _useSegments and the segment values, so ParseSegmentHeader must run
        // first.
        ParseQuantizers(partitionZero);
        // Consumes a one-bit field that sits before the coefficient probability updates; its value
        // is not used.
        partitionZero.GetValue(1);
        ParseProbas(partitionZero);
        // Reads the segment and filter header fields set above, so it must follow both header
        // parsers.
        PrecomputeFilterStrengths();

        // Planes cover whole macroblocks; with width 100 the luma stride is 112 and the chroma
        // stride is 56, and ToRgb later crops to the real size.
        _y = new Plane(_mbWidth * 16,
            _mbHeight * 16);
        _u = new Plane(_mbWidth * 8,
            _mbHeight * 8);
        _v = new Plane(_mbWidth * 8,
            _mbHeight * 8);
        // Four subblock mode contexts for each macroblock column, rewritten as each macroblock in
        // that column is parsed.
        _topModes = new byte[_mbWidth * PerSubblockModes];
        _topNonZero = new ushort[_mbWidth];
        // The per-macroblock filter array exists only when filtering is enabled; it is indexed by
        // row * _mbWidth + column in the filtering pass.
        if (_filter != LoopFilter.None)
        {
            _macroblockFilters = new FilterStrength[_mbWidth * _mbHeight];
        }

        // Raster order is required: each macroblock reads the left and top samples and the mode
        // and non-zero contexts left by earlier macroblocks.
        for (int mbY = 0; mbY < _mbHeight; ++mbY)
        {
            // The partition count is a power of two, so the mask takes the row modulo the count;
            // with 4 partitions, row 5 uses partition 1.
            BoolDecoder partition = tokenPartitions[mbY & (tokenPartitions.Length - 1)];
            // Left-side contexts start fresh on each row, while the top contexts carry over from
            // the row above.
            Array.Clear(_leftModes);
            _leftNonZero = 0;
            for (int mbX = 0; mbX < _mbWidth; ++mbX)
            {
                DecodeMacroblock(partitionZero, partition, mbX, mbY);
            }
        }

        // Filtering starts only after every macroblock is stored, so reconstruction always
        // predicted from unfiltered samples. Raster order here means each macroblock's left and
        // top neighbours are filtered before its own edges are.
        if (_filter != LoopFilter.None)
        {
            for (int mbY = 0; mbY < _mbHeight; ++mbY)
            {
                for (int mbX = 0; mbX < _mbWidth; ++mbX)
                {
                    FilterMacroblock(mbX, mbY, _macroblockFilters[(mbY * _mbWidth) + mbX]);
                }
            }
        }

        // The RGB buffer has exactly width * height pixels, although the planes are padded to
        // whole macroblocks.
        return new DecodedImage(width, height, ToRgb(width, height), null);
    }

    ////
    // Reads VP8's 24-bit little-endian field.
    ////
    private static int ReadUInt24(ReadOnlySpan<byte> bytes)
    {
        // Shift count for the third byte of a little-endian 24-bit field.
        const int thirdByteShift = 16;
        // Example: bytes 0x10, 0x0A, 0x00 give 0x10 | 0x0A00 | 0 = 0x000A10.
        return bytes[0] | (bytes[1] << 8) | (bytes[2] << thirdByteShift);
    }

    ////
    // Splits the DCT token data across VP8's token partitions.
    //
    // The sizes of all but the final partition precede the data, using
    // three little-endian bytes per size; each size is clamped to the
    // remaining payload.
    ////
    private static BoolDecoder[]? CreateTokenPartitions(byte[] data, int start, int end, int count)
    {
        // Example: 4 partitions need 3 * 3 = 9 bytes of sizes before the first partition's data; a
        // single partition needs none.
        int lengths = PartitionSizeLength * (count - 1);
        // The size table itself must fit in the remaining payload.
        if (end - start < lengths)
        {
            return null;
        }

        Span<byte> lengthBytes = data.AsSpan(start, lengths);
        var partitions = new BoolDecoder[count];
        int partitionStart = start + lengths;
        for (int i = 0; i < count - 1; ++i)
        {
            // A declared size larger than what remains is cut down to the remainder, so later
            // partitions may become empty; their decoders then read only zero bytes.
            int size = Math.Min(ReadUInt24(lengthBytes[(3 * i)..]),
                end - partitionStart);
            partitions[i] = new BoolDecoder(data, partitionStart, size);
            partitionStart += size;
        }

        // The last partition takes all remaining bytes and must have at least one, so a frame with
        // no token data after the sizes is rejected.
        if (partitionStart >= end)
        {
            return null;
        }

        partitions[count - 1] = new BoolDecoder(data, partitionStart, end - partitionStart);
        return partitions;
    }

    ////
    // Segment, skip flag and prediction modes of one macroblock.
    ////
    private readonly record struct MacroblockHeader(int Segment, bool Skip, bool Is4x4, int ChromaMode);

    /// <summary>
    /// Number of subblock mode contexts kept per macroblock column on top and per macroblock row on
    /// the left.
    /// </summary>
    private const int PerSubblockModes = 4;
    /// <summary>
    /// Each subblock mode context selects nine tree probabilities, one per inner node of
    /// SubblockModeTree.
    /// </summary>
    private const int SubblockModeProbas = 9;

    /// <summary>
    /// Reads the segment, the skip flag, the luma mode or sixteen subblock modes, and the chroma
    /// mode, in that order. It also updates the top and left mode contexts that the next
    /// macroblocks read.
    /// </summary>
    private MacroblockHeader ParseMacroblockHeader(BoolDecoder br, int mbX)
    {
        // Stays 0 when the segment map is not updated, which puts every macroblock in segment 0.
        int segment = 0;
        if (_updateSegmentMap)
        {
            // Two-level tree: a first bit of 0 picks segment 0 or 1 with probability entry 1; a
            // first bit of 1 picks 2 + bit with entry 2, so bits 1 then 1 give segment 3.
            segment = br.GetBit(_segmentProbas[0]) == 0
                ? br.GetBit(_segmentProbas[1])
                : br.GetBit(_segmentProbas[2]) + 2;
        }

        bool skip = _useSkipProba && br.GetBit(_skipProba) == 1;
        // This column's four top contexts, rewritten in place so that the macroblock below reads
        // this macroblock's bottom row of modes.
        Span<byte> topModes = _topModes.AsSpan(mbX * PerSubblockModes, PerSubblockModes);
        // Leaves 0 to 3 are whole-block luma modes; leaf 4 means each subblock carries its own
        // mode.
        int mode = br.ReadTree(LumaModeTree, LumaModeProbas);
        // Luma mode 4 selects per-subblock 4 x 4 prediction.
        bool is4x4 = mode == 4;
        if (is4x4)
        {
            for (int y = 0; y < 4; ++y)
            {
                // Starts from the mode of the rightmost subblock in the same row of the macroblock
                // to the left, or 0 at the start of a row.
                int left = _leftModes[y];
                for (int x = 0; x < 4; ++x)
                {
                    // Probabilities are chosen by the above and left modes; for top mode 2 and
                    // left mode 3, the nine entries start at ((2 * 10) + 3) * 9 = 207.
                    ReadOnlySpan<byte> probas = Vp8Tables.BModesProba.AsSpan(
                        ((topModes[x] * NumSubblockModes) + left) * SubblockModeProbas,
                        SubblockModeProbas);
                    // The decoded mode becomes the left context of the next subblock in this row,
                    // and the top context of the subblock below through topModes.
                    left = br.ReadTree(SubblockModeTree, probas);
                    topModes[x] = (byte)left;
                    _modes[(y * PerSubblockModes) + x] = (byte)left;
                }
                // Keeps the rightmost mode of row y as the left context for the next macroblock.
                _leftModes[y] = (byte)left;
            }
        }
        else
        {
            // Only entry 0 is written; Reconstruct reads just this entry when is4x4 is false.
            _modes[0] = (byte)mode;
            // Neighbouring 4 x 4 macroblocks see this whole-block mode number, 0 to 3, as the
            // context of every edge subblock.
            topModes.Fill((byte)mode);
            _leftModes.AsSpan().Fill((byte)mode);
        }

        // Gives one of chroma modes 0 to 3, shared by the U and V planes.
        int chromaMode = br.ReadTree(ChromaModeTree, ChromaModeProbas);
        return new MacroblockHeader(segment, skip, is4x4, chromaMode);
    }

    ////
    // Keyframe mode trees and their fixed probabilities.
    //
    // Non-positive entries are leaves holding the negated mode.
    ////
    private static ReadOnlySpan<sbyte> LumaModeTree => [-4, 2, 4, 6, 0, -2, -3, -1];
    /// <summary>
    /// ReadTree uses probas[index &gt;&gt; 1], so four probabilities serve the five-leaf luma tree;
    /// for example, bits 1, 0, 0 go through indexes 2 and 4 and reach leaf 0.
    /// </summary>
    private static ReadOnlySpan<byte> LumaModeProbas => [145, 156, 163, 128];
    /// <summary>
    /// Four leaves with three probabilities: a first bit of 0 gives mode 0, and bits 1 then 0 give
    /// mode 2.
    /// </summary>
    private static ReadOnlySpan<sbyte> ChromaModeTree => [0, 2, -2, 4, -3, -1];
    private static ReadOnlySpan<byte> ChromaModeProbas => [142, 114, 183];
    /// <summary>
    /// Ten leaves, one for each subblock mode, with nine probabilities chosen per block in
    /// ParseMacroblockHeader.
    /// </summary>
    private static ReadOnlySpan<sbyte> SubblockModeTree =>
    [
        0, 2, -1, 4, -2, 6, 8, 12, -3, 10, -4, -5, -6, 14, -7, 16, -8, -9,
    ];

    /// <summary>
    /// Reads the enable flag, the map-update flag and the data-update flag, then the optional
    /// segment values and tree probabilities in that order.
    /// </summary>
    private void ParseSegmentHeader(BoolDecoder br)
    {
        _useSegments = br.ReadFlag();
        // With segments disabled nothing more is read, and the segment fields keep their initial
        // values.
        if (!_useSegments)
        {
            return;
        }

        _updateSegmentMap = br.ReadFlag();
        // When the segment data is not updated, the values stay zero and the mode stays absolute,
        // its initial setting.
        if (br.ReadFlag())
        {
            _absoluteSegmentValues = br.ReadFlag();
            for (int i = 0; i < NumSegments; ++i)
            {
                // Each value is optional; when present it is a 7-bit magnitude with a sign bit, so
                // from -127 to 127.
                _segmentQuantizers[i] = br.ReadFlag() ? br.GetSignedValue(SegmentQuantizerBits) : 0;
            }

            for (int i = 0; i < NumSegments; ++i)
            {
                // Filter level values use 6 magnitude bits, from -63 to 63.
                _segmentFilterLevels[i] = br.ReadFlag() ? br.GetSignedValue(SegmentFilterBits) : 0;
            }
        }

        if (_updateSegmentMap)
        {
            for (int i = 0; i < _segmentProbas.Length; ++i)
            {
                // Each of the three tree probabilities is either sent as 8 bits or reset to 255.
                _segmentProbas[i] = (byte)(br.ReadFlag() ? br.GetValue(SegmentProbaBits) : 255);
            }
        }
    }

    /// <summary>
    /// Sets the filter type, level and sharpness and any reference or mode deltas; reading order is
    /// fixed by the bitstream.
    /// </summary>
    private void ParseFilterHeader(BoolDecoder br)
    {
        // A set flag selects the simple filter, which PrecomputeFilterStrengths and
        // FilterMacroblock treat as luma-only.
        bool simple = br.ReadFlag();
        // Level 0 to 63; zero turns all filtering off below.
        _filterLevel = br.GetValue(FilterLevelBits);
        // Sharpness 0 to 7, used to shrink the inner limit in PrecomputeFilterStrengths.
        _sharpness = br.GetValue(SharpnessBits);
        _useFilterDeltas = br.ReadFlag();
        // The second flag says whether delta values follow; without it the deltas keep their
        // earlier values, which are zero in a new decoder.
        if (_useFilterDeltas && br.ReadFlag())
        {
            for (int i = 0; i < NumFilterDeltas; ++i)
            {
                if (br.ReadFlag())
                {
                    // Only flagged entries change, each a 6-bit magnitude with sign.
                    _referenceFilterDeltas[i] = br.GetSignedValue(FilterDeltaBits);
                }
            }
            for (int i = 0; i < NumFilterDeltas; ++i)
            {
                if (br.ReadFlag())
                {
                    _modeFilterDeltas[i] = br.GetSignedValue(FilterDeltaBits);
                }
            }
        }

        // The type depends only on the frame level, so level zero selects None whatever the
        // segment or delta values are.
        _filter = _filterLevel == 0
            ? LoopFilter.None
            : simple ? LoopFilter.Simple : LoopFilter.Normal;
    }

    ////
    // Dequantization factors for one segment.
    //
    // Stores DC factors separately from AC factors for the luma, second-order
    // luma and chroma blocks.
    ////
    private struct Quantizer
    {
        /// <summary>
        /// Y1 factors scale the sixteen luma blocks, Y2 the second-order DC block and Uv both
        /// chroma planes; DC factors apply at scan position 0 and AC factors at the rest.
        /// </summary>
        public int Y1Dc;
        public int Y1Ac;
        public int Y2Dc;
        public int Y2Ac;
        public int UvDc;
        public int UvAc;
    }

    // VP8 headers transmit seven quantizer bits and four-bit signed deltas.
    // The quantizer index may not exceed the scaling tables.
    private const int QuantizerBits = 7;
    /// <summary>
    /// Deltas have 4 magnitude bits and a sign, so from -15 to 15.
    /// </summary>
    private const int QuantizerDeltaBits = 4;
    /// <summary>
    /// Table indexes are clamped to 0 through 127.
    /// </summary>
    private const int MaxQuantizer = 127;
    /// <summary>
    /// The chroma DC index has a lower ceiling of 117.
    /// </summary>
    private const int MaxChromaDcQuantizer = 117;
    /// <summary>
    /// Computes dequantization factors for each of the four segments from the base index, five
    /// optional deltas and, with segments, the segment values.
    /// </summary>
    private void ParseQuantizers(BoolDecoder br)
    {
        // Base quantizer index, 0 to 127.
        int baseQ = br.GetValue(QuantizerBits);
        // The five deltas are read in the order Y DC, Y2 DC, Y2 AC, UV DC, UV AC; the Y1 AC factor
        // uses the base index with no delta.
        int yDcDelta = ReadQuantizerDelta(br);
        int y2DcDelta = ReadQuantizerDelta(br);
        int y2AcDelta = ReadQuantizerDelta(br);
        int uvDcDelta = ReadQuantizerDelta(br);
        int uvAcDelta = ReadQuantizerDelta(br);

        for (int i = 0; i < NumSegments; ++i)
        {
            // Without segments only segment 0 is computed and copied, so every segment index gives
            // the same factors.
            if (!_useSegments && i > 0)
            {
                _quantizers[i] = _quantizers[0];
                continue;
            }

            // Example: base 40 with a relative segment value of -10 gives 30; with absolute values
            // the segment value -10 is used alone and then clamped to 0 below.
            int q = _useSegments
                ? _segmentQuantizers[i] + (_absoluteSegmentValues ? 0 : baseQ)
                : baseQ;
            ref Quantizer quantizer = ref _quantizers[i];
            // Each index is clamped after its delta is added; for example q 125 with a delta of 5
            // reads entry 127.
            quantizer.Y1Dc = Vp8Tables.DcTable[Math.Clamp(q + yDcDelta, 0, MaxQuantizer)];
            quantizer.Y1Ac = Vp8Tables.AcTable[Math.Clamp(q, 0, MaxQuantizer)];
            // The second-order DC factor is twice the table value.
            quantizer.Y2Dc = Vp8Tables.DcTable[Math.Clamp(q + y2DcDelta, 0, MaxQuantizer)] * 2;
            // The table value is multiplied by 101581 and shifted right by 16, then raised to at
            // least 8.
            quantizer.Y2Ac = Math.Max(8,
                Vp8Tables.AcTable[Math.Clamp(q + y2AcDelta, 0, MaxQuantizer)]
                    * 101581 >> 16);
            // For example, q 125 with a UV DC delta of 0 reads entry 117, not 125.
            quantizer.UvDc = Vp8Tables.DcTable[Math.Clamp(q + uvDcDelta, 0, MaxChromaDcQuantizer)];
            quantizer.UvAc = Vp8Tables.AcTable[Math.Clamp(q + uvAcDelta, 0, MaxQuantizer)];
        }
    }

    // Optional four-bit signed quantizer delta.
    private static int ReadQuantizerDelta(BoolDecoder br) =>
        br.ReadFlag() ? br.GetSignedValue(QuantizerDeltaBits) : 0;

    /// <summary>
    /// Fills all 4 * 8 * 3 * 11 = 1056 coefficient probabilities in the same flattened order that
    /// ProbaIndex computes, then reads the optional skip probability.
    /// </summary>
    private void ParseProbas(BoolDecoder br)
    {
        for (int i = 0; i < _coeffProbas.Length; ++i)
        {
            // Each entry is replaced by an 8-bit value only if its update bit, read with the fixed
            // update probability, is 1; otherwise the default table value is used.
            _coeffProbas[i] = (byte)(br.GetBit(Vp8Tables.CoeffsUpdateProba[i]) == 1
                ? br.GetValue(8)
                : Vp8Tables.CoeffsProba0[i]);
        }

        // When enabled, the 8-bit skip probability is stored for ParseMacroblockHeader.
        _useSkipProba = br.ReadFlag();
        if (_useSkipProba)
        {
            _skipProba = br.GetValue(8);
        }
    }

    // Coefficient layout: sixteen luma blocks followed by four U and four V
    // blocks of sixteen coefficients each.
    //
    // Non-zero context bits: 0-3 luma, 4-5 U, 6-7 V and 8 for the
    // second-order luma DC block.
    private const int CoefficientsPerBlock = 16;
    /// <summary>
    /// U coefficients start after the sixteen luma blocks, 16 * 16 = 256, and V coefficients after
    /// four more blocks, at 320.
    /// </summary>
    private const int UCoefficients = 256;
    private const int VCoefficients = 320;
    /// <summary>
    /// Bit index of the first U context flag; the two U columns or rows use bits 4 and 5.
    /// </summary>
    private const int UContexts = 4;
    private const int VContexts = 6;
    /// <summary>
    /// Bit 8 records whether the second-order block had coefficients.
    /// </summary>
    private const int Y2Context = 8;
    /// <summary>
    /// Bits 0 to 7, the luma and chroma flags without the second-order bit.
    /// </summary>
    private const int LumaAndChromaContexts = 0xff;
    /// <summary>
    /// All nine context bits, including the second-order bit.
    /// </summary>
    private const int AllContexts = 0x1ff;

    private const int NumSegments = 4;
    private const int SegmentQuantizerBits = 7;
    private const int SegmentFilterBits = 6;
    private const int SegmentProbaBits = 8;

    private const int FilterLevelBits = 6;
    private const int SharpnessBits = 3;
    private const int FilterDeltaBits = 6;
    private const int NumFilterDeltas = 4;
    /// <summary>
    /// Filter levels are clamped to 0 through 63 after segment and delta adjustment.
    /// </summary>
    private const int MaxFilterLevel = 63;
    /// <summary>
    /// Left non-zero context flags for the current macroblock row, using the same bit layout as the
    /// entries of _topNonZero; reset to 0 at each row.
    /// </summary>
    private int _leftNonZero;

    /// <summary>
    /// Builds the 4 x 2 table of filter limits, by segment and by whether mode deltas and inner
    /// edge filtering apply, so that macroblocks only look them up.
    /// </summary>
    private void PrecomputeFilterStrengths()
    {
        if (_filter == LoopFilter.None)
        {
            return;
        }

        for (int segment = 0; segment < NumSegments; ++segment)
        {
            // Segment level: absolute segment values replace the frame level, while relative ones
            // are added to it.
            int level = _useSegments
                ? _segmentFilterLevels[segment] + (_absoluteSegmentValues ? 0 : _filterLevel)
                : _filterLevel;
            // Category 1 adds the first mode delta and turns on inner edge filtering; category 0
            // does neither.
            for (int modeCategory = 0; modeCategory < 2; ++modeCategory)
            {
                int filterLevel = level;
                if (_useFilterDeltas)
                {
                    // Only the first reference delta is used, and it applies to both categories.
                    filterLevel += _referenceFilterDeltas[0];
                    if (modeCategory == 1)
                    {
                        filterLevel += _modeFilterDeltas[0];
                    }
                }
                // Example: level 60 plus a reference delta of 10 clamps to 63.
                filterLevel = Math.Clamp(filterLevel, 0, MaxFilterLevel);

                // A clamped level of 0 leaves every limit at zero, and FilterMacroblock skips
                // macroblocks whose Limit is 0.
                var strength = new FilterStrength { FilterInnerEdges = modeCategory == 1 };
                if (filterLevel > 0)
                {
                    // Example: level 30 with sharpness 0 gives inner 30; sharpness 3 gives 30 >> 1
                    // = 15, capped at 9 - 3 = 6; sharpness 5 gives 30 >> 2 = 7, capped at 4.
                    int innerLevel = filterLevel;
                    if (_sharpness > 0)
                    {
                        innerLevel >>= _sharpness > 4 ? 2 : 1;
                        innerLevel = Math.Min(innerLevel, 9 - _sharpness);
                    }
                    // The inner limit never drops below 1 for a non-zero level.
                    innerLevel = Math.Max(innerLevel, 1);
                    strength.InnerLimit = innerLevel;
                    // Example: level 30 with inner limit 6 gives an edge limit of 66.
                    strength.Limit = (2 * filterLevel) + innerLevel;
                    // Levels 40 and up give threshold 2, levels 15 to 39 give 1, and lower levels
                    // give 0.
                    strength.HighEdgeVarianceThreshold = filterLevel >= 40
                        ? 2
                        : filterLevel >= 15 ? 1 : 0;
                }
                _filterStrengths[segment, modeCategory] = strength;
            }
        }
    }

    ////
    // Filter limits for one reconstructed macroblock.
    //
    // Inner limit bounds adjacent sample differences; high-edge variance picks
    // between gentle and stronger edge filtering.
    ////
    // Loosened macroblock-edge limit.
    private const int MacroblockEdgeLimitBoost = 4;
    /// <summary>
    /// Limit is 2 * level + inner limit; a zero Limit marks a macroblock that is not filtered.
    /// </summary>
    private struct FilterStrength
    {
        public int Limit;
        public int InnerLimit;
        public int HighEdgeVarianceThreshold;
        /// <summary>
        /// Set only for category 1 entries in PrecomputeFilterStrengths; it controls the edges at
        /// 4, 8 and 12 inside the macroblock.
        /// </summary>
        public bool FilterInnerEdges;
    }

    private enum LoopFilter
    {
        None = 0,
        Simple = 1,
        Normal = 2,
    }

    /// <summary>
    /// Filters the left macroblock edge, the inner vertical edges, the top macroblock edge, then
    /// the inner horizontal edges. Later steps read samples that earlier steps already changed, so
    /// this order matters.
    /// </summary>
    private void FilterMacroblock(int mbX, int mbY, in FilterStrength f)
    {
        int limit = f.Limit;
        // A zero limit comes from a zero filter level; the macroblock is left untouched.
        if (limit == 0)
        {
            return;
        }

        // Example: Limit 66 gives a macroblock edge limit of 70, which the filters turn into a
        // threshold of 2 * 70 + 1 = 141.
        int macroblockLimit = limit + MacroblockEdgeLimitBoost;
        Span<byte> cy = _y.Samples;
        int yStride = _y.Stride;
        // Offset of the macroblock's top-left luma sample in the plane.
        int yOffset = (mbY * 16 * yStride) + (mbX * 16);
        // The simple filter changes only luma, and only the two samples next to each edge.
        if (_filter == LoopFilter.Simple)
        {
            // Column 0 has no samples to its left, so its left edge is skipped; likewise row 0
            // skips its top edge.
            if (mbX > 0)
            {
                SimpleFilter16(cy, yOffset, 1, yStride, macroblockLimit);
            }
            if (f.FilterInnerEdges)
            {
                for (int edge = 4; edge < 16; edge += 4)
                {
                    // step 1 and along yStride filter a vertical edge, moving down the sixteen
                    // rows.
                    SimpleFilter16(cy, yOffset + edge, 1, yStride, limit);
                }
            }
            if (mbY > 0)
            {
                // Swapping the arguments filters a horizontal edge: step moves across it, and
                // along moves along the row.
                SimpleFilter16(cy, yOffset, yStride, 1, macroblockLimit);
            }
            if (f.FilterInnerEdges)
            {
                for (int edge = 4; edge < 16; edge += 4)
                {
                    SimpleFilter16(cy, yOffset + (edge * yStride), yStride, 1, limit);
                }
            }
            return;
        }

        // The normal filter also processes both chroma planes, which share one stride and offset.
        Span<byte> cu = _u.Samples;
        Span<byte> cv = _v.Samples;
        int uvStride = _u.Stride;
        int uvOffset = (mbY * 8 * uvStride) + (mbX * 8);
        int innerLimit = f.InnerLimit;
        int hevThreshold = f.HighEdgeVarianceThreshold;
        // At macroblock edges FilterEdge may use the stronger six-sample update; the last argument
        // enables it.
        if (mbX > 0)
        {
            FilterEdge(cy, yOffset, 1, yStride, 16,
                macroblockLimit, innerLimit, hevThreshold, true);
            FilterEdge(cu, uvOffset, 1, uvStride, 8,
                macroblockLimit, innerLimit, hevThreshold, true);
            FilterEdge(cv, uvOffset, 1, uvStride, 8,
                macroblockLimit, innerLimit, hevThreshold, true);
        }
        if (f.FilterInnerEdges)
        {
            for (int edge = 4; edge < 16; edge += 4)
            {
                FilterEdge(cy, yOffset + edge, 1, yStride, 16,
                    limit, innerLimit, hevThreshold, false);
            }
            // An 8 x 8 chroma block has a single inner edge, at 4.
            FilterEdge(cu, uvOffset + 4, 1, uvStride, 8,
                limit, innerLimit, hevThreshold, false);
            FilterEdge(cv, uvOffset + 4, 1, uvStride, 8,
                limit, innerLimit, hevThreshold, false);
        }

        if (mbY > 0)
        {
            FilterEdge(cy, yOffset, yStride, 1, 16,
                macroblockLimit, innerLimit, hevThreshold, true);
            FilterEdge(cu, uvOffset, uvStride, 1, 8,
                macroblockLimit, innerLimit, hevThreshold, true);
            FilterEdge(cv, uvOffset, uvStride, 1, 8,
                macroblockLimit, innerLimit, hevThreshold, true);
        }
        if (f.FilterInnerEdges)
        {
            for (int edge = 4; edge < 16; edge += 4)
            {
                FilterEdge(cy, yOffset + (edge * yStride), yStride, 1, 16,
                    limit, innerLimit, hevThreshold, false);
            }
            FilterEdge(cu, uvOffset + (4 * uvStride), uvStride, 1, 8,
                limit, innerLimit, hevThreshold, false);
            FilterEdge(cv, uvOffset + (4 * uvStride), uvStride, 1, 8,
                limit, innerLimit, hevThreshold, false);
        }
    }

    ////
    // Applies the VP8 signed clamps.
    //
    // SClip1 clamps to the signed eight-bit range; SClip2 clamps to the
    // signed five-bit range used by VP8's edge filters.
    ////
    private static int SClip1(int v) =>
        v < -128 ? -128 : v > 127 ? 127 : v;

    /// <summary>
    /// Example: SClip2(20) = 15 and SClip2(-20) = -16.
    /// </summary>
    private static int SClip2(int v) =>
        v < -16 ? -16 : v > 15 ? 15 : v;

    // Simple loop filter over sixteen samples along one edge.
    // The limit is doubled and incremented by one before comparison
    // against the edge activity.
    private static void SimpleFilter16(
        Span<byte> plane, int p, int step, int along, int limit)
    {
        // Example: limit 5 gives 11, compared against 4 * |p0 - q0| + |p1 - q1|.
        int sharedLimit = limit + limit + 1;
        for (int i = 0; i < 16; ++i)
        {
            if (EdgeDifference(plane, p, step) <= sharedLimit)
            {
                FilterCommon(plane, p, step);
            }
            // Moves to the next sample along the edge; step stays the direction across it.
            p += along;
        }
    }

    // VP8's simple-edge activity test compares the two samples closest to the edge
    // and the adjacent samples immediately outside each side.
    private static int EdgeDifference(ReadOnlySpan<byte> plane, int p, int step)
    {
        int p1 = plane[p - (2 * step)];
        int p0 = plane[p - step];
        int q0 = plane[p];
        int q1 = plane[p + step];
        // Example: p1 = 90, p0 = 100, q0 = 103, q1 = 95 gives 4 * 3 + 5 = 17.
        return (4 * Math.Abs(p0 - q0)) + Math.Abs(p1 - q1);
    }

    /// <summary>
    /// For each of size positions along an edge, checks the eight samples across it against the
    /// limits and picks one of three updates. p indexes the first sample past the edge, so the
    /// plane needs four samples before it in the step direction. That holds because plane edges are
    /// skipped and inner edges start at 4.
    /// </summary>
    private static void FilterEdge(
        Span<byte> plane, int p, int step, int along, int size,
        int limit, int innerLimit, int hevThreshold, bool isMacroblockEdge)
    {
        // Same edge activity threshold as the simple filter: 2 * limit + 1.
        int sharedLimit = limit + limit + 1;
        for (int i = 0; i < size; ++i)
        {
            int p3 = plane[p - (4 * step)];
            int p2 = plane[p - (3 * step)];
            int p1 = plane[p - (2 * step)];
            int p0 = plane[p - step];
            int q0 = plane[p];
            int q1 = plane[p + step];
            int q2 = plane[p + (2 * step)];
            int q3 = plane[p + (3 * step)];
            // Filtering happens only when the edge step is small enough and every neighbouring
            // pair on both sides is within the inner limit; one large step leaves that line
            // untouched.
            bool mask = (Math.Abs(p0 - q0) * 4) + Math.Abs(p1 - q1) <= sharedLimit
                && Math.Abs(p3 - p2) <= innerLimit
                && Math.Abs(p2 - p1) <= innerLimit
                && Math.Abs(p1 - p0) <= innerLimit
                && Math.Abs(q3 - q2) <= innerLimit
                && Math.Abs(q2 - q1) <= innerLimit
                && Math.Abs(q1 - q0) <= innerLimit;
            if (mask)
            {
                // Any large step next to the edge picks the two-sample common filter, which leaves
                // p1 and q1 unchanged.
                bool highEdge = Math.Abs(p1 - p0) > hevThreshold
                    || Math.Abs(q1 - q0) > hevThreshold;
                if (highEdge)
                {
                    FilterCommon(plane, p, step);
                }
                else if (isMacroblockEdge)
                {
                    FilterMacroblockEdge(plane, p, step);
                }
                else
                {
                    FilterInnerEdge(plane, p, step);
                }
            }
            p += along;
        }
    }

    // Adjusts only the two samples next to the edge, using the outer
    // samples in the filter value.
    private static void FilterCommon(Span<byte> plane, int p, int step)
    {
        int p1 = plane[p - (2 * step)];
        int p0 = plane[p - step];
        int q0 = plane[p];
        int q1 = plane[p + step];
        // Example: p0 = 100, q0 = 110, p1 = q1 gives x = 30, a1 = 34 >> 3 = 4, a2 = 33 >> 3 = 4,
        // so p0 becomes 104 and q0 106.
        int x = 3 * (q0 - p0) + SClip1(p1 - q1);
        // The +4 and +3 rounding offsets give q0 and p0 slightly different adjustments for some x
        // values.
        int a1 = SClip2((x + 4) >> 3);
        int a2 = SClip2((x + 3) >> 3);
        plane[p - step] = Clip8(p0 + a2);
        plane[p] = Clip8(q0 - a1);
    }

    // Inner-edge filter adjusting two samples on each side of the edge.
    private static void FilterInnerEdge(Span<byte> plane, int p, int step)
    {
        int p1 = plane[p - (2 * step)];
        int p0 = plane[p - step];
        int q0 = plane[p];
        int q1 = plane[p + step];
        // Unlike FilterCommon, the outer difference p1 - q1 is not part of the filter value.
        int w = 3 * (q0 - p0);
        int a1 = SClip2((w + 4) >> 3);
        int a2 = SClip2((w + 3) >> 3);
        // Example: a1 = 4 gives adjust = 2, so p1 gains 2 and q1 loses 2, while p0 and q0 move by
        // a2 and a1.
        int adjust = (a1 + 1) >> 1;
        plane[p - (2 * step)] = Clip8(p1 + adjust);
        plane[p - step] = Clip8(p0 + a2);
        plane[p] = Clip8(q0 - a1);
        plane[p + step] = Clip8(q1 - adjust);
    }

    // Macroblock edges extend the update through three samples on each side,
    // weighted 27, 18 and 9.
    private static void FilterMacroblockEdge(Span<byte> plane, int p, int step)
    {
        int p2 = plane[p - (3 * step)];
        int p1 = plane[p - (2 * step)];
        int p0 = plane[p - step];
        int q0 = plane[p];
        int q1 = plane[p + step];
        int q2 = plane[p + (2 * step)];
        // The filter value is clamped to the signed 8-bit range before weighting.
        int w = SClip1(3 * (q0 - p0) + SClip1(p1 - q1));
        // Example: w = 30 gives a0 = 873 >> 7 = 6, a1 = 603 >> 7 = 4 and a2 = 333 >> 7 = 2, so the
        // sample pairs nearer the edge move further.
        int a0 = ((27 * w) + 63) >> 7;
        int a1 = ((18 * w) + 63) >> 7;
        int a2 = ((9 * w) + 63) >> 7;
        plane[p - (3 * step)] = Clip8(p2 + a2);
        plane[p - (2 * step)] = Clip8(p1 + a1);
        plane[p - step] = Clip8(p0 + a0);
        plane[p] = Clip8(q0 - a0);
        plane[p + step] = Clip8(q1 - a1);
        plane[p + (2 * step)] = Clip8(q2 - a2);
    }

    // Holds one frame plane and its row stride.
    private readonly struct Plane
    {
        /// <summary>
        /// Row-major samples; row y starts at y * Stride.
        /// </summary>
        public readonly byte[] Samples;
        public readonly int Stride;

        /// <summary>
        /// The first argument is the stride (width) and the second the row count; callers pass
        /// macroblock-aligned sizes.
        /// </summary>
        public Plane(int stride, int rows)
        {
            Samples = new byte[stride * rows];
            Stride = stride;
        }

        /// <summary>
        /// Returns a span of exactly one row, so slicing past the row end throws.
        /// </summary>
        public Span<byte> Row(int y) => Samples.AsSpan(y * Stride, Stride);
    }

    // Reconstructed Y, U and V planes.
    private Plane _y;
    private Plane _u;
    private Plane _v;

    ////
    // Lightweight view of one 4 x 4 block in the prediction workspace.
    //
    // The corner, top (0..7) and left edge samples are loaded by LoadEdges.
    ////
    private readonly ref struct Subblock
    {
        /// <summary>
        /// The whole workspace is kept so that edge samples outside the 4 x 4 area stay reachable
        /// by offset.
        /// </summary>
        private readonly Span<byte> work;
        private readonly int block;
        public Subblock(Span<byte> work, int block)
        {
            this.work = work;
            this.block = block;
        }
        /// <summary>
        /// Sample one row up and one column left of the block's first sample.
        /// </summary>
        public int Corner => work[block - WorkStride - 1];
        /// <summary>
        /// Top(4) to Top(7) read past the block's own width, into the block to the upper right or
        /// the cached top-right samples.
        /// </summary>
        public int Top(int x) => work[block - WorkStride + x];
        public int Left(int y) => work[block + (y * WorkStride) - 1];
        /// <summary>
        /// Write-only indexer by column x and row y, relative to the block start.
        /// </summary>
        public byte this[int x, int y]
        {
            set => work[block + (y * WorkStride) + x] = value;
        }
        public void FillRow(int y, byte value) => work.Slice(block + (y * WorkStride), 4).Fill(value);
        public void Fill(byte value)
        {
            for (int y = 0; y < 4; ++y)
            {
                FillRow(y, value);
            }
        }
    }

    // Subblock prediction modes and the workspace layout.
    //
    // Luma, U and V blocks sit in one buffer with a shared stride; missing
    // top and left edges are filled with fixed values.
    private const int DcMode = 0;
    private const int TrueMotionMode = 1;
    private const int VerticalMode = 2;
    private const int HorizontalMode = 3;
    private const int DownRightMode = 4;
    private const int VerticalRightMode = 5;
    private const int DownLeftMode = 6;
    private const int VerticalLeftMode = 7;
    private const int HorizontalDownMode = 8;
    private const int HorizontalUpMode = 9;
    private const int NumSubblockModes = 10;
    /// <summary>
    /// The workspace is 26 rows of 32 bytes, 832 in total, holding edges and blocks for one
    /// macroblock.
    /// </summary>
    private const int WorkStride = 32;
    /// <summary>
    /// Row 1, column 8: the corner sits at row 0 column 7, the top edge at columns 8 to 23, and the
    /// left edge in column 7 of rows 1 to 16.
    /// </summary>
    private const int YOffset = 40;
    /// <summary>
    /// Row 18, column 8, so the U top edge lies on row 17 and its left edge in column 7.
    /// </summary>
    private const int UOffset = 584;
    /// <summary>
    /// Row 18, column 24, beside U; its left edge lies in column 23.
    /// </summary>
    private const int VOffset = 600;
    /// <summary>
    /// Columns 24 to 27 of row 0, just right of the luma top edge.
    /// </summary>
    private const int TopRightOffset = 24;
    /// <summary>
    /// Used for missing top rows on the first macroblock row, including the corner and the
    /// top-right samples.
    /// </summary>
    private const byte MissingTop = 127;
    /// <summary>
    /// Used for missing left columns, and for the corner on the first column when a row above
    /// exists.
    /// </summary>
    private const byte MissingLeft = 129;
    /// <summary>
    /// Values 0 to 3 match the whole-block mode numbers; 4 to 6 are DC variants picked by Predictor
    /// at frame borders.
    /// </summary>
    private enum BlockPredictor
    {
        Dc = 0,
        TrueMotion = 1,
        Vertical = 2,
        Horizontal = 3,
        DcWithoutTop = 4,
        DcWithoutLeft = 5,
        DcWithoutEdges = 6,
    }

    ////
    // Predicts one intra macroblock, adds its residuals and stores it in the planes.
    ////
    private void Reconstruct(int mbX, int mbY, bool is4x4, int chromaMode)
    {
        // Edges must be loaded before any prediction, because every predictor reads the workspace
        // row above and the column to the left.
        LoadEdges(mbX, mbY, is4x4);
        const int CoeffsPerBlock = CoefficientsPerBlock;
        Span<byte> cur = _work;
        // Each 4 x 4 subblock is predicted and then gets its residual before the next one, because
        // later subblocks use its reconstructed samples as edges.
        if (is4x4)
        {
            for (int block = 0; block < CoeffsPerBlock; ++block)
            {
                // Example: block 6 is in row 1, column 2, so its offset is 40 + 128 + 8 = 176.
                int offset = YOffset
                    + ((block >> 2) * 4 * WorkStride)
                    + ((block & 3) * 4);
                PredictSubblock(cur, _modes[block], offset);
                TransformAdd(block * CoeffsPerBlock, offset);
            }
        }
        else
        {
            // The whole 16 x 16 block is predicted once from the macroblock edges, and then all
            // sixteen residuals are added.
            PredictBlock(
                cur, Predictor(mbX, mbY, _modes[0]),
                YOffset, 16);
            for (int block = 0; block < CoeffsPerBlock; ++block)
            {
                TransformAdd(block * CoeffsPerBlock, YOffset
                    + ((block >> 2) * 4 * WorkStride)
                    + ((block & 3) * 4));
            }
        }

        // Both chroma planes share one predictor.
        BlockPredictor chromaPredictor = Predictor(mbX, mbY, chromaMode);
        // Both chroma blocks use the predictor chosen from the macroblock position and chromaMode.
        PredictBlock(cur, chromaPredictor,
            UOffset, 8);
        PredictBlock(cur, chromaPredictor,
            VOffset, 8);
        const int ChromaCoefficientsPerBlock = CoefficientsPerBlock;
        const int ChromaSubblocks = 4;
        for (int block = 0; block < ChromaSubblocks; ++block)
        {
            // Example: chroma block 3 is in row 1, column 1, giving offset 128 + 4 = 132 within
            // each plane's area.
            int offset = ((block >> 1) * 4 * WorkStride)
                + ((block & 1) * 4);
            TransformAdd(UCoefficients + (block * ChromaCoefficientsPerBlock),
                UOffset + offset);
            TransformAdd(VCoefficients + (block * ChromaCoefficientsPerBlock),
                VOffset + offset);
        }

        // Planes are written only after all prediction and residual work on this macroblock, so
        // later macroblocks read final unfiltered samples.
        StoreBlock(_y, YOffset, mbX * 16, mbY * 16,
            16);
        StoreBlock(_u, UOffset, mbX * 8, mbY * 8,
            8);
        StoreBlock(_v, VOffset, mbX * 8, mbY * 8,
            8);
    }

    // Loads the left and top edge samples of the current macroblock into the
    // workspace, using fill values at the plane borders.
    private void LoadEdges(int mbX, int mbY, bool is4x4)
    {
        Span<byte> cur = _work;
        LoadLeftEdge(cur, _y, YOffset, mbX * 16,
            mbY * 16, 16);
        LoadLeftEdge(cur, _u, UOffset, mbX * 8,
            mbY * 8, 8);
        LoadLeftEdge(cur, _v, VOffset, mbX * 8,
            mbY * 8, 8);
        // On the first row, the top edge, the corner and, for luma, the top-right samples all get
        // the fill value.
        if (mbY == 0)
        {
            // 21 bytes starting at the corner cover the corner, sixteen top samples and four
            // top-right samples.
            cur.Slice(YOffset - WorkStride - 1, 21).Fill(MissingTop);
            cur.Slice(UOffset - WorkStride - 1, 9).Fill(MissingTop);
            cur.Slice(VOffset - WorkStride - 1, 9).Fill(MissingTop);
        }
        else
        {
            LoadTopEdge(cur, _y, YOffset, mbX * 16,
                mbY * 16, 16);
            LoadTopEdge(cur, _u, UOffset, mbX * 8,
                mbY * 8, 8);
            LoadTopEdge(cur, _v, VOffset, mbX * 8,
                mbY * 8, 8);
        }

        // Only 4 x 4 prediction reads the top-right samples.
        if (!is4x4)
        {
            return;
        }
        // Four-by-four top-right data is cached at offset 24 for the diagonal
        // modes. At the right plane boundary the last sample above repeats.
        Span<byte> topRight = cur.Slice(TopRightOffset, 4);
        if (mbY > 0)
        {
            Span<byte> row = _y.Row((mbY * 16) - 1);
            // In the last column there is no macroblock to the upper right, so the final sample of
            // the row above is repeated four times.
            if (mbX >= _mbWidth - 1)
            {
                topRight.Fill(row[(mbX * 16) + 15]);
            }
            else
            {
                // Copies the first four bottom-row samples of the macroblock to the upper right.
                row.Slice((mbX * 16) + 16, 4).CopyTo(topRight);
            }
        }
        // Writes the same four samples at offsets 152, 280 and 408, which are rows 4, 8 and 12 in
        // columns 24 to 27. These are the Top(4) to Top(7) reads of the rightmost subblock in each
        // lower subblock row.
        for (int block = 1; block <= 3; ++block)
        {
            // VP8 repeats the upper-right samples for the three lower rows of 4 x 4 blocks.
            topRight.CopyTo(cur.Slice(TopRightOffset + (4 * block * WorkStride), 4));
        }
    }
    /// <summary>
    /// Fills the workspace column left of the block from the previous macroblock's stored samples,
    /// or with 129 in the first column.
    /// </summary>
    private static void LoadLeftEdge(Span<byte> work, in Plane plane, int offset,
        int x, int y, int size)
    {
        for (int row = 0; row < size; ++row)
        {
            // Plane index: sample at column x - 1 of row y + row.
            work[offset + (row * WorkStride) - 1] = x > 0
                ? plane.Samples[((y + row) * plane.Stride) + x - 1]
                : MissingLeft;
        }
    }

    /// <summary>
    /// Requires y &gt; 0; it reads the plane row just above the block.
    /// </summary>
    private static void LoadTopEdge(Span<byte> work, in Plane plane, int offset,
        int x, int y, int size)
    {
        Span<byte> row = plane.Row(y - 1);
        // The corner comes from the row above, one column left, or is 129 in the first column.
        work[offset - WorkStride - 1] = x > 0 ? row[x - 1] : MissingLeft;
        row.Slice(x, size).CopyTo(work.Slice(offset - WorkStride, size));
    }

    // Copies one reconstructed block into its plane.
    //
    // Work-buffer rows are WorkStride apart while planes use their own stride.
    // Chroma and luma callers share this copy loop.
    private void StoreBlock(in Plane plane, int offset, int x, int y, int size)
    {
        // Each workspace row is copied into the matching plane row starting at column x.
        for (int row = 0; row < size; ++row)
        {
            Span<byte> source = _work.AsSpan(offset + (row * WorkStride), size);
            source.CopyTo(plane.Row(y + row).Slice(x, size));
        }
    }

    /// <summary>
    /// Maps a whole-block mode to a predictor, replacing DC by a variant that ignores missing edges
    /// at the frame border.
    /// </summary>
    private static BlockPredictor Predictor(int mbX, int mbY, int mode)
    {
        if (mode != DcMode)
        {
            // True-motion, vertical and horizontal keep their number and read the fill values
            // where an edge is missing.
            return (BlockPredictor)mode;
        }

        // DC blocks use the available edges; divisors and shift are
        // adjusted for the absent side.
        if (mbX == 0)
        {
            // At column 0 and row 0 no edge exists, and the default branch of PredictBlock fills
            // with 128.
            return mbY == 0 ? BlockPredictor.DcWithoutEdges :
                BlockPredictor.DcWithoutLeft;
        }
        return mbY == 0 ? BlockPredictor.DcWithoutTop :
            BlockPredictor.Dc;
    }

    // Predicts a 16 x 16 luma or 8 x 8 chroma block from its loaded edges.
    private static void PredictBlock(
        Span<byte> work, BlockPredictor predictor, int block, int size)
    {
        // log2 of the block size: 4 for 16, 3 for 8.
        int shift = size == 16 ? 4 : 3;
        Span<byte> above = work.Slice(block - WorkStride, size);
        switch (predictor)
        {
            case BlockPredictor.TrueMotion:
                TrueMotion(work, block, size);
                break;
            case BlockPredictor.Vertical:
                // Every row is a copy of the top edge.
                for (int y = 0; y < size; ++y)
                {
                    above.CopyTo(work.Slice(block + (y * WorkStride), size));
                }
                break;
            // Each row is filled with its own left edge sample.
            case BlockPredictor.Horizontal:
                for (int y = 0; y < size; ++y)
                {
                    work.Slice(block + (y * WorkStride), size)
                        .Fill(work[block + (y * WorkStride) - 1]);
                }
                break;
            // Example: 16 top and 16 left samples of 100 give (3200 + 16) >> 5 = 100.
            case BlockPredictor.Dc:
                Fill(work, block, size,
                    (SumTop(work, block, size) + SumLeft(work, block, size) + size)
                        >> (shift + 1));
                break;
            // Example: an 8 x 8 block whose left samples sum to 800 gets (800 + 4) >> 3 = 100.
            case BlockPredictor.DcWithoutTop:
                Fill(work, block, size,
                    (SumLeft(work, block, size) + (size / 2)) >> shift);
                break;
            case BlockPredictor.DcWithoutLeft:
                Fill(work, block, size,
                    (SumTop(work, block, size) + (size / 2)) >> shift);
                break;
            // Also reached by DcWithoutEdges: a flat 128.
            default:
                Fill(work, block, size, 128);
                break;
        }
    }

    private static int SumTop(ReadOnlySpan<byte> work, int block, int size)
    {
        int sum = 0;
        ReadOnlySpan<byte> top = work.Slice(block - WorkStride, size);
        for (int x = 0; x < top.Length; ++x)
        {
            byte value = top[x];
            sum += value;
        }
        return sum;
    }

    private static int SumLeft(ReadOnlySpan<byte> work, int block, int size)
    {
        int sum = 0;
        for (int y = 0; y < size; ++y)
        {
            sum += work[block + (y * WorkStride) - 1];
        }
        return sum;
    }

    private static void Fill(Span<byte> work, int block, int size, int value)
    {
        for (int y = 0; y < size; ++y)
        {
            work.Slice(block + (y * WorkStride), size).Fill((byte)value);
        }
    }

    // True-motion prediction: top plus left minus the corner sample.
    private static void TrueMotion(Span<byte> work, int block, int size)
    {
        // The corner is top-left of the block, at the same position Subblock.Corner reads.
        int corner = work[block - WorkStride - 1];
        Span<byte> top = work.Slice(block - WorkStride, size);
        for (int y = 0; y < size; ++y)
        {
            Span<byte> row = work.Slice(block + (y * WorkStride), size);
            int left = work[block + (y * WorkStride) - 1];
            for (int x = 0; x < row.Length; ++x)
            {
                // Example: top 100, left 90 and corner 95 give 95; results are clamped to 0
                // through 255.
                row[x] = Clip8(top[x] + left - corner);
            }
        }
    }

    private static byte Clip8(int v) =>
        (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    /// <summary>
    /// Weighted 1:2:1 with rounding: Average3(10, 20, 30) = (10 + 40 + 30 + 2) &gt;&gt; 2 = 20.
    /// </summary>
    private static byte Average3(int a, int b, int c) =>
        (byte)((a + (2 * b) + c + 2) >> 2);

    /// <summary>
    /// Rounded mean: Average2(3, 4) = 4.
    /// </summary>
    private static byte Average2(int a, int b) =>
        (byte)((a + b + 1) >> 1);

    // Predicts one 4 x 4 luma block with one of the ten subblock modes.
    private static void PredictSubblock(Span<byte> work, int mode, int block)
    {
        var sub = new Subblock(work, block);
        switch (mode)
        {
            // DC uses four top and four left samples with no border variants, since the edges
            // always hold real or fill values.
            case DcMode:
            {
                int sum = 4;
                for (int i = 0; i < 4; ++i)
                {
                    sum += sub.Top(i) + sub.Left(i);
                }
                // Example: eight samples of 100 give (800 + 4) >> 3 = 100.
                sub.Fill((byte)(sum >> 3));
                break;
            }
            case TrueMotionMode:
                TrueMotion(work, block, 4);
                break;
            case VerticalMode:
                PredictVertical(sub);
                break;
            case HorizontalMode:
                PredictHorizontal(sub);
                break;
            case DownRightMode:
                PredictDownRight(sub);
                break;
            case DownLeftMode:
                PredictDownLeft(sub);
                break;
            case VerticalRightMode:
                PredictVerticalRight(sub);
                break;
            case VerticalLeftMode:
                PredictVerticalLeft(sub);
                break;
            case HorizontalUpMode:
                PredictHorizontalUp(sub);
                break;
            // Reached by HorizontalDownMode and by any value not listed above.
            default:
                PredictHorizontalDown(sub);
                break;
        }
    }

    /// <summary>
    /// Each column takes a smoothed top sample, so column 3 also uses Top(4), a top-right sample.
    /// </summary>
    private static void PredictVertical(Subblock sub)
    {
        byte column0 = Average3(sub.Corner, sub.Top(0), sub.Top(1));
        byte column1 = Average3(sub.Top(0), sub.Top(1), sub.Top(2));
        byte column2 = Average3(sub.Top(1), sub.Top(2), sub.Top(3));
        byte column3 = Average3(sub.Top(2), sub.Top(3), sub.Top(4));
        for (int y = 0; y < 4; ++y)
        {
            sub[0, y] = column0;
            sub[1, y] = column1;
            sub[2, y] = column2;
            sub[3, y] = column3;
        }
    }

    private static void PredictHorizontal(Subblock sub)
    {
        int left0 = sub.Left(0);
        int left1 = sub.Left(1);
        int left2 = sub.Left(2);
        int left3 = sub.Left(3);
        sub.FillRow(0, Average3(sub.Corner, left0, left1));
        sub.FillRow(1, Average3(left0, left1, left2));
        sub.FillRow(2, Average3(left1, left2, left3));
        // The last row repeats left3, because no sample exists below it.
        sub.FillRow(3, Average3(left2, left3, left3));
    }

    /// <summary>
    /// Values run along down-right diagonals, so each output shares a value with its neighbour one
    /// column right and one row down.
    /// </summary>
    private static void PredictDownRight(Subblock sub)
    {
        int left0 = sub.Left(0);
        int left1 = sub.Left(1);
        int left2 = sub.Left(2);
        int left3 = sub.Left(3);
        int corner = sub.Corner;
        int top0 = sub.Top(0);
        int top1 = sub.Top(1);
        int top2 = sub.Top(2);
        int top3 = sub.Top(3);
        sub[0, 3] = Average3(left1, left2, left3);
        sub[1, 3] = sub[0, 2] = Average3(left0, left1, left2);
        sub[2, 3] = sub[1, 2] = sub[0, 1] = Average3(corner, left0, left1);
        sub[3, 3] = sub[2, 2] = sub[1, 1] = sub[0, 0] = Average3(top0, corner, left0);
        sub[3, 2] = sub[2, 1] = sub[1, 0] = Average3(top1, top0, corner);
        sub[3, 1] = sub[2, 0] = Average3(top2, top1, top0);
        sub[3, 0] = Average3(top3, top2, top1);
    }

    /// <summary>
    /// Reads all eight top samples, four of them from the top-right, along down-left diagonals.
    /// </summary>
    private static void PredictDownLeft(Subblock sub)
    {
        int top0 = sub.Top(0);
        int top1 = sub.Top(1);
        int top2 = sub.Top(2);
        int top3 = sub.Top(3);
        int top4 = sub.Top(4);
        int top5 = sub.Top(5);
        int top6 = sub.Top(6);
        int top7 = sub.Top(7);
        sub[0, 0] = Average3(top0, top1, top2);
        sub[1, 0] = sub[0, 1] = Average3(top1, top2, top3);
        sub[2, 0] = sub[1, 1] = sub[0, 2] = Average3(top2, top3, top4);
        sub[3, 0] = sub[2, 1] = sub[1, 2] = sub[0, 3] = Average3(top3, top4, top5);
        sub[3, 1] = sub[2, 2] = sub[1, 3] = Average3(top4, top5, top6);
        sub[3, 2] = sub[2, 3] = Average3(top5, top6, top7);
        // The last sample pairs top7 with itself, because nothing lies beyond it.
        sub[3, 3] = Average3(top6, top7, top7);
    }

    private static void PredictVerticalRight(Subblock sub)
    {
        int left0 = sub.Left(0);
        int left1 = sub.Left(1);
        int left2 = sub.Left(2);
        int corner = sub.Corner;
        int top0 = sub.Top(0);
        int top1 = sub.Top(1);
        int top2 = sub.Top(2);
        int top3 = sub.Top(3);
        // Even rows take two-sample averages of the top edge, shifted one column right on row 2.
        sub[0, 0] = sub[1, 2] = Average2(corner, top0);
        sub[1, 0] = sub[2, 2] = Average2(top0, top1);
        sub[2, 0] = sub[3, 2] = Average2(top1, top2);
        sub[3, 0] = Average2(top2, top3);
        // Column 0 of rows 2 and 3 comes from the left edge and the corner.
        sub[0, 3] = Average3(left2, left1, left0);
        sub[0, 2] = Average3(left1, left0, corner);
        sub[0, 1] = sub[1, 3] = Average3(left0, corner, top0);
        sub[1, 1] = sub[2, 3] = Average3(corner, top0, top1);
        sub[2, 1] = sub[3, 3] = Average3(top0, top1, top2);
        sub[3, 1] = Average3(top1, top2, top3);
    }

    /// <summary>
    /// Uses only the top edge and top-right: rows 0 and 2 take two-sample averages, and rows 1 and
    /// 3 three-sample ones, shifted by one column on the lower row.
    /// </summary>
    private static void PredictVerticalLeft(Subblock sub)
    {
        int top0 = sub.Top(0);
        int top1 = sub.Top(1);
        int top2 = sub.Top(2);
        int top3 = sub.Top(3);
        int top4 = sub.Top(4);
        int top5 = sub.Top(5);
        int top6 = sub.Top(6);
        int top7 = sub.Top(7);
        sub[0, 0] = Average2(top0, top1);
        sub[1, 0] = sub[0, 2] = Average2(top1, top2);
        sub[2, 0] = sub[1, 2] = Average2(top2, top3);
        sub[3, 0] = sub[2, 2] = Average2(top3, top4);
        sub[0, 1] = Average3(top0, top1, top2);
        sub[1, 1] = sub[0, 3] = Average3(top1, top2, top3);
        sub[2, 1] = sub[1, 3] = Average3(top2, top3, top4);
        sub[3, 1] = sub[2, 3] = Average3(top3, top4, top5);
        sub[3, 2] = Average3(top4, top5, top6);
        sub[3, 3] = Average3(top5, top6, top7);
    }

    /// <summary>
    /// Uses only the left edge, so no top or top-right samples are read.
    /// </summary>
    private static void PredictHorizontalUp(Subblock sub)
    {
        int left0 = sub.Left(0);
        int left1 = sub.Left(1);
        int left2 = sub.Left(2);
        int left3 = sub.Left(3);
        sub[0, 0] = Average2(left0, left1);
        sub[2, 0] = sub[0, 1] = Average2(left1, left2);
        sub[2, 1] = sub[0, 2] = Average2(left2, left3);
        sub[1, 0] = Average3(left0, left1, left2);
        sub[3, 0] = sub[1, 1] = Average3(left1, left2, left3);
        sub[3, 1] = sub[1, 2] = Average3(left2, left3, left3);
        // Every position past the last left sample is set to left3 itself.
        sub[2, 2] = sub[3, 2] = sub[0, 3] = sub[1, 3] = sub[2, 3] = sub[3, 3] = (byte)left3;
    }

    /// <summary>
    /// Mirrors VerticalRight along the diagonal, using left, corner and the first three top
    /// samples.
    /// </summary>
    private static void PredictHorizontalDown(Subblock sub)
    {
        int left0 = sub.Left(0);
        int left1 = sub.Left(1);
        int left2 = sub.Left(2);
        int left3 = sub.Left(3);
        int corner = sub.Corner;
        int top0 = sub.Top(0);
        int top1 = sub.Top(1);
        int top2 = sub.Top(2);
        sub[0, 0] = sub[2, 1] = Average2(left0, corner);
        sub[0, 1] = sub[2, 2] = Average2(left1, left0);
        sub[0, 2] = sub[2, 3] = Average2(left2, left1);
        sub[0, 3] = Average2(left3, left2);
        sub[3, 0] = Average3(top0, top1, top2);
        sub[2, 0] = Average3(corner, top0, top1);
        sub[1, 0] = sub[3, 1] = Average3(left0, corner, top0);
        sub[1, 1] = sub[3, 2] = Average3(left1, left0, corner);
        sub[1, 2] = sub[3, 3] = Average3(left2, left1, left0);
        sub[1, 3] = Average3(left3, left2, left1);
    }

    // Fixed-point inverse DCT multipliers (x / 65536).
    private const int CosPi8Sqrt2Minus1 = 20091;
    private const int SinPi8Sqrt2 = 35468;

    /// <summary>
    /// The factor is below one, so adding a back gives a product above a.
    /// </summary>
    private static int MulCos(int a) => (a * CosPi8Sqrt2Minus1 >> 16) + a;
    private static int MulSin(int a) => a * SinPi8Sqrt2 >> 16;

    ////
    // Adds the inverse DCT of one coefficient block to the prediction.
    //
    // All-zero blocks leave the prediction unchanged.
    ////
    private void TransformAdd(int coefficients, int block)
    {
        const int BlockCount = CoefficientsPerBlock;
        ReadOnlySpan<short> s = _coeffs.AsSpan(coefficients, BlockCount);
        // An all-zero block leaves the predicted samples as they are.
        if (!s.ContainsAnyExcept((short)0))
        {
            return;
        }
        Span<int> tmp = stackalloc int[BlockCount];
        const int RowCount = 4;
        // The first pass reads column i of the input and writes it as row i of tmp, so the second
        // pass reads tmp columns.
        for (int i = 0; i < RowCount; ++i)
        {
            // Vertical pass.
            int a = s[i] + s[i + 8];
            int b = s[i] - s[i + 8];
            int c = MulSin(s[i + RowCount]) - MulCos(s[i + 12]);
            int d = MulCos(s[i + RowCount]) + MulSin(s[i + 12]);
            tmp[i * RowCount] = a + d;
            tmp[(i * RowCount) + 1] = b + c;
            tmp[(i * RowCount) + 2] = b - c;
            tmp[(i * RowCount) + 3] = a - d;
        }
        Span<byte> cur = _work;
        for (int i = 0; i < RowCount; ++i)
        {
            // Horizontal pass with rounding, added to the prediction.
            int dc = tmp[i] + 4;
            // Example: a block holding only 80 at position 0 gives tmp[0..3] = 80, so every row
            // has a = b = 84 and each of the 16 samples gains 84 >> 3 = 10.
            int a = dc + tmp[8 + i];
            int b = dc - tmp[8 + i];
            int c = MulSin(tmp[RowCount + i]) - MulCos(tmp[12 + i]);
            int d = MulCos(tmp[RowCount + i]) + MulSin(tmp[12 + i]);
            Span<byte> dst = cur.Slice(block + (i * WorkStride), RowCount);
            // The residual is added to the prediction and clamped, so large residuals saturate at
            // 0 or 255.
            dst[0] = Clip8(dst[0] + ((a + d) >> 3));
            dst[1] = Clip8(dst[1] + ((b + c) >> 3));
            dst[2] = Clip8(dst[2] + ((b - c) >> 3));
            dst[3] = Clip8(dst[3] + ((a - d) >> 3));
        }
    }

    // Reads the residual coefficients of one macroblock.
    //
    // Macroblocks without 4 x 4 prediction first read a second-order DC
    // block whose inverse WHT supplies the luma DC coefficients.
    // Returns whether any block has coded coefficients.
    private bool ParseResiduals(BoolDecoder br, int mbX, bool is4x4,
        in Quantizer q)
    {
        // Working copies of the context flags, written back only after all 24 blocks; bits 0 to 3
        // are luma columns or rows, 4 and 5 are U, 6 and 7 are V, and 8 is the second-order block.
        int topContext = _topNonZero[mbX];
        int leftContext = _leftNonZero;
        Span<short> coeffs = _coeffs;

        // With 4 x 4 prediction, luma blocks carry their own DC and are read from position 0.
        int type = LumaWithDcType;
        int first = 0;
        if (!is4x4)
        {
            // A cleared temporary holds the second-order coefficients, because GetCoeffs writes
            // only the positions it decodes.
            Span<short> dc16 = stackalloc short[CoefficientsPerBlock];
            dc16.Clear();
            // The context is the sum of the above and left second-order bits, so 0, 1 or 2.
            int nonZero = GetCoeffs(br, Y2Type,
                Context(topContext, Y2Context) + Context(leftContext, Y2Context),
                q.Y2Dc, q.Y2Ac, 0, dc16);
            topContext = WithContext(topContext, Y2Context, nonZero > 0);
            leftContext = WithContext(leftContext, Y2Context, nonZero > 0);

            // Writes the sixteen luma DC values before the luma tokens are read, so GetCoeffs
            // starting at position 1 leaves them in place. GetCoeffs writes no other untouched
            // position, so the rest of _coeffs must already be zero.
            TransformWht(dc16, coeffs);
            type = LumaAfterY2Type;
            // Luma tokens then start at position 1 with the block type used after a second-order
            // block.
            first = 1;
        }

        bool nonZeroMask = false;
        for (int y = 0; y < 4; ++y)
        {
            for (int x = 0; x < 4; ++x)
            {
                Span<short> block = coeffs.Slice(
                    ((y * 4) + x) * CoefficientsPerBlock, CoefficientsPerBlock);
                // Context for block (x, y) is the above flag of column x plus the left flag of row
                // y.
                int nonZero = GetCoeffs(br, type,
                    Context(topContext, x) + Context(leftContext, y),
                    q.Y1Dc, q.Y1Ac, first, block);
                // A luma block counts as non-zero for its neighbours only if tokens went past
                // first; a DC value from the second-order transform does not count.
                topContext = WithContext(topContext, x, nonZero > first);
                leftContext = WithContext(leftContext, y, nonZero > first);
                // IsCoded also counts a non-zero DC, so a block with only a second-order DC still
                // reports coded data.
                nonZeroMask |= IsCoded(nonZero, block);
            }
        }

        // U uses context bits 4 and 5 and the four blocks at 256.
        nonZeroMask |= ParseChroma(br, coeffs.Slice(UCoefficients, 64), UContexts, ref topContext, ref leftContext, q);
        nonZeroMask |= ParseChroma(br, coeffs.Slice(VCoefficients), VContexts, ref topContext, ref leftContext, q);
        // The updated flags become the top context for the next row in this column and the left
        // context for the next macroblock.
        _topNonZero[mbX] = (ushort)topContext;
        _leftNonZero = leftContext;
        return nonZeroMask;
    }

    // Each chroma plane has a 2 x 2 block raster whose context bits start
    // at the given index in both the top and left context flags.
    private bool ParseChroma(BoolDecoder br, Span<short> coeffs,
        int contexts, ref int top, ref int left, in Quantizer q)
    {
        bool nonZeroMask = false;
        for (int y = 0; y < 2; ++y)
        {
            for (int x = 0; x < 2; ++x)
            {
                // Example: block (1, 1) is the fourth one, at coefficient offset 48 within the
                // plane's 64 coefficients.
                Span<short> block = coeffs.Slice((((y * 2) + x) *
                    CoefficientsPerBlock), CoefficientsPerBlock);
                // Chroma blocks always start at position 0 and use the chroma token type.
                int nonZero = GetCoeffs(br, ChromaType,
                    Context(top, contexts + x) + Context(left, contexts + y),
                    q.UvDc, q.UvAc, 0, block);
                // The flag for column x and row y is set or cleared, so a later block sees only
                // the last result in its column or row.
                top = WithContext(top, contexts + x, nonZero > 0);
                left = WithContext(left, contexts + y, nonZero > 0);
                nonZeroMask |= IsCoded(nonZero, block);
            }
        }
        return nonZeroMask;
    }

    ////
    // Whether a block has coefficients beyond position zero or a non-zero DC.
    ////
    private static bool IsCoded(int end, ReadOnlySpan<short> block) =>
        end > 1 || block[0] != 0;

    /// <summary>
    /// Example: flags 0b100000001 with index 8 give 1.
    /// </summary>
    private static int Context(int flags, int index) => (flags >> index) & 1;
    /// <summary>
    /// Sets or clears one bit; other bits are left unchanged.
    /// </summary>
    private static int WithContext(int flags, int index, bool nonZero)
        => nonZero ? flags | (1 << index) : flags & ~(1 << index);

    // Clears the coefficient contexts of a macroblock without residuals.
    //
    // Macroblocks with 4 x 4 prediction have no second-order block, so
    // they keep its context.
    private void ClearNonZeroContexts(int mbX, bool is4x4)
    {
        // Clearing bit 8 for 4 x 4 macroblocks would lose the second-order context of the last
        // macroblock above or left that had one.
        int mask = is4x4 ? LumaAndChromaContexts : AllContexts;
        _topNonZero[mbX] = (ushort)(_topNonZero[mbX] & ~mask);
        _leftNonZero &= ~mask;
    }

    /// <summary>
    /// Flattened [type][band][context][node] index; the band comes from the scan position through
    /// Bands.
    /// </summary>
    private static int ProbaIndex(int type, int position, int context) =>
        ((((type * NumBands) + Bands[position]) * NumContexts) + context) * NumProbas;

    private const int NumBlockTypes = 4;
    private const int NumBands = 8;
    private const int NumContexts = 3;
    private const int NumProbas = 11;
    /// <summary>
    /// Type 0 is luma read after a second-order block, 1 the second-order block, 2 chroma, and 3
    /// luma carrying its own DC.
    /// </summary>
    private const int LumaAfterY2Type = 0;
    private const int Y2Type = 1;
    private const int ChromaType = 2;
    private const int LumaWithDcType = 3;

    // VP8 token probability tree nodes and fixed extra-bit probabilities.
    private const int NotEndNode = 0;
    private const int NotZeroNode = 1;
    private const int NotOneNode = 2;
    private const int AboveFourNode = 3;
    private const int AboveTwoNode = 4;
    private const int FourNode = 5;
    private const int AboveCategory2Node = 6;
    private const int Category2Node = 7;
    private const int AboveCategory4Node = 8;
    private const int Category4Node = 9;
    private const int Category6Node = 10;
    /// <summary>
    /// Fixed probabilities for the extra bits of categories 1 and 2 and for the sign, which uses
    /// the even value 128.
    /// </summary>
    private const int Category1Proba = 159;
    private const int Category2HighProba = 165;
    private const int Category2LowProba = 145;
    private const int SignProba = 128;

    ////
    // Reads the tokens of one coefficient block starting at position n.
    //
    // Coefficients are dequantized and stored in natural order.  Returns the
    // position after the last coded coefficient.
    ////
    private int GetCoeffs(BoolDecoder br, int type, int context,
        int dcFactor, int acFactor, int n, Span<short> output)
    {
        // Reads tokens until end of block or sixteen positions, choosing each probability set by
        // position band and by the previous token. It writes only the positions it decodes, in
        // natural order through Zigzag. The return value is the position after the last coded
        // coefficient, or n itself when the first token ends the block.
        byte[] p = _coeffProbas;
        // The first probability set uses the caller's neighbour context, 0 to 2.
        int offset = ProbaIndex(type, n, context);

        for (; n < CoefficientsPerBlock; ++n)
        {
            // End of block.
            if (br.GetBit(p[offset]) == 0)
            {
                // Example: tokens 3 then end of block, starting at 0, return 1; tokens 0, 0, 1,
                // end return 3.
                return n;
            }

            // Zero tokens advance the position with context zero.
            while (br.GetBit(p[offset + NotZeroNode]) == 0)
            {
                // After a zero token no end-of-block bit is read; the next token is read directly,
                // and a run that reaches position 16 ends the block.
                if (++n == CoefficientsPerBlock)
                {
                    return CoefficientsPerBlock;
                }
                // Positions after a zero use context 0.
                offset = ProbaIndex(type, n, 0);
            }

            // The next position uses context one after a one, two otherwise.
            int nextOffset = ProbaIndex(type, n + 1, 0);
            int value;
            // A value of 1 gives context 1 for the next position, and larger values give context
            // 2.
            if (br.GetBit(p[offset + NotOneNode]) == 0)
            {
                value = 1;
                offset = nextOffset + NumProbas;
            }
            else
            {
                value = GetLargeValue(br, offset);
                // The offset of context 2 is two probability sets past context 0, each set holding
                // NumProbas entries.
                offset = nextOffset + 2 * NumProbas;
            }

            // The sign is read after the magnitude with even probability.
            if (br.GetBit(SignProba) == 1)
            {
                value = -value;
            }
            // Position 0 uses the DC factor and the rest the AC factor; the result is stored at
            // its row-major index.
            output[Zigzag[n]] = (short)(value * (n > 0 ? acFactor : dcFactor));
        }

        // Reached only when a coefficient was decoded at position 15.
        return CoefficientsPerBlock;
    }

    // Reads a coefficient magnitude of two or more: small values come
    // from the token tree, larger ones from categories with extra bits.
    private int GetLargeValue(BoolDecoder br, int p)
    {
        // Values two to four.
        byte[] probas = _coeffProbas;
        // The node bit is 0 for magnitudes 2 to 4.
        if (br.GetBit(probas[p + AboveFourNode]) == 0)
        {
            // One further bit picks 3 or 4.
            if (br.GetBit(probas[p + AboveTwoNode]) != 0)
            {
                return 3 + br.GetBit(probas[p + FourNode]);
            }
            return 2;
        }

        // The node bit is 0 for categories 1 and 2, magnitudes 5 to 10.
        if (br.GetBit(probas[p + AboveCategory2Node]) == 0)
        {
            // Categories one and two with fixed extra-bit probabilities.
            if (br.GetBit(probas[p + Category2Node]) == 0)
            {
                // Category 1: 5 or 6.
                return 5 + br.GetBit(Category1Proba);
            }
            int high = br.GetBit(Category2HighProba);
            // Category 2: 7 to 10 from two extra bits, most significant first.
            return 7 + 2 * high + br.GetBit(Category2LowProba);
        }
        // VP8 categories 3-6 are selected by two probability bits.
        int categoryHigh = br.GetBit(probas[p + AboveCategory4Node]);
        // The first bit picks categories 3 and 4 or 5 and 6, and the second picks within that
        // pair, giving index 0 to 3.
        int categoryLow = br.GetBit(probas[p + (categoryHigh == 0 ? Category4Node : Category6Node)]);
        int category = (2 * categoryHigh) + categoryLow;
        int value = 0;
        // Extra bits are MSB-first, then the category base is added.
        foreach (byte probability in Category3To6Probas[category])
        {
            // Doubles the value and adds the bit, so bits 1, 0, 1 give 5.
            value += value + br.GetBit(probability);
        }
        // Bases are 11, 19, 35 and 67 for index 0 to 3; category index 0 with extra bits 1, 0, 1
        // gives 11 + 5 = 16.
        return 3 + (8 << category) + value;
    }
    /// <summary>
    /// Band per scan position; the 17th entry serves position 16, which GetCoeffs looks up when
    /// computing the next offset after position 15.
    /// </summary>
    private static readonly byte[] Bands =
    [
        0, 1, 2, 3, 6, 4, 5, 6, 6, 6, 6, 6, 6, 6, 6, 7, 0,
    ];

    // Maps scan positions to row-major coefficient indexes.
    //
    // Transmission orders the scan by increasing frequency; the inverse
    // transform needs naturally ordered row-major coefficients.
    private static readonly byte[] Zigzag =
    [
        0, 1, 4, 8, 5, 2, 3, 6, 9, 12, 13, 10, 7, 11, 14, 15,
    ];

    // Converts YUV420 to RGB8 with bilinear chroma upsampling.
    private byte[] ToRgb(int width, int height)
    {
        // Three bytes per pixel, covering only the real image area of the padded planes.
        byte[] rgb = new byte[width * height * 3];
        // Last chroma row for this height; for example, height 5 gives 2.
        int maxChromaRow = ((height + 1) / 2) - 1;

        // Row 0 has only chroma row 0, so both chroma rows passed are 0 and no bottom row is
        // written.
        UpsampleRows(0, -1, 0, 0, width, rgb);
        int row = 1;
        // Rows 1 and 2, 3 and 4, and so on share chroma rows (row - 1) / 2 and (row + 1) / 2, one
        // above and one below them.
        for (; row + 1 < height; row += 2)
        {
            // Example: rows 3 and 4 use chroma rows 1 and 2.
            UpsampleRows(row, row + 1, (row - 1) / 2, (row + 1) / 2, width, rgb);
        }
        // With an even height the last row is left over; for height 4, row 3 uses chroma row 1 for
        // both inputs.
        if (row < height)
        {
            UpsampleRows(row, -1, Math.Min(maxChromaRow, row / 2),
                Math.Min(maxChromaRow, row / 2), width, rgb);
        }
        return rgb;
    }

    /// <summary>
    /// Converts one or two luma rows, mixing chroma from two chroma rows and two chroma columns. A
    /// bottomRow of -1 means only the top row is produced.
    /// </summary>
    private void UpsampleRows(int topRow, int bottomRow,
        int topChroma, int bottomChroma, int width, byte[] rgb)
    {
        bool hasBottomRow = bottomRow >= 0;
        ReadOnlySpan<byte> topY = _y.Row(topRow);
        ReadOnlySpan<byte> topU = _u.Row(topChroma);
        ReadOnlySpan<byte> topV = _v.Row(topChroma);
        ReadOnlySpan<byte> bottomU = _u.Row(bottomChroma);
        ReadOnlySpan<byte> bottomV = _v.Row(bottomChroma);
        // Default spans stand in when there is no bottom row, and every bottom-row write is
        // guarded by hasBottomRow.
        ReadOnlySpan<byte> bottomY = hasBottomRow ? _y.Row(bottomRow) : default;
        Span<byte> topDestination = rgb.AsSpan(topRow * width * 3, width * 3);
        Span<byte> bottomDestination = hasBottomRow
            ? rgb.AsSpan(bottomRow * width * 3, width * 3)
            : default;

        // The first pixel has no chroma column to its left, so only the vertical 3:1 blend is
        // used.
        int topLeftU = topU[0], topLeftV = topV[0];
        int bottomLeftU = bottomU[0], bottomLeftV = bottomV[0];
        // The top row weights its own chroma row 3:1 over the other; for example, 100 and 60 give
        // (300 + 60 + 2) >> 2 = 90.
        YuvToRgb(topY[0], (3 * topLeftU + bottomLeftU + 2) >> 2,
            (3 * topLeftV + bottomLeftV + 2) >> 2, topDestination, 0);
        if (hasBottomRow)
        {
            YuvToRgb(bottomY[0], (3 * bottomLeftU + topLeftU + 2) >> 2,
                (3 * bottomLeftV + topLeftV + 2) >> 2, bottomDestination, 0);
        }

        // Each pair covers pixels 2 * pair - 1 and 2 * pair; width 5 gives 2 pairs for pixels 1 to
        // 4, and width 4 gives 1 pair plus a trailing pixel.
        int pairs = (width - 1) >> 1;
        for (int pair = 1; pair <= pairs; ++pair)
        {
            int topRightU = topU[pair], topRightV = topV[pair];
            int bottomRightU = bottomU[pair], bottomRightV = bottomV[pair];
            // Shared sum of the four chroma neighbours plus the rounding term, used by all four
            // blends.
            int weightedU = topLeftU + topRightU + bottomLeftU + bottomRightU + 8;
            int weightedV = topLeftV + topRightV + bottomLeftV + bottomRightV + 8;
            // Equals (tl + 3 * tr + 3 * bl + br + 8) >> 3 for U; averaged with topLeftU below, it
            // gives about a 9:3:3:1 weighting toward the nearest chroma sample.
            int topBlendU = weightedU + 2 * (topRightU + bottomLeftU) >> 3;
            int topBlendV = weightedV + 2 * (topRightV + bottomLeftV) >> 3;
            int bottomBlendU = weightedU + 2 * (topLeftU + bottomRightU) >> 3;
            int bottomBlendV = weightedV + 2 * (topLeftV + bottomRightV) >> 3;

            // The left pixel of the pair is nearest to the left chroma column of the top chroma
            // row.
            YuvToRgb(topY[(pair * 2) - 1],
                (topBlendU + topLeftU) >> 1, (topBlendV + topLeftV) >> 1,
                topDestination, (pair * 2) - 1);
            // The right pixel of the pair is nearest to the right chroma column.
            YuvToRgb(topY[pair * 2],
                (bottomBlendU + topRightU) >> 1, (bottomBlendV + topRightV) >> 1,
                topDestination, pair * 2);
            if (hasBottomRow)
            {
                YuvToRgb(bottomY[(pair * 2) - 1],
                    (bottomBlendU + bottomLeftU) >> 1,
                    (bottomBlendV + bottomLeftV) >> 1,
                    bottomDestination, (pair * 2) - 1);
                YuvToRgb(bottomY[pair * 2],
                    (topBlendU + bottomRightU) >> 1,
                    (topBlendV + bottomRightV) >> 1,
                    bottomDestination, pair * 2);
            }

            // The right chroma column becomes the left one for the next pair.
            topLeftU = topRightU;
            topLeftV = topRightV;
            bottomLeftU = bottomRightU;
            bottomLeftV = bottomRightV;
        }

        // With an even width the last pixel has no pair, so it takes the vertical blend of the
        // last chroma column.
        if ((width & 1) == 0)
        {
            YuvToRgb(topY[width - 1], (3 * topLeftU + bottomLeftU + 2) >> 2,
                (3 * topLeftV + bottomLeftV + 2) >> 2, topDestination, width - 1);
            if (hasBottomRow)
            {
                YuvToRgb(bottomY[width - 1],
                    (3 * bottomLeftU + topLeftU + 2) >> 2,
                    (3 * bottomLeftV + topLeftV + 2) >> 2,
                    bottomDestination, width - 1);
            }
        }
    }

    ////
    // Converts one YUV sample to RGB with fixed-point BT.601 coefficients.
    ////
    private const int YuvFractionBits = 6;
    /// <summary>
    /// 16383: any value from 0 to 16383 maps to 0 to 255 by a 6-bit shift.
    /// </summary>
    private const int YuvMask = (256 << YuvFractionBits) - 1;
    private const int YScale = 19077;
    private const int VToRed = 26149;
    private const int RedOffset = 14234;
    private const int UToGreen = 6419;
    private const int VToGreen = 13320;
    private const int GreenOffset = 8708;
    private const int UToBlue = 33050;
    private const int BlueOffset = 17685;
    /// <summary>
    /// Writes the three bytes of pixel x in red, green, blue order, using fixed-point arithmetic
    /// with 6 fraction bits.
    /// </summary>
    private static void YuvToRgb(int y, int u, int v, Span<byte> rgb, int x)
    {
        Span<byte> pixel = rgb.Slice(x * 3, 3);
        // Each product is shifted right by 8, leaving 6 fraction bits.
        int yMulti = MultHi(y, YScale);
        pixel[0] = (byte)YuvClip(yMulti + MultHi(v, VToRed) - RedOffset);
        pixel[1] = (byte)YuvClip(yMulti - MultHi(u, UToGreen)
            - MultHi(v, VToGreen) + GreenOffset);
        pixel[2] = (byte)YuvClip(yMulti + MultHi(u, UToBlue) - BlueOffset);
    }

    private static int MultHi(int v, int coefficient) => (v * coefficient)
        >> (YuvFractionBits + 2);
    /// <summary>
    /// Values inside the mask are shifted down; larger values give 255 and negative ones give 0.
    /// </summary>
    private static int YuvClip(int v) => ((v & ~YuvMask) == 0) ? (v >> YuvFractionBits)
        : v < 0 ? 0 : 255;

    ////
    // Inverse Walsh-Hadamard transform of the second-order DC block.
    //
    // Each output is written to the DC position of the matching luma block.
    ////
    private static void TransformWht(ReadOnlySpan<short> input, Span<short> coeffs)
    {
        // Inverse transform of the 4 x 4 second-order block, done as a column pass and then a row
        // pass.
        Span<int> tmp = stackalloc int[CoefficientsPerBlock];
        for (int i = 0; i < 4; ++i)
        {
            int a = input[i] + input[12 + i];
            int b = input[4 + i] + input[8 + i];
            int c = input[4 + i] - input[8 + i];
            int d = input[i] - input[12 + i];
            // The first pass keeps the column layout, writing column i of tmp.
            tmp[i] = a + b;
            tmp[8 + i] = a - b;
            tmp[4 + i] = d + c;
            tmp[12 + i] = d - c;
        }
        for (int row = 0; row < 4; ++row)
        {
            // Rounding is applied once through the DC term.
            int offset = row * 4;
            // Example: an input of only 80 at position 0 makes every row's dc 83, with b = c = 0
            // and a = d = 83, so all sixteen luma DC values become 83 >> 3 = 10.
            int dc = tmp[offset] + 3;
            int a = dc + tmp[3 + offset];
            int b = tmp[1 + offset] + tmp[2 + offset];
            int c = tmp[1 + offset] - tmp[2 + offset];
            int d = dc - tmp[3 + offset];
            // Row r covers luma blocks 4r to 4r + 3, whose DC entries are 16 coefficients apart.
            Span<short> dst = coeffs.Slice(
                row * 4 * CoefficientsPerBlock,
                64);
            dst[0] = (short)((a + b) >> 3);
            dst[16] = (short)((d + c) >> 3);
            dst[32] = (short)((a - b) >> 3);
            dst[48] = (short)((d - c) >> 3);
        }
    }

    ////
    // VP8 boolean entropy decoder over one partition.
    //
    // Reads past the partition end return zero bytes.
    ////
    private sealed class BoolDecoder
    {
        /// <summary>
        /// Probability 128 is an even split, used for raw flags and fixed-width values.
        /// </summary>
        private const int EvenProba = 128;
        private readonly byte[] _data;
        private readonly int _end;
        private int _position;
        /// <summary>
        /// Holds the 16 bits currently being decoded; new bytes enter at the low end.
        /// </summary>
        private uint _value;
        /// <summary>
        /// Counts shifts since the last byte was loaded; a new byte is pulled in after every eighth
        /// shift.
        /// </summary>
        private int _bitCount;
        private uint _range = 255;

        public BoolDecoder(byte[] data, int offset, int length)
        {
            _data = data;
            _position = offset;
            // The end is clamped to the array, and a negative length gives an empty partition.
            _end = Math.Min(data.Length, offset + Math.Max(0, length));
            // Loads two bytes up front; an empty partition starts from zero.
            _value = (uint)((NextByte() << 8) | NextByte());
        }

        private int NextByte()
        {
            // Past the end a zero byte is returned, so truncated data decodes as zeros instead of
            // throwing.
            if (_position >= _end)
            {
                return 0;
            }
            return _data[_position++];
        }

        public int GetBit(int proba)
        {
            // Example: with range 255 and probability 128, split = 1 + (254 * 128 >> 8) = 128.
            uint split = 1 + (((_range - 1) * (uint)proba) >> 8);
            uint bigSplit = split << 8;
            int bit;
            // A value at or above the scaled split means 1; the upper part of the range is then
            // kept.
            if (_value >= bigSplit)
            {
                bit = 1;
                _range -= split;
                _value -= bigSplit;
            }
            else
            {
                bit = 0;
                _range = split;
            }

            // Shifts until the range is at least 128 again, keeping precision for the next bit.
            while (_range < EvenProba)
            {
                _value <<= 1;
                _range <<= 1;
                if (++_bitCount == 8)
                {
                    _bitCount = 0;
                    _value |= (uint)NextByte();
                }
            }
            return bit;
        }

        public bool ReadFlag() => GetBit(EvenProba) == 1;

        /// <summary>
        /// Bits are read most significant first with even probability; for example, bits 1, 0, 1
        /// give 5.
        /// </summary>
        public int GetValue(int bits)
        {
            int value = 0;
            while (bits-- > 0)
            {
                value |= GetBit(EvenProba) << bits;
            }
            return value;
        }

        /// <summary>
        /// The magnitude comes first and a set sign flag then makes it negative.
        /// </summary>
        public int GetSignedValue(int bits)
        {
            int value = GetValue(bits);
            return ReadFlag() ? -value : value;
        }

        /// <summary>
        /// Walks the tree from index 0; each positive entry is the index of the next node pair, and
        /// the walk ends at the first entry of 0 or below.
        /// </summary>
        public int ReadTree(ReadOnlySpan<sbyte> tree, ReadOnlySpan<byte> probas)
        {
            int index = 0;
            sbyte node;
            do
            {
                // Node pair index / 2 selects the probability, and the bit picks the left or right
                // entry of the pair.
                node = tree[index + GetBit(probas[index >> 1])];
                index = node;
            }
            while (node > 0);
            // Leaves store negated values, so -(-3) returns mode 3, and a leaf of 0 returns 0.
            return -index;
        }
    }
}
