/*
 * Defines the data types the JBIG2 decoder passes between its stages. These are a byte-per-pixel
 * bitmap with clipped reads and composition, flag-word views that pull fields out of segment
 * headers, Huffman tables built from line descriptions, a bit reader over Huffman-coded data, and
 * the arithmetic integer decoder with its context arrays. Each Bitmap charges its size to the
 * file's decoded-data budget when it is constructed. Huffman integers come from HuffTable.Decode
 * reading a BitReader, and arithmetic integers come from IntContext.TryDecode over an MqDecoder;
 * in both, a false return marks the out-of-band value.
 */
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

internal sealed partial class Jbig2Decoder
{
    /// <summary>1 pixel per byte; 1 means black, which is also what the MQ decoder produces.</summary>
    internal sealed class Bitmap
    {
        public readonly int W, H;
        public readonly byte[] P;
        public Bitmap(int w, int h)
        {
            // The cap is checked in long arithmetic before anything is allocated, so a width and
            // height whose product would overflow int are rejected instead of wrapping, and w * h
            // below always fits.
            if (w < 0 || h < 0 || (long)w * h > 100_000_000)
                throw new InvalidDataException("JBIG2 bitmap too large.");
            W = w;
            H = h;
            // Every bitmap is charged to the file's budget of decoded data.
            PdfFile.ChargeDecoded((long)w * h + 32);
            P = new byte[w * h];
        }
        /// <summary>
        /// Casting to uint turns negative coordinates into huge values, so one comparison per axis
        /// rejects both sides; anything outside reads as 0, which is how the context builders see
        /// pixels beyond the edges.
        /// </summary>
        public int Get(int x, int y) => (uint)x >= (uint)W || (uint)y >= (uint)H ? 0 : P[y * W + x];
        /// <summary>
        /// Only ever sets pixels to 1: Fill(0) leaves the current contents, so it yields an all-0
        /// bitmap only on a freshly allocated one.
        /// </summary>
        public void Fill(int v)
        {
            if (v != 0)
                Array.Fill(P, (byte)1);
        }
        public void Compose(Bitmap src, int x, int y, CombinationOperator op)
        {
            // x0..w and y0..n are column and row bounds in source coordinates, clipped so the
            // destination stays inside this bitmap. Example: W=10, src.W=4, x=8 gives x0=0, w=2,
            // so source columns 0 and 1 land on 8 and 9; x=-3 gives x0=3, w=4, so only source
            // column 3 lands, on column 0. The long casts keep W - x from overflowing for extreme
            // x.
            var x0 = Math.Max(0, -x);
            var w = (int)Math.Min(src.W, W - (long)x);
            var y0 = Math.Max(0, -y);
            var n = (int)Math.Min(src.H, H - (long)y);
            for (var yy = y0; yy < n; yy++)
            {
                var s = yy * src.W;
                // t is where source column 0 of this row would land, so t + i is the destination
                // of source column i.
                var t = (yy + y) * W + x;
                for (var i = x0; i < w; i++)
                {
                    var d = P[t + i];
                    var v = src.P[s + i];
                    // Pixels are 0 or 1, so 1 - (d ^ v) is XNOR; any operator past Xnor, Replace
                    // included, takes the source pixel as it is.
                    P[t + i] = op switch
                    {
                        CombinationOperator.Or => (byte)(d | v),
                        CombinationOperator.And => (byte)(d & v),
                        CombinationOperator.Xor => (byte)(d ^ v),
                        CombinationOperator.Xnor => (byte)(1 - (d ^ v)),
                        _ => v,
                    };
                }
            }
        }
        public Bitmap Crop(int x, int y, int w, int h)
        {
            // Parts of the crop lying outside this bitmap read as 0 through Get, so a crop may
            // start at a negative offset or run past the edges.
            var r = new Bitmap(w, h);
            for (var yy = 0; yy < h; yy++)
                for (var i = 0; i < w; i++)
                    r.P[yy * w + i] = (byte)Get(x + i, y + yy);
            return r;
        }
    }

    readonly record struct Region(Bitmap Bitmap, RegionInfo Info);

    /// <summary>Section 7.4.6.2: generic region segment flags, with the decoder arguments those bits turn into.</summary>
    readonly record struct GenericRegionFlags(int Bits)
    {
        public bool Mmr => (Bits & 1) != 0;
        public int Template => (Bits >> 1) & 3;
        public bool TypicalPrediction => (Bits & 8) != 0;
        /// <summary>
        /// Bytes of adaptive-pixel offsets that follow the flags: eight (four x,y pairs) for
        /// template 0, two for templates 1 to 3, none for MMR.
        /// </summary>
        public int AdaptivePixelBytes => Mmr ? 0 : Template == 0 ? 8 : 2;
    }

    readonly record struct RefinementRegionFlags(int Bits)
    {
        public int Template => Bits & 1;
        public bool TypicalPrediction => (Bits & 2) != 0;
    }

    readonly record struct PatternDictionaryFlags(int Bits)
    {
        public bool Mmr => (Bits & 1) != 0;
        public int Template => (Bits >> 1) & 3;
    }

