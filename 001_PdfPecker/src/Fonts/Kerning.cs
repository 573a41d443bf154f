/*
 * Finds the horizontal kerning adjustment between two glyph IDs of a font program. Load parses the
 * GPOS table through LayoutLists and keeps the offsets of pair-positioning subtables reached from
 * the "kern" feature. Only when none are found does it fall back to the first horizontal format 0
 * subtable of the legacy "kern" table. Pair then answers queries from whichever source was kept.
 * On each cache miss it reads the font bytes through a shared TableReader, and it remembers every
 * result in a per-instance cache. Range errors caused by bad offsets end as a null instance or a
 * zero value, not as exceptions.
 */
namespace PdfPecker.Fonts;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>
/// Instances are built only by Load, which returns null when the font yields no usable kerning.
/// </summary>
internal sealed class Kerning
{
    /// <summary>
    /// The offsets below are byte positions within the GPOS pair-positioning subtable and the
    /// legacy kern table headers.
    /// </summary>
    private const int PairPositioningLookup = 2;
    private const int ExtensionLookup = 9;
    private const int PairSetFormat = 1;
    private const int ClassPairFormat = 2;
    private const int FormatField = 0;
    private const int CoverageField = 2;
    private const int ValueFormat1Field = 4;
    private const int ValueFormat2Field = 6;
    private const int PairSetCountField = 8;
    private const int PairSetOffsetsField = 10;
    private const int PairSetRecordsField = 2;
    private const int SecondGlyphLength = 2;
    private const int ClassDef1Field = 8;
    private const int ClassDef2Field = 10;
    private const int Class1CountField = 12;
    private const int Class2CountField = 14;
    private const int ClassRecordsField = 16;
    private const int KernHeaderLength = 4;
    private const int KernSubtableHeaderLength = 14;
    private const int KernPairLength = 6;
    private const int KernCountField = 2;
    private const int KernSubtableLengthField = 2;
    private const int KernCoverageField = 4;
    private const int KernPairCountField = 6;
    private const int KernValueField = 4;
    private const int KernMinimumSubtableLength = 6;
    /// <summary>
    /// Keeps the format byte and the low three coverage bits. KernHorizontalFormat0 therefore only
    /// matches a horizontal, format 0 subtable that is neither minimum nor cross-stream; the
    /// override bit is ignored.
    /// </summary>
    private const int KernCoverageMask = 0xff07;
    private const int KernHorizontalFormat0 = 0x0001;

    private static readonly uint[] KernFeature = [FontProgram.Tag("kern")];

    private readonly TableReader _reader;
    /// <summary>
    /// Offsets of GPOS pair-positioning subtables, in lookup order; when this list is non-empty,
    /// the kern table is never read.
    /// </summary>
    private readonly List<int> _pairPositioning = [];
    /// <summary>
    /// -1 together with a zero count means no kern table pairs are in use.
    /// </summary>
    private readonly int _kernPairsOffset = -1;
    private readonly int _kernPairCount;
    /// <summary>
    /// Keyed by the left glyph in the high 16 bits and the right glyph in the low 16 bits; values
    /// are already clamped to short.
    /// </summary>
    private readonly ConcurrentDictionary<int, short> _cache = new();

    private Kerning(FontProgram font)
    {
        _reader = new TableReader(font.Data);
        if (font.Table("GPOS") is (var gpos, var gposLength))
        {
            ReadGpos(gpos, gposLength);
        }

        // GPOS takes precedence: a font with both tables uses only its GPOS pairs.
        if (_pairPositioning.Count != 0)
        {
            return;
        }

        if (font.Table("kern") is (var kern, var kernLength))
        {
            (_kernPairsOffset, _kernPairCount) = ReadKern(kern, kernLength);
        }
    }

