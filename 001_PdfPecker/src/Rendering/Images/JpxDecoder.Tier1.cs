/*
 * Decodes tiles in the order their first parts were seen. For each tile, DecodeTile lays out
 * component and band geometry, reads all packets of the joined tile-part bodies into the code
 * blocks, then for each component runs tier-1 decoding into a reused buffer and the inverse
 * wavelet transform. Last come the optional inverse component transform and the write to the
 * planes. PacketReader reads headers from the body or from packed headers, and TagTree state
 * persists between packets. Each parallel worker owns a Tier1 whose scratch arrays are reused for
 * every block it decodes.
 */
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

internal sealed partial class JpxDecoder
{
    /// <summary>
    /// State shared by every packet of one tile. Body is the joined tile-part data and BodyPosition
    /// its next unread byte. With packed headers, Header runs once through all of them, so each
    /// packet continues where the last one stopped. Otherwise ReadPacket resets Header onto the
    /// body for every packet. Included is a scratch list that every packet reuses.
    /// </summary>
    private sealed class TilePackets
    {
        public TilePackets(byte[] body, byte[]? packedHeaders)
        {
            Body = body;
            HeadersPacked = packedHeaders is not null;
            if (packedHeaders is not null)
                Header.Reset(packedHeaders, 0, packedHeaders.Length);
        }

        public PacketReader Header { get; } = new();
        public byte[] Body { get; }
        public bool HeadersPacked { get; }
        public int BodyPosition;
        public List<(CodeBlock Block, int Bytes)> Included { get; } = [];

        /// <summary>Every precinct of the tile with its position; composed once per tile.</summary>
        public List<PrecinctRef>? Positions;
    }

    /// <summary>
    /// A tag tree: a small hierarchy that codes, a value at a leaf node at a
    /// time, the smallest value of each node above it.  Decoder state persists
    /// across packets, as the standard requires.
    /// </summary>
    private sealed class TagTree
    {
        private const int MaximumDepth = 40;
        private readonly int[] _value;
        private readonly int[] _low;
        private readonly int[] _parent;

        /// <summary>
        /// Levels halve, rounding up, until one node remains. For 5 by 3 leaves the levels are 5x3,
        /// 3x2, 2x1 and 1x1, 24 nodes in all. They are stored level after level with the leaves
        /// first, so leaf i is node i.
        /// </summary>
        public TagTree(int width, int height)
        {
            var levels = new List<(int Width, int Height)>();
            int nodes = 0;
            int w = width, h = height;
            while (true)
            {
                levels.Add((w, h));
                nodes += w * h;
                if (w <= 1 && h <= 1)
                    break;
                w = (w + 1) >> 1;
                h = (h + 1) >> 1;
            }
            _value = new int[nodes];
            _low = new int[nodes];
            _parent = new int[nodes];
            // int.MaxValue marks a value not yet decoded. Decode keeps reading bits for a node
            // until its value is set or the threshold is reached.
            Array.Fill(_value, int.MaxValue);
            int offset = 0;
            for (int level = 0; level < levels.Count; level++)
            {
                var (lw, lh) = levels[level];
                int next = offset + lw * lh;
                for (int y = 0; y < lh; y++)
                {
                    for (int x = 0; x < lw; x++)
                        _parent[offset + y * lw + x] =
                            level + 1 < levels.Count ? next + (y >> 1) * levels[level + 1].Width + (x >> 1) : -1;
                }
                offset = next;
            }
        }

        /// <summary>Decodes the leaf value, stopping as soon as the value reaches the threshold.</summary>
        public bool Decode(int leaf, int threshold, PacketReader header)
        {
            // The path is gathered from leaf to root and then decoded root first. Each level
            // halves, so any int-sized grid has at most 32 levels and fits in MaximumDepth.
            Span<int> path = stackalloc int[MaximumDepth];
            int depth = 0;
            for (int node = leaf; node >= 0 && depth < path.Length; node = _parent[node])
                path[depth++] = node;
            int low = 0;
            for (int i = depth - 1; i >= 0; i--)
            {
                int node = path[i];
                // A node's lower bound is never below its parent's. The parent's bound raises the
                // stored one, or else the stored one is carried down.
                if (low > _low[node])
                    _low[node] = low;
                else
                    low = _low[node];
                // A 0 bit raises the bound and a 1 bit fixes the value at it. Reading stops at the
                // threshold, so a later packet with a higher threshold resumes from the saved
                // bound.
                while (low < threshold && low < _value[node])
                {
                    if (header.Bit() != 0)
                        _value[node] = low;
                    else
                        low++;
                }
                _low[node] = low;
            }
            // True once the leaf's value is known and below the threshold. With threshold layer +
            // 1, this means the block first appears no later than this layer.
            return _value[leaf] < threshold;
        }

        public int Value(int leaf) => _value[leaf];
    }

    /// <summary>
    /// The bit reader for the packet headers: MSB first, and a byte with value FF
    /// stuffs its next byte's high bit.
    /// Bits past the end read as zero and set <see cref="Overrun"/>, which
    /// ends the packet.
    /// </summary>
    private sealed class PacketReader
    {
        private byte[] _data = [];
        public int Position { get; private set; }
        public int End { get; private set; }
        private int _current;
        private int _bitsLeft;
        private bool _afterFF;
        public bool Overrun { get; private set; }

