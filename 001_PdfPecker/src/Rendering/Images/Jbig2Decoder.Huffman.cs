/*
 * Builds the fifteen standard JBIG2 Huffman tables once, on first use, and reads custom tables and
 * text-region symbol code tables out of segment data. Every table is described as lines of low
 * value, prefix length and range length, and HuffTable assigns the codes from the prefix lengths
 * alone. SelectTable turns a selector field into a standard table or the next referred custom
 * table, so segments must select their tables in field order.
 */
using System.Runtime.InteropServices;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

internal sealed partial class Jbig2Decoder
{
    /// <summary>
    /// Index 0 stays null so Std(n) uses the spec's table numbers.
    /// </summary>
    static readonly Lazy<HuffTable[]> Standard = new(() =>
    {
        var tables = new HuffTable[16];
        tables[1] = Table([Line(0, 1, 4), Line(16, 2, 8), Line(272, 3, 16), Upper(65808, 3)]);
        tables[2] = Table([Line(0, 1, 0), Line(1, 2, 0), Line(2, 3, 0), Line(3, 4, 3), Line(11, 5, 6), Upper(75, 6), Oob(6)]);
        tables[3] = Table([Line(-256, 8, 8), Line(0, 1, 0), Line(1, 2, 0), Line(2, 3, 0), Line(3, 4, 3), Line(11, 5, 6),
            Lower(-257, 8), Upper(75, 7), Oob(6)]);
        tables[4] = Table([Line(1, 1, 0), Line(2, 2, 0), Line(3, 3, 0), Line(4, 4, 3), Line(12, 5, 6), Upper(76, 5)]);
        tables[5] = Table([Line(-255, 7, 8), Line(1, 1, 0), Line(2, 2, 0), Line(3, 3, 0), Line(4, 4, 3), Line(12, 5, 6),
            Lower(-256, 7), Upper(76, 6)]);
        tables[6] = Table([Line(-2048, 5, 10), Line(-1024, 4, 9), Line(-512, 4, 8), Line(-256, 4, 7), Line(-128, 5, 6),
            Line(-64, 5, 5), Line(-32, 4, 5), Line(0, 2, 7), Line(128, 3, 7), Line(256, 3, 8), Line(512, 4, 9),
            Line(1024, 4, 10), Lower(-2049, 6), Upper(2048, 6)]);
        tables[7] = Table([Line(-1024, 4, 9), Line(-512, 3, 8), Line(-256, 4, 7), Line(-128, 5, 6), Line(-64, 5, 5),
            Line(-32, 4, 5), Line(0, 4, 5), Line(32, 5, 5), Line(64, 5, 6), Line(128, 4, 7), Line(256, 3, 8),
            Line(512, 3, 9), Line(1024, 3, 10), Lower(-1025, 5), Upper(2048, 5)]);
        tables[8] = Table([Line(-15, 8, 3), Line(-7, 9, 1), Line(-5, 8, 1), Line(-3, 9, 0), Line(-2, 7, 0), Line(-1, 4, 0),
            Line(0, 2, 1), Line(2, 5, 0), Line(3, 6, 0), Line(4, 3, 4), Line(20, 6, 1), Line(22, 4, 4), Line(38, 4, 5),
            Line(70, 5, 6), Line(134, 5, 7), Line(262, 6, 7), Line(390, 7, 8), Line(646, 6, 10), Lower(-16, 9),
            Upper(1670, 9), Oob(2)]);
        tables[9] = Table([Line(-31, 8, 4), Line(-15, 9, 2), Line(-11, 8, 2), Line(-7, 9, 1), Line(-5, 7, 1), Line(-3, 4, 1),
            Line(-1, 3, 1), Line(1, 3, 1), Line(3, 5, 1), Line(5, 6, 1), Line(7, 3, 5), Line(39, 6, 2), Line(43, 4, 5),
            Line(75, 4, 6), Line(139, 5, 7), Line(267, 5, 8), Line(523, 6, 8), Line(779, 7, 9), Line(1291, 6, 11),
            Lower(-32, 9), Upper(3339, 9), Oob(2)]);
        tables[10] = Table([Line(-21, 7, 4), Line(-5, 8, 0), Line(-4, 7, 0), Line(-3, 5, 0), Line(-2, 2, 2), Line(2, 5, 0),
            Line(3, 6, 0), Line(4, 7, 0), Line(5, 8, 0), Line(6, 2, 6), Line(70, 5, 5), Line(102, 6, 5), Line(134, 6, 6),
            Line(198, 6, 7), Line(326, 6, 8), Line(582, 6, 9), Line(1094, 6, 10), Line(2118, 7, 11), Lower(-22, 8),
            Upper(4166, 8), Oob(2)]);
        tables[11] = Table([Line(1, 1, 0), Line(2, 2, 1), Line(4, 4, 0), Line(5, 4, 1), Line(7, 5, 1), Line(9, 5, 2),
            Line(13, 6, 2), Line(17, 7, 2), Line(21, 7, 3), Line(29, 7, 4), Line(45, 7, 5), Line(77, 7, 6), Upper(141, 7)]);
        tables[12] = Table([Line(1, 1, 0), Line(2, 2, 0), Line(3, 3, 1), Line(5, 5, 0), Line(6, 5, 1), Line(8, 6, 1),
            Line(10, 7, 0), Line(11, 7, 1), Line(13, 7, 2), Line(17, 7, 3), Line(25, 7, 4), Line(41, 8, 5), Upper(73, 8)]);
        tables[13] = Table([Line(1, 1, 0), Line(2, 3, 0), Line(3, 4, 0), Line(4, 5, 0), Line(5, 4, 1), Line(7, 3, 3),
            Line(15, 6, 1), Line(17, 6, 2), Line(21, 6, 3), Line(29, 6, 4), Line(45, 6, 5), Line(77, 7, 6), Upper(141, 7)]);
        tables[14] = Table([Line(-2, 3, 0), Line(-1, 3, 0), Line(0, 1, 0), Line(1, 3, 0), Line(2, 3, 0)]);
        tables[15] = Table([Line(-24, 7, 4), Line(-8, 6, 2), Line(-4, 5, 1), Line(-2, 4, 0), Line(-1, 3, 0), Line(0, 1, 0),
            Line(1, 3, 0), Line(2, 4, 0), Line(3, 5, 1), Line(5, 6, 2), Line(9, 7, 4), Lower(-25, 7), Upper(25, 7)]);
        return tables;
    });
    /// <summary>
    /// Arguments are low, prefix length, range length, while HuffmanLine takes the prefix length
    /// first.
    /// </summary>
    static HuffmanLine Line(int low, int prefixLength, int rangeLength) => new(prefixLength, rangeLength, low);
    /// <summary>
    /// Lower and upper lines take 32 raw bits; the lower one counts down from low.
    /// </summary>
    static HuffmanLine Lower(int low, int prefixLength) => new(prefixLength, 32, low, HuffmanRange.Lower);
    static HuffmanLine Upper(int low, int prefixLength) => new(prefixLength, 32, low, HuffmanRange.Upper);
    /// <summary>
    /// An out-of-band line has a prefix only and decodes to no value.
    /// </summary>
    static HuffmanLine Oob(int prefixLength) => new(prefixLength, 0, 0, HuffmanRange.OutOfBand);
    static HuffTable Table(params ReadOnlySpan<HuffmanLine> lines) => new(lines);
    /// <summary>Table B.1..B.15, 1-based as the spec numbers them.</summary>
    static HuffTable Std(int n) => Standard.Value[n];

