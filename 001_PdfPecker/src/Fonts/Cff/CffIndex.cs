using System.Buffers.Binary;

namespace PdfPecker.Fonts.Cff;

/// <summary>Reading and writing CFF's INDEX structure: a count, an offset size, one more offset than there are items, then the items.</summary>
internal readonly struct CffIndex {
    /// <summary>A CFF1 INDEX's two-byte count, CFF2's four-byte count, the offset size bounds and its field length.</summary>
    private const int CountSize = 2, Cff2CountSize = 4, MinOffsetSize = 1, MaxOffsetSize = 4, OffsetSizeFieldLength = 1;

    private readonly int[]? _offsets;

    private CffIndex(int[]? offsets, int start, int end, int dataStart) {
        _offsets = offsets;
        Start = start; End = end; DataStart = dataStart;
    }

    /// <summary>Where this INDEX begins in the font, so that it can be copied back unchanged.</summary>
    public int Start { get; }
    public int End { get; }

    /// <summary>Where the item data begins, after the count, the offset size field and the offsets.</summary>
    public int DataStart { get; }
    /// <summary>
    /// An empty INDEX holds a single offset, so its count is zero.
    /// </summary>
    public int Count => _offsets is null ? 0 : _offsets.Length - 1;

    /// <summary>An entry's absolute start and end in the font.</summary>
    public (int Start, int End) Range(int i) => (_offsets![i], _offsets[i + 1]);

    /// <summary>As <see cref="Range"/>, refusing offsets that run backwards or outside the data area.</summary>
    public (int Start, int End) CheckedRange(int i) {
        int start = _offsets![i], end = _offsets[i + 1];
        // These checks matter for CFF1, whose offsets are only bounded by the last offset.
        if (start < DataStart || end < start || end > End)
            throw new FormatException("Damaged CFF INDEX.");
        return (start, end);
    }

    /// <summary>One item's bytes.</summary>
    public ReadOnlySpan<byte> Item(byte[] data, int i) {
        var (start, end) = CheckedRange(i);
        return data.AsSpan(start, end - start);
    }

    /// <summary>Every byte this INDEX occupies in the data, for writing back verbatim.</summary>
    public byte[] Raw(byte[] data) => data.AsSpan(Start, End - Start).ToArray();

    /// <summary>Reads a CFF1 INDEX at <paramref name="pos"/> and moves past it, refusing an invalid offset size or an end outside the data.</summary>
    public static CffIndex Read(byte[] data, ref int pos) {
        int start = pos;
        int count = (data[pos] << 8) | data[pos + 1]; pos += CountSize;
        // An empty CFF1 INDEX is just its two count bytes and has no offset size.
        if (count == 0) return Empty(start, pos);
        int offSize = data[pos++];
        if (offSize is < MinOffsetSize or > MaxOffsetSize) throw new FormatException("Damaged CFF INDEX.");
        // The items follow the count+1 offsets of offSize bytes.
        int dataStart = pos + (count + 1) * offSize;
        var offsets = new int[count + 1];
        for (int i = 0; i <= count; i++)
            // The offsets are one-based from the byte before the data; they are stored absolute.
            offsets[i] = dataStart - 1 + (int)ReadOffset(data, pos + i * offSize, offSize);
        pos = offsets[count];
        // The end is the last offset, which a corrupt font may push past the data.
        if (pos > data.Length || pos < dataStart) throw new FormatException("Damaged CFF INDEX.");
        return new CffIndex(offsets, start, pos, dataStart);
    }

    /// <summary>The same INDEX with CFF2's four-byte count, checking every offset against the data.</summary>
    public static CffIndex ReadCff2(byte[] data, ref int pos) {
        int start = pos;
        if (pos < 0 || pos + Cff2CountSize > data.Length) throw new FormatException("Bad CFF2 INDEX.");
        uint count = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos)); pos += Cff2CountSize;
        if (count == 0) return Empty(start, pos);
        int offSize = data[pos++];
        // The check is done in long because count+1 times offSize can overflow int for a four-byte
        // count.
        if (offSize is < MinOffsetSize or > MaxOffsetSize || pos + ((long)count + 1) * offSize > data.Length)
            throw new FormatException("Bad CFF2 INDEX.");
        int dataStart = pos + ((int)count + 1) * offSize;
        // A count near uint.MaxValue was already refused above, since it cannot fit the data.
        var offsets = new int[count + 1];
        for (int i = 0; i <= count; i++) {
            long at = dataStart - 1 + ReadOffset(data, pos + i * offSize, offSize);
            // Offsets must rise and stay inside the data, so Range is sound for CFF2 without
            // CheckedRange.
            if (at > data.Length || (i > 0 && at < offsets[i - 1])) throw new FormatException("Bad CFF2 INDEX offset.");
            offsets[i] = (int)at;
        }
        pos = offsets[count];
        return new CffIndex(offsets, start, pos, dataStart);
    }

    /// <summary>Writes the items as a CFF1 INDEX with the smallest offset size that fits.</summary>
    /// <param name="items">The items to write; none gives an empty INDEX</param>
    public static byte[] Write(IReadOnlyList<byte[]> items) {
        if (items.Count == 0) return [0, 0];
        // The largest offset the data needs, since offsets are one-based.
        long totalBytes = 1;
        foreach (byte[] i in items) totalBytes += i.Length;
        // For example, 300 bytes of items give a last offset of 301, which needs a two-byte offset
        // size.
        int offSize = totalBytes <= 0xFF ? MinOffsetSize : totalBytes <= 0xFFFF ? CountSize : totalBytes <= 0xFFFFFF ? 3 : MaxOffsetSize;
        int headerLength = 3;   // 2-byte count + 1-byte offSize
        int dataStart = headerLength + (items.Count + 1) * offSize;
        // The -1 undoes the one-based start of the offsets, so the array ends at the last item
        // byte.
        byte[] data = new byte[dataStart + totalBytes - 1];
        BinaryPrimitives.WriteUInt16BigEndian(data, (ushort)items.Count);
        data[2] = (byte)offSize;
        int offset = 1;   // offsets are one-based
        int writeAt = dataStart;
        for (int i = 0; i <= items.Count; i++) {
            WriteOffset(data, headerLength + i * offSize, offSize, offset);
            // There is one more offset than there are items; the last offset marks the end and has
            // no item.
            if (i == items.Count) break;
            items[i].CopyTo(data, writeAt);
            writeAt += items[i].Length;
            offset += items[i].Length;
        }
        return data;
    }

    private static CffIndex Empty(int start, int end) => new([end], start, end, end);

    private static uint ReadOffset(byte[] data, int at, int size) {
        uint value = 0;
        for (int i = 0; i < size; i++) value = (value << 8) | data[at + i];
        return value;
    }

    private static void WriteOffset(byte[] data, int at, int size, int value) {
        for (int i = 0; i < size; i++) data[at + i] = (byte)(value >> (8 * (size - 1 - i)));
    }
}