    readonly record struct HalftoneRegionFlags(int Bits)
    {
        public bool Mmr => (Bits & 1) != 0;
        public int Template => (Bits >> 1) & 3;
        public bool EnableSkip => (Bits & 8) != 0;
        public CombinationOperator Op => (CombinationOperator)((Bits >> 4) & 7);
        public int DefaultPixel => (Bits >> 7) & 1;
    }

    /// <summary>
    /// Origin and vector are fixed point with 8 fractional bits, and the shift applies to the whole
    /// sum because + binds tighter than &gt;&gt;. Example: X=0, VectorX=1024, VectorY=0 puts cell
    /// (mg 0, ng 3) at x = 3*1024 &gt;&gt; 8 = 12 and cell (1, 0) at y = 4.
    /// </summary>
    readonly record struct HalftoneGrid(int Width, int Height, int X, int Y, int VectorX, int VectorY)
    {
        /// <summary>Where pattern (mg, ng) lands in the halftone region, from the 8-bit fixed-point grid origin and vector.</summary>
        public (long X, long Y) CellPosition(int mg, int ng)
            => (X + mg * (long)VectorY + ng * (long)VectorX >> 8,
                Y + mg * (long)VectorX - ng * (long)VectorY >> 8);
    }

    /// <summary>
    /// One table line: values from RangeLow on, coded as a PrefixLength-bit prefix followed by
    /// RangeLength raw bits; a PrefixLength of 0 gives the line no code.
    /// </summary>
    readonly record struct HuffmanLine(int PrefixLength, int RangeLength, int RangeLow, HuffmanRange Kind = HuffmanRange.Normal);
    enum HuffmanRange : byte { Normal, Lower, Upper, OutOfBand }

    /// <summary>Section B.2: the runs of canonical codes, decoded bit by bit against the lengths in the stream.</summary>
    sealed class HuffTable
    {
        /// <summary>
        /// Keyed by code length and code value together, since the same number means different
        /// codes at different lengths (0 of length 1 is not 00 of length 2).
        /// </summary>
        readonly Dictionary<long, HuffmanLine> _byCode = [];
        readonly int _maxLen;
        public HuffTable(ReadOnlySpan<HuffmanLine> lines)
        {
            var max = 0;
            foreach (var l in lines)
                max = Math.Max(max, l.PrefixLength);
            // count[len] is how many lines have that prefix length; length-0 lines are left out so
            // they get no code.
            var count = new int[max + 2];
            foreach (var l in lines)
                if (l.PrefixLength > 0)
                    count[l.PrefixLength]++;
            var code = 0;
            for (var len = 1; len <= max; len++)
            {
                // Each length's first code is the previous length's first code plus that length's
                // count, shifted left one. Example lengths {1, 2, 3, 3}: length 1 gets 0, length 2
                // gets (0+1)<<1 = 10, length 3 gets (2+1)<<1 = 110 and then 111.
                code = (code + count[len - 1]) << 1;
                if (len == 1)
                    code = 0;
                var c = code;
                // Lines of equal length take consecutive codes in the order they are listed.
                foreach (var l in lines)
                    if (l.PrefixLength == len)
                        _byCode[Key(len, c++)] = l;
            }
            _maxLen = max;
        }
        static long Key(int length, int code) => ((long)length << 32) | (uint)code;

        /// <summary>
        /// Reads one bit at a time and probes after each, so a prefix-free table matches at exactly
        /// one length; after _maxLen bits without a match the code is rejected.
        /// </summary>
        public bool Decode(BitReader br, out int value)
        {
            var code = 0;
            for (var len = 1; len <= _maxLen; len++)
            {
                code = (code << 1) | br.ReadBit();
                if (_byCode.TryGetValue(Key(len, code), out var line))
                {
                    if (line.Kind == HuffmanRange.OutOfBand)
                    {
                        value = 0;
                        return false;
                    }
                    // Lower-range lines count down from RangeLow, all others up. The uint range
                    // bits promote the sum to long, and the clamp stops 32-bit ranges wrapping:
                    // table B.1's upper line at 65808 plus 0xffffffff becomes int.MaxValue.
                    var v = line.Kind == HuffmanRange.Lower
                        ? line.RangeLow - br.ReadBits(line.RangeLength)
                        : line.RangeLow + br.ReadBits(line.RangeLength);
                    value = (int)Math.Clamp(v, int.MinValue, int.MaxValue);
                    return true;
                }
            }
            throw new InvalidDataException("Bad JBIG2 Huffman code.");
        }
    }

    /// <summary>The referred custom tables, handed out in the order the table selectors ask for them.</summary>
    sealed class CustomTables(List<HuffTable> tables)
    {
        int _next;
        /// <summary>
        /// Each call consumes the next table, so tables must be selected in the order the segment
        /// lists its selector fields; running out throws.
        /// </summary>
        public HuffTable Next() => _next < tables.Count ? tables[_next++] : throw new InvalidDataException("Missing JBIG2 custom table.");
    }

