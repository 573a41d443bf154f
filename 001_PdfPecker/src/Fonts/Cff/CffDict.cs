using System.Buffers.Binary;
using System.Collections.Generic;

namespace PdfPecker.Fonts.Cff;

/// <summary>Parsing a CFF DICT into its operators, and writing one back. A DICT is a run of number operands each followed by the byte naming the operator that takes them, so reading one means remembering the running operands until an operator arrives.</summary>
internal static class CffDict {
    /// <summary>An escaped operator <c>12 x</c> is keyed as <c>1200 + x</c>.</summary>
    public const int Escape = 100 * 12;

    /// <summary>CFF2's own operators.</summary>
    private const int VsindexOperator = 22, BlendOperator = 23;

    /// <summary>The escape byte and the byte that starts a five-byte integer.</summary>
    private const byte EscapeByte = 12, LongIntByte = 29;

    /// <summary>Every operator of a CFF dictionary keyed by its number, with its operands in the order written.</summary>
    public static Dictionary<int, double[]> Parse(byte[] d, int start, int end)
        => Parse(d, start, end, false, null);

    /// <summary>What CFF2 dictionaries need. A blend is folded into its default values with the region scalars of the current <c>vsindex</c>, which is tracked as the dictionary is read.</summary>
    public static Dictionary<int, double[]> ParseCff2(byte[] d, int start, int end, VariationStore? store)
        => Parse(d, start, end, true, store);

    /// <summary>One walk for both formats; blend and vsindex are only recognised in CFF2, and reserved bytes are only an error there.</summary>
    private static Dictionary<int, double[]> Parse(byte[] d, int start, int end, bool cff2, VariationStore? store) {
        Dictionary<int, double[]> r = new();
        List<double> operands = new();
        int vsindex = 0;
        var reader = new CffDictReader(d, start, end, cff2);
        while (reader.Next()) {
            switch (reader.Kind) {
                case CffDictToken.Operand:
                    operands.Add(reader.Operand);
                    break;
                case CffDictToken.Reserved:
                    if (cff2) throw new FormatException("Bad CFF2 DICT.");
                    break;
                default:
                    int op = reader.Operator;
                    // A blend leaves its folded values on the stack for the next operator, so it
                    // is never stored as an entry.
                    if (cff2 && op == BlendOperator) {
                        ResolveBlend(operands, store, vsindex);
                    } else {
                        // Only the last operand sets vsindex, and vsindex with no operands leaves
                        // it at 0.
                        if (cff2 && op == VsindexOperator && operands.Count > 0)
                            vsindex = (int)operands[^1];
                        // A repeated operator overwrites its earlier entry, so the last one wins.
                        r[op] = operands.ToArray();
                        operands.Clear();
                    }
                    break;
            }
        }
        return r;
    }

    /// <summary>CFF2's blend: the last operand is the count n of default values, followed by each value's deltas per region; every default gets its deltas weighted by the region scalars, and the deltas are removed.</summary>
    private static void ResolveBlend(List<double> operands, VariationStore? store, int vsindex) {
        int n = (int)operands[^1];
        // With no store the weight list is empty and each default value stays as it is.
        float[] weights = store?.RegionScalars(vsindex) ?? [];
        operands.RemoveAt(operands.Count - 1);
        // Each of the n defaults has one delta per region. For n=2 and 3 regions, the block is 2+6
        // = 8 operands and ends at the top of the stack.
        int first = operands.Count - n * (weights.Length + 1);
        // A count larger than the stack can hold would index before the list start, so it is
        // rejected here.
        if (first < 0) throw new FormatException("Bad blend in a CFF2 DICT.");
        for (int j = 0; j < n; j++)
            for (int k = 0; k < weights.Length; k++)
                operands[first + j] += operands[first + n + j * weights.Length + k] * weights[k];
        // Operands below the blend block are left in place and become operands of the next
        // operator.
        operands.RemoveRange(first + n, operands.Count - first - n);
    }

    public static void WriteInt32(List<byte> o, int v) {
        o.Add(LongIntByte);
        // This always writes five bytes, even for small values, so a value can be patched in place
        // without changing the DICT length.
        o.Add((byte)(v >> 24)); o.Add((byte)(v >> 16)); o.Add((byte)(v >> 8)); o.Add((byte)v);
    }

    public static void WriteOperator(List<byte> o, int op) {
        // This reverses the keying, so 1207 is written as the bytes 12 and 7.
        if (op >= Escape) { o.Add(EscapeByte); o.Add((byte)(op - Escape)); }
        else o.Add((byte)op);
    }
}
