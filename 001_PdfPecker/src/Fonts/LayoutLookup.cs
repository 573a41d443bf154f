using System.Numerics;

namespace PdfPecker.Fonts;

/// <summary>
/// One lookup table from either GSUB or GPOS. Extension lookups proxy to their real lookup type.
/// </summary>
/// <param name="reader">Source of table data.</param>
/// <param name="offset">First byte of the lookup table.</param>
internal readonly struct LayoutLookup(TableReader reader, int offset)
{
    const int SubtableCountField = 4;
    const int SubtableOffsetsField = 6;
    const int ExtensionTypeField = 2;
    const int ExtensionOffsetField = 4;

    /// <summary>
    /// Lookup type as stored in the lookup table.
    /// </summary>
    public int Type { get; } = reader.U16(offset);

    /// <summary>
    /// Number of subtables in the lookup.
    /// </summary>
    public int SubtableCount { get; } = reader.U16(offset + SubtableCountField);

    /// <summary>
    /// Subtable at the requested index with extension lookups unwrapped.
    /// </summary>
    /// <param name="index">Zero-based subtable index.</param>
    /// <param name="extensionType">Lookup type that marks extension lookups in this table.</param>
    public (int Type, int Offset) Subtable(int index, int extensionType)
    {
        // Subtable offsets are 16-bit and relative to the lookup table start, two bytes per entry.
        var subtable = offset + reader.U16(offset + SubtableOffsetsField + index * 2);
        // An extension subtable stores the real lookup type and a 32-bit offset relative to the
        // extension subtable itself, so the returned type and offset replace the wrapper's.
        return Type != extensionType
            ? (Type, subtable)
            : (reader.U16(subtable + ExtensionTypeField), subtable + (int)reader.U32(subtable + ExtensionOffsetField));
    }
}

/// <summary>
/// Glyph-keyed coverage table, in either of its two flat formats.
/// </summary>
/// <param name="reader">Source of table data.</param>
/// <param name="offset">First byte of the coverage table.</param>
internal readonly struct CoverageTable(TableReader reader, int offset)
{
    const int ListFormat = 1;
    const int RangeFormat = 2;
    const int CountField = 2;
    const int EntriesField = 4;
    const int RangeRecordLength = 6;
    const int RangeEndField = 2;
    const int RangeStartIndexField = 4;

    /// <summary>
    /// Index of a covered glyph, or -1 when the glyph is not covered.
    /// </summary>
    public int IndexOf(int glyph)
    {
        // Both formats keep the entry count at the same field, so one binary search serves both,
        // branching per probe on the format.
        var format = reader.U16(offset);
        var count = reader.U16(offset + CountField);
        var low = 0;
        var high = count - 1;
        while (low <= high)
        {
            // Glyph arrays and range records are sorted by glyph id, which the binary search
            // relies on; unsorted data can miss covered glyphs but stays within count.
            var mid = (low + high) >> 1;
            if (format == ListFormat)
            {
                var value = reader.U16(offset + EntriesField + mid * 2);
                if (value == glyph) return mid;
                if (value < glyph) low = mid + 1; else high = mid - 1;
                continue;
            }
            // Unknown formats report no coverage instead of throwing.
            if (format != RangeFormat) return -1;
            // Range records hold first glyph, last glyph and the coverage index of the first
            // glyph, six bytes each.
            var record = offset + EntriesField + mid * RangeRecordLength;
            var first = reader.U16(record);
            var last = reader.U16(record + RangeEndField);
            if (glyph < first) high = mid - 1;
            else if (glyph > last) low = mid + 1;
            else return reader.U16(record + RangeStartIndexField) + glyph - first;
        }
        // Also reached when count is zero, since high starts at -1.
        return -1;
    }

    /// <summary>
    /// Enumerates every glyph in this coverage table, in coverage order.
    /// </summary>
    public EntryEnumerator Entries() => new(reader, offset);

    /// <summary>
    /// Struct enumerator that walks every glyph of a coverage table without allocating.
    /// </summary>
    public struct EntryEnumerator
    {
        readonly TableReader _reader;
        readonly int _offset, _format, _count;
        int _entry, _glyph, _end, _startIndex;

        internal EntryEnumerator(TableReader reader, int offset)
        {
            _reader = reader;
            _offset = offset;
            _format = reader.U16(offset);
            _count = reader.U16(offset + CountField);
            // Entry index starts before the first record so the first MoveNext moves to entry
            // zero.
            _entry = -1;
            _glyph = 0;
            // End below the starting glyph forces the range format to load its first record on the
            // first MoveNext.
            _end = -1;
            _startIndex = 0;
            Current = default;
        }

        /// <summary>
        /// Glyph and its coverage index, valid after the enumerator has produced a value.
        /// </summary>
        public (int Glyph, int Index) Current { get; private set; }

        /// <summary>
        /// Makes it foreach-compatible by returning this enumerator itself.
        /// </summary>
        public readonly EntryEnumerator GetEnumerator() => this;

        /// <summary>
        /// Moves to the next glyph, returning false after the last one.
        /// </summary>
        public bool MoveNext()
        {
            if (_format == ListFormat)
            {
                if (++_entry >= _count) return false;
                // CountField + 2 equals EntriesField; list entries follow the count two bytes
                // apace and their coverage index is their position.
                Current = (_reader.U16(_offset + CountField + 2 + _entry * 2), _entry);
                return true;
            }
            if (_format != RangeFormat) return false;
            // Loops rather than tests once so that a record whose end is below its start is
            // skipped instead of yielding glyphs.
            while (_glyph > _end)
            {
                if (++_entry >= _count) return false;
                var record = _offset + EntriesField + _entry * RangeRecordLength;
                _glyph = _reader.U16(record);
                _end = _reader.U16(record + RangeEndField);
                // Stored as start index minus first glyph, so adding any glyph in the range gives
                // its index: start index 10 over glyphs 40..42 yields 10, 11, 12.
                _startIndex = _reader.U16(record + 4) - _glyph;
            }
            Current = (_glyph, _startIndex + _glyph);
            _glyph++;
            return true;
        }
    }
}