        /// <summary>
        /// Refills a byte at a time, using only the low 7 bits of a byte that follows one equal to
        /// LargestPrecincts (255). Past End the byte reads as zero and Overrun stays set until
        /// Reset, while Position still advances, which ReadPacket's end checks rely on.
        /// </summary>
        public int Bit()
        {
            if (_bitsLeft == 0)
            {
                if (Position < End)
                    _current = _data[Position];
                else
                {
                    Overrun = true;
                    _current = 0;
                }
                Position++;
                _bitsLeft = _afterFF ? 7 : 8;
                _afterFF = _current == LargestPrecincts;
            }
            _bitsLeft--;
            return (_current >> _bitsLeft) & 1;
        }

        public int Bits(int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++)
                v = (v << 1) | Bit();
            return v;
        }

        /// <summary>Discards bits to the next byte; a FF ending the byte swallows its stuffed byte.</summary>
        public void Align()
        {
            // Drops the rest of the current byte. When that byte equalled LargestPrecincts, the
            // byte after it is skipped too, and ReadPacket then takes Position as the start of the
            // body data.
            _bitsLeft = 0;
            if (_afterFF)
                Position++;
            _afterFF = false;
        }

        /// <summary>Steps over a marker that is expected right here, if present.</summary>
        public void SkipMarker(int marker)
        {
            // The bounds check comes first so that a header ending at End never reads past it.
            if (Position + 2 <= End && IsMarkerAt(_data, Position, marker))
                Position += 2;
        }

