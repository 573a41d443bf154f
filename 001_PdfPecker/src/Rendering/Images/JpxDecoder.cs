/*
 * Decode either finds the codestream inside JP2 boxes or takes the data as a bare codestream. The
 * boxes supply colour, palette, mapping and channel data in a Jp2Header. DecodeCodestream reads
 * main-header and tile-part markers into CodingParameters and TileData, then DecodeTiles fills the
 * byte planes. Compose interleaves those planes into one pixel array, applying palettes, channel
 * definitions, alpha and sYCC. The packet code walks each tile's progression orders, decodes
 * packet headers and appends each code block's bytes and segments. Charge keeps a byte budget
 * across the whole decode.
 */
using System.Buffers.Binary;
using System.Runtime.ExceptionServices;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

/// <summary>
/// Decodes JPEG 2000 codestreams for <c>/JPXDecode</c> filtered streams in
/// pure managed code: JP2 box reading, tile and precinct parsing, packet
/// header decoding, MQ arithmetic decoding of the code blocks, dequantization,
/// and the reversible and irreversible inverse discrete wavelet transforms.
///
/// The code blocks inside a subband are independent, which makes the wavelet
/// data the natural place to spend the CPU: the tile-part bodies are read
/// serially to collect every code block's coded bytes, then the MQ decoding
/// of those blocks fans out across processors, and the separable inverse
/// wavelet transform fans out across processors row by row and column strip
/// by column strip.
///
/// Errors in one tile of a JPX image are not errors for the page:
/// the damaged tile is skipped and its area is left as it was.
/// </summary>
internal sealed partial class JpxDecoder
{
    private const uint HeaderBox = 0x6A703268; // 'jp2h'
    private const uint CodestreamBox = 0x6A703263; // 'jp2c'
    private const uint ColourSpecificationBox = 0x636F6C72; // 'colr'
    private const uint PaletteBox = 0x70636C72; // 'pclr'
    private const uint ComponentMappingBox = 0x636D6170; // 'cmap'
    private const uint ChannelDefinitionBox = 0x63646566; // 'cdef'
    private const int BoxHeaderLength = 8;
    private const int ExtendedBoxHeaderLength = 16;
    private const long ExtendedLength = 1;
    private const long LengthToEnd = 0;
    /// <summary>
    /// Cap the number of boxes read in one list and the nesting of header boxes.
    /// </summary>
    private const int MaxBoxes = 10000;
    private const int MaxHeaderDepth = 8;
    private const int ColourMethodEnumerated = 1;
    private const int ColourMethodIcc = 2;
    private const int ColourMethodAnyIcc = 3;
    private const int ColourFieldsLength = 3;
    private const int EnumeratedLength = 7;
    private const int IccSpaceOffset = 16;
    private const int IccHeaderLength = 20;
    private const uint IccGray = 0x47524159; // 'GRAY'
    private const uint IccRgb = 0x52474220; // 'RGB '
    private const uint IccCmyk = 0x434D594B; // 'CMYK'

    private const int PaletteFieldsLength = 3;
    private const int MaxPaletteEntries = 1024;
    private const int MaxPaletteDepth = 38;
    private const int ComponentMappingLength = 4;
    private const int ChannelDefinitionLength = 6;
    private const int MaxComponents = 256;
    private const int MaxLevels = 32;
    private const int MaxTiles = 65535;
    /// <summary>
    /// The total Charge may debit for one image. Exceeding it throws InvalidDataException with
    /// OverBudget, which IsTileDamage does not catch.
    /// </summary>
    private const long MaxDecodedBytes = 512L * 1024 * 1024;
    private const string OverBudget = "The image decodes to more data than allowed.";

    private readonly byte[] _data;

    // Image and tile geometry, from SIZ.
    private bool _sizRead;
    private int _imageX0, _imageY0, _imageX1, _imageY1;
    private int _tileX0, _tileY0, _tileWidth, _tileHeight;
    private ImageComponent[] _components = [];
    private ComponentPlane[] _planes = [];

    private long _budget = MaxDecodedBytes;

    /// <summary>Parses box structure, returning <c>false</c> when an extended box header is cut short.</summary>
    private static bool ReadBoxes(
        byte[] data, int pos, int end, Jp2Header header, int depth = 0)
    {
        // The loop ends at MaxBoxes or when fewer than eight bytes remain.
        int boxes = 0;
        while (pos + BoxHeaderLength <= end && boxes++ < MaxBoxes)
        {
            var reader = new JpxReader(data, pos);
            // The length is read as a signed 32-bit value and widened, so a size above 2^31
            // arrives negative and is later treated as running to end.
            var length = (long)reader.I32();
            uint type = reader.U32();
            int headerLength = BoxHeaderLength;
            if (length == ExtendedLength)
            {
                if (pos + ExtendedBoxHeaderLength > end)
                    return false;
                // An extended header takes the next eight bytes as a 64-bit size and counts
                // sixteen header bytes. A cut-off extended header fails the whole parse.
                length = ((long)reader.U32() << 32) | reader.U32();
                headerLength = ExtendedBoxHeaderLength;
            }
            else if (length == LengthToEnd)
            {
                length = end - pos;
            }
            // A length shorter than its header, or running past the enclosing end, becomes "to
            // end", so pos always moves forward and stays in range.
            if (length < headerLength || length > end - pos)
                length = end - pos;
            var contentsStart = pos + headerLength;
            var boxEnd = (int)(pos + length);
            ReadBox(data, type, contentsStart, boxEnd, header, depth);
            pos = boxEnd;
        }
        return true;
    }

    private static void ReadBox(
        byte[] data, uint type, int start, int end, Jp2Header header, int depth)
    {
        switch (type)
        {
            // Header boxes recurse into their contents up to MaxHeaderDepth; deeper ones are
            // ignored.
            case HeaderBox when depth < MaxHeaderDepth:
                ReadBoxes(data, start, end, header, depth + 1);
                break;
            // Only the first codestream box is kept.
            case CodestreamBox when header.CodestreamStart < 0:
                (header.CodestreamStart, header.CodestreamEnd) = (start, end);
                break;
            // Later colour boxes are read only while none has yet produced an enumerated space or
            // a nonzero ICC component count.
            case ColourSpecificationBox when header.EnumeratedColourSpace < 0 && header.IccComponents == 0:
                ReadColourSpecification(data, start, end, header);
                break;
            // A palette that fails its checks returns null and leaves any earlier palette in
            // place.
            case PaletteBox when end - start >= PaletteFieldsLength:
                header.Palette = ReadPalette(data, start, end) ?? header.Palette;
                break;
            case ComponentMappingBox:
                header.ComponentMap = ReadComponentMapping(data, start, end);
                break;
            case ChannelDefinitionBox when end - start >= 2:
                header.ChannelDefinitions = ReadChannelDefinitions(data, start, end);
                break;
        }
    }

    private static void ReadColourSpecification(
        byte[] data, int start, int end, Jp2Header header)
    {
        int length = end - start;
        if (length < ColourFieldsLength)
            return;
        int method = data[start];
        // The approximation-quality byte at the third position is not read.
        var reader = new JpxReader(data, start + ColourFieldsLength);
        if (method == ColourMethodEnumerated && length >= EnumeratedLength)
        {
            header.EnumeratedColourSpace = reader.I32();
        }
        else if ((method == ColourMethodIcc || method == ColourMethodAnyIcc) && length >= ColourFieldsLength + IccHeaderLength)
        {
            // Only the colour-space signature sixteen bytes into the ICC header is read. Gray, RGB
            // and CMYK give 1, 3 and 4 components, anything else 0.
            reader.Skip(IccSpaceOffset);
            header.IccComponents = reader.U32() switch
            {
                IccGray => 1,
                IccRgb => 3,
                IccCmyk => 4,
                _ => 0,
            };
        }
    }