/// <summary>
/// Glyph-keyed class-definition table, in either of its two flat formats.
/// </summary>
/// <param name="reader">Source of table data.</param>
/// <param name="offset">First byte of the class-definition table.</param>
internal readonly struct ClassDefTable(TableReader reader, int offset)
{
    const int ArrayFormat = 1;
    const int RangeFormat = 2;
    const int StartGlyphField = 2;
    const int ArrayCountField = 4;
    const int ArrayField = 6;
    const int RangeCountField = 2;
    const int RangesField = 4;
    const int RangeRecordLength = 6;
    const int RangeEndField = 2;
    const int RangeClassField = 4;

    /// <summary>
    /// Class number of a glyph, zero when it is unlisted.
    /// </summary>
    public int ClassOf(int glyph)
    {
        var format = reader.U16(offset);
        if (format == ArrayFormat)
        {
            var start = reader.U16(offset + StartGlyphField);
            var count = reader.U16(offset + ArrayCountField);
            // Glyphs before the start glyph or past the array get class zero, as does any format
            // other than these two.
            return glyph < start || glyph >= start + count ? 0
                : reader.U16(offset + ArrayField + (glyph - start) * 2);
        }
        if (format == RangeFormat)
        {
            var low = 0;
            // A zero range count sets high to -1 and skips the search, giving class zero.
            var high = reader.U16(offset + RangeCountField) - 1;
            while (low <= high)
            {
                var mid = (low + high) >> 1;
                var record = offset + RangesField + mid * RangeRecordLength;
                if (glyph < reader.U16(record)) high = mid - 1;
                else if (glyph > reader.U16(record + RangeEndField)) low = mid + 1;
                else return reader.U16(record + RangeClassField);
            }
        }
        return 0;
    }
}

/// <summary>
/// Lookup value-record layout and arithmetic for GPOS pair and single adjustments.
/// </summary>
internal static class ValueRecord
{
    // Value-format selectors for the GPOS value records this consumer reads: horizontal and
    // vertical placement plus horizontal advance.
    public const int XPlacement = 0x0001;
    public const int YPlacement = 0x0002;
    public const int XAdvance = 0x0004;
    public const int DeviceTables = 0xF0;