        /// <summary>
        /// Clears bit state and Overrun together, so one reader serves every packet of a tile.
        /// </summary>
        public void Reset(byte[] data, int position, int end)
        {
            _data = data;
            Position = position;
            End = end;
            _bitsLeft = 0;
            _afterFF = false;
            Overrun = false;
        }
    }

    /// <summary>
    /// EBCOT tier-1 decoding of one code block: MQ decoding of the three pass
    /// types, bypass raw decoding when the code block's style asks for it, and
    /// reconstruction of magnitudes with partial plane information filled in.
    /// </summary>
    private sealed class Tier1
    {
        // Significance states of the neighbourhood, one bit each.
        private const int Sig = 0x01;
        /// <summary>
        /// Neg is the sample's own sign. Visit marks a sample already coded in this plane's
        /// significance pass and is cleared after cleanup. Refined is set after its first
        /// refinement bit. Each Nb bit marks a significant neighbour in that direction, and each
        /// Neg bit a negative one among the four direct neighbours.
        /// </summary>
        private const int Neg = 0x02;
        private const int Visit = 0x04;
        private const int Refined = 0x08;
        private const int NbW = 0x10;
        private const int NbE = 0x20;
        private const int NbN = 0x40;
        private const int NbS = 0x80;
        private const int NbNW = 0x100;
        private const int NbNE = 0x200;
        private const int NbSW = 0x400;
        private const int NbSE = 0x800;
        private const int NegW = 0x1000;
        private const int NegE = 0x2000;
        private const int NegN = 0x4000;
        private const int NegS = 0x8000;
        private const int NbAll = 0x0FF0;

        /// <summary>Causal vertically stripe contexts drop the neighbours below the stripe.</summary>
        private const int BelowMask = ~(NbSW | NbS | NbSE | NegS);

        // Context labels; magnitude refinement splits on whether it is the first refinement.
        private const int ContextCount = 19;
        private const int FirstRefinementContext = 14;
        private const int NeighborRefinementContext = 15;
        private const int LaterRefinementContext = 16;
        private const int RunLengthContext = 17;
        private const int UniformContext = 18;

        private const int PassSignificance = 0;
        private const int PassRefinement = 1;
        private const int PassCleanup = 2;

        /// <summary>
        /// _fw is the row stride of _flags, which is two wider and two taller than the block. The
        /// one-sample border lets neighbour updates go out without bounds checks. _vsc holds the
        /// causal style flag.
        /// </summary>
        private int _w;
        private int _h;
        private int _fw;
        private bool _vsc;

        /// <summary>By orientation (LL and LH, HL, HH), the zero-coding context of each neighbourhood of eight significance flags.</summary>
        private static readonly byte[][] ZcLut = BuildZc();

        /// <summary>
        /// Index n is the eight neighbour flags shifted down by four, the value the passes form as
        /// v &gt;&gt; 4 &amp; 0xFF. A context is then one lookup, with no counting while decoding.
        /// </summary>
        private static byte[][] BuildZc()
        {
            var luts = new byte[4][];
            for (int orient = 0; orient < 4; orient++)
            {
                var lut = luts[orient] = new byte[256];
                for (int n = 0; n < 256; n++)
                {
                    int f = n << 4;
                    int h = ((f & NbW) != 0 ? 1 : 0) + ((f & NbE) != 0 ? 1 : 0);
                    int v = ((f & NbN) != 0 ? 1 : 0) + ((f & NbS) != 0 ? 1 : 0);
                    int d = ((f & NbNW) != 0 ? 1 : 0) + ((f & NbNE) != 0 ? 1 : 0)
                            + ((f & NbSW) != 0 ? 1 : 0) + ((f & NbSE) != 0 ? 1 : 0);
                    lut[n] = (byte)ZcLabel(orient, h, v, d);
                }
            }
            return luts;
        }

        /// <summary>The context of the standard's zero-coding table: nine contexts, diagonals major for HH.</summary>
        private static int ZcLabel(int orient, int h, int v, int d)
        {
            // For LL with h = 1, v = 0 and d = 2 the label is 6. For HH with d = 2 and h + v = 0
            // it is also 6.
            if (orient == BandHH)
            {
                // The diagonal-major table.
                int hv = h + v;
                if (d >= 3)
                    return 8;
                if (d == 2)
                    return hv >= 1 ? 7 : 6;
                if (d == 1)
                {
                    if (hv >= 2)
                        return 5;
                    return hv == 1 ? 4 : 3;
                }
                if (hv >= 2)
                    return 2;
                return hv == 1 ? 1 : 0;
            }
            if (orient == BandHL)
                (h, v) = (v, h);
            if (h == 2)
                return 8;
            if (h == 1)
            {
                if (v >= 1)
                    return 7;
                return d >= 1 ? 6 : 5;
            }
            if (v == 2)
                return 4;
            if (v == 1)
                return 3;
            if (d >= 2)
                return 2;
            return d == 1 ? 1 : 0;
        }

        /// <summary>
        /// The sign context (9-13) and XOR bit for the sign's four neighbours,
        /// built once at start-up from the horizontal and vertical contributions.
        /// </summary>
        private static readonly byte[] SignLut = BuildSign();

        /// <summary>The significance flags of the four neighbours in each direction, with their sign bits.</summary>
        private static int SignIndex(int f) => (f >> 4 & 0x0F) | (f >> 8 & 0xF0);

        /// <summary>
        /// Bits 0-3 of the index are the significance of W, E, N and S, and bits 4-7 their signs,
        /// as SignIndex packs them. A significant neighbour adds +1, or -1 when negative, and each
        /// direction's sum is clamped to -1..1. A positive west and a negative north give h = 1, v
        /// = -1: context 11, no flip. h = -1, v = 0 gives context 12 with the bit flipped.
        /// </summary>
        private static byte[] BuildSign()
        {
            var lut = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                int Contribution(int sigBit, int negBit) =>
                    (i & sigBit) == 0 ? 0 : (i & negBit) == 0 ? 1 : -1;
                int h = Math.Clamp(Contribution(0x01, 0x10) + Contribution(0x02, 0x20), -1, 1);
                int v = Math.Clamp(Contribution(0x04, 0x40) + Contribution(0x08, 0x80), -1, 1);
                int context, bit;
                if (h == 1)
                {
                    (context, bit) = v == 1 ? (13, 0) : v == 0 ? (12, 0) : (11, 0);
                }
                else if (h == 0)
                {
                    (context, bit) = v == 0 ? (9, 0) : (10, v == -1 ? 1 : 0);
                }
                else
                {
                    (context, bit) = v == 1 ? (11, 1) : v == 0 ? (12, 1) : (13, 1);
                }
                // The context occupies the low five bits and the flip bit is bit 7, which
                // DecodeSign separates with & 0x1F and >> 7.
                lut[i] = (byte)(context | (bit << 7));
            }
            return lut;
        }

        // The initial states: 4 for context 0, 3 for run length, 46 for the
        // uniform context, all with a most probable symbol of zero.
        private void ResetContexts()
        {
            // Called once per code block and, under the reset style, after every pass. The states
            // are stored shifted left one place.
            Array.Clear(_cx);
            _cx[0] = 4 << 1;
            _cx[RunLengthContext] = 3 << 1;
            _cx[UniformContext] = 46 << 1;
        }

        /// <summary>
        /// Decodes the passes of a code block and writes signed coefficients to
        /// the destination grid; reversible bands with a unit step keep their
        /// integers, all others are scaled by the step size.
        /// </summary>
        public void Decode(
            CodeBlock cb, Band band, int numbps, int style, int roiShift, bool reversible,
            float[] dst, int stride)
        {
            _w = cb.X1 - cb.X0;
            _h = cb.Y1 - cb.Y0;
            if (_w <= 0 || _h <= 0)
                return;
            // Scratch arrays grow only when too small and otherwise are cleared over the area in
            // use, so one Tier1 serves many blocks. _lastBp is reallocated with _mag to keep the
            // two the same size.
            _fw = _w + 2;
            int flagsSize = _fw * (_h + 2);
            if (_flags.Length < flagsSize)
                _flags = new int[flagsSize];
            else
                Array.Clear(_flags, 0, flagsSize);
            int area = _w * _h;
            if (_mag.Length < area)
            {
                _mag = new int[area];
                _lastBp = new byte[area];
            }
            else
            {
                Array.Clear(_mag, 0, area);
                Array.Clear(_lastBp, 0, area);
            }
            _zc = ZcLut[band.Orientation];
            _vsc = (style & CodeBlockCausal) != 0;
            bool bypass = (style & CodeBlockBypass) != 0;
            bool reset = (style & CodeBlockReset) != 0;
            bool segmentSymbols = (style & CodeBlockSegmentSymbols) != 0;
            ResetContexts();
            // numbps is MaxBitPlanes + RoiShift - ZeroBitPlanes, which DecodeCodeBlocks limits to
            // 1..31. planes therefore starts between 0 and 30, and 1 << plane stays within int.
            int planes = numbps - 1; // the first decoded plane is the most significant
            // Coding opens with a cleanup pass on the top plane, then repeats significance,
            // refinement and cleanup one plane lower each time. p counts passes across all
            // segments.
            int pass = PassCleanup;
            int p = 0;
            var data = cb.Data;
            int pos = 0;
            foreach (var segment in cb.Segments)
            {
                int passes = segment.Passes;
                int bytes = segment.Length;
                int start = pos;
                pos += bytes;
                // A segment is raw only under bypass, only after the first
                // ArithmeticPassesBeforeBypass passes (a cleanup, then three passes on each of
                // three planes), and only when it opens with a significance or refinement pass.
                // Cleanup segments stay arithmetic.
                bool raw = bypass && p >= ArithmeticPassesBeforeBypass && pass != PassCleanup;
                if (raw)
                {
                    _raw = data;
                    _rawPos = start;
                    // Segments lie end to end in Data. The end is clamped to DataLength so that a
                    // segment never reads past the bytes actually received.
                    _rawEnd = Math.Min(start + bytes, cb.DataLength);
                    _rawBits = 0;
                    _rawCur = 0;
                }
                else
                {
                    _mq.Init(data, start, Math.Min(start + bytes, cb.DataLength));
                }
                // Passes stop when planes drops below zero. A segment that claims more passes than
                // there are planes left is cut short, and the outer loop ends too.
                for (int s = 0; s < passes && planes >= 0; s++)
                {
                    switch (pass)
                    {
                        case PassSignificance:
                            SignificancePass(planes, raw);
                            break;
                        case PassRefinement:
                            RefinementPass(planes, raw);
                            break;
                        default:
                            CleanupPass(planes);
                            // Four uniform-context symbols follow each cleanup pass under this
                            // style. They are decoded to keep the arithmetic decoder in step, and
                            // their values are ignored.
                            if (segmentSymbols)
                                for (int i = 0; i < 4; i++) _mq.Decode(_cx, UniformContext);
                            break;
                    }
                    if (reset)
                        ResetContexts();
                    if (pass == PassCleanup)
                    {
                        pass = PassSignificance;
                        planes--;
                    }
                    else
                        pass++;
                    p++;
                }
                if (planes < 0)
                    break;
            }
            // The block's position in the component buffer is its offset inside the band plus the
            // band's offset. That puts high-pass bands beside or below the low-pass part.
            int x0 = cb.X0 - band.X0 + band.OffsetX;
            int y0 = cb.Y0 - band.Y0 + band.OffsetY;
            float step = band.StepSize;
            bool scale = !reversible || step != 1;
            // A threshold of int.MaxValue turns region-of-interest handling off when the shift is
            // zero or too large to shift by.
            int threshold = roiShift > 0 && roiShift < 31 ? 1 << roiShift : int.MaxValue;
            for (int y = 0; y < _h; y++)
            {
                int fr = (y + 1) * _fw + 1;
                int row = (y0 + y) * stride + x0;
                int mr = y * _w;
                for (int x = 0; x < _w; x++)
                {
                    int m = _mag[mr + x];
                    if (m == 0)
                        continue;
                    // ROI membership is judged on the decoded magnitude before the midpoint is
                    // added. A magnitude at or above 2^roiShift is shifted down by roiShift.
                    bool roi = m >= threshold;
                    // A coefficient that stops before the last plane is reconstructed
                    // at the centre of the interval it is known to lie in.
                    int last = _lastBp[mr + x];
                    // Example: a sample made significant at plane 3 and never refined has m = 8
                    // and last = 3, so 4 is added, giving 12, the middle of [8, 16). last = 0
                    // means every plane was decoded, and nothing is added.
                    if (last > 0)
                        m += 1 << (last - 1);
                    if (roi)
                        m >>= roiShift;
                    float v = scale ? m * step : m;
                    dst[row + x] = (_flags[fr + x] & Neg) != 0 ? -v : v;
                }
            }
        }

        /// <summary>
        /// Bypass bits are read MSB first. After a byte equal to LargestPrecincts, a next byte
        /// above 0x8F is left unread and eight bits of LargestPrecincts are returned instead. A
        /// smaller next byte is consumed and gives seven bits. Past _rawEnd every byte reads as
        /// LargestPrecincts.
        /// </summary>
        private int RawBit()
        {
            if (_rawBits == 0)
            {
                if (_rawCur == LargestPrecincts)
                {
                    int next = _rawPos < _rawEnd ? _raw[_rawPos] : LargestPrecincts;
                    if (next > 0x8F)
                    {
                        _rawCur = LargestPrecincts;
                        _rawBits = 8;
                    }
                    else
                    {
                        _rawCur = next;
                        _rawPos++;
                        _rawBits = 7;
                    }
                }
                else
                {
                    _rawCur = _rawPos < _rawEnd ? _raw[_rawPos] : LargestPrecincts;
                    _rawPos++;
                    _rawBits = 8;
                }
            }
            _rawBits--;
            return (_rawCur >> _rawBits) & 1;
        }

        /// <summary>Vertically stripe causal contexts: the lowest row of each stripe sees no neighbours below it.</summary>
        private int View(int f, int y) => _vsc && (y & 3) == 3 ? f & BelowMask : f;

        private int DecodeSign(int f, bool raw)
        {
            if (raw)
                return RawBit();
            // The decoded bit XORed with the table's flip bit yields 1 for a negative sign.
            int x = SignLut[SignIndex(f)];
            return _mq.Decode(_cx, x & 0x1F) ^ (x >> 7);
        }

        // Sets the significance of a sample and spreads it to its neighbours,
        // so most passes test flags without touching the magnitudes.
        private void BecomeSignificant(int fi, int i, int y, int bp, bool raw)
        {
            // The sign is decoded before the sample's own flags change, so its context reflects
            // only the neighbours. Under causal style, the lowest row of a stripe ignores the row
            // below it.
            int neg = DecodeSign(View(_flags[fi], y), raw);
            var f = _flags;
            int fw = _fw;
            f[fi] |= Sig | (neg != 0 ? Neg : 0);
            // The magnitude starts as this plane's single bit, and _lastBp records the plane for
            // the midpoint added in reconstruction.
            _mag[i] = 1 << bp;
            _lastBp[i] = (byte)bp;
            // Direct neighbours learn both significance and sign, because their sign contexts need
            // it. Diagonal neighbours learn significance only, since only zero coding looks at
            // them. The padded border absorbs writes from edge samples.
            if (neg != 0)
            {
                f[fi - 1] |= NbE | NegE;
                f[fi + 1] |= NbW | NegW;
                f[fi - fw] |= NbS | NegS;
                f[fi + fw] |= NbN | NegN;
            }
            else
            {
                f[fi - 1] |= NbE;
                f[fi + 1] |= NbW;
                f[fi - fw] |= NbS;
                f[fi + fw] |= NbN;
            }
            f[fi - fw - 1] |= NbSE;
            f[fi - fw + 1] |= NbSW;
            f[fi + fw - 1] |= NbNE;
            f[fi + fw + 1] |= NbNW;
        }

        /// <summary>Decodes newly significant samples having a significant neighbour.</summary>
        private void SignificancePass(int bp, bool raw)
        {
            // Samples are visited in stripes four rows high, column by column within a stripe, and
            // top to bottom within a column. fi steps by _fw to move down one row.
            var f = _flags;
            var zc = _zc;
            for (int sy = 0; sy < _h; sy += 4)
            {
                int stripe = Math.Min(sy + 4, _h);
                for (int x = 0; x < _w; x++)
                {
                    int fi = (sy + 1) * _fw + x + 1;
                    for (int y = sy; y < stripe; y++, fi += _fw)
                    {
                        int v = f[fi];
                        if ((v & Sig) != 0)
                            continue;
                        // Only insignificant samples with at least one significant neighbour, as
                        // seen through View, are coded here. All others wait for cleanup.
                        v = View(v, y);
                        if ((v & NbAll) == 0)
                            continue;
                        if ((raw ? RawBit() : _mq.Decode(_cx, zc[v >> 4 & 0xFF])) != 0)
                            BecomeSignificant(fi, y * _w + x, y, bp, raw);
                        // Visit is set whether or not the sample became significant, so refinement
                        // skips it and cleanup does not code it a second time in this plane.
                        f[fi] |= Visit;
                    }
                }
            }
        }

        /// <summary>Decodes one refinement bit for each sample that was significant before this plane.</summary>
        private void RefinementPass(int bp, bool raw)
        {
            var f = _flags;
            for (int sy = 0; sy < _h; sy += 4)
            {
                int stripe = Math.Min(sy + 4, _h);
                for (int x = 0; x < _w; x++)
                {
                    int fi = (sy + 1) * _fw + x + 1;
                    for (int y = sy; y < stripe; y++, fi += _fw)
                    {
                        int v = f[fi];
                        // Only samples that are significant and were not coded in this plane's
                        // significance pass get a refinement bit.
                        if ((v & (Sig | Visit)) != Sig)
                            continue;
                        int bit;
                        if (raw)
                            bit = RawBit();
                        else
                        {
                            // A sample's first refinement uses context 14 or 15, depending on
                            // whether any neighbour is significant. Every later refinement uses
                            // 16.
                            int cx = (v & Refined) != 0 ? LaterRefinementContext
                                : (View(v, y) & NbAll) != 0 ? NeighborRefinementContext
                                : FirstRefinementContext;
                            bit = _mq.Decode(_cx, cx);
                        }
                        int i = y * _w + x;
                        if (bit != 0)
                            _mag[i] |= 1 << bp;
                        // _lastBp moves to this plane whether the bit is 0 or 1, so the midpoint
                        // added later shrinks with each refinement.
                        _lastBp[i] = (byte)bp;
                        f[fi] = v | Refined;
                    }
                }
            }
        }

        /// <summary>Decodes the significance of the remaining samples, with run-length coding over whole columns.</summary>
        private void CleanupPass(int bp)
        {
            var f = _flags;
            var zc = _zc;
            int fw = _fw;
            for (int sy = 0; sy < _h; sy += 4)
            {
                int stripe = Math.Min(sy + 4, _h);
                // Run-length mode needs a whole stripe of four rows. A shorter last stripe codes
                // each of its samples one by one.
                bool full = stripe - sy == 4;
                for (int x = 0; x < _w; x++)
                {
                    int fi = (sy + 1) * fw + x + 1;
                    int y = sy;
                    // A column enters run mode only when all four samples are insignificant,
                    // unvisited and without significant neighbours. The fourth row goes through
                    // View with y = 3, so causal style drops the neighbours below it.
                    if (full && ((f[fi] | f[fi + fw] | f[fi + 2 * fw] | View(f[fi + 3 * fw], 3))
                        & (NbAll | Sig | Visit)) == 0)
                    {
                        // A zero symbol means all four samples stay insignificant in this plane,
                        // and the column is finished.
                        if (_mq.Decode(_cx, RunLengthContext) == 0)
                            continue;
                        // Two uniform-context bits, high bit first, give the row (0-3) of the
                        // first significant sample. For bits 1 and 0 that is row 2, which becomes
                        // significant, and coding resumes at row 3.
                        int run = _mq.Decode(_cx, UniformContext) << 1;
                        run |= _mq.Decode(_cx, UniformContext);
                        int yy = sy + run;
                        BecomeSignificant(fi + run * fw, yy * _w + x, yy, bp, false);
                        y = yy + 1;
                    }
                    // The remaining rows of the column use ordinary zero coding, whose contexts
                    // now include any sample the run just made significant.
                    int fj = fi + (y - sy) * fw;
                    for (; y < stripe; y++, fj += fw)
                    {
                        int v = f[fj];
                        if ((v & (Sig | Visit)) != 0)
                            continue;
                        if (_mq.Decode(_cx, zc[View(v, y) >> 4 & 0xFF]) != 0)
                            BecomeSignificant(fj, y * _w + x, y, bp, false);
                    }
                }
            }
            // The visit bits are cleared at the end of each bit-plane.
            for (int y = 0; y < _h; y++)
            {
                int fj = (y + 1) * fw + 1;
                for (int x = 0; x < _w; x++)
                    f[fj + x] &= ~Visit;
            }
        }

        /// <summary>
        /// Per-block scratch: _flags is the padded flag grid, _mag holds unsigned magnitudes, and
        /// _lastBp the plane each sample was last coded in. The _raw fields are the bypass reader's
        /// position.
        /// </summary>
        private int[] _flags = [];
        private int[] _mag = [];
        private byte[] _lastBp = [];
        private readonly byte[] _cx = new byte[ContextCount];
        private readonly MqDecoder _mq = new();
        private byte[] _zc = ZcLut[0];
        private int _rawPos;
        private int _rawEnd;
        private int _rawBits;
        private int _rawCur;
        private byte[] _raw = [];
    }

    /// <summary>Decodes every tile; a damaged tile is skipped so that the others still show.</summary>
    private bool DecodeTiles()
    {
        // Without a main COD and QCD, no tile has defaults to fall back on, so nothing is decoded.
        if (_main.Style is null || _main.Quantization is null)
            return false;
        bool decoded = false;
        foreach (var tile in _tileOrder)
        {
            PdfFile.CheckCancel();
            try
            {
                DecodeTile(tile);
                decoded = true;
            }
            catch (Exception e) when (IsTileDamage(e))
            {
                // The tile's area keeps whatever the planes held.
            }
        }
        // True when at least one tile decoded. An image with no tiles also returns true, with its
        // planes left as allocated.
        return decoded || _tileOrder.Count == 0;
    }

    /// <summary>
    /// Index, argument and overflow exceptions, and InvalidDataException, count as damage to one
    /// tile. An InvalidDataException carrying OverBudget, or a message starting with "The page", is
    /// not caught and propagates out of DecodeTiles.
    /// </summary>
    private static bool IsTileDamage(Exception ex) =>
        ex is IndexOutOfRangeException or ArgumentException or OverflowException
        || ex is InvalidDataException
            && !ex.Message.StartsWith("The page", StringComparison.Ordinal)
            && !string.Equals(ex.Message, OverBudget, StringComparison.Ordinal);

    private void DecodeTile(TileData tile)
    {
        var (x0, y0, x1, y1) = TileArea(tile.Index);
        if (x1 <= x0 || y1 <= y0)
            return;
        // The tile's own COD, when present, supplies the transform, layer count and progression.
        var general = tile.Parameters.General ?? _main.General!;
        var components = LayOutComponents(tile, x0, y0, x1, y1);
        // Packets are read for all components before any block is decoded, because a progression
        // interleaves components in the body.
        ReadPackets(tile, general, components, JoinTileParts(tile), PackedHeaders(tile));
        for (int c = 0; c < components.Length; c++)
        {
            PdfFile.CheckCancel();
            var tc = components[c];
            // The buffer is cleared because tier-1 decoding writes only nonzero coefficients, and
            // blocks that were never decoded must read as zero.
            tc.Buffer = RentBuffer(c, tc.Width * tc.Height);
            DecodeCodeBlocks(tc);
            InverseDwt(tc);
        }
        // The inverse component transform needs the first three components on the same grid. With
        // differing subsampling it is skipped, and samples are stored as they are.
        if (general.ComponentTransform == FirstThreeComponents && components.Length >= 3
            && SameArea(components[0], components[1]) && SameArea(components[0], components[2]))
            InverseComponentTransform(components);
        for (int c = 0; c < components.Length; c++)
            StoreSamples(components[c], _components[c], _planes[c]);
    }

    /// <summary>The tile's rectangle of the reference grid, clipped to the image.</summary>
    private (int X0, int Y0, int X1, int Y1) TileArea(int index)
    {
        // Tiles are numbered row-major. Long arithmetic keeps the tile origin plus index times
        // size from overflowing before the result is clipped to the image.
        int px = index % TilesAcross;
        int py = index / TilesAcross;
        return (
            (int)Math.Max(_tileX0 + (long)px * _tileWidth, _imageX0),
            (int)Math.Max(_tileY0 + (long)py * _tileHeight, _imageY0),
            (int)Math.Min(_tileX0 + (long)(px + 1) * _tileWidth, _imageX1),
            (int)Math.Min(_tileY0 + (long)(py + 1) * _tileHeight, _imageY1));
    }

    /// <summary>The tile's components: rectangles, coding parameters and resolution geometry.</summary>
    private TileComponent[] LayOutComponents(TileData tile, int x0, int y0, int x1, int y1)
    {
        var parameters = tile.Parameters;
        var components = new TileComponent[_components.Length];
        for (int c = 0; c < components.Length; c++)
        {
            // The style is looked up from most to least specific: the tile's COC for this
            // component, the tile's COD, the main COC, then the main COD. Quantization follows the
            // same order with QCC and QCD.
            var style = parameters.ComponentStyles.GetValueOrDefault(c) ?? parameters.Style
                ?? _main.ComponentStyles.GetValueOrDefault(c) ?? _main.Style!;
            var quantization = parameters.ComponentQuantizations.GetValueOrDefault(c) ?? parameters.Quantization
                ?? _main.ComponentQuantizations.GetValueOrDefault(c) ?? _main.Quantization!;
            var component = _components[c];
            var tc = new TileComponent
            {
                X0 = CeilDiv(x0, component.SubsamplingX),
                X1 = CeilDiv(x1, component.SubsamplingX),
                Y0 = CeilDiv(y0, component.SubsamplingY),
                Y1 = CeilDiv(y1, component.SubsamplingY),
                Style = style,
                RoiShift = parameters.RoiShifts.TryGetValue(c, out int roi)
                    ? roi
                    : _main.RoiShifts.GetValueOrDefault(c),
            };
            // The coefficient cost is charged before BuildResolutions sizes any precinct or block
            // array, so an oversized tile throws before those arrays exist.
            Charge(CoefficientCost * tc.Width * tc.Height);
            BuildResolutions(tc, component, quantization);
            components[c] = tc;
        }
        return components;
    }

    private byte[] JoinTileParts(TileData tile)
    {
        int body = 0;
        foreach (var (start, end) in tile.Parts)
            body += Math.Max(0, end - start);
        var joined = new byte[body];
        int at = 0;
        foreach (var (start, end) in tile.Parts)
        {
            if (end <= start)
                continue;
            _data.AsSpan(start, end - start).CopyTo(joined.AsSpan(at));
            at += end - start;
        }
        return joined;
    }

    private static byte[]? PackedHeaders(TileData tile)
    {
        // Main packed headers take precedence over the tile's PPT segments. With neither, null
        // means the headers are read from the body.
        if (tile.MainPackedHeaders.Count > 0)
            return Concat(tile.MainPackedHeaders);
        return tile.PackedHeaders.Count > 0 ? Concat(tile.PackedHeaders) : null;
    }

    /// <summary>A coefficient buffer that keeps its storage between tiles.</summary>
    private float[] RentBuffer(int c, int size)
    {
        // _buffers grows to the component count on first use. A buffer is replaced only when it is
        // too small; otherwise only its first size entries are cleared.
        if (_buffers.Length <= c)
            Array.Resize(ref _buffers, _components.Length);
        var buffer = _buffers[c];
        if (buffer is null || buffer.Length < size)
            _buffers[c] = buffer = new float[size];
        else
            Array.Clear(buffer, 0, size);
        return buffer;
    }
    private float[][] _buffers = [];

    /// <summary>Decodes the code blocks of a component into its coefficient buffer, in parallel.</summary>
    private static void DecodeCodeBlocks(TileComponent tc)
    {
        // Jobs are collected serially so the parallel stage only reads shared structures. Code
        // blocks cover disjoint parts of tc.Buffer, so no two workers write the same entry.
        int style = tc.Style.CodeBlockStyle;
        var jobs = new List<(CodeBlock Block, Band Band, int Planes)>();
        foreach (var resolution in tc.Resolutions)
        {
            foreach (var precinct in resolution.Precincts)
            {
                foreach (var part in precinct)
                {
                    var band = resolution.Bands[part.Band];
                    foreach (var block in part.Blocks)
                    {
                        // A block with no passes or segments was never included in any packet and
                        // keeps its zeros.
                        if (block.Passes == 0 || block.Segments.Count == 0)
                            continue;
                        // For example, MaxBitPlanes 10, no ROI shift and 3 zero bit-planes give 7
                        // planes. Counts outside 1..31 are skipped, which keeps Tier1's shifts
                        // within int.
                        int planes = band.MaxBitPlanes + tc.RoiShift - block.ZeroBitPlanes;
                        if (planes > 0 && planes <= 31)
                            jobs.Add((block, band, planes));
                    }
                }
            }
        }
        int stride = tc.X1 - tc.X0;
        // Each worker builds its own Tier1. With fewer than 64 jobs, ParallelRange runs them all
        // on the calling thread.
        ParallelRange(jobs.Count, 64, () => new Tier1(), (i, tier1) =>
        {
            var (block, band, planes) = jobs[i];
            tier1.Decode(block, band, planes, style, tc.RoiShift, tc.Style.Reversible, tc.Buffer, stride);
        });
    }

    // JPEG 2000 code-block style.
    private const int CodeBlockBypass = 0x01;
    private const int CodeBlockReset = 0x02;
    private const int CodeBlockTerminateAll = 0x04;
    private const int CodeBlockCausal = 0x08;
    private const int CodeBlockSegmentSymbols = 0x20;

    /// <summary>The arithmetic coder codes the first four bit-planes; the fifth and later may be raw.</summary>
    private const int ArithmeticPassesBeforeBypass = 10;

    private const int BandLL = 0;
    private const int BandHL = 1;
    private const int BandLH = 2;
    private const int BandHH = 3;

    /// <summary>Whether two tile components cover the same area.</summary>
    private static bool SameArea(TileComponent a, TileComponent b)
        => a.X0 == b.X0 && a.X1 == b.X1 && a.Y0 == b.Y0 && a.Y1 == b.Y1;

    /// <summary>Builds the resolution levels and subbands of a tile component.</summary>
    private void BuildResolutions(TileComponent tc, ImageComponent component, Quantization quantization)
    {
        int levels = tc.Style.Levels;
        tc.Resolutions = new Resolution[levels + 1];
        for (int r = 0; r <= levels; r++)
        {
            var res = MakeResolution(tc, r);
            res.Bands = MakeBands(res, r, levels, component, quantization);
            MakePrecincts(res, r);
            tc.Resolutions[r] = res;
        }
    }

    private static Resolution MakeResolution(TileComponent tc, int r)
    {
        var style = tc.Style;
        // Resolution r is the tile component reduced by 2^(Levels - r), rounding up. X0 = 3 and X1
        // = 20 with Levels 2 and r = 1 span 2 to 10.
        int reduction = style.Levels - r;
        var res = new Resolution
        {
            X0 = CeilDivPow2(tc.X0, reduction),
            X1 = CeilDivPow2(tc.X1, reduction),
            Y0 = CeilDivPow2(tc.Y0, reduction),
            Y1 = CeilDivPow2(tc.Y1, reduction),
            PrecinctWidthLog2 = style.PrecinctWidthLog2[r],
            PrecinctHeightLog2 = style.PrecinctHeightLog2[r],
            CodeBlockStyle = style.CodeBlockStyle,
        };
        // Above resolution 0, band precincts are half the resolution's, so an exponent of 0 is
        // raised to 1 to keep band precincts at least one sample wide.
        if (r > 0 && res.PrecinctWidthLog2 == 0) res.PrecinctWidthLog2 = 1;
        if (r > 0 && res.PrecinctHeightLog2 == 0) res.PrecinctHeightLog2 = 1;
        // A code block may not exceed a band precinct, so its exponent is capped at the precinct
        // exponent, or one less above resolution 0.
        res.CodeBlockWidthLog2 = Math.Min(style.CodeBlockWidthLog2,
            r == 0 ? res.PrecinctWidthLog2 : res.PrecinctWidthLog2 - 1);
        res.CodeBlockHeightLog2 = Math.Min(style.CodeBlockHeightLog2,
            r == 0 ? res.PrecinctHeightLog2 : res.PrecinctHeightLog2 - 1);
        if (res.X1 > res.X0 && res.Y1 > res.Y0)
        {
            res.PrecinctX0 = res.X0 >> res.PrecinctWidthLog2;
            res.PrecinctY0 = res.Y0 >> res.PrecinctHeightLog2;
            res.PrecinctsAcross = CeilDivPow2(res.X1, res.PrecinctWidthLog2) - res.PrecinctX0;
            res.PrecinctsDown = CeilDivPow2(res.Y1, res.PrecinctHeightLog2) - res.PrecinctY0;
        }
        return res;
    }

    private static Band[] MakeBands(Resolution res, int r, int levels, ImageComponent component, Quantization q)
    {
        if (r == 0)
            return [MakeBand(BandLL, res.X0, res.Y0, res.X1, res.Y1, component, q, levels, 0)];
        // Low-pass bounds round up and high-pass bounds round down. For X0 = 3 and X1 = 10, low
        // spans 2 to 5 and high 1 to 5: three plus four columns for the resolution's seven.
        int nx0 = CeilDivPow2(res.X0, 1), nx1 = CeilDivPow2(res.X1, 1);
        int mx0 = res.X0 >> 1, mx1 = res.X1 >> 1;
        int ny0 = CeilDivPow2(res.Y0, 1), ny1 = CeilDivPow2(res.Y1, 1);
        int my0 = res.Y0 >> 1, my1 = res.Y1 >> 1;
        var bands = new Band[]
        {
            MakeBand(BandHL, mx0, ny0, mx1, ny1, component, q, levels, r),
            MakeBand(BandLH, nx0, my0, nx1, my1, component, q, levels, r),
            MakeBand(BandHH, mx0, my0, mx1, my1, component, q, levels, r),
        };
        // In the buffer the low part sits top-left, HL to its right by the low width, LH below by
        // the low height, and HH diagonally. InverseDwt interleaves from this layout.
        int shiftX = Math.Max(0, nx1 - nx0);
        int shiftY = Math.Max(0, ny1 - ny0);
        bands[0].OffsetX = shiftX;
        bands[1].OffsetY = shiftY;
        bands[2].OffsetX = shiftX;
        bands[2].OffsetY = shiftY;
        return bands;
    }

    private static Band MakeBand(
        int orientation, int x0, int y0, int x1, int y1, ImageComponent component,
        Quantization q, int levels, int r)
    {
        var band = new Band
        {
            Orientation = orientation,
            X0 = x0,
            Y0 = y0,
            X1 = Math.Max(x0, x1),
            Y1 = Math.Max(y0, y1),
        };
        int exponent;
        int mantissa;
        if (q.Style == ScalarDerived)
        {
            // Only the LL band's exponent and mantissa are coded; the rest follow by
            // lowering the exponent by one and keeping the mantissa for each finer resolution.
            int level = r == 0 ? levels : levels - r + 1;
            // With e0 = 10 and Levels 3, the exponent is 10 for resolutions 0 and 1, 9 for 2 and 8
            // for 3.
            exponent = (r == 0 ? FirstOrZero(q.Exponents) : FirstOrZero(q.Exponents) - levels + level);
            mantissa = FirstOrZero(q.Mantissas);
        }
        else
        {
            // Expounded values come LL first, then HL, LH and HH for each resolution, so r = 2 HH
            // is index 1 + 3 + 2 = 6. A short list reuses its last exponent with mantissa 0.
            int index = r == 0 ? 0 : 1 + 3 * (r - 1) + (orientation - 1);
            exponent = index < q.Exponents.Length
                ? q.Exponents[index]
                : (q.Exponents.Length == 0 ? 0 : q.Exponents[^1]);
            mantissa = index < q.Mantissas.Length ? q.Mantissas[index] : 0;
        }
        int gain = orientation switch { BandLL => 0, BandHH => 2, _ => 1 };
        band.MaxBitPlanes = Math.Clamp(q.GuardBits + exponent - 1, 0, 31);
        // Gain is 0 for LL, 1 for HL and LH, and 2 for HH. Precision 8, HH, exponent 10 and
        // mantissa 0 give 2^0 * 1 = 1.
        band.StepSize = q.Style == NoQuantization
            ? 1
            : (float)(Math.Pow(2, component.Precision + gain - exponent) * (1 + mantissa / 2048.0));
        return band;
    }

    private static int FirstOrZero(int[] values) => values.Length == 0 ? 0 : values[0];
}
