using System;

namespace PdfPecker.Fonts;

/// <summary>A parsed <c>ItemVariationStore</c>. Evaluates one item given per-axis normalized
/// coordinates (F2DOT14 floats): a region's scalar is the product of its per-axis tent scalars,
/// and an item's delta the scaled sum over its regions (OpenType Layout Common Tables, Item
/// Variation Store).</summary>
internal sealed class VariationStore
{
    private const int SupportedFormat = 1, HeaderLength = 8, RegionListField = 2,
        DataCountField = 6, DataOffsetsField = 8, RegionListHeaderLength = 4, AxisCountField = 0,
        RegionCountField = 2, AxisRecordLength = 6, PeakField = 2, EndField = 4;
    /// <summary>
    /// F2DOT14 divisor: 16384 raw reads as 1.0, and -8192 as -0.5.
    /// </summary>
    private const float F2Dot14One = 1 << 14;
    private const int DataHeaderLength = 6, ItemCountField = 0, WordDeltaCountField = 2,
        RegionIndexCountField = 4, WordDeltaCountMask = 0x7FFF, LongWordsFlag = 0x8000;

    private readonly TableReader _reader;
    private readonly int[] _data;          // itemVariationData offsets
    private readonly float[] _scalars;     // one per region

    // GDEF version 1.3 introduced the trailing ItemVarStoreOffset field (18 bytes of headers).
    private const int GdefHeaderLength = 18, GdefMinorVersionField = 2, GdefStoreOffsetField = 14,
        GdefFirstVersionWithStore = 3;
    // DeltaSetIndexMap entry formats: two header bytes, then a big-endian count, then packed
    // (outer, inner) index entries whose byte width and inner bit width the format byte encodes.
    private const int MapEntryFormatField = 1, MapShortCountField = 2, MapLongCountField = 2,
        MapShortEntriesField = 4, MapLongEntriesField = 6;

    /// <summary>The store referenced by the font's GDEF table (version 1.3 or later); null
    /// when there is no GDEF table or it references no store.</summary>
    public static VariationStore FromGdef(FontProgram p, float[] coords)
    {
        (int off, int len)? gdef = p.Table("GDEF");
        // The store offset field exists only from GDEF 1.3 on, so older minor versions or a short
        // table yield no store.
        if (gdef is not (int o, int l) || l < GdefHeaderLength || p.U16(o) != 1
            || p.U16(o + GdefMinorVersionField) < GdefFirstVersionWithStore) return null;
        uint storeOff = p.U32(o + GdefStoreOffsetField);
        // The offset is relative to the GDEF start; zero means no store, and one at or past the
        // table end is rejected.
        if (storeOff == 0 || storeOff >= (uint)l) return null;
        return new VariationStore(p.Data, o + (int)storeOff, o + l, coords);
    }

    /// <summary>Parses the store at <c>[start, end)</c> and precomputes every region scalar
    /// for the normalized <paramref name="coords"/>.</summary>
    public VariationStore(byte[] d, int start, int end, float[] coords)
    {
        _reader = new TableReader(d);
        if (start < 0 || start + HeaderLength > end || end > d.Length || _reader.U16(start) != SupportedFormat) throw new FormatException("Bad ItemVariationStore.");
        // Held as long so a huge 32-bit offset cannot wrap before the bounds check below.
        long regionList = start + _reader.U32(start + RegionListField);
        int count = _reader.U16(start + DataCountField);
        // Each data subtable offset is four bytes, so count entries must fit after the header.
        if (start + HeaderLength + count * 4 > end || regionList + RegionListHeaderLength > end) throw new FormatException("Bad ItemVariationStore.");
        // Region scalars are computed before the subtables are validated, because validation
        // checks region indexes against their count.
        _scalars = ReadRegionScalars((int)regionList, end, coords);
        _data = new int[count];
        for (int i = 0; i < count; i++) _data[i] = ValidateItemData(start, i, end).Offset;
    }

    private float[] ReadRegionScalars(int regionList, int end, float[] coords)
    {
        TableReader r = _reader;
        int axes = r.U16(regionList + AxisCountField), regions = r.U16(regionList + RegionCountField);
        // Products are widened to long; 65535 regions by 65535 axes would overflow int.
        if (regionList + RegionListHeaderLength + (long)regions * axes * AxisRecordLength > end) throw new FormatException("Bad variation region list.");
        var scalars = new float[regions];
        for (int ri = 0; ri < regions; ri++)
        {
            float s = 1;
            // Stops at the first zero factor, since the product can no longer change.
            for (int ai = 0; ai < axes && s != 0; ai++)
            {
                int rec = regionList + RegionListHeaderLength + (ri * axes + ai) * AxisRecordLength;
                // Axes past the supplied coordinates count as the default position, 0.
                float coord = ai < coords.Length ? coords[ai] : 0;
                s *= AxisScalar(rec, coord);
            }
            scalars[ri] = s;
        }
        return scalars;
    }

    // The per-axis tent scalar: 1 at the peak, falling linearly to 0 at start/end; axes whose
    // (start,peak,end) tent is invalid or spans zero contribute 1.
    private float AxisScalar(int record, float coordinate)
    {
        TableReader r = _reader;
        float index(int o) => r.S16(o) / F2Dot14One;
        float s = index(record), p = index(record + PeakField), e = index(record + EndField);
        // A tent with peak 0, out-of-order bounds, or crossing zero is neutral, as is a coordinate
        // exactly on the peak.
        if (p == 0 || s > p || p > e || (s < 0 && e > 0) || coordinate == p) return 1;
        if (coordinate < s || coordinate > e) return 0;
        // Linear in between: start 0, peak 1, coordinate 0.25 gives 0.25; peak 0.5, end 1,
        // coordinate 0.75 gives 0.5.
        return coordinate < p ? (coordinate - s) / (p - s) : (e - coordinate) / (e - p);
    }