    /// <summary>
    /// Only the low byte selects two-byte fields; device-table flags are masked out of the size.
    /// </summary>
    const int FieldBits = 0xFF;

    /// <summary>
    /// Byte size of a value record for a value format: two bytes per set low-byte flag.
    /// </summary>
    public static int Size(int format) => 2 * BitOperations.PopCount((uint)(format & FieldBits));
}

/// <summary>
/// One shaped glyph.
/// </summary>
/// <param name="gid">Font glyph id.</param>
/// <param name="start">Start cluster in UTF-16 string indexes.</param>
/// <param name="length">Cluster length in UTF-16 string indexes.</param>
/// <param name="advance">Horizontal advance, in em-space.</param>
/// <param name="dx">Cumulative horizontal displacement, in em-space.</param>
/// <param name="dy">Cumulative vertical displacement, in em-space.</param>
internal readonly struct ShapedGlyph(int gid, int start, int length, float advance, float dx, float dy)
{
    /// <summary>
    /// Font glyph id carried through layout lookups.
    /// </summary>
    public readonly int Gid = gid;

    /// <summary>
    /// Start cluster in UTF-16 string indexes.
    /// </summary>
    public readonly int Start = start;

    /// <summary>
    /// Cluster length in UTF-16 string indexes.
    /// </summary>
    public readonly int Length = length;

    /// <summary>
    /// Horizontal advance in em-space.
    /// </summary>
    public readonly float Advance = advance;

    /// <summary>
    /// Cumulative horizontal displacement in em-space.
    /// </summary>
    public readonly float Dx = dx;

    /// <summary>
    /// Cumulative vertical displacement in em-space.
    /// </summary>
    public readonly float Dy = dy;

    /// <summary>
    /// Creates a glyph with empty advance and displacement.
    /// </summary>
    /// <param name="gid">Font glyph id.</param>
    /// <param name="start">Start cluster in UTF-16 string indexes.</param>
    /// <param name="length">Cluster length in UTF-16 string indexes.</param>
    public ShapedGlyph(int gid, int start, int length) : this(gid, start, length, 0f, 0f, 0f)
    {
    }
}

/// <summary>
/// Ligature (liga/clig) substitutions from a font: the glyphs they print and which pairs can
/// start one.  Each lookup is applied as its own pass over the shaped glyphs, in font order.
/// </summary>
internal sealed class Ligatures
{
    /// <summary>
    /// Glyph printed in place of the consumed sequence, and the components after the first two.
    /// </summary>
    /// <param name="Glyph">Ligature glyph substituted for the whole matched run.</param>
    /// <param name="Rest">Glyphs (third through last) the ligature consumes.</param>
    readonly record struct Ligature(int Glyph, int[] Rest);

    /// <summary>
    /// GSUB lookup type identifier for ligature substitutions.
    /// </summary>
    const int LigatureLookup = 4, ExtensionLookup = 7, SupportedSubtableFormat = 1;

    /// <summary>
    /// GSUB ligature table field offsets.
    /// </summary>
    const int FormatField = 0, CoverageField = 2, SetCountField = 4, SetOffsetsField = 6,
        LigatureOffsetsField = 2, LigatureGlyphField = 0, ComponentCountField = 2,
        SecondComponentField = 4;

    /// <summary>
    /// Minimum component count for a ligature: first two components.
    /// </summary>
    const int FirstTwoComponents = 2;

    /// <summary>
    /// Maximum glyph id in GSUB (2^16-1).
    /// </summary>
    const int MaxGlyph = 0xFFFF;

    /// <summary>
    /// All offsets in this class are absolute positions in the font data, not in the GSUB table.
    /// </summary>
    readonly TableReader _reader;
    /// <summary>
    /// One map per lookup, keyed by (first glyph &lt;&lt; 16) | second glyph, each value keeping
    /// ligatures in font order.
    /// </summary>
    readonly List<Dictionary<int, Ligature[]>> _lookups = [];
    /// <summary>
    /// Indexed by first glyph; a null entry means that glyph begins no ligature.
    /// </summary>
    readonly ulong[][] _seconds;