    /// <summary>
    /// A selector below the list's length picks that standard table, any larger one the next custom
    /// table. Example: with (8, 9, 10), selector 1 gives B.9 and selector 3 a custom table.
    /// </summary>
    static HuffTable SelectTable(int selector, CustomTables custom, params ReadOnlySpan<int> standard)
        => selector < standard.Length ? Std(standard[selector]) : custom.Next();

    static HuffTable ReadTableSegment(Segment seg)
    {
        // Nine bytes: the flags byte plus the four-byte low and high bounds.
        if (seg.Length < TableSegmentHeaderLength)
            throw new InvalidDataException("Short JBIG2 table segment.");
        var r = seg.Reader();
        var flags = new TableFlags(r.U8());
        var low = r.S32();
        var high = r.S32();
        var bits = new BitReader(seg.Data, r.Position, seg.End);
        var lines = new List<HuffmanLine>();
        // Long so stepping past high cannot overflow.
        var lowRange = (long)low;
        while (lowRange < high)
        {
            // Ends a table whose range lengths never reach high, by line count or by running out
            // of data.
            if (lines.Count > MaxTableLines || bits.AtEnd)
                throw new InvalidDataException("Bad JBIG2 table segment.");
            var prefixLength = (int)bits.ReadBits(flags.PrefixBits);
            var rangeLength = (int)bits.ReadBits(flags.RangeBits);
            lines.Add(Line((int)lowRange, prefixLength, rangeLength));
            // Each line covers 2^rangeLength values. Example: low 0, high 10 with range lengths 3
            // and 1 gives lines for 0 to 7 and 8 to 9, then stops.
            lowRange += 1L << rangeLength;
        }
        // After the normal lines come the lower-range prefix (values below low), the upper-range
        // prefix (high and up) and, when flagged, the out-of-band prefix.
        lines.Add(Lower(low - 1, (int)bits.ReadBits(flags.PrefixBits)));
        lines.Add(Upper(high, (int)bits.ReadBits(flags.PrefixBits)));
        if (flags.HasOutOfBand)
            lines.Add(Oob((int)bits.ReadBits(flags.PrefixBits)));
        return new(CollectionsMarshal.AsSpan(lines));
    }

