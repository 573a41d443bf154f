using System.Buffers;
using PdfPecker.Images;

namespace PdfPecker.Rendering.Parsing;

/// <summary>
/// Bit-level LZW decoder over a span, holding its left-to-right bit buffer; see
/// <see cref="Filters.Lzw"/>.
/// </summary>
internal ref struct LzwDecoder
{
    /// <summary>
    /// 12-bit codes give a 4096-entry table.
    /// </summary>
    private const int TableSize = 4096;
    private const int ClearCode = 256;
    private const int EndOfDataCode = 257;
    private const int FirstFreeCode = 258;
    private const int MinCodeLength = 9;
    private const int MaxCodeLength = 12;

    /// <summary>PDF LZW strings never exceed this many bytes, including the doubled KwKwK case.</summary>
    private const int MaxStringLength = 4097;
    /// <summary>
    /// A ref struct, because its table and stack spans live on the caller's stack frame in Decode.
    /// </summary>
    private SpanCursor input;
    private readonly bool earlyChange;
    private readonly Span<short> prefix;
    private readonly Span<byte> suffix;
    private readonly Span<ushort> lengths;
    private readonly Span<byte> stack;
    private int bitBuffer;
    private int bitCount;

    private LzwDecoder(ReadOnlySpan<byte> data, bool earlyChange,
        Span<short> prefix, Span<byte> suffix, Span<ushort> lengths, Span<byte> stack)
    {
        input = new SpanCursor(data);
        this.earlyChange = earlyChange;
        this.prefix = prefix;
        this.suffix = suffix;
        this.lengths = lengths;
        this.stack = stack;
        for (int code = 0; code < ClearCode; code++)
        {
            prefix[code] = -1;
            suffix[code] = (byte)code;
            lengths[code] = 1;
        }
    }

    public static byte[] Decode(ReadOnlySpan<byte> data, bool earlyChange, int limit, int initialCapacity)
    {
        // The tables are stack allocated, about 17 KB per call.
        Span<short> prefix = stackalloc short[TableSize];
        Span<byte> suffix = stackalloc byte[TableSize];
        Span<ushort> lengths = stackalloc ushort[TableSize];
        Span<byte> stack = stackalloc byte[MaxStringLength];
        var decoder = new LzwDecoder(data, earlyChange, prefix, suffix, lengths, stack);
        return decoder.Run(limit, initialCapacity);
    }

    private byte[] Run(int limit, int initialCapacity)
    {
        var output = new ArrayBufferWriter<byte>(initialCapacity);
        int nextCode = FirstFreeCode;
        int codeLength = MinCodeLength;
        int previous = -1;

        while (TryReadCode(codeLength, out int code))
        {
            if (code == ClearCode)
            {
                nextCode = FirstFreeCode;
                codeLength = MinCodeLength;
                previous = -1;
                // Clearing lengths to 0 lets WriteString tell unfilled entries apart; prefix and
                // suffix are rewritten before reuse.
                lengths.Slice(FirstFreeCode).Clear();
                continue;
            }
            if (code == EndOfDataCode)
                break;

            if (previous < 0)
            {
                // A first code after a clear must be a literal byte; anything else ends decoding.
                if (code >= ClearCode)
                    break;
                output.GetSpan(1)[0] = (byte)code;
                output.Advance(1);
                previous = code;
                continue;
            }

            // A code equal to nextCode is the KwKwK case: previous string plus its own first byte.
            bool known = code < nextCode;
            byte first = WriteString(output, known ? code : previous, appendFirst: !known);

            // Once the table is full, entries stop being added but decoding continues with 12-bit
            // codes.
            if (nextCode < TableSize)
            {
                prefix[nextCode] = (short)previous;
                suffix[nextCode] = first;
                // A zero length marks an unknown length and is passed on, sending such entries to
                // the link walk.
                lengths[nextCode] = lengths[previous] == 0 ? (ushort)0 : (ushort)(lengths[previous] + 1);
                nextCode++;
            }
            codeLength = GrownCodeLength(codeLength, nextCode);
            previous = code;

            // The cap is checked after each string, so output can pass the limit by at most one
            // string.
            if (output.WrittenCount > limit)
                break;
        }

        return output.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Writes the string of a table entry, followed by its first byte again when
    /// <paramref name="appendFirst"/> is set (LZW's KwKwK case). Entries with a known length
    /// are written in one pass from the end back; entries without one fall back to walking
    /// the prefix links.
    /// </summary>
    private readonly byte WriteString(ArrayBufferWriter<byte> output, int code, bool appendFirst)
    {
        int length = lengths[code];
        if (length == 0)
            return WriteStringByLinks(output, code, appendFirst);
        // One extra byte is reserved for the KwKwK append.
        Span<byte> target = output.GetSpan(length + 1);
        for (int index = length - 1; index >= 0; index--)
        {
            target[index] = suffix[code];
            code = prefix[code];
        }
        byte first = target[0];
        if (appendFirst)
            target[length++] = first;
        output.Advance(length);
        return first;
    }

    private readonly byte WriteStringByLinks(ArrayBufferWriter<byte> output, int code, bool appendFirst)
    {
        int count = stack.Length;
        // The count bound stops a prefix cycle from running past the stack.
        while (code >= 0 && stack.Length - count < MaxStringLength)
        {
            stack[--count] = suffix[code];
            code = prefix[code];
        }

        Span<byte> decoded = stack[count..];
        byte first = decoded[0];
        output.Write(decoded);
        if (appendFirst)
            output.Write(new ReadOnlySpan<byte>(in first));
        return first;
    }

    /// <summary>
    /// Grows the code length once the next code no longer fits; with early change, PDF
    /// grows it one code earlier.
    /// </summary>
    private readonly int GrownCodeLength(int codeLength, int nextCode)
    {
        // With early change, e.g. after nextCode reaches 511 the next code is read at 10 bits, one
        // code sooner than without.
        int boundary = nextCode + (earlyChange ? 1 : 0);
        return codeLength < MaxCodeLength && boundary >= (1 << codeLength) ? codeLength + 1 : codeLength;
    }

    /// <summary>
    /// Pulls the next MSB-first <paramref name="codeLength"/>-bit code from the byte span
    /// through the bit buffer. Returns false once the span is exhausted.
    /// </summary>
    private bool TryReadCode(int codeLength, out int code)
    {
        while (bitCount < codeLength && input.TryReadByte(out byte b))
        {
            // bitBuffer keeps at most 12+7 significant bits; the extra high bits are masked off
            // when the code is extracted.
            bitBuffer = (bitBuffer << 8) | b;
            bitCount += 8;
        }
        if (bitCount < codeLength)
        {
            code = 0;
            return false;
        }
        code = (bitBuffer >> (bitCount - codeLength)) & ((1 << codeLength) - 1);
        bitCount -= codeLength;
        return true;
    }
}