    /// <summary>
    /// Reads one font's GSUB liga/clig lookups.
    /// </summary>
    /// <param name="font">Font whose GSUB table to read.</param>
    private Ligatures(FontProgram font)
    {
        _reader = new TableReader(font.Data);
        if (font.Table("GSUB") is var (gsub, length))
            ReadGsub(gsub, length);
        // Built after all lookups are read because it sizes its arrays from the largest first and
        // second glyph ids.
        _seconds = IndexSecondGlyphs();
    }

    /// <summary>
    /// Loads a font's ligature lookups, or null when the font has none.
    /// </summary>
    /// <param name="font">Font whose GSUB table to read.</param>
    public static Ligatures Load(FontProgram font)
    {
        try
        {
            var ligatures = new Ligatures(font);
            // A font whose GSUB holds no usable ligatures yields null so callers can skip ligature
            // work entirely.
            return ligatures._lookups.Count > 0 ? ligatures : null;
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
        {
            // Malformed layout tables are skipped; missing ligatures are graceful.
            return null;
        }
    }

    /// <summary>
    /// True when the glyph can begin some ligature.
    /// </summary>
    /// <param name="gid">Glyph id to test.</param>
    public bool StartsLigature(int gid) => (uint)gid < (uint)_seconds.Length && _seconds[gid] != null;

    /// <summary>
    /// True when the two glyphs begin some ligature.
    /// </summary>
    /// <param name="first">First glyph id.</param>
    /// <param name="second">Second glyph id.</param>
    public bool StartsLigature(int first, int second) =>
        (uint)first < (uint)_seconds.Length && _seconds[first] is { } set
        && (uint)second < (uint)(set.Length * 64) && (set[second >> 6] & (1ul << second)) != 0;

    /// <summary>
    /// Replaces eligible glyph runs with ligature glyphs: each lookup makes one pass over the
    /// glyphs, first to last, and at each position the first matching ligature in font order
    /// wins.  A matched run keeps the first glyph's start with a length spanning the consumed text.
    /// </summary>
    /// <param name="glyphs">Glyph list to modify in place.</param>
    public void Apply(List<ShapedGlyph> glyphs)
    {
        // Lookups run in order, so a later lookup sees glyphs already replaced by earlier ones.
        foreach (var lookup in _lookups)
            for (var i = 0; i + 1 < glyphs.Count; i++)
            {
                var first = glyphs[i].Gid;
                var second = glyphs[i + 1].Gid;
                // The bitmask test is a cheap filter across all lookups; the dictionary then
                // confirms the pair for this lookup.
                if (!StartsLigature(first, second) || !lookup.TryGetValue((first << 16) | second, out var candidates))
                    continue;
                foreach (var candidate in candidates)
                    if (TryReplace(glyphs, i, candidate))
                        break;
            }
    }

    /// <summary>
    /// Substitutes the glyph for the run it matches at the position, when it matches.
    /// </summary>
    static bool TryReplace(List<ShapedGlyph> glyphs, int first, Ligature ligature)
    {
        var rest = ligature.Rest;
        // The run spans first through first + 1 + rest.Length, so that index must exist in the
        // list.
        if (first + 1 + rest.Length >= glyphs.Count)
            return false;
        for (var j = 0; j < rest.Length; j++)
            if (glyphs[first + 2 + j].Gid != rest[j])
                return false;
        var last = glyphs[first + 1 + rest.Length];
        glyphs[first] = new(ligature.Glyph, glyphs[first].Start,
            last.Start + last.Length - glyphs[first].Start);
        // After removal the loop goes on with the glyph after the ligature, so a ligature glyph
        // can itself begin a further match in the same pass.
        glyphs.RemoveRange(first + 1, 1 + rest.Length);
        return true;
    }

    static readonly uint[] LigatureFeatures = [FontProgram.Tag("liga"), FontProgram.Tag("clig")];

    /// <summary>
    /// Builds a first-glyph-indexed bitmask of every second glyph any ligature begins with.
    /// </summary>
    ulong[][] IndexSecondGlyphs()
    {
        var firstMax = -1;
        var secondMax = 0;
        foreach (var lookup in _lookups)
            foreach (var pair in lookup.Keys)
            {
                // Unsigned shift keeps the first glyph positive; first glyphs are capped at
                // MaxGlyph when read.
                firstMax = Math.Max(firstMax, pair >>> 16);
                secondMax = Math.Max(secondMax, pair & MaxGlyph);
            }
        // firstMax stays -1 when there are no lookups, giving an empty array.
        var seconds = new ulong[firstMax + 1][];
        foreach (var lookup in _lookups)
            foreach (var pair in lookup.Keys)
            {
                var second = pair & MaxGlyph;
                ref var set = ref seconds[pair >>> 16];
                // Every set gets the same width, enough to hold the largest second glyph: a
                // largest second glyph of 130 gives three words.
                set ??= new ulong[secondMax / 64 + 1];
                // The shift count is taken mod 64 for ulong, selecting the bit within the word.
                set[second >> 6] |= 1ul << second;
            }
        return seconds;
    }

    /// <summary>
    /// Registers every liga/clig substitution subtable as a glyph-sequence map entry.
    /// </summary>
    void ReadGsub(int gsub, int length)
    {
        if (!LayoutLists.TryOpen(_reader, gsub, length, out var lists))
            return;
        foreach (var index in lists.FindLookupIndexes(LigatureFeatures))
        {
            if (lists.Lookup(index) is not {} lookup)
                continue;
            Dictionary<int, Ligature[]> map = null;
            for (var s = 0; s < lookup.SubtableCount; s++)
            {
                var (type, subtable) = lookup.Subtable(s, ExtensionLookup);
                if (type == LigatureLookup && _reader.U16(subtable) == SupportedSubtableFormat)
                    ReadLigatureSubstitution(subtable, map ??= []);
            }
            if (map is {Count: > 0})
                _lookups.Add(map);
        }
    }

    /// <summary>
    /// Read the ligature set per covered first glyph,  each as (ligature glyph, rest glyphs);
    /// </summary>
    void ReadLigatureSubstitution(int subtable, Dictionary<int, Ligature[]> map)
    {
        var sets = _reader.U16(subtable + SetCountField);
        var readGlyphs = new HashSet<int>();
        var builders = new Dictionary<int, List<Ligature>>();

        var coverage = new CoverageTable(_reader, subtable + _reader.U16(subtable + CoverageField));
        foreach (var (entryGlyph, index) in coverage.Entries())
        {
            // Skips glyphs whose coverage index has no ligature set, and glyphs already seen if
            // coverage repeats them, so each first glyph is read once per subtable.
            if (index >= sets || entryGlyph > MaxGlyph || !readGlyphs.Add(entryGlyph))
                continue;

            var setOffset = subtable + _reader.U16(subtable + SetOffsetsField + index * 2);
            var count = _reader.U16(setOffset);
            for (var i = 0; i < count; i++)
            {
                var ligatureOffset = setOffset + _reader.U16(setOffset + LigatureOffsetsField + i * 2);
                var components = _reader.U16(ligatureOffset + ComponentCountField);
                // Ligatures of fewer than two components cannot be keyed by a glyph pair and are
                // dropped.
                if (components < FirstTwoComponents)
                    continue;
                var rest = new int[components - FirstTwoComponents];
                for (var c = 0; c < rest.Length; c++)
                    rest[c] = _reader.U16(ligatureOffset + SecondComponentField + FirstTwoComponents + c * 2);
                var pair = (entryGlyph << 16) | _reader.U16(ligatureOffset + SecondComponentField);
                if (!builders.TryGetValue(pair, out var list))
                    builders[pair] = list = [];
                list.Add(new(_reader.U16(ligatureOffset + LigatureGlyphField), rest));
            }
        }

        foreach (var (pair, list) in builders)
            map[pair] = map.TryGetValue(pair, out var existing)
                ? [.. existing, .. list]
                : list.ToArray();
    }
}
