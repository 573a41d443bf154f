using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

internal sealed partial class Jbig2Decoder
{
    /// <summary>The Huffman tables a symbol dictionary's height class decoding reads off.</summary>
    sealed record SymbolDictionaryTables(HuffTable Height, HuffTable Width, HuffTable BitmapSize, HuffTable Aggregate);

    /// <summary>The decoder state a dictionary hands to each of its own height classes.</summary>
    sealed record SymbolDictionary(Segment Segment, SymbolDictionaryFlags Flags, sbyte[] At,
        sbyte[] RefinementAt, int NewCount, List<Bitmap> Input, SymbolDictionaryTables? Tables, int CodeLength)
    {
        /// <summary>
        /// Imported symbols head the list, so the new count is the list size less the input.
        /// </summary>
        public int DecodedCount(List<Bitmap> symbols) => symbols.Count - Input.Count;
    }

    /// <summary>Section 7.4.2.1.1: symbol dictionary flags.</summary>
    readonly record struct SymbolDictionaryFlags(int Bits)
    {
        public bool Huffman => (Bits & 1) != 0;
        public bool RefinementAggregation => (Bits & 2) != 0;
        public int HeightTable => (Bits >> 2) & 3;
        public int WidthTable => (Bits >> 4) & 3;
        public int BitmapSizeTable => (Bits >> 6) & 1;
        public int AggregateTable => (Bits >> 7) & 1;
        public int Template => (Bits >> 10) & 3;
        public int RefinementTemplate => (Bits >> 12) & 1;
        /// <summary>
        /// Only Huffman coding without refinement holds a height class in one collective bitmap.
        /// </summary>
        public bool CollectiveBitmaps => Huffman && !RefinementAggregation;
    }

    /// <summary>6.4.5's text region fields, parsed once and threaded through, since symbol instance decoding uses most of them.</summary>
    sealed record TextRegion
    {
        public required int Width { get; init; }
        public required int Height { get; init; }
        public required int Instances { get; init; }
        public required List<Bitmap> Symbols { get; init; }
        public required SymbolCoder Coder { get; init; }
        public bool Refine { get; init; }
        public int LogStrips { get; init; }
        public ReferenceCorner Corner { get; init; }
        public bool Transposed { get; init; }
        public CombinationOperator Op { get; init; }
        public int DefaultPixel { get; init; }
        public int DsOffset { get; init; }
        public int RefinementTemplate { get; init; }
        public sbyte[] RefinementAt { get; init; } = new sbyte[4];
        public int CodeLength { get; init; }
        public TextRegionTables? Tables { get; init; }
        public HuffTable? SymbolCodes { get; init; }
    }

    /// <summary>The FS..RSIZE tables a Huffman-coded text region reads off, each picked out of the custom tables or the
    /// standard set.</summary>
    sealed record TextRegionTables(
        HuffTable FirstS, HuffTable DeltaS, HuffTable DeltaT, HuffTable RefinementWidth, HuffTable RefinementHeight, HuffTable RefinementX,
        HuffTable RefinementY, HuffTable RefinementSize);

    /// <summary>Section 7.4.3.1.1: text region segment flags.</summary>
    readonly record struct TextRegionFlags(int Bits)
    {
        public bool Huffman => (Bits & 1) != 0;
        public bool Refine => (Bits & 2) != 0;
        public int LogStrips => (Bits >> 2) & 3;
        public ReferenceCorner Corner => (ReferenceCorner)((Bits >> 4) & 3);
        public bool Transposed => (Bits & 0x40) != 0;
        public CombinationOperator Op => (CombinationOperator)((Bits >> 7) & 3);
        public int DefaultPixel => (Bits >> 9) & 1;
        /// <summary>
        /// A 5-bit two's-complement field: 17 reads as -15.
        /// </summary>
        public int DsOffset => ((Bits >> 10) & 0x1f) < 16 ? (Bits >> 10) & 0x1f : ((Bits >> 10) & 0x1f) - 32;
        public int RefinementTemplate => (Bits >> 15) & 1;
    }

    /// <summary>The table selectors for FS, DS, DT, RDW, RDH, RDX, RDY and RSIZE.</summary>
    readonly record struct TextHuffmanFlags(int Bits)
    {
        public int FirstS => Bits & 3;
        public int DeltaS => (Bits >> 2) & 3;
        public int DeltaT => (Bits >> 4) & 3;
        public int RefinementWidth => (Bits >> 6) & 3;
        public int RefinementHeight => (Bits >> 8) & 3;
        public int RefinementX => (Bits >> 10) & 3;
        public int RefinementY => (Bits >> 12) & 3;
        public int RefinementSize => (Bits >> 14) & 1;
    }

    /// <summary>
    /// Coder state shared by every symbol-decoding routine, so decoding a dictionary and decoding text out of it follow
    /// the same paths: integers come off the arithmetic contexts or off the Huffman tables, whichever the segment uses.
    /// </summary>
    sealed class SymbolCoder
    {
        public SymbolCoder(MqDecoder mq) => Mq = mq;
        public SymbolCoder(BitReader bits)
        {
            Bits = bits;
            // In Huffman mode Mq is never set; every use first checks Bits.
            Mq = null!;
        }
        public MqDecoder Mq { get; }
        public BitReader? Bits { get; }
        public bool Huffman => Bits is not null;
        public ArithmeticContexts Contexts { get; } = new();
        public bool TryDecodeInt(IntContext context, HuffTable? table, out int value)
            => Huffman ? table!.Decode(Bits!, out value) : context.TryDecode(Mq, out value);
        public int DecodeInt(IntContext context, HuffTable? table)
        {
            // An out-of-band result is read as 0 where the caller has no use for it.
            _ = TryDecodeInt(context, table, out var v);
            return v;
        }
        public void CheckData() => Jbig2Decoder.CheckData(Mq, Bits);
    }
}