    /// <summary>
    /// Reads the palette box: a big-endian count of entries, a count of columns,
    /// a <c>Bi</c> byte per column, then the entries row by row. Each entry is
    /// held as that many bits: the low bits of the value, which is how the
    /// component mapping's column bit depths read it back.
    /// </summary>
    private static Jp2Palette? ReadPalette(byte[] data, int start, int end)
    {
        var reader = new JpxReader(data, start);
        int entries = reader.U16();
        int columns = reader.U8();
        // The depth bytes must fit in the box. Entry bytes are not checked up front and read as
        // zero past the end.
        if (entries < 1 || entries > MaxPaletteEntries
            || columns < 1 || start + PaletteFieldsLength + columns > end)
            return null;
        var depths = new int[columns];
        for (int column = 0; column < columns; column++)
        {
            // Depth is the low seven bits plus one; anything above MaxPaletteDepth rejects the
            // palette.
            depths[column] = (reader.U8() & DepthMask) + 1;
            if (depths[column] > MaxPaletteDepth)
                return null;
        }
        var rows = new long[entries][];
        int position = reader.Position;
        for (int entry = 0; entry < entries; entry++)
        {
            var row = rows[entry] = new long[columns];
            for (int column = 0; column < columns; column++)
            {
                // Each value takes whole big-endian bytes: one for depth 8, two for depth 12.
                int bytes = (depths[column] + 7) / 8;
                long value = 0;
                for (int i = 0; i < bytes; i++)
                    value = (value << 8) | (position < end ? data[position++] : 0);
                row[column] = value;
            }
        }
        return new Jp2Palette(rows, depths);
    }

    private static ComponentMapping[] ReadComponentMapping(byte[] data, int start, int end)
    {
        // Each entry is a 16-bit component, a mapping type and a palette column. Trailing bytes
        // that do not make a whole entry are ignored.
        var count = (end - start) / ComponentMappingLength;
        var mapping = new ComponentMapping[count];
        var reader = new JpxReader(data, start);
        for (int c = 0; c < count; c++)
            mapping[c] = new ComponentMapping(reader.U16(), reader.U8(), reader.U8());
        return mapping;
    }

    private static ChannelDefinition[] ReadChannelDefinitions(byte[] data, int start, int end)
    {
        var reader = new JpxReader(data, start);
        // The declared count is capped by the number of whole six-byte entries after the two-byte
        // count.
        var count = Math.Min(reader.U16(), (end - start - 2) / ChannelDefinitionLength);
        var channels = new ChannelDefinition[count];
        for (int c = 0; c < count; c++)
            channels[c] = new ChannelDefinition(reader.U16(), reader.U16(), reader.U16());
        return channels;
    }

    /// <summary>
    /// Each amount is reported to PdfFile and debited from this decoder's budget. The callers here
    /// charge before they allocate, so an over-budget request throws before its arrays exist.
    /// </summary>
    private void Charge(long bytes)
    {
        PdfFile.ChargeDecoded(bytes);
        if ((_budget -= bytes) < 0)
            throw new InvalidDataException(OverBudget);
    }

    public static JpxImage? Decode(byte[] data)
    {
        if (data.Length < 4)
            return null;
        int codestreamStart = 0;
        int codestreamEnd = data.Length;
        Jp2Header? header = null;
        // Data not opening with the SOC marker is parsed as JP2 boxes. A cut-off extended box
        // header or no codestream box gives null.
        if (BinaryPrimitives.ReadUInt16BigEndian(data) != StartOfCodestream)
        {
            header = new Jp2Header();
            if (!ReadBoxes(data, 0, data.Length, header) || header.CodestreamStart < 0)
                return null;
            (codestreamStart, codestreamEnd) = (header.CodestreamStart, header.CodestreamEnd);
        }
        // A bare codestream leaves header null, so Compose works out colour from channel counts
        // alone.
        var decoder = new JpxDecoder(data);
        return decoder.DecodeCodestream(codestreamStart, codestreamEnd)
            ? decoder.Compose(header)
            : null;
    }

    /// <summary>
    /// Rounds up for non-negative a and positive b: CeilDiv(5, 2) is 3. The subsampling divisors
    /// passed here are checked to be at least 1 by ReadSiz.
    /// </summary>
    private static int CeilDiv(long a, long b) => (int)((a + b - 1) / b);

    /// <summary>
    /// Divides by 2^k, rounding up, in long so that a + 2^k - 1 cannot overflow: CeilDivPow2(5, 1)
    /// is 3.
    /// </summary>
    private static int CeilDivPow2(int a, int k) => (int)((a + (1L << k) - 1) >> k);