    /// <summary>7.4.3.1.7: the 35 run-length codes first (4 bits apiece), then the numSyms code lengths coded with them.</summary>
    static HuffTable ReadSymbolCodes(BitReader br, int numSyms)
    {
        if (numSyms > MaxInputSymbols)
            throw new InvalidDataException("Too many JBIG2 symbols.");
        var rlc = new HuffmanLine[RunCodeCount];
        // Values 0 to 34 each get a 4-bit prefix length and no range bits, so a decode returns the
        // run code itself.
        for (var i = 0; i < RunCodeCount; i++)
            rlc[i] = Line(i, (int)br.ReadBits(RunCodePrefixBits), 0);
        var rl = new HuffTable(rlc);
        var lengths = new int[numSyms];
        var i2 = 0;
        while (i2 < numSyms)
        {
            if (!rl.Decode(br, out var code))
                throw new InvalidDataException("Bad JBIG2 symbol code lengths.");
            // Codes below 32 are literal code lengths.
            if (code < RepeatPreviousCode)
            {
                lengths[i2++] = code;
                continue;
            }
            int value;
            int runLength;
            // Code 32 repeats the previous length 3 to 6 times, 33 writes 3 to 10 zeros, and any
            // higher code 11 to 138 zeros. Example: 33 followed by 010 writes five zeros.
            if (code == RepeatPreviousCode)
            {
                if (i2 == 0)
                    throw new InvalidDataException("Bad JBIG2 run code.");
                value = lengths[i2 - 1];
                runLength = 3 + (int)br.ReadBits(2);
            }
            else if (code == ShortZeroRunCode)
            {
                value = 0;
                runLength = 3 + (int)br.ReadBits(3);
            }
            else
            {
                value = 0;
                runLength = 11 + (int)br.ReadBits(7);
            }
            // A run that would pass the last symbol is cut short.
            for (var k = 0; k < runLength && i2 < numSyms; k++)
                lengths[i2++] = value;
        }
        // Symbol i gets a line decoding to i; symbols of length 0 get no code at all.
        var lines = new HuffmanLine[numSyms];
        for (var i = 0; i < numSyms; i++)
            lines[i] = Line(i, lengths[i], 0);
        return new(lines);
    }
}