    public static Kerning? Load(FontProgram font)
    {
        // Bad offsets in the font surface as range or overflow exceptions during parsing, and
        // these make the whole font count as having no kerning.
        try
        {
            var kerning = new Kerning(font);
            // A font with neither source yields null, so callers can skip kerning entirely.
            return kerning._pairPositioning.Count > 0 || kerning._kernPairCount > 0 ? kerning : null;
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    public int Pair(int left, int right)
    {
        // Glyph 0 and IDs beyond 16 bits get 0. The 16-bit limit also keeps the packed cache key
        // unique.
        if ((left | right) > ushort.MaxValue || left == 0 || right == 0)
        {
            return 0;
        }

        // For example, left 0x0024 and right 0x0041 pack to 0x00240041, the same value LookupKern
        // compares against.
        var key = (left << ClassRecordsField) | right;
        if (_cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        int value;
        try
        {
            // A lookup that runs off the font data counts as no kerning, and that 0 is cached like
            // any other result.
            value = _pairPositioning.Count > 0 ? LookupGpos(left, right) : LookupKern(left, right);
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            value = 0;
        }

        // The clamp keeps the cached short in range whatever the source produced.
        var result = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
        // TryAdd keeps whichever concurrent call stored the pair first; both computed the same
        // value.
        _cache.TryAdd(key, result);
        return result;
    }

    private void ReadGpos(int gpos, int length)
    {
        if (!LayoutLists.TryOpen(_reader, gpos, length, out var layout))
        {
            return;
        }

        // Lookup indexes come back sorted, so subtables are searched in ascending lookup order.
        foreach (var lookupIndex in layout.FindLookupIndexes(KernFeature))
        {
            if (layout.Lookup(lookupIndex) is not { } lookup)
            {
                continue;
            }

            for (var subtableIndex = 0; subtableIndex < lookup.SubtableCount; subtableIndex++)
            {
                var (type, subtable) = lookup.Subtable(subtableIndex, ExtensionLookup);
                // Only pair-set (format 1) and class-pair (format 2) subtables are kept; other
                // formats are skipped.
                var pair = type == PairPositioningLookup && _reader.U16(subtable) is PairSetFormat or ClassPairFormat;
                if (pair)
                {
                    _pairPositioning.Add(subtable);
                }
            }
        }
    }

    private int LookupGpos(int left, int right)
    {
        // The first subtable that covers the left glyph and has an entry for the pair decides the
        // result. A subtable that covers the left glyph but lacks the pair lets the search
        // continue.
        foreach (var subtable in _pairPositioning)
        {
            var coverage = new CoverageTable(_reader, subtable + _reader.U16(subtable + CoverageField));
            var leftIndex = coverage.IndexOf(left);
            if (leftIndex < 0)
            {
                continue;
            }

            var format1 = _reader.U16(subtable + ValueFormat1Field);
            var format2 = _reader.U16(subtable + ValueFormat2Field);
            var found = _reader.U16(subtable) == PairSetFormat
                ? TryLookupPairSet(subtable, leftIndex, format1, format2, right, out var value)
                : TryLookupClasses(subtable, format1, format2, left, right, out value);
            if (found)
            {
                return value;
            }
        }

        return 0;
    }

    private bool TryLookupPairSet(int subtable, int coverage, int format1, int format2, int right, out int value)
    {
        value = 0;
        var pairSetCount = _reader.U16(subtable + PairSetCountField);
        // The coverage index selects the pair set; an index past the stored count has no pair set.
        if (coverage >= pairSetCount)
        {
            return false;
        }

        var pairSet = subtable + _reader.U16(subtable + PairSetOffsetsField + (coverage * 2));
        // Each record is the second glyph ID followed by both value records. For example, with
        // only XAdvance in format1 and format2 empty, records are 2 + 2 = 4 bytes.
        var recordLength = PairSetRecordsField + ValueRecord.Size(format1) + ValueRecord.Size(format2);
        var low = 0;
        var high = _reader.U16(pairSet) - 1;
        // The binary search relies on records sorted by ascending second glyph ID.
        while (low <= high)
        {
            var middle = (low + high) >> 1;
            var record = pairSet + PairSetRecordsField + (middle * recordLength);
            var second = _reader.U16(record);
            if (second == right)
            {
                // Only the first glyph's value record is read; adjustments on the second glyph are
                // ignored.
                value = ReadXAdvance(record + SecondGlyphLength, format1);
                return true;
            }

            if (second < right)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return false;
    }

    private bool TryLookupClasses(int subtable, int format1, int format2, int left, int right, out int value)
    {
        value = 0;
        var leftClass = new ClassDefTable(_reader, subtable + _reader.U16(subtable + ClassDef1Field)).ClassOf(left);
        var rightClass = new ClassDefTable(_reader, subtable + _reader.U16(subtable + ClassDef2Field)).ClassOf(right);
        var class1Count = _reader.U16(subtable + Class1CountField);
        var class2Count = _reader.U16(subtable + Class2CountField);
        // Classes past the declared counts have no record, so they count as no pair.
        if (leftClass >= class1Count || rightClass >= class2Count)
        {
            return false;
        }

        var recordLength = ValueRecord.Size(format1) + ValueRecord.Size(format2);
        // Records form a class1Count by class2Count matrix in row-major order. For example,
        // class2Count 5, leftClass 2 and rightClass 3 give record 13, at 13 times recordLength
        // bytes in. Any in-range class pair counts as found, even with value 0, which ends the
        // search in LookupGpos.
        var record = subtable + ClassRecordsField + (((leftClass * class2Count) + rightClass) * recordLength);
        value = ReadXAdvance(record, format1);
        return true;
    }

    private int ReadXAdvance(int record, int format)
    {
        if ((format & ValueRecord.XAdvance) == 0)
        {
            return 0;
        }

        // XAdvance follows XPlacement and YPlacement when those are present, each taking two
        // bytes. For example, XPlacement set and YPlacement clear puts XAdvance at offset 2.
        var offset = ((format & ValueRecord.XPlacement) != 0 ? 2 : 0) + ((format & ValueRecord.YPlacement) != 0 ? 2 : 0);
        return _reader.S16(record + offset);
    }

    private (int Offset, int Count) ReadKern(int kern, int length)
    {
        // Only a version 0 kern header is accepted.
        if (length < KernHeaderLength || _reader.U16(kern) != 0)
        {
            return (-1, 0);
        }

        var end = kern + length;
        var pointer = kern + KernHeaderLength;
        // The walk stops at the declared table count, or when a full 14-byte subtable header would
        // no longer fit.
        for (var table = 0; table < _reader.U16(kern + KernCountField) && pointer + KernSubtableHeaderLength <= end; table++)
        {
            var tableLength = _reader.U16(pointer + KernSubtableLengthField);
            var coverage = _reader.U16(pointer + KernCoverageField) & KernCoverageMask;
            if (coverage == KernHorizontalFormat0)
            {
                var pairs = pointer + KernSubtableHeaderLength;
                // The pair count is capped by the bytes left in the table. For example, 60 bytes
                // after the header allow at most 10 six-byte pairs.
                return (pairs, Math.Min(_reader.U16(pointer + KernPairCountField), (end - pairs) / KernPairLength));
            }

            // A length below 6 would leave the pointer stuck or barely moving, so the walk stops
            // instead.
            if (tableLength < KernMinimumSubtableLength)
            {
                break;
            }

            pointer += tableLength;
        }

        return (-1, 0);
    }

    private int LookupKern(int left, int right)
    {
        // Each 6-byte pair starts with the left and right glyph IDs. Reading them as one 32-bit
        // value yields the same packed key, so a single comparison orders pairs by left glyph,
        // then right glyph.
        var key = (uint)((left << ClassRecordsField) | right);
        var low = 0;
        var high = _kernPairCount - 1;
        while (low <= high)
        {
            var middle = (low + high) >> 1;
            var pair = _kernPairsOffset + (middle * KernPairLength);
            var second = _reader.U32(pair);
            if (second == key)
            {
                // The signed value follows the two glyph IDs at byte 4.
                return _reader.S16(pair + KernValueField);
            }

            if (second < key)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return 0;
    }
}