    /// <summary>
    /// Runs <paramref name="body"/> for every index, in parallel when there are
    /// enough of them and more than one processor; each worker gets its own state.
    /// </summary>
    private static void ParallelRange<T>(int count, int minParallel, Func<T> init, Action<int, T> body)
    {
        // Below minParallel items, or on a single processor, everything runs serially with one
        // state.
        if (count < minParallel || Environment.ProcessorCount < 2)
        {
            var state = init();
            for (int i = 0; i < count; i++)
                body(i, state);
            return;
        }
        var cancellation = PdfFile.CurrentCancellation;
        try
        {
            // The localInit overload gives each worker its own state. The localFinally does
            // nothing, since the states are only scratch space.
            Parallel.For(0, count,
                new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = cancellation },
                init,
                (i, _, state) =>
                {
                    body(i, state);
                    return state;
                },
                _ => { });
        }
        catch (AggregateException e) when (e.InnerExceptions.Count > 0)
        {
            // The first inner exception is rethrown with its stack trace kept, so DecodeTiles sees
            // the real exception type rather than AggregateException and can classify it.
            ExceptionDispatchInfo.Throw(e.InnerExceptions[0]);
        }
    }

    private sealed class Jp2Header
    {
        /// <summary>
        /// -1 marks "not found yet" for CodestreamStart and EnumeratedColourSpace. ReadBox tests
        /// them to keep only the first box that sets each.
        /// </summary>
        public int CodestreamStart = -1;
        public int CodestreamEnd;
        public int EnumeratedColourSpace = -1;
        public int IccComponents;
        public Jp2Palette? Palette;
        public ComponentMapping[]? ComponentMap;
        public ChannelDefinition[]? ChannelDefinitions;
    }

    /// <summary>
    /// ColumnBits holds each palette column's depth, which MapThroughPalette uses to scale entries
    /// to a byte.
    /// </summary>
    private sealed record Jp2Palette(long[][] Entries, int[] ColumnBits);
    private readonly record struct ComponentMapping(int Component, int Type, int PaletteColumn);
    private readonly record struct ChannelDefinition(int Channel, int Type, int Association);
    private sealed record ImageComponent(int Precision, bool Signed, int SubsamplingX, int SubsamplingY);

    private sealed class ComponentPlane(int x0, int y0, int width, int height)
    {
        public int X0 => x0;
        public int Y0 => y0;
        public int Width => width;
        public int Height => height;
        public byte[] Samples { get; set; } = [];
    }

    /// <summary>
    /// A big-endian cursor over a span. Reading past its end throws IndexOutOfRangeException, so
    /// callers check lengths before reading.
    /// </summary>
    private ref struct JpxReader(ReadOnlySpan<byte> data, int position)
    {
        private readonly ReadOnlySpan<byte> _data = data;
        public int Position { get; private set; } = position;
        public byte U8() => _data[Position++];
        public int U16() => (_data[Position++] << 8) | _data[Position++];
        public int I32() => (_data[Position++] << 24) | (_data[Position++] << 16) | (_data[Position++] << 8) | _data[Position++];
        public uint U32() => unchecked((uint)I32());
        public void Skip(int count) => Position += count;
    }
    // The codestream.

    private const int StartOfCodestream = 0xFF4F;
    private const int ImageAndTileSize = 0xFF51;
    private const int CodingStyleDefault = 0xFF52;
    private const int CodingStyleComponent = 0xFF53;
    private const int QuantizationDefault = 0xFF5C;
    private const int QuantizationComponent = 0xFF5D;
    private const int RegionOfInterest = 0xFF5E;
    private const int ProgressionOrderChange = 0xFF5F;
    private const int PackedHeadersMain = 0xFF60;
    private const int PackedHeadersTile = 0xFF61;
    private const int StartOfTile = 0xFF90;
    private const int StartOfPacket = 0xFF91;
    private const int EndOfPacketHeader = 0xFF92;
    private const int StartOfData = 0xFF93;
    private const int EndOfCodestream = 0xFFD9;
    /// <summary>
    /// Markers in this range carry no segment and are stepped over as two bytes.
    /// </summary>
    private const int FirstMarkerWithoutSegment = 0xFF30;
    private const int LastMarkerWithoutSegment = 0xFF3F;
    private const int MarkerPrefix = 0xFF00;

    private const int MarkerLength = 2;
    private const int SegmentLengthLength = 2;
    /// <summary>
    /// Capabilities, eight 32-bit geometry values and the component count: 2 + 32 + 2 bytes.
    /// </summary>
    private const int SizFixedLength = 36;
    private const int SizComponentLength = 3;
    private const int StartOfTileLength = 10;
    private const int CodMinLength = 10;
    private const int ComponentStyleMinLength = 5;
    private const int ProgressionChangeFixedLength = 5;
    /// <summary>
    /// A depth byte holds the precision minus one in its low seven bits, and the signed flag in its
    /// top bit.
    /// </summary>
    private const int DepthMask = 0x7F;
    private const int SignedDepth = 0x80;
    private const int MaxPrecision = 30;

    private const int CustomPrecincts = 0x01;
    private const int UsesStartOfPacket = 0x02;
    private const int UsesEndOfPacketHeader = 0x04;
    private const int CodeBlockSizeOffset = 2;
    private const int MaxCodeBlockSizeLog2 = 10;
    private const int MaxCodeBlockAreaLog2 = 12;
    private const int DefaultPrecinctLog2 = 15;
    private const int LargestPrecincts = 255;
    private const int ReversibleTransform = 1;

    private const int FirstThreeComponents = 1;
    /// <summary>
    /// Sqcd keeps the guard bits in its top three bits and the style in its low five. An
    /// unquantized exponent is a byte shifted down by three. A quantized value packs a 5-bit
    /// exponent above an 11-bit mantissa.
    /// </summary>
    private const int GuardBitsShift = 5;
    private const int QuantizationStyleMask = 0x1F;
    private const int UnquantizedExponentShift = 3;
    private const int ExponentShift = 11;
    private const int MantissaMask = 0x7FF;
    private const int NoQuantization = 0;
    private const int ScalarDerived = 1;
    /// <summary>
    /// With more than 256 components, component indexes in COC, QCC, RGN and POC take two bytes.
    /// </summary>
    private const int OneByteComponentIndexLimit = 256;

    /// <summary>
    /// _tiles finds a tile by index. _tileOrder keeps the order tiles were first seen, which
    /// DecodeTiles follows. _mainPackedHeaders is keyed by the PPM index byte, so its values come
    /// out in index order.
    /// </summary>
    private readonly CodingParameters _main = new();
    private readonly Dictionary<int, TileData> _tiles = [];
    private readonly List<TileData> _tileOrder = [];
    private readonly SortedDictionary<int, byte[]> _mainPackedHeaders = [];

    private JpxDecoder(byte[] data) => _data = data;

    /// <summary>
    /// Counted from the tile origin to the image's far edge, rounding up, and never below one.
    /// </summary>
    private int TilesAcross => (int)Math.Max(1, (_imageX1 - (long)_tileX0 + _tileWidth - 1) / _tileWidth);
    private int TilesDown => (int)Math.Max(1, (_imageY1 - (long)_tileY0 + _tileHeight - 1) / _tileHeight);

    private int U16At(int at) => (_data[at] << 8) | _data[at + 1];

    private static bool IsMarker(int value) => (value & MarkerPrefix) == MarkerPrefix;

    /// <summary>Reads codestream markers in the main header, then every tile part.</summary>
    private bool DecodeCodestream(int start, int end)
    {
        // Skips the two-byte SOC marker that opens the codestream.
        int position = start + MarkerLength;
        while (position + MarkerLength <= end)
        {
            int marker = U16At(position);
            if (marker == EndOfCodestream)
                break;
            // A non-marker ends parsing, and any tiles read so far are decoded, provided SIZ was
            // seen.
            if (!IsMarker(marker))
                return _sizRead && _tileOrder.Count > 0 && DecodeTiles();
            position += MarkerLength;
            if (marker is >= FirstMarkerWithoutSegment and <= LastMarkerWithoutSegment)
                continue;
            if (position + SegmentLengthLength > end)
                break;
            // The segment length includes its own two bytes. A length that is too short or runs
            // past the end stops parsing, as end of data would.
            int length = U16At(position);
            if (length < SegmentLengthLength || position + length > end)
                break;
            var segment = new Segment(position + SegmentLengthLength, position + length);
            if (marker == StartOfTile)
            {
                // A tile part before SIZ, or with a short SOT segment, fails the decode, since the
                // tile grid is still unknown.
                if (!_sizRead || length < StartOfTileLength)
                    return false;
                var reader = new JpxReader(_data, segment.Start);
                int index = reader.U16();
                // The tile-part length is counted from the SOT marker itself, so partStart is
                // position - MarkerLength.
                long tilePartLength = reader.U32();
                // A tile index outside the grid ends parsing, but tiles already read are still
                // decoded.
                if (index >= TilesAcross * TilesDown)
                    return _tileOrder.Count > 0 && DecodeTiles();
                position = ReadTilePart(index, position - MarkerLength, tilePartLength, segment.End, end);
            }
            else
            {
                // A failing header segment fails the whole decode. Unknown markers pass through
                // and are skipped.
                if (!ReadHeaderSegment(marker, segment))
                    return false;
                position = segment.End;
            }
        }
        // At EOC or end of data, decoding needs SIZ plus a main COD and QCD.
        return _sizRead && _main.Style is not null && _main.Quantization is not null && DecodeTiles();
    }

    private bool ReadHeaderSegment(int marker, Segment segment)
    {
        switch (marker)
        {
            case ImageAndTileSize:
                if (!ReadSiz(segment))
                    return false;
                _sizRead = true;
                return true;
            case CodingStyleDefault:
            case CodingStyleComponent:
            case QuantizationDefault:
            case QuantizationComponent:
            case RegionOfInterest:
                // Coding segments need SIZ first, except QCD. Once a tile part has been read they
                // are still validated, but stored nowhere, since the target is null.
                return (_sizRead || marker == QuantizationDefault)
                    && ReadCodingSegment(marker, segment, _tile is null ? _main : null);
            case ProgressionOrderChange:
                if (!_sizRead)
                    return false;
                ReadProgressionChanges(segment, (_tile?.Parameters ?? _main).ProgressionChanges);
                return true;
            case PackedHeadersMain:
                // PPM markers are kept in the order of their index, so that a tile
                // part's headers can be cut from the concatenated segments in turn.
                if (_tile is null && segment.Length > 0)
                {
                    // The first byte is the PPM index. A repeated index replaces the earlier data.
                    var sequence = _data[segment.Start];
                    _mainPackedHeaders[sequence] = PackedHeaderBytes(segment);
                }
                return true;
            case PackedHeadersTile:
                if (_tile is not null && segment.Length > 0)
                    _tile.PackedHeaders.Add(PackedHeaderBytes(segment));
                return true;
            default:
                return true;
        }
    }

    private byte[] PackedHeaderBytes(Segment segment) =>
        _data.AsSpan(segment.Start + 1, segment.Length - 1).ToArray();

    /// <summary>
    /// The tile whose part was read last. It stays null until the first SOT, which is how later
    /// segments are told apart from main-header ones.
    /// </summary>
    private TileData? _tile;

    /// <summary>
    /// Reads the markers at the front of a tile part body and returns where it
    /// ends. A tile-part length of zero means the part runs to the end of the
    /// codestream.
    /// </summary>
    private int ReadTilePart(int index, int partStart, long partLength, int headerStart, int end)
    {
        // The main packed headers are split once, before the first tile part.
        if (_tile is null && _mainPackedHeaders.Count > 0)
            _mainPackedHeaderParts = SplitMainPackedHeaders();
        // A tile is created on its first part; later parts with the same index add to the same
        // TileData.
        if (!_tiles.TryGetValue(index, out var tile))
        {
            tile = new TileData(index);
            _tiles[index] = tile;
            _tileOrder.Add(tile);
        }
        _tile = tile;
        // The part ends at its declared length or at the codestream end, whichever comes first.
        // The cast follows Min, so a huge length cannot overflow int.
        int partEnd = partLength == 0 ? end : (int)Math.Min(end, partStart + partLength);
        // Each tile part takes the next chunk of main packed headers in reading order.
        if (_mainPackedHeaderParts is { Count: > 0 })
            tile.MainPackedHeaders.Add(_mainPackedHeaderParts.Dequeue());
        ReadTilePartHeader(tile, headerStart, partEnd);
        // Set after the header is read, so only the first part's coding segments ever apply.
        tile.FirstPartRead = true;
        return partEnd;
    }
    private Queue<byte[]>? _mainPackedHeaderParts;


    /// <summary>
    /// Reads the markers of one tile-part header.  Only the first tile part of a
    /// tile may set coding parameters; later parts add progression changes and
    /// packed headers.
    /// </summary>
    private void ReadTilePartHeader(TileData tile, int pos, int partEnd)
    {
        // A header that stops without reaching SOD adds no body range for this part.
        while (pos + MarkerLength + SegmentLengthLength <= partEnd)
        {
            int marker = U16At(pos);
            // SOD has no length field; the body runs from just after it to partEnd.
            if (marker == StartOfData)
            {
                tile.Parts.Add((pos + 2, partEnd));
                return;
            }
            int length = U16At(pos + MarkerLength);
            // A non-marker, a short length or a segment overrunning the part ends header reading
            // without a body.
            if (!IsMarker(marker) || length < MarkerLength || pos + MarkerLength + length > partEnd)
                return;
            var segment = new Segment(pos + MarkerLength + SegmentLengthLength, pos + MarkerLength + length);
            switch (marker)
            {
                case CodingStyleDefault or CodingStyleComponent or QuantizationDefault or QuantizationComponent or RegionOfInterest:
                    if (!tile.FirstPartRead)
                        ReadCodingSegment(marker, segment, tile.Parameters);
                    break;
                case ProgressionOrderChange:
                    ReadProgressionChanges(segment, tile.Parameters.ProgressionChanges);
                    break;
                case PackedHeadersTile:
                    if (segment.Length > 0)
                        tile.PackedHeaders.Add(PackedHeaderBytes(segment));
                    break;
            }
            pos = segment.End;
        }
    }

    /// <summary>
    /// Cuts the concatenated PPM data into one set of packed headers per tile
    /// part, each preceded by its four-byte big-endian length.
    /// </summary>
    private Queue<byte[]> SplitMainPackedHeaders()
    {
        // The joined data is cut by its own four-byte lengths, so one part's headers may span
        // several PPM segments.
        var joined = Concat(_mainPackedHeaders.Values);
        var parts = new Queue<byte[]>();
        int at = 0;
        while (at + 4 <= joined.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(joined.AsSpan(at));
            at += 4;
            // A negative or oversized length takes all remaining data as one part, which also ends
            // the loop.
            if (length < 0 || length > joined.Length - at)
                length = joined.Length - at;
            parts.Enqueue(joined.AsSpan(at, length).ToArray());
            at += length;
        }
        return parts;
    }

    /// <summary>
    /// Parts are copied in the collection's enumeration order, which for a SortedDictionary's
    /// values is key order.
    /// </summary>
    private static byte[] Concat(ICollection<byte[]> parts)
    {
        int total = 0;
        foreach (var part in parts)
            total += part.Length;
        var joined = new byte[total];
        int at = 0;
        foreach (var part in parts)
        {
            part.CopyTo(joined, at);
            at += part.Length;
        }
        return joined;
    }

    /// <summary>Reads the image and tile size, the components, and sets up the output planes.</summary>
    private bool ReadSiz(Segment segment)
    {
        if (segment.Length < SizFixedLength)
            return false;
        var reader = new JpxReader(_data, segment.Start);
        // The far corner of the image is read before its origin, then the tile size, the tile
        // origin and the component count.
        reader.Skip(2); // the capabilities
        _imageX1 = reader.I32();
        _imageY1 = reader.I32();
        _imageX0 = reader.I32();
        _imageY0 = reader.I32();
        _tileWidth = reader.I32();
        _tileHeight = reader.I32();
        _tileX0 = reader.I32();
        _tileY0 = reader.I32();
        int count = reader.U16();
        if (_imageX1 <= 0 || _imageY1 <= 0 || _imageX0 < 0 || _imageY0 < 0
            || _imageX0 >= _imageX1 || _imageY0 >= _imageY1)
            return false;
        // The tile origin may not lie right of or below the image origin, and the first tile must
        // overlap the image.
        if (_tileWidth <= 0 || _tileHeight <= 0 || _tileX0 < 0 || _tileY0 < 0
            || _tileX0 > _imageX0 || _tileY0 > _imageY0
            || (long)_tileX0 + _tileWidth <= _imageX0 || (long)_tileY0 + _tileHeight <= _imageY0)
            return false;
        if (count < 1 || count > MaxComponents
            || segment.Start + SizFixedLength + SizComponentLength * count > segment.End)
            return false;
        // Area and tile count are limited before any plane is allocated.
        if ((long)(_imageX1 - _imageX0) * (_imageY1 - _imageY0) > 100_000_000L)
            return false;
        if ((long)TilesAcross * TilesDown > MaxTiles)
            return false;
        _components = new ImageComponent[count];
        for (int c = 0; c < count; c++)
        {
            int depth = reader.U8();
            // Arguments are evaluated left to right, so the two U8 reads are the horizontal then
            // the vertical subsampling.
            var component = new ImageComponent((depth & DepthMask) + 1, (depth & SignedDepth) != 0, reader.U8(), reader.U8());
            if (component.SubsamplingX < 1 || component.SubsamplingY < 1 || component.Precision > MaxPrecision)
                return false;
            _components[c] = component;
        }
        _planes = new ComponentPlane[count];
        long samples = 0;
        for (int c = 0; c < count; c++)
        {
            var component = _components[c];
            // Bounds divided by subsampling, rounding up. x from 5 to 11 with subsampling 2 gives
            // origin 3 and width 3.
            int x0 = CeilDiv(_imageX0, component.SubsamplingX);
            int y0 = CeilDiv(_imageY0, component.SubsamplingY);
            var plane = _planes[c] = new ComponentPlane(
                x0, y0,
                CeilDiv(_imageX1, component.SubsamplingX) - x0,
                CeilDiv(_imageY1, component.SubsamplingY) - y0);
            samples += (long)plane.Width * plane.Height;
        }
        // The total sample count must stay at or below 2^30 - 1 and is charged before the planes
        // are allocated. Areas no tile writes stay zero.
        if (samples > 0x3FFFFFFF)
            return false;
        Charge(samples);
        foreach (var plane in _planes)
            plane.Samples = new byte[plane.Width * plane.Height];
        return true;
    }

    /// <summary>Reads a COD, COC, QCD, QCC or RGN segment into <paramref name="target"/>, when there is one.</summary>
    private bool ReadCodingSegment(int marker, Segment segment, CodingParameters? target)
    {
        switch (marker)
        {
            case CodingStyleDefault:
            {
                // An invalid COD fails the decode, while an invalid COC is simply ignored.
                if (ReadCod(segment) is not { } cod)
                    return false;
                if (target is not null)
                    (target.General, target.Style) = cod;
                break;
            }
            case CodingStyleComponent:
            {
                var (component, style) = ReadCoc(segment);
                // A COC for a component index beyond the image is dropped.
                if (style is not null && component < _components.Length && target is not null)
                    target.ComponentStyles[component] = style;
                break;
            }
            case QuantizationDefault:
            {
                var quantization = ReadQuantization(segment.Start, segment.End);
                if (target is not null)
                    target.Quantization = quantization;
                break;
            }
            case QuantizationComponent:
            {
                if (segment.Start + ComponentIndexLength <= _data.Length)
                {
                    var reader = new JpxReader(_data, segment.Start);
                    int component = ReadComponentIndex(ref reader);
                    if (component < _components.Length)
                    {
                        var quantization = ReadQuantization(reader.Position, segment.End);
                        if (target is not null)
                            target.ComponentQuantizations[component] = quantization;
                    }
                }
                break;
            }
            case RegionOfInterest:
            {
                // RGN needs the component index, a style byte and the shift byte. The style is
                // skipped without being checked.
                if (segment.Start + ComponentIndexLength + 2 <= segment.End)
                {
                    var reader = new JpxReader(_data, segment.Start);
                    int component = ReadComponentIndex(ref reader);
                    reader.Skip(1); // the region style
                    int shift = reader.U8();
                    if (target is not null)
                        target.RoiShifts[component] = shift;
                }
                break;
            }
        }
        return true;
    }

    /// <summary>Component indexes take two bytes when there are more than 256 components.</summary>
    private int ComponentIndexLength => _components.Length > OneByteComponentIndexLimit ? 2 : 1;

    private int ReadComponentIndex(ref JpxReader reader) =>
        ComponentIndexLength == 1 ? reader.U8() : reader.U16();

    /// <summary>
    /// Flags come first, then progression order, layer count and the component-transform flag,
    /// followed by the component style that COD and COC share.
    /// </summary>
    private (GeneralCodingStyle General, ComponentCodingStyle Style)? ReadCod(Segment segment)
    {
        if (segment.Length < CodMinLength)
            return null;
        var reader = new JpxReader(_data, segment.Start);
        int flags = reader.U8();
        var general = new GeneralCodingStyle(
            (flags & UsesStartOfPacket) != 0, (flags & UsesEndOfPacketHeader) != 0,
            reader.U8(), reader.U16(), reader.U8());
        if (general.Layers < 1)
            return null;
        var style = ReadComponentCodingStyle(reader.Position, segment.End, (flags & CustomPrecincts) != 0);
        return style is null ? null : (general, style);
    }

    private (int Component, ComponentCodingStyle? Style) ReadCoc(Segment segment)
    {
        if (segment.Length < ComponentIndexLength + 1)
            return (0, null);
        var reader = new JpxReader(_data, segment.Start);
        int component = ReadComponentIndex(ref reader);
        int flags = reader.U8();
        return (component, ReadComponentCodingStyle(reader.Position, segment.End, (flags & CustomPrecincts) != 0));
    }

    private ComponentCodingStyle? ReadComponentCodingStyle(int start, int end, bool customPrecincts)
    {
        if (end - start < ComponentStyleMinLength)
            return null;
        var reader = new JpxReader(_data, start);
        int levels = reader.U8();
        // Exponents are the low four bits plus two. 6 by 6 passes, while 7 by 6 exceeds
        // MaxCodeBlockAreaLog2 and the style is rejected.
        int blockWidth = (reader.U8() & 0x0F) + CodeBlockSizeOffset;
        int blockHeight = (reader.U8() & 0x0F) + CodeBlockSizeOffset;
        int blockStyle = reader.U8();
        // Only a value equal to ReversibleTransform selects the reversible path; every other value
        // is treated as irreversible.
        bool reversible = reader.U8() == ReversibleTransform;
        if (levels > MaxLevels || blockWidth > MaxCodeBlockSizeLog2 || blockHeight > MaxCodeBlockSizeLog2
            || blockWidth + blockHeight > MaxCodeBlockAreaLog2)
            return null;
        var precinctWidths = new int[levels + 1];
        var precinctHeights = new int[levels + 1];
        for (int r = 0; r <= levels; r++)
        {
            if (customPrecincts)
            {
                // The low nibble is the width exponent and the high nibble the height. A byte
                // absent at the segment end reads as LargestPrecincts, giving 15 for both.
                int size = reader.Position < end ? reader.U8() : LargestPrecincts;
                precinctWidths[r] = size & 0x0F;
                precinctHeights[r] = size >> 4;
            }
            else
            {
                precinctWidths[r] = DefaultPrecinctLog2;
                precinctHeights[r] = DefaultPrecinctLog2;
            }
        }
        return new ComponentCodingStyle(levels, blockWidth, blockHeight, blockStyle, reversible, precinctWidths, precinctHeights);
    }

    private Quantization ReadQuantization(int start, int end)
    {
        // An empty segment gives style NoQuantization with no exponents, which MakeBand turns into
        // exponent 0 and step 1.
        if (start >= end)
            return new Quantization(0, 0, [], []);
        var reader = new JpxReader(_data, start);
        int flags = reader.U8();
        int style = flags & QuantizationStyleMask;
        int[] exponents, mantissas;
        if (style == NoQuantization)
        {
            // Without quantization each band has one byte; otherwise two bytes per band, and an
            // odd trailing byte is ignored.
            exponents = new int[end - reader.Position];
            mantissas = new int[exponents.Length];
            for (int i = 0; i < exponents.Length; i++)
                exponents[i] = reader.U8() >> UnquantizedExponentShift;
        }
        else
        {
            exponents = new int[(end - reader.Position) / 2];
            mantissas = new int[exponents.Length];
            for (int i = 0; i < exponents.Length; i++)
            {
                int value = reader.U16();
                exponents[i] = value >> ExponentShift;
                mantissas[i] = value & MantissaMask;
            }
        }
        return new Quantization(flags >> GuardBitsShift, style, exponents, mantissas);
    }

    private void ReadProgressionChanges(Segment segment, List<ProgressionChange> changes)
    {
        // Each entry is five fixed bytes plus two component indexes of one or two bytes each.
        int entryLength = ProgressionChangeFixedLength + 2 * ComponentIndexLength;
        var reader = new JpxReader(_data, segment.Start);
        while (reader.Position + entryLength <= segment.End)
        {
            int firstResolution = reader.U8();
            int firstComponent = ReadComponentIndex(ref reader);
            int endLayer = reader.U16();
            int endResolution = reader.U8();
            int endComponent = ReadComponentIndex(ref reader);
            int order = reader.U8();
            // An end component of 0 becomes MaxComponents, which ReadProgression then clips to the
            // tile's component count.
            changes.Add(new ProgressionChange(
                firstResolution, firstComponent, endLayer, endResolution,
                endComponent == 0 ? MaxComponents : endComponent, order));
        }
    }

    // Colour spaces and channel types of the JP2 header.
    private const int EnumeratedCmyk = 12;
    private const int EnumeratedSrgb = 16;
    private const int EnumeratedGray = 17;
    private const int EnumeratedSycc = 18;
    private const int EnumeratedRommRgb = 21;
    private const int ChannelColour = 0;
    private const int ChannelOpacity = 1;
    private const int ChannelPremultipliedOpacity = 2;
    private const int AssociationImage = 0;
    private const int AssociationNone = 0xFFFF;
    private const int UnassociatedColourOrder = 1000;
    private const int PaletteMapping = 1;

    private JpxImage? Compose(Jp2Header? header)
    {
        // Components with equal subsampling share one plane size, which makes
        // the common case a straight interleave with no per-sample work.
        bool uniform = true;
        for (int c = 1; c < _components.Length; c++)
            uniform &= _components[c].SubsamplingX == _components[0].SubsamplingX
                       && _components[c].SubsamplingY == _components[0].SubsamplingY;
        // With uniform subsampling the output is plane 0's size. Mixed subsampling upsamples every
        // component to the image's reference grid.
        int width = uniform ? _planes[0].Width : _imageX1 - _imageX0;
        int height = uniform ? _planes[0].Height : _imageY1 - _imageY0;
        if (width <= 0 || height <= 0)
            return null;
        var channels = Channels(header, width, height);
        if (channels is null)
            return null;
        var (colourChannels, alpha) = ColourAndAlpha(header, channels);
        // sYCC is converted only when exactly three colour channels remain. The conversion
        // rewrites those arrays in place, and they may be the planes themselves.
        if (header is { EnumeratedColourSpace: EnumeratedSycc, } && colourChannels.Count == 3)
            YccToRgb(colourChannels[0], colourChannels[1], colourChannels[2]);
        int components = colourChannels.Count;
        // Channel c of pixel i lands at i * components + c.
        var pixels = new byte[(long)width * height * components];
        for (int c = 0; c < components; c++)
        {
            var source = colourChannels[c];
            for (int i = 0, target = c; i < source.Length; i++, target += components)
                pixels[target] = source[i];
        }
        // Channel counts other than 1, 3 or 4 are reported as Unknown.
        var colour = components switch
        {
            1 => JpxColor.Gray,
            3 => JpxColor.Rgb,
            4 => JpxColor.Cmyk,
            _ => JpxColor.Unknown,
        };
        return new JpxImage(width, height, components, pixels, alpha, colour);
    }

    /// <summary>The output channels: component samples, mapped through any palette.</summary>
    private List<byte[]>? Channels(Jp2Header? header, int width, int height)
    {
        var channels = new List<byte[]>();
        var palette = header?.Palette;
        // With both a palette and a component mapping, output channels follow the mapping. An
        // unknown component index fails Compose.
        if (palette is not null && header?.ComponentMap is { } map)
        {
            foreach (var (component, type, column) in map)
            {
                if (component >= _components.Length)
                    return null;
                var samples = Upsample(component, width, height);
                // Only PaletteMapping entries with a valid column go through the palette; others
                // use the component directly. One component may feed several channels.
                channels.Add(type == PaletteMapping && column < palette.ColumnBits.Length
                    ? MapThroughPalette(samples, palette, column, _components[component].Precision)
                    : samples);
            }
            return channels;
        }
        for (int c = 0; c < _components.Length; c++)
            channels.Add(Upsample(c, width, height));
        return channels;
    }

    /// <summary>
    /// Precision 4 stores index 15 as byte 255, which maps back to round(255 * 15 / 255) = 15. A
    /// depth-4 entry of 15 then becomes 15 * 255 / 15 = 255.
    /// </summary>
    private static byte[] MapThroughPalette(byte[] indexes, Jp2Palette palette, int column, int precision)
    {
        var entries = palette.Entries;
        var depth = palette.ColumnBits[column];
        var mapped = new byte[indexes.Length];
        for (int i = 0; i < indexes.Length; i++)
        {
            // Indexes are unsigned regardless of the component's declared signedness.
            var entry = precision == 8 ? indexes[i] : (int)Math.Round(indexes[i] * ((1 << precision) - 1) / 255.0);
            // Indexes outside the palette map to 0.
            long value = (uint)entry < entries.Length ? entries[entry][column] : 0;
            // The values are the low bits of each entry; scale them onto a byte.
            mapped[i] = (byte)(depth == 8 ? value : value * 255 / ((1L << depth) - 1));
        }
        return mapped;
    }

    private static (List<byte[]> Colour, byte[]? Alpha) ColourAndAlpha(Jp2Header? header, List<byte[]> channels)
    {
        byte[]? alpha = null;
        var colour = new List<byte[]>();
        var definitions = header?.ChannelDefinitions;
        if (definitions is not null && definitions.Length > 0)
        {
            // Colour channels are sorted by association 1, 2, 3 and so on. Unassociated channels
            // follow at UnassociatedColourOrder + channel, keeping their own order.
            var byAssociation = new SortedDictionary<int, byte[]>();
            // An alpha channel may be declared more than once, for instance
            // once as premultiplied and once straight; the first declaration is used.
            foreach (var (channel, type, association) in definitions)
            {
                if (channel >= channels.Count)
                    continue;
                if (type is ChannelOpacity or ChannelPremultipliedOpacity)
                {
                    alpha ??= channels[channel];
                    continue;
                }
                if (type != ChannelColour)
                    continue;
                byAssociation[association is AssociationImage or AssociationNone ? UnassociatedColourOrder + channel : association] = channels[channel];
            }
            colour.AddRange(byAssociation.Values);
            // If the definitions name no colour channel, the first channel is used as gray.
            if (colour.Count == 0 && channels.Count > 0)
                colour.Add(channels[0]);
        }
        else
        {
            colour.AddRange(channels);
        }
        // The expected colour count comes from the enumerated space, then from the ICC profile.
        // Failing both, it is 4, 3 or 1 depending on how many channels there are.
        int expected = header?.EnumeratedColourSpace switch
        {
            EnumeratedGray => 1,
            EnumeratedSrgb or EnumeratedSycc or EnumeratedRommRgb => 3,
            EnumeratedCmyk => 4,
            _ => header?.IccComponents ?? 0,
        };
        if (expected == 0)
            expected = colour.Count >= 4 ? 4 : colour.Count >= 3 ? 3 : 1;
        if (colour.Count > expected)
        {
            // A surplus channel becomes alpha only when there are no channel definitions and
            // exactly one channel is extra. All other extras are dropped.
            alpha ??= header?.ChannelDefinitions is null && colour.Count == expected + 1 ? colour[expected] : null;
            colour.RemoveRange(expected, colour.Count - expected);
        }
        if (colour.Count == 2) // gray with alpha leaves two channels
        {
            alpha ??= colour[1];
            colour.RemoveAt(1);
        }
        return (colour, alpha);
    }

    /// <summary>Expands a component to the full image grid.</summary>
    private byte[] Upsample(int c, int width, int height)
    {
        var plane = _planes[c];
        var component = _components[c];
        // A plane already at output size is returned itself rather than copied.
        if (plane.Width == width && plane.Height == height)
            return plane.Samples;
        Charge((long)width * height);
        var output = new byte[width * height];
        int pw = plane.Width;
        int ph = plane.Height;
        if (pw <= 0 || ph <= 0)
            return output;
        var samples = plane.Samples;
        var columns = new int[width];
        // Nearest sample: output column x reads plane column floor((imageX0 + x) / subsampling) -
        // plane.X0, clamped into the plane. The column map is built once and reused for every row.
        for (int x = 0; x < width; x++)
            columns[x] = Math.Clamp((_imageX0 + x) / component.SubsamplingX - plane.X0, 0, pw - 1);
        for (int y = 0; y < height; y++)
        {
            int row = Math.Clamp((_imageY0 + y) / component.SubsamplingY - plane.Y0, 0, ph - 1) * pw;
            int at = y * width;
            for (int x = 0; x < width; x++)
                output[at + x] = samples[row + columns[x]];
        }
        return output;
    }

    private static void YccToRgb(byte[] y, byte[] cb, byte[] cr)
    {
        for (int i = 0; i < y.Length; i++)
        {
            float yi = y[i];
            // Chroma is centred by subtracting SignedDepth (128). Clamp8 then rounds and limits
            // each result to 0..LargestPrecincts.
            float cbi = cb[i] - SignedDepth;
            float cri = cr[i] - SignedDepth;
            y[i] = Clamp8(yi + 1.402f * cri);
            cb[i] = Clamp8(yi - 0.344136f * cbi - 0.714136f * cri);
            cr[i] = Clamp8(yi + 1.772f * cbi);
        }
    }

    private static byte Clamp8(float v) => v <= 0 ? (byte)0 : v >= LargestPrecincts ? (byte)LargestPrecincts : (byte)(v + 0.5f);
    // Packet decoding.

    private const int OrderLrcp = 0;
    private const int OrderRlcp = 1;
    private const int OrderRpcl = 2;
    private const int OrderPcrl = 3;
    private const int StartOfPacketLength = 6;
    /// <summary>
    /// These limits end a packet instead of letting a corrupt header read on without bound.
    /// </summary>
    private const int MaxZeroBitPlanes = 64;
    private const int MaxLengthBits = 32;
    private const int MaxSegmentLengthBits = 31;

    /// <summary>
    /// resolutions is the largest resolution count over all components. ReadPacketsOf skips
    /// resolutions a component does not have.
    /// </summary>
    private void ReadPackets(TileData tile, GeneralCodingStyle general, TileComponent[] components, byte[] body, byte[]? packedHeaders)
    {
        int resolutions = 0;
        foreach (var component in components)
            resolutions = Math.Max(resolutions, component.Style.Levels + 1);
        // The tile's POC changes replace the main header's entirely.
        var changes = tile.Parameters.ProgressionChanges.Count > 0
            ? tile.Parameters.ProgressionChanges
            : _main.ProgressionChanges;
        var packets = new TilePackets(body, packedHeaders);
        // A change that runs out of data stops all packet reading for the tile, and code blocks
        // keep what they have received.
        foreach (var change in changes)
        {
            if (!ReadProgression(packets, tile, general, components, change, resolutions))
                return;
        }
        // The standard progression covers whatever no POC marker declared, so
        // that a partially declared change list is not a reason to stop short.
        ReadProgression(packets, tile, general, components, new ProgressionChange(
            0, 0, general.Layers, resolutions, components.Length, general.Progression), resolutions);
    }

    private bool ReadProgression(
        TilePackets packets, TileData tile, GeneralCodingStyle general,
        TileComponent[] components, ProgressionChange change, int resolutions)
    {
        // Each bound is clipped to what the tile has. Packets already read are skipped through
        // NextLayer.
        int endLayer = Math.Min(change.EndLayer, general.Layers);
        int endResolution = Math.Min(change.EndResolution, resolutions);
        int endComponent = Math.Min(change.EndComponent, components.Length);
        switch (change.Order)
        {
            case OrderLrcp:
                for (int layer = 0; layer < endLayer; layer++)
                    for (int resolution = change.FirstResolution; resolution < endResolution; resolution++)
                        for (int component = change.FirstComponent; component < endComponent; component++)
                            if (!ReadPacketsOf(packets, general, components[component], resolution, layer))
                                return false;
                return true;
            case OrderRlcp:
                for (int resolution = change.FirstResolution; resolution < endResolution; resolution++)
                    for (int layer = 0; layer < endLayer; layer++)
                        for (int component = change.FirstComponent; component < endComponent; component++)
                            if (!ReadPacketsOf(packets, general, components[component], resolution, layer))
                                return false;
                return true;
            default:
                // Positions are built once per tile and reused by every positional change.
                packets.Positions ??= PrecinctPositions(tile, components);
                var order = new List<PrecinctRef>();
                foreach (var position in packets.Positions)
                {
                    if (position.Component >= change.FirstComponent
                        && position.Component < endComponent
                        && position.Resolution >= change.FirstResolution
                        && position.Resolution < endResolution)
                        order.Add(position);
                }
                // Each precinct then has all its remaining layers up to endLayer read together.
                order.Sort(PositionalOrder(change.Order));
                foreach (var position in order)
                {
                    var resolution = components[position.Component].Resolutions[position.Resolution];
                    for (int layer = resolution.NextLayer[position.Precinct]; layer < endLayer; layer++)
                        if (!ReadPacket(packets, general, resolution, position.Precinct, layer))
                            return false;
                }
                return true;
        }
    }

    /// <summary>
    /// The precinct order of a positional progression: resolution first for
    /// RPCL, position first for PCRL, and component first otherwise.
    /// </summary>
    private static Comparison<PrecinctRef> PositionalOrder(int order) => order switch
    {
        OrderRpcl => (a, b) => Compare(
            a.Resolution, b.Resolution, a.Y, b.Y, a.X, b.X, a.Component, b.Component),
        OrderPcrl => (a, b) => Compare(
            a.Y, b.Y, a.X, b.X, a.Component, b.Component, a.Resolution, b.Resolution),
        _ => (a, b) => Compare(
            a.Component, b.Component, a.Y, b.Y, a.X, b.X, a.Resolution, b.Resolution),
    };

    /// <summary>
    /// Lexicographic over four keys: the first unequal pair decides.
    /// </summary>
    private static int Compare(long a0, long b0, long a1, long b1, long a2, long b2, long a3, long b3) =>
        a0 != b0 ? a0.CompareTo(b0)
        : a1 != b1 ? a1.CompareTo(b1)
        : a2 != b2 ? a2.CompareTo(b2)
        : a3.CompareTo(b3);

    /// <summary>Every precinct of a tile, with its position in the reference grid.</summary>
    private List<PrecinctRef> PrecinctPositions(TileData tile, TileComponent[] components)
    {
        var (x0, y0, x1, y1) = TileArea(tile.Index);
        var positions = new List<PrecinctRef>();
        for (int c = 0; c < components.Length; c++)
        {
            var component = components[c];
            var imageComponent = _components[c];
            int levels = component.Style.Levels;
            for (int r = 0; r <= levels; r++)
            {
                var resolution = component.Resolutions[r];
                // Scales resolution coordinates back to the reference grid: subsampling times
                // 2^(levels - r).
                long sx = (long)imageComponent.SubsamplingX << (levels - r);
                long sy = (long)imageComponent.SubsamplingY << (levels - r);
                for (int py = 0; py < resolution.PrecinctsDown; py++)
                {
                    long gy = Math.Max(resolution.Y0, (long)(resolution.PrecinctY0 + py) << resolution.PrecinctHeightLog2);
                    // A precinct whose start is aligned to its size is placed at that start on the
                    // reference grid. The first precinct, cut by the resolution's edge, is placed
                    // at the tile's origin instead.
                    long cy = (gy & ((1L << resolution.PrecinctHeightLog2) - 1)) == 0 ? gy * sy : y0;
                    for (int px = 0; px < resolution.PrecinctsAcross; px++)
                    {
                        long gx = Math.Max(resolution.X0, (long)(resolution.PrecinctX0 + px) << resolution.PrecinctWidthLog2);
                        long cx = (gx & ((1L << resolution.PrecinctWidthLog2) - 1)) == 0 ? gx * sx : x0;
                        positions.Add(new PrecinctRef(c, r, py * resolution.PrecinctsAcross + px, cx, cy));
                    }
                }
            }
        }
        return positions;
    }

    /// <summary>
    /// Resolutions above this component's Levels have no packets.
    /// </summary>
    private bool ReadPacketsOf(TilePackets packets, GeneralCodingStyle general, TileComponent tc, int r, int layer)
    {
        if (r > tc.Style.Levels)
            return true;
        var resolution = tc.Resolutions[r];
        int precincts = resolution.PrecinctsAcross * resolution.PrecinctsDown;
        for (int precinct = 0; precinct < precincts; precinct++)
        {
            // A precinct whose NextLayer has passed this layer was covered by an earlier change
            // and is skipped.
            if (resolution.NextLayer[precinct] == layer && !ReadPacket(packets, general, resolution, precinct, layer))
                return false;
        }
        return true;
    }

    /// <summary>Reads one packet; returns <c>false</c> when the code stream ends mid-packet.</summary>
    private bool ReadPacket(
        TilePackets packets, GeneralCodingStyle general, Resolution res, int precinct, int layer)
    {
        // NextLayer keeps each precinct's packets in layer order and reads each packet once. It
        // advances before reading, so a packet that fails is not retried.
        if (res.NextLayer[precinct] != layer)
            return true;
        res.NextLayer[precinct] = layer + 1;
        var body = packets.Body;
        var header = packets.Header;
        // An SOP marker segment found at the body position is skipped as six bytes; its absence is
        // tolerated.
        if (general.StartOfPacketMarkers
            && packets.BodyPosition + StartOfPacketLength <= body.Length
            && IsMarkerAt(body, packets.BodyPosition, StartOfPacket))
            packets.BodyPosition += StartOfPacketLength;
        if (packets.HeadersPacked)
        {
            // With packed headers, running out of header bytes ends the tile's packets; otherwise
            // running out of body bytes does.
            if (header.Position >= header.End)
                return false;
        }
        else
        {
            if (packets.BodyPosition >= body.Length)
                return false;
            header.Reset(body, packets.BodyPosition, body.Length);
        }
        var included = packets.Included;
        included.Clear();
        // A first header bit of zero marks an empty packet, with no contributions and no body
        // bytes.
        if (header.Bit() != 0)
        {
            foreach (var part in res.Precincts[precinct])
                if (!ReadContributions(header, part, layer, res.CodeBlockStyle, included))
                    return false;
        }
        // The header ends on a byte boundary. Overrunning the available header bytes abandons the
        // tile's remaining packets.
        header.Align();
        if (header.Overrun)
            return false;
        if (general.EndOfPacketHeaderMarkers)
            header.SkipMarker(EndOfPacketHeader);
        // For headers in the body, the packet's data begins right after the header bytes.
        if (!packets.HeadersPacked)
            packets.BodyPosition = header.Position;
        // Body bytes follow in the order the blocks appeared in the header.
        return ReadPacketBody(packets, included);
    }

    private static bool IsMarkerAt(byte[] data, int at, int marker)
        => data[at] == marker >> 8 && data[at + 1] == (marker & LargestPrecincts);


    // Per-block contributions of one packet.

    private static bool ReadContributions(
        PacketReader header, BandPrecinct part, int layer, int blockStyle, List<(CodeBlock Block, int Bytes)> included)
    {
        for (int i = 0; i < part.Blocks.Length; i++)
        {
            var block = part.Blocks[i];
            // A block already included needs one bit per packet. A new block is resolved through
            // the inclusion tag tree at threshold layer + 1.
            bool nowIncluded = block.Included
                ? header.Bit() != 0
                : part.Inclusion.Decode(i, layer + 1, header);
            if (header.Overrun)
                return false;
            if (!nowIncluded)
                continue;
            // The zero bit-planes are decoded once, on first inclusion, and kept for the block's
            // lifetime.
            if (!block.Included)
            {
                if (!ReadZeroBitPlanes(header, part, i))
                    return false;
                block.ZeroBitPlanes = part.ZeroBitPlanes.Value(i);
                block.Included = true;
            }
            int passes = ReadPassCount(header);
            // Each 1 bit adds one to LengthBits, up to MaxLengthBits.
            while (header.Bit() != 0)
            {
                if (++block.LengthBits > MaxLengthBits || header.Overrun)
                    return false;
            }
            if (!ReadSegmentLengths(header, block, passes, blockStyle, out int bytes))
                return false;
            included.Add((block, bytes));
        }
        return true;
    }

    private static bool ReadZeroBitPlanes(PacketReader header, BandPrecinct part, int i)
    {
        // Thresholds rise one at a time until the tag tree resolves the leaf, so a value of 5
        // takes thresholds 1 to 6, up to MaxZeroBitPlanes.
        int threshold = 1;
        while (!part.ZeroBitPlanes.Decode(i, threshold, header))
        {
            if (header.Overrun || ++threshold > MaxZeroBitPlanes)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Segments a code block's passes into codeword segments: one for all passes
    /// in normal coding, one per pass under termination on every pass, and
    /// alternating arithmetic and raw ones under bypass.  Returns the number of
    /// coded bytes in this packet.
    /// </summary>
    private static bool ReadSegmentLengths(
        PacketReader header, CodeBlock block, int passes, int blockStyle, out int bytes)
    {
        bytes = 0;
        while (passes > 0)
        {
            var segments = block.Segments;
            // A new segment starts when there is none or the last one is full. Its capacity comes
            // from MaxPasses and the block's passes so far.
            if (segments.Count == 0 || segments[^1].Passes >= segments[^1].MaxPasses)
                segments.Add(new CodewordSegment(MaxPasses(blockStyle, segments.Count, block.Passes)));
            var segment = segments[^1];
            int count = Math.Min(passes, segment.MaxPasses - segment.Passes);
            // Each length takes LengthBits + floor(log2(passes in it)) bits; with LengthBits 3 and
            // 5 passes, that is 5 bits.
            int bits = block.LengthBits + Log2(count);
            if (bits > MaxSegmentLengthBits)
                return false;
            int length = header.Bits(bits);
            // Passes and lengths add up across packets, so one segment may be filled over several
            // layers.
            segment.Passes += count;
            block.Passes += count;
            passes -= count;
            bytes += length;
            segment.Length += length;
        }
        return true;
    }

    private static bool ReadPacketBody(TilePackets packets, List<(CodeBlock Block, int Bytes)> included)
    {
        var body = packets.Body;
        foreach (var (block, length) in included)
        {
            // The bytes the body still holds, never negative.
            int available = Math.Max(0, Math.Min(length, body.Length - packets.BodyPosition));
            if (block.DataLength + available > block.Data.Length)
            {
                // Data grows to at least double its size, or to the needed size plus two. The
                // growth is charged to PdfFile before the resize.
                int size = Math.Max(block.Data.Length * 2, block.DataLength + available + 2);
                PdfFile.ChargeDecoded(size - block.Data.Length);
                Array.Resize(ref block.Data, size);
            }
            Buffer.BlockCopy(body, packets.BodyPosition, block.Data, block.DataLength, available);
            block.DataLength += available;
            packets.BodyPosition += available;
            if (available >= length)
                continue;
            // The code stream ran out: the last contribution is short by the
            // missing bytes, which always end its final segment.
            int missing = length - available;
            // The shortfall is taken off the block's segments from the last one backwards, so the
            // recorded lengths match the bytes actually held. Returning false then ends the tile's
            // packet reading.
            for (int s = block.Segments.Count - 1; s >= 0 && missing > 0; s--)
            {
                int cut = Math.Min(missing, block.Segments[s].Length);
                block.Segments[s].Length -= cut;
                missing -= cut;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Terminating every pass gives each segment one pass. Under bypass the first segment holds 10
    /// passes, then raw segments alternate two passes and one: 10 passes before gives 2, 12 gives
    /// 1, 13 gives 2. Otherwise a segment has no limit.
    /// </summary>
    private static int MaxPasses(int blockStyle, int segment, int passesBefore)
    {
        if ((blockStyle & CodeBlockTerminateAll) != 0)
            return 1;
        if ((blockStyle & CodeBlockBypass) != 0)
        {
            // The raw part of the block starts with the fifth bit-plane's
            // significance-propagation pass; from there, the raw significance and
            // refinement passes share a segment and each cleanup pass has its own.
            if (segment == 0)
                return ArithmeticPassesBeforeBypass;
            if (passesBefore >= ArithmeticPassesBeforeBypass)
                return (passesBefore - ArithmeticPassesBeforeBypass) % 3 == 0 ? 2 : 1;
            return ArithmeticPassesBeforeBypass - passesBefore;
        }
        return int.MaxValue;
    }

    /// <summary>
    /// 0 means one pass and 10 means two. 11 plus two bits other than 11 gives 3 to 5. Then five
    /// bits other than all ones give 6 to 36, and seven bits give 37 to 164.
    /// </summary>
    private static int ReadPassCount(PacketReader header)
    {
        if (header.Bit() == 0)
            return 1;
        if (header.Bit() == 0)
            return 2;
        int two = header.Bits(2);
        if (two != 3)
            return 3 + two;
        int five = header.Bits(5);
        if (five != 31)
            return 6 + five;
        return 37 + header.Bits(7);
    }

    /// <summary>
    /// Floor of log2 for positive values: Log2(5) is 2 and Log2(1) is 0.
    /// </summary>
    private static int Log2(int v)
    {
        int log = 0;
        while (v > 1)
        {
            v >>= 1;
            log++;
        }
        return log;
    }
}
