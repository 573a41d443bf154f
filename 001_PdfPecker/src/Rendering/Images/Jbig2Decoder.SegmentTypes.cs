/*
 * Declares the segment-level types: the region information block, the page flags, segment type
 * numbers, the Segment record for one segment's data, and SegmentReader, a big-endian cursor. A
 * Segment's reader starts at the segment's first data byte but spans the whole buffer, so only
 * explicit comparisons with End keep reads inside one segment. U16 and U32 give 0 past the end of
 * the buffer, while U8 and PeekU8 index it directly.
 */
namespace PdfPecker.Rendering.Images;

internal sealed partial class Jbig2Decoder
{
    /// <summary>
    /// Member order matches the two-bit field values: 0 bottom-left, 1 top-left, 2 bottom-right, 3
    /// top-right.
    /// </summary>
    enum ReferenceCorner { BottomLeft, TopLeft, BottomRight, TopRight }
    readonly record struct RegionInfo(int W, int H, int X, int Y, CombinationOperator Op)
    {
        /// <summary>
        /// Sizes above int.MaxValue clamp to it, so an unknown height of 0xffffffff arrives as
        /// int.MaxValue; the operator is the low three bits of the flags byte, or 0 when that byte
        /// lies past the buffer.
        /// </summary>
        public static RegionInfo Read(ref SegmentReader reader)
            => new((int)Math.Min(reader.U32(), int.MaxValue), (int)Math.Min(reader.U32(), int.MaxValue),
                reader.S32(), reader.S32(), (CombinationOperator)(reader.U8OrZero() & 7));
    }
    readonly record struct PageInfoFlags(int Bits)
    {
        /// <summary>
        /// Bit 2 of the page flags.
        /// </summary>
        public int DefaultPixel => (Bits >> 2) & 1;
    }

    enum SegmentType
    {
        SymbolDictionary = 0,
        IntermediateTextRegion = 4,
        ImmediateTextRegion = 6,
        ImmediateLosslessTextRegion = 7,
        PatternDictionary = 16,
        IntermediateHalftoneRegion = 20,
        ImmediateHalftoneRegion = 22,
        ImmediateLosslessHalftoneRegion = 23,
        IntermediateGenericRegion = 36,
        ImmediateGenericRegion = 38,
        ImmediateLosslessGenericRegion = 39,
        IntermediateRefinementRegion = 40,
        ImmediateRefinementRegion = 42,
        ImmediateLosslessRefinementRegion = 43,
        PageInformation = 48,
        EndOfPage = 49,
        EndOfStripe = 50,
        EndOfFile = 51,
        Profiles = 52,
        Tables = 53,
        Extension = 62,
    }

    sealed record Segment(int Number, SegmentType Type, int Page, int[] Refs, byte[] Data, int Start, int End)
    {
        /// <summary>
        /// Start and End bound the data half-open: Start is the first byte, End one past the last.
        /// </summary>
        public int Length => End - Start;
        public bool IsIntermediateRegion => Type is SegmentType.IntermediateTextRegion or SegmentType.IntermediateHalftoneRegion
            or SegmentType.IntermediateGenericRegion or SegmentType.IntermediateRefinementRegion;

        public SegmentReader Reader() => new(Data, Start);
    }

    ref struct SegmentReader(ReadOnlySpan<byte> data, int position)
    {
        readonly ReadOnlySpan<byte> _data = data;
        public int Position { readonly get; private set; } = position;
        public readonly int Remaining => _data.Length - Position;

        /// <summary>
        /// Not checked against the end; later reads deal with a position past it.
        /// </summary>
        public void Skip(int count) => Position += count;
        /// <summary>The next byte without taking it, for reading fields that share it.</summary>
        public readonly int PeekU8() => _data[Position];
        public byte U8() => _data[Position++];
        /// <summary>One byte, or zero past the end.</summary>
        public byte U8OrZero()
        {
            var r = Position < _data.Length ? _data[Position] : (byte)0;
            Position++;
            return r;
        }
        public sbyte S8() => (sbyte)U8();
        /// <summary>
        /// Reads as 0 at or past the given end and advances either way.
        /// </summary>
        public sbyte S8Before(int end)
        {
            sbyte r = Position < end ? (sbyte)_data[Position] : (sbyte)0;
            Position++;
            return r;
        }
        public int U16()
        {
            // Needs both bytes in the buffer, otherwise 0.
            var r = Position + 1 < _data.Length ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_data[Position..]) : 0;
            Position += 2;
            return r;
        }
        public uint U32()
        {
            // Reading past the end gives 0.
            var r = U32At(Position);
            Position += 4;
            return r;
        }
        public int S32() => (int)U32();
        /// <summary>
        /// Reads at any offset without moving the position.
        /// </summary>
        public readonly uint U32At(int at)
            => at + 3 < _data.Length ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(_data[at..]) : 0;
    }
}
