/*
 * Makes a copy of a GPOS table whose positioning values have the deltas from a VariationStore
 * added in. VaryLookups hands every subtable of every lookup to VarySubtable, which dispatches on
 * lookup type and format to walkers over value records and anchors. These walkers locate device
 * tables in VariationIndex format, and VaryField adds the store's delta to the 16-bit value each
 * one governs, writing into the copied bytes. The _done set spans the whole walk, so a field or
 * pair set reached through several paths changes only once. Unhandled types and formats are left
 * as they are.
 */
namespace PdfPecker.Fonts;

/// <summary>
/// GPOS value records and anchors in an instance of a variable font.
/// Kerning and cursive attachment move engraved positions, so the
/// instance needs its own GPOS.
/// </summary>
/// <remarks>
/// The lookup list is varied in place, so lookups shared through
/// feature records cost nothing.
/// </remarks>
internal readonly ref struct GposVariations
{
    private const int SupportedVersion = 1;
    /// <summary>
    /// A version 1.0 header holds the major and minor version, then the script, feature and lookup
    /// list offsets.
    /// </summary>
    private const int HeaderLength = 10;
    private const int LookupListField = 8;

    // Lookup types.
    private const int SinglePositioning = 1,
        PairPositioning = 2,
        CursivePositioning = 3,
        MarkToBase = 4,
        MarkToLigature = 5,
        MarkToMark = 6,
        ExtensionLookup = 9;

    // Subtable fixed format offsets.
    private const int FormatField = 0;
    private const int SingleValueFormatField = 4;
    private const int SingleFormat1Record = 6;
    private const int SingleFormat2CountField = 6;
    private const int SingleFormat2Records = 8;
    private const int ValueFormat1Field = 4;
    private const int ValueFormat2Field = 6;
    private const int PairSetCountField = 8;
    private const int PairSetOffsetsField = 10;
    private const int PairSetRecordsField = 2;
    private const int SecondGlyphLength = 2;
    private const int Class1CountField = 12, Class2CountField = 14, ClassRecordsField = 16;
    private const int EntryExitCountField = 4, EntryExitOffsetsField = 6;
    private const int MarkClassCountField = 6, MarkArrayField = 8, AttachArrayField = 10;
    private const int MarkRecordLength = 4, MarkAnchorField = 2;
    /// <summary>
    /// Anchor format 3 is the one with device offsets, at 6 and 8, after the coordinates at 2 and
    /// 4.
    /// </summary>
    private const int AnchorWithDevices = 3;
    private const int AnchorXField = 2, AnchorYField = 4, AnchorXDeviceField = 6, AnchorYDeviceField = 8;
    /// <summary>
    /// Delta format 0x8000 marks a VariationIndex device table, which holds an outer and an inner
    /// store index before the format field.
    /// </summary>
    private const int VariationIndexFormat = 0x8000;
    private const int DeviceOuterField = 0, DeviceInnerField = 2, DeviceFormatField = 4;

    private readonly byte[] _data;
    private readonly TableReader _reader;
    private readonly VariationStore _store;

    /// <summary>
    /// Holds byte offsets of fields already varied and negated offsets of pair sets already walked;
    /// edits add to the bytes in place, so a second visit would add the delta twice.
    /// </summary>
    private readonly HashSet<int> _done = new();

    private GposVariations(byte[] data, VariationStore store)
    {
        _data = data;
        _reader = new TableReader(data);
        _store = store;
    }

    public static byte[] Instance(byte[] gpos, VariationStore store)
    {
        // Only the clone is edited; for a short header, or a major version other than 1, the
        // caller gets its own array back unchanged.
        byte[] data = (byte[])gpos.Clone();
        if (data.Length < HeaderLength
            || new TableReader(data).U16(FormatField) != SupportedVersion)
        {
            return gpos;
        }
        return new GposVariations(data, store).VaryLookups();
    }

    private byte[] VaryLookups()
    {
        int lookupList = _reader.U16(LookupListField);
        int count = _reader.U16(lookupList);
        for (int i = 0; i < count; i++)
        {
            // Lookup offsets follow the 16-bit count and are relative to the lookup list.
            LayoutLookup lookup = new(_reader, lookupList + _reader.U16(lookupList + 2 + i * 2));
            for (int s = 0; s < lookup.SubtableCount; s++)
            {
                (int type, int subtable) = lookup.Subtable(s, ExtensionLookup);
                VarySubtable(type, subtable);
            }
        }
        return _data;
    }

    private void VarySubtable(int type, int subtable)
    {
        // Only format 1 of each handled type is varied, plus format 2 of single and pair
        // positioning.
        int format = _reader.U16(subtable);
        switch (type)
        {
            case SinglePositioning:
                if (format == 1)
                {
                    VaryValue(subtable, subtable + SingleFormat1Record,
                        _reader.U16(subtable + SingleValueFormatField));
                }
                else if (format == 2)
                {
                    VarySingleArray(subtable);
                }
                break;

            case PairPositioning:
                if (format == 1)
                {
                    VaryPairSets(subtable);
                }
                else if (format == 2)
                {
                    VaryPairClasses(subtable);
                }
                break;

            case CursivePositioning:
                if (format == 1)
                {
                    int countField = subtable + EntryExitCountField;
                    int count = _reader.U16(countField);
                    // Each EntryExitRecord holds an entry and an exit anchor offset, both relative
                    // to the subtable, so count records make count*2 offsets right after the
                    // count.
                    for (int i = 0; i < count * 2; i++)
                    {
                        VaryAnchorAt(subtable, countField + 2 + i * 2);
                    }
                }
                break;

            case MarkToBase:
            case MarkToLigature:
            case MarkToMark:
                if (format == 1)
                {
                    VaryMarkAttachment(type, subtable);
                }
                break;
        }
    }

    private void VarySingleArray(int subtable)
    {
        int format = _reader.U16(subtable + SingleValueFormatField);
        int size = ValueRecord.Size(format);
        // The field at 6 is the format 2 value count, one record per covered glyph, laid out back
        // to back from offset 8.
        int coverage = _reader.U16(subtable + SingleFormat2CountField);

        for (int i = 0; i < coverage; i++)
        {
            VaryValue(subtable, subtable + SingleFormat2Records + i * size, format);
        }
    }

    private void VaryPairSets(int subtable)
    {
        int format1 = _reader.U16(subtable + ValueFormat1Field);
        int format2 = _reader.U16(subtable + ValueFormat2Field);
        int size1 = ValueRecord.Size(format1);
        int size2 = ValueRecord.Size(format2);
        // Without device bits in either format, nothing in this subtable can vary.
        if (!HasDeviceTables(format1, format2))
        {
            return;
        }

        int pairSetCount = _reader.U16(subtable + PairSetCountField);
        for (int i = 0; i < pairSetCount; i++)
        {
            int pairSet = subtable + _reader.U16(subtable + PairSetOffsetsField + i * 2);
            // Negation keeps pair set keys apart from field offsets, and a pair set shared between
            // subtables is walked only once.
            if (!_done.Add(-pairSet))
            {
                continue;
            }
            int pairs = _reader.U16(pairSet);
            for (int j = 0; j < pairs; j++)
            {
                // Each PairValueRecord is a second glyph id followed by both value records, whose
                // device offsets are relative to the pair set: with record sizes 4 and 2, a record
                // spans 8 bytes.
                int recordStart = pairSet + PairSetRecordsField
                    + j * (SecondGlyphLength + size1 + size2);
                VaryValue(pairSet, recordStart + SecondGlyphLength, format1);
                VaryValue(pairSet, recordStart + SecondGlyphLength + size1, format2);
            }
        }
    }

    private void VaryPairClasses(int subtable)
    {
        int format1 = _reader.U16(subtable + ValueFormat1Field);
        int format2 = _reader.U16(subtable + ValueFormat2Field);
        int size1 = ValueRecord.Size(format1);
        int size2 = ValueRecord.Size(format2);
        if (!HasDeviceTables(format1, format2))
        {
            return;
        }

        int class1 = _reader.U16(subtable + Class1CountField);
        int class2 = _reader.U16(subtable + Class2CountField);
        // Class records form a class1-by-class2 grid of value record pairs, with device offsets
        // relative to the subtable.
        for (int i = 0; i < class1 * class2; i++)
        {
            int recordStart = subtable + ClassRecordsField + i * (size1 + size2);
            VaryValue(subtable, recordStart, format1);
            VaryValue(subtable, recordStart + size1, format2);
        }
    }

    private static bool HasDeviceTables(int format1, int format2)
    {
        const int deviceMask = 0xf0;
        return ((format1 | format2) & deviceMask) != 0;
    }

    private void VaryMarkAttachment(int type, int subtable)
    {
        int markClassCount = _reader.U16(subtable + MarkClassCountField);
        int markArray = subtable + _reader.U16(subtable + MarkArrayField);
        int markCount = _reader.U16(markArray);
        for (int i = 0; i < markCount; i++)
        {
            // A mark record is a class followed by an anchor offset relative to the mark array, so
            // the anchor offset of record i sits at markArray + 2 + 4i + 2.
            VaryAnchorAt(markArray, markArray + 2 + i * MarkRecordLength + MarkAnchorField);
        }

        int attachList = subtable + _reader.U16(subtable + AttachArrayField);
        // Ligature arrays add a level: one attach table per ligature, each with a
        // component-by-class grid of anchor offsets relative to it. Base and mark arrays hold one
        // flat grid of count times class count.
        if (type == MarkToLigature)
        {
            int ligatures = _reader.U16(attachList);
            for (int i = 0; i < ligatures; i++)
            {
                int attach = attachList + _reader.U16(attachList + 2 + i * 2);
                int components = _reader.U16(attach);
                for (int j = 0; j < components * markClassCount; j++)
                {
                    VaryAnchorAt(attach, attach + 2 + j * 2);
                }
            }
        }
        else
        {
            int bases = _reader.U16(attachList);
            for (int i = 0; i < bases * markClassCount; i++)
            {
                VaryAnchorAt(attachList, attachList + 2 + i * 2);
            }
        }
    }

    /// <summary>
    /// A possibly null child offset.
    /// </summary>
    private void VaryAnchorAt(int parent, int offsetField)
    {
        int anchor = _reader.U16(offsetField);
        if (anchor > 0)
        {
            VaryAnchor(parent + anchor);
        }
    }

    private void VaryValue(int parent, int record, int format)
    {
        if ((format & ValueRecord.DeviceTables) == 0)
        {
            return;
        }
        // fields[k] is where the scalar for bit k (X placement, Y placement, X advance, Y advance)
        // sits, or -1 if absent. Device offsets for bits 4 to 7 follow all the scalars in that
        // order, so bit k+4 pairs with fields[k]. For format 0x44, the X advance is at record and
        // its device offset at record+2.
        Span<int> fields = stackalloc int[4];
        int field = record;
        for (int bit = 0; bit < 4; bit++)
        {
            fields[bit] = -1;
            if ((format & 1 << bit) != 0)
            {
                fields[bit] = field;
                field += 2;
            }
        }
        for (int bit = 4; bit < 8; bit++)
        {
            if ((format & 1 << bit) == 0)
            {
                continue;
            }
            int offset = _reader.U16(field);
            field += 2;
            // A device offset applies only when its scalar is present to receive the delta.
            if (offset != 0 && fields[bit - 4] >= 0)
            {
                VaryField(fields[bit - 4], parent + offset);
            }
        }
    }

    private void VaryAnchor(int anchor)
    {
        // Anchor formats 1 and 2 carry no device offsets.
        if (_reader.U16(anchor) != AnchorWithDevices)
        {
            return;
        }
        int xOffset = _reader.U16(anchor + AnchorXDeviceField);
        if (xOffset > 0)
        {
            VaryField(anchor + AnchorXField, anchor + xOffset);
        }
        int yOffset = _reader.U16(anchor + AnchorYDeviceField);
        if (yOffset > 0)
        {
            VaryField(anchor + AnchorYField, anchor + yOffset);
        }
    }

    private void VaryField(int field, int device)
    {
        // Other delta formats hold hinting deltas, not variation indices; the _done check makes a
        // field reached from several records or anchors vary only once.
        if (_reader.U16(device + DeviceFormatField) != VariationIndexFormat
            || !_done.Add(field))
        {
            return;
        }
        float delta = _store.Delta(_reader.U16(device + DeviceOuterField),
            _reader.U16(device + DeviceInnerField));
        if (delta == 0)
        {
            return;
        }
        // The sum is rounded (ties to even), clamped to the signed 16-bit range and stored
        // big-endian: -50 plus 12.6 rounds to -37, written as 0xFF 0xDB.
        int value = Math.Clamp((int)MathF.Round(_reader.S16(field) + delta), short.MinValue, short.MaxValue);
        _data[field] = (byte)(value >> 8);
        _data[field + 1] = (byte)value;
    }
}