    /// <summary>The number of item variation data subtables.</summary>
    public int SubtableCount => _data.Length;

    /// <summary>Maps <paramref name="index"/> through the DeltaSetIndexMap at
    /// <paramref name="map"/> to an (outer, inner) pair; indexes past the last entry use the
    /// last one, and an empty map passes the index through as the inner index.</summary>
    public static (int, int) MapIndex(byte[] d, int map, int end, int index)
    {
        var r = new TableReader(d);
        int format = d[map];
        byte packed = d[map + MapEntryFormatField];
        long count = format == 0 ? r.U16(map + MapShortCountField) : r.U32(map + MapLongCountField);
        int entriesOffset = map + (format == 0 ? MapShortEntriesField : MapLongEntriesField);
        // Bits 4-5 of the format byte give an entry width of 1-4 bytes, bits 0-3 an inner width of
        // 1-16 bits.
        int entryBytes = (packed >> 4 & 3) + 1, innerBits = (packed & 15) + 1;
        if (count == 0) return (0, index);
        // Indexes past the end reuse the last entry.
        long entry = Math.Min(index, count - 1), o16 = entriesOffset + entry * entryBytes;
        if (o16 + entryBytes > end) throw new FormatException("Bad DeltaSetIndexMap.");
        uint v = 0;
        for (int i = 0; i < entryBytes; i++) v = v << 8 | d[o16 + i];
        // Unsigned shift keeps the outer part non-negative for four-byte entries with the top bit
        // set.
        return ((int)v >>> innerBits, (int)(v & ((1 << innerBits) - 1)));
    }

    /// <summary>The scalars of the regions that item variation data <paramref name="outer"/>
    /// references, in order.</summary>
    public float[] RegionScalars(int outer)
    {
        // Unlike Delta, a bad outer index throws here rather than answering zero.
        if ((uint)outer >= _data.Length) throw new FormatException("Bad variation store index.");
        ItemData item = ItemDataAt(_data[outer]);
        var scalars = new float[item.RegionCount];
        for (int ri = 0; ri < scalars.Length; ri++) scalars[ri] = _scalars[_reader.U16(item.RegionIndexesOffset + ri * 2)];
        return scalars;
    }

    /// <summary>The delta of item <paramref name="inner"/> in subtable <paramref name="outer"/>:
    /// the sum of its region deltas scaled by the region scalars; zero for out-of-range
    /// indexes.</summary>
    public float Delta(int outer, int inner)
    {
        if ((uint)outer >= _data.Length) return 0;
        ItemData item = ItemDataAt(_data[outer]);
        if ((uint)inner >= (uint)item.ItemCount) return 0;

        int p = item.RowsOffset + inner * item.RowLength;
        float sum = 0;
        for (int ri = 0; ri < item.RegionCount; ri++)
        {
            int d;
            // The first WordCount deltas are wide (32-bit with the long flag, else 16-bit), the
            // rest narrow (16 or 8).
            if (ri < item.WordCount) { d = item.LongWords ? (int)_reader.U32(p) : _reader.S16(p); p += item.LongWords ? 4 : 2; }
            else { d = item.LongWords ? _reader.S16(p) : _reader.S8(p); p += item.LongWords ? 2 : 1; }
            // Region indexes were bounds-checked against the scalars at construction.
            if (d != 0) sum += d * _scalars[_reader.U16(item.RegionIndexesOffset + ri * 2)];
        }
        return sum;
    }

    private readonly record struct ItemData(int Offset, int ItemCount, int WordCount, int RegionCount, bool LongWords)
    {
        /// <summary>
        /// Per-item row: with 3 regions, 1 word and no long flag, 2 + 2 = 4 bytes.
        /// </summary>
        public int RowLength => LongWords ? WordCount * 4 + (RegionCount - WordCount) * 2 : WordCount * 2 + (RegionCount - WordCount);
        public int RegionIndexesOffset => Offset + DataHeaderLength;
        public int RowsOffset => RegionIndexesOffset + RegionCount * 2;
    }

    private ItemData ItemDataAt(int offset)
    {
        int wordAndMode = _reader.U16(offset + WordDeltaCountField);
        return new ItemData(offset, _reader.U16(offset + ItemCountField), wordAndMode & WordDeltaCountMask,
            _reader.U16(offset + RegionIndexCountField), (wordAndMode & LongWordsFlag) != 0);
    }

    private ItemData ValidateItemData(int start, int index, int end)
    {
        long itemData = start + _reader.U32(start + DataOffsetsField + index * 4);
        if (itemData + DataHeaderLength > end) throw new FormatException("Bad ItemVariationData.");
        ItemData item = ItemDataAt((int)itemData);
        // More word deltas than regions would make the narrow count negative and the row length
        // wrong.
        if (item.WordCount > item.RegionCount) throw new FormatException("Bad ItemVariationData.");
        // All rows of the subtable must fit, so Delta can read any in-range item unchecked.
        if (item.RegionIndexesOffset + item.RegionCount * 2L + (long)item.ItemCount * item.RowLength > end) throw new FormatException("Bad ItemVariationData.");
        for (int ri = 0; ri < item.RegionCount; ri++)
            if (_reader.U16(item.RegionIndexesOffset + ri * 2) >= _scalars.Length) throw new FormatException("Bad region index.");
        return item;
    }
}