    readonly record struct TableFlags(int Bits)
    {
        public bool HasOutOfBand => (Bits & 1) != 0;
        /// <summary>
        /// The stored field plus one, so three bits give widths 1 to 8.
        /// </summary>
        public int PrefixBits => ((Bits >> 1) & 7) + 1;
        public int RangeBits => ((Bits >> 4) & 7) + 1;
    }

    /// <summary>Bit reader for the Huffman-coded symbol streams; reads past the segment's data are zero.</summary>
    sealed class BitReader(byte[] data, int position, int end)
    {
        readonly byte[] _data = data;
        /// <summary>
        /// Index of the next bit in the current byte, counted from the most significant.
        /// </summary>
        int _bit;
        public int Position { get; set; } = position;
        public int End { get; } = Math.Min(end, data.Length);
        public bool AtEnd => Position >= End;
        public int ReadBit()
        {
            // Past End it returns 0 but still advances Position, which is how CheckData measures
            // how far a stream has overrun.
            var r = Position < End ? (_data[Position] >> (7 - _bit)) & 1 : 0;
            if (++_bit == 8)
            {
                _bit = 0;
                Position++;
            }
            return r;
        }
        /// <summary>
        /// Most significant bit first; with n above 32 only the last 32 bits read survive.
        /// </summary>
        public uint ReadBits(int n)
        {
            uint v = 0;
            for (var i = 0; i < n; i++)
                v = (v << 1) | (uint)ReadBit();
            return v;
        }
        /// <summary>
        /// Drops the rest of a partly read byte; at a byte boundary it does nothing.
        /// </summary>
        public void Align()
        {
            if (_bit != 0)
            {
                _bit = 0;
                Position++;
            }
        }
        /// <summary>
        /// Callers Align first, since the slice starts at the current byte. Negative sizes count as
        /// 0; the MqDecoder stops at both the declared size and End, while Position moves past the
        /// whole declared size even beyond End.
        /// </summary>
        public MqDecoder TakeArithmeticData(int size)
        {
            size = Math.Max(0, size);
            var mq = new MqDecoder(_data, Position, Math.Min(End, Position + size));
            Position += size;
            return mq;
        }
    }

    readonly record struct SegmentHeaderFlags(int Bits)
    {
        /// <summary>
        /// The low six bits are the segment type; bit 6 selects a four-byte page association
        /// instead of one byte.
        /// </summary>
        public SegmentType Type => (SegmentType)(Bits & 0x3f);
        public bool LargePageAssociation => (Bits & 0x40) != 0;
        public int PageAssociationSize => LargePageAssociation ? 4 : 1;
    }

    /// <summary>Arithmetic integer decoder, section A.2.</summary>
    sealed class IntContext
    {
        /// <summary>
        /// (bit count, offset) pairs: after the sign bit, each prefix bit of 1 moves on to the next
        /// range, up to the last. Example: prefix 1 then 0 picks (4, 4), so four more bits give
        /// values 4 to 19.
        /// </summary>
        static readonly (int, int)[] Ranges = [(2, 0), (4, 4), (6, 20), (8, 84), (12, 340), (32, 4436)];
        /// <summary>
        /// 512 contexts, because PREV never reaches 512.
        /// </summary>
        readonly byte[] _cx = new byte[512];
        public bool TryDecode(MqDecoder mq, out int value)
        {
            // PREV starts at 1 so its leading bit marks how many bits have been shifted in.
            var prev = 1;
            var s = DecodeBit(mq, ref prev);
            int i;
            for (i = 0; i < Ranges.Length - 1 && DecodeBit(mq, ref prev) != 0; i++) { }
            var v = DecodeBits(mq, ref prev, Ranges[i].Item1) + Ranges[i].Item2;
            // A negative zero is the out-of-band value.
            if (s == 1 && v == 0)
            {
                value = 0;
                return false;
            }
            value = (int)Math.Clamp(s == 1 ? -v : v, int.MinValue, int.MaxValue);
            return true;
        }
        int DecodeBit(MqDecoder mq, ref int prev)
        {
            var b = mq.Decode(_cx, prev);
            // PREV shifts in each decoded bit; once it reaches 256 it keeps only its low bits with
            // bit 8 forced on, staying within 256 to 511.
            prev = prev < MaxFill ? (prev << 1) | b : ((prev << 1) | b) & 511 | MaxFill;
            return b;
        }
        long DecodeBits(MqDecoder mq, ref int prev, int count)
        {
            long v = 0;
            for (var i = 0; i < count; i++)
                v = (v << 1) | DecodeBit(mq, ref prev);
            return v;
        }
    }

    sealed class ArithmeticContexts
    {
        public readonly IntContext Iadh = new(), Iadw = new(), Iaex = new(), Iaai = new(), Iadt = new(), Iafs = new(), Iads = new(),
            Iait = new(), Iari = new(), Iardw = new(), Iardh = new(), Iardx = new(), Iardy = new();
        /// <summary>
        /// Empty until the segment decoder sizes them for its template and symbol code length.
        /// </summary>
        public byte[] Iaid = [];
        public byte[] Gb = [];
        public byte[] Gr = [];
    }
}
