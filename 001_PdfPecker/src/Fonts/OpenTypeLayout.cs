/*
 * Reads a font's GSUB, GPOS and GDEF tables through a TableReader and runs their lookups over a
 * GlyphRun buffer. ApplyLookup is the entry point. It fills a per-thread LookupState, then walks
 * the buffer forward, or backward for reverse chaining substitution. At each glyph that passes the
 * lookup mask and flags it tries the subtables in order, and context rules re-enter other lookups
 * through ApplyNestedLookup. Every scan step and subtable attempt draws from an operation counter
 * passed by ref, so one budget spans a caller's sequence of lookups, and MaxLength caps growth of
 * the buffer. FeatureLookups chooses lookup indexes by script and feature, PropagateAttachments
 * turns the attachment chains recorded by GPOS into final offsets, and WouldSubstitute is a quick
 * test of whether a whole glyph sequence would be replaced.
 */
namespace PdfPecker.Fonts;

using PdfPecker.Text;

/// <summary>
/// GSUB/GPOS execution. This walks the buffer once per lookup and matches at each glyph.
/// Each lookup application runs under an operation budget plus a nesting depth and
/// output-size cap.
/// </summary>
internal sealed partial class OpenTypeLayout {
    /// <summary>
    /// The constants below are byte offsets, record lengths, format numbers and flag bits of
    /// OpenType layout structures; each Field value is an offset from the start of the structure it
    /// indexes. Anchor X and Y follow the 2-byte anchor format field.
    /// </summary>
    private const int AnchorXField = 2;
    private const int AnchorYField = 4;
    /// <summary>
    /// A cursive subtable keeps its record count at byte 4 and 4-byte records from byte 6, each
    /// holding the entry anchor offset and then the exit anchor offset.
    /// </summary>
    private const int EntryExitCountField = 4;
    private const int EntryExitRecordsField = 6;
    private const int EntryExitRecordLength = 4;
    private const int EntryAnchorField = 0;
    private const int ExitAnchorField = 2;
    /// <summary>
    /// Header of the mark-to-base, mark-to-ligature and mark-to-mark subtables, which share one
    /// layout, so MarkPos reads all three with these offsets.
    /// </summary>
    private const int MarkCoverageField = 2;
    private const int BaseCoverageField = 4;
    private const int MarkClassCountField = 6;
    private const int MarkArrayField = 8;
    private const int BaseArrayField = 10;
    private const int MarkRecordsField = 2;
    private const int MarkRecordLength = 4;
    private const int MarkClassField = 0;
    private const int MarkAnchorField = 2;
    private const int BaseRecordsField = 2;
    private const int ComponentRecordsField = 2;
    /// <summary>
    /// Bounds the recursion in Propagate, so a cyclic or very long attachment chain stops after 64
    /// levels.
    /// </summary>
    private const int MaxAttachmentNesting = 64;
    /// <summary>
    /// Format numbers of context and chained context subtables: 1 matches glyph IDs, 2 matches
    /// classes, 3 matches coverages.
    /// </summary>
    private const int GlyphRulesFormat = 1;
    private const int ClassRulesFormat = 2;
    private const int CoverageRulesFormat = 3;
    private const int RuleSetCountField = 4;
    private const int ClassDefField = 4;
    private const int ClassRuleSetCountField = 6;
    private const int BacktrackClassDefField = 4;
    private const int InputClassDefField = 6;
    private const int LookaheadClassDefField = 8;
    private const int ChainClassRuleSetCountField = 10;
    private const int RuleSetOffsetsField = 2;
    private const int RuleInputCountField = 0;
    private const int RuleLookupCountField = 2;
    private const int RuleInputField = 4;
    private const int CoverageInputCountField = 2;
    private const int CoverageLookupCountField = 4;
    private const int CoverageInputField = 6;
    private const int ChainArraysField = 2;
    private const int LookupRecordLength = 4;
    private const int RecordSequenceIndexField = 0;
    private const int RecordLookupIndexField = 2;
    /// <summary>
    /// MaxInputGlyphs sizes the stackalloc'd position arrays of context rules and so bounds how
    /// many glyphs one rule can match; MaxNestingDepth bounds how deep context lookups may call
    /// other lookups.
    /// </summary>
    private const int MaxInputGlyphs = 64;
    private const int MaxNestingDepth = 8;
    /// <summary>
    /// Props bits of GlyphInfo. They equal the lookup flag bits for ignoring base glyphs (2),
    /// ligatures (4) and marks (8), so Matches can AND props directly with IgnoreFlags (2 | 4 | 8 =
    /// 14).
    /// </summary>
    public const int Base = 2;
    public const int Ligature = 4;
    public const int Mark = 8;
    /// <summary>
    /// AttachType values written by MarkPos and CursivePos and read back by Propagate.
    /// </summary>
    public const byte AttachMark = 1;
    public const byte AttachCursive = 2;
    /// <summary>
    /// Bits of GlyphInfo.Substitutions. Multiplied is set by MultipleSubst and read by IsBase, and
    /// Ligate clears it on the ligature glyph.
    /// </summary>
    public const byte Substituted = 1;
    public const byte Ligated = 2;
    public const byte Multiplied = 4;
    private const int SupportedMajorVersion = 1;
    private const int LayoutHeaderLength = 10;
    private const int GdefHeaderLength = 12;
    private const int GdefMarkGlyphSetsHeaderLength = 14;
    private const int GdefMinorVersionField = 2;
    private const int GlyphClassDefField = 4;
    private const int MarkAttachClassDefField = 10;
    private const int MarkGlyphSetsDefField = 12;
    private const int MarkGlyphSetsMinorVersion = 2;
    private const int BaseGlyphClass = 1;
    private const int LigatureGlyphClass = 2;
    private const int MarkGlyphClass = 3;
    /// <summary>
    /// A mark's attachment class is moved to bits 8 to 15 of its props, the same bits
    /// MarkAttachmentType (0xFF00) selects in a lookup flag.
    /// </summary>
    private const int MarkAttachClassShift = 8;
    private const int ClassArrayFormat = 1;
    private const int ClassRangeFormat = 2;
    private const int ClassArrayHeaderLength = 6;
    private const int ClassArrayCountField = 4;
    private const int ClassRangeCountField = 2;
    private const int ClassRangesField = 4;
    private const int ClassDefMinimumLength = 4;
    private const int ClassRangeRecordLength = 6;
    private const int SinglePositioning = 1;
    private const int PairPositioning = 2;
    private const int CursivePositioning = 3;
    private const int MarkToBasePositioning = 4;
    private const int MarkToLigaturePositioning = 5;
    private const int MarkToMarkPositioning = 6;
    private const int ContextPositioning = 7;
    private const int ChainedContextPositioning = 8;
    private const int SingleValueFormat = 1;
    private const int SingleValueListFormat = 2;
    private const int SingleValueFormatField = 4;
    private const int SingleValueField = 6;
    private const int SingleValueCountField = 6;
    private const int SingleValuesField = 8;
    private const int PairSetFormat = 1;
    private const int ClassPairFormat = 2;
    private const int ValueFormat1Field = 4;
    private const int ValueFormat2Field = 6;
    private const int PairSetCountField = 8;
    private const int PairSetOffsetsField = 10;
    private const int PairValueRecordsField = 2;
    private const int SecondGlyphLength = 2;
    private const int ClassDef1Field = 8;
    private const int ClassDef2Field = 10;
    private const int Class1CountField = 12;
    private const int Class2CountField = 14;
    private const int ClassRecordsField = 16;
    /// <summary>
    /// Bit 8 of a value format selects YAdvance; ApplyValue reads the present fields in bit order.
    /// </summary>
    private const int YAdvanceValue = 8;
    private const int SingleSubstitution = 1;
    private const int MultipleSubstitution = 2;
    private const int AlternateSubstitution = 3;
    private const int LigatureSubstitution = 4;
    private const int ContextSubstitution = 5;
    private const int ChainedContextSubstitution = 6;
    private const int ReverseChainingSubstitution = 8;
    private const int DeltaFormat = 1;
    private const int SubstituteListFormat = 2;
    private const int DeltaGlyphIdField = 4;
    private const int SubstituteCountField = 4;
    private const int SubstitutesField = 6;
    private const int SetCountField = 4;
    private const int SetOffsetsField = 6;
    private const int ArrayCountField = 0;
    private const int ArrayEntriesField = 2;
    private const int LigatureGlyphField = 0;
    private const int ComponentCountField = 2;
    private const int ComponentsField = 4;
    private const int MaxLigatureComponents = 16;
    private const int BacktrackCountField = 4;
    private const int ScriptListField = 4;
    private const int FeatureListField = 6;
    private const int LookupListField = 8;
    private const int ListRecordsField = 2;
    private const int ListRecordLength = 6;
    private const int ListRecordOffsetField = 4;
    private const int DefaultLanguageSystemField = 0;
    private const int ScriptTableMinimumLength = 2;
    private const int LanguageSystemHeaderLength = 6;
    private const int RequiredFeatureField = 2;
    private const int FeatureIndexCountField = 4;
    private const int FeatureIndexesField = 6;
    /// <summary>
    /// A required feature index of 0xFFFF means the language system has no required feature.
    /// </summary>
    private const int NoRequiredFeature = 0xFFFF;
    private const int FeatureHeaderLength = 4;
    private const int LookupIndexCountField = 2;
    private const int LookupIndexesField = 4;
    private const int LookupCountField = 0;
    private const int LookupOffsetsField = 2;
    private const int LookupTypeField = 0;
    private const int LookupFlagField = 2;
    private const int SubtableCountField = 4;
    private const int SubtableOffsetsField = 6;
    /// <summary>
    /// Lookup flag bits. IgnoreFlags is the union of the ignore-base, ignore-ligature and
    /// ignore-mark bits.
    /// </summary>
    private const int RightToLeft = 1;
    private const int IgnoreFlags = 14;
    private const int UseMarkFilteringSet = 16;
    private const int MarkAttachmentType = 0xFF00;
    /// <summary>
    /// LookupFlagOf stores the mark filtering set index from bit 16 up, above the 16-bit flag word.
    /// </summary>
    private const int MarkFilteringSetShift = 16;
    private const int ExtensionSubstitution = 7;
    private const int ExtensionPositioning = 9;
    private const int ExtensionLookupTypeField = 2;
    private const int FormatField = 0;
    private const int CoverageField = 2;
    private const int OnlyFormat = 1;
    private const int CoverageListFormat = 1;
    private const int CoverageRangeFormat = 2;
    private const int CoverageCountField = 2;
    private const int CoverageEntriesField = 4;
    private const int CoverageRangeLength = 6;
    private const int CoverageRangeEndField = 2;
    private const int CoverageRangeStartIndexField = 4;
    private const int MarkGlyphSetCountField = 2;
    private const int MarkGlyphSetCoveragesField = 4;
    /// <summary>
    /// Budget parameters: OperationBudget gives 100000 operations plus 5000 per glyph, and
    /// MaxRunLength allows 32 glyphs per input glyph with a floor of 16384.
    /// </summary>
    private const int BaseOperations = 100000;
    private const int OperationsPerGlyph = 5000;
    private const int MinRunLength = 16384;
    private const int RunLengthPerGlyph = 32;
    /// <summary>
    /// Sentinel for "no value" in SequenceValues, for "no base coverage" in PreviousBase and for
    /// "no expected glyph" in NextMatch and PreviousMatch.
    /// </summary>
    private const int NoValue = -1;

    /// <summary>
    /// One LookupState per thread, reused by every ApplyLookup on that thread; ApplyLookup sets its
    /// fields at the start of each call, so no state is shared across threads.
    /// </summary>
    [ThreadStatic]
    private static LookupState? t_state;

    /// <summary>
    /// Every table position below is an absolute offset into the font data read by _reader; -1
    /// marks a table or structure that is missing or was rejected.
    /// </summary>
    private readonly TableReader _reader;
    private readonly int _gsub = -1;
    private readonly int _gpos = -1;
    private readonly int _glyphClassDef = -1;
    private readonly int _markAttachClassDef = -1;
    private readonly int _markGlyphSets = -1;
    /// <summary>
    /// Scripts tried in this order when the requested script is absent from the script list.
    /// </summary>
    private static readonly uint[] FallbackScripts = [
        FontProgram.Tag("DFLT"), FontProgram.Tag("dflt"), FontProgram.Tag("latn")];

    /// <summary>
    /// GSUB and GPOS are kept only if they are at least 10 bytes long, have major version 1 and
    /// pass ValidLists. GDEF needs 12 bytes and major version 1, and each class definition is kept
    /// only if ValidClassDef accepts it. The mark glyph sets offset exists only from minor version
    /// 2 with a header of at least 14 bytes, and an offset of zero leaves _markGlyphSets at -1.
    /// </summary>
    public OpenTypeLayout(FontProgram font) {
        _reader = new TableReader(font.Data);
        _gsub = OpenLayoutTable(font.Table("GSUB"));
        _gpos = OpenLayoutTable(font.Table("GPOS"));
        if (font.Table("GDEF") is (int gdef, int gdefLength) && gdefLength >= GdefHeaderLength && _reader.U16(gdef) == SupportedMajorVersion) {
            _glyphClassDef = CheckedClassDef(gdef, GlyphClassDefField);
            _markAttachClassDef = CheckedClassDef(gdef, MarkAttachClassDefField);
            if (_reader.U16(gdef + GdefMinorVersionField) >= MarkGlyphSetsMinorVersion && gdefLength >= GdefMarkGlyphSetsHeaderLength) {
                int offset = _reader.U16(gdef + MarkGlyphSetsDefField);
                if (offset != 0) _markGlyphSets = gdef + offset;
            }
        }
    }

    /// <summary>
    /// These report only whether the table or structure was found and accepted by the constructor.
    /// </summary>
    public bool HasGsub => _gsub >= 0;
    public bool HasGpos => _gpos >= 0;
    public bool HasGlyphClasses => _glyphClassDef >= 0;

    /// GDEF's layout properties for a glyph.
    public int GlyphProps(int gid) {
        if (_glyphClassDef < 0) return 0;
        return ClassOf(_glyphClassDef, gid) switch {
            BaseGlyphClass => Base,
            LigatureGlyphClass => Ligature,
            MarkGlyphClass => Mark | (_markAttachClassDef < 0 ? 0 : ClassOf(_markAttachClassDef, gid) << MarkAttachClassShift),
            _ => 0
        };
    }

    /// <summary>
    /// The pattern requires a present table whose length is at least the 10-byte header; any failed
    /// check yields -1.
    /// </summary>
    private int OpenLayoutTable((int offset, int length)? table) =>
        table is ({ } at, >= LayoutHeaderLength) && _reader.U16(at) == SupportedMajorVersion && ValidLists(at) ? at : -1;

    /// <summary>
    /// A zero offset means GDEF has no such class definition.
    /// </summary>
    private int CheckedClassDef(int gdef, int field) {
        int offset = _reader.U16(gdef + field);
        return offset != 0 && ValidClassDef(gdef + offset) ? gdef + offset : -1;
    }

    /// <summary>
    /// Checks that a format 1 class definition's header and value array, or a format 2 definition's
    /// range records, lie inside the font data. Other formats pass this check.
    /// </summary>
    private bool ValidClassDef(int classDef) {
        if (!Fits(classDef, ClassDefMinimumLength)) return false;
        return _reader.U16(classDef) switch {
            ClassArrayFormat => Fits(classDef, ClassArrayHeaderLength) &&
                Fits(classDef + ClassArrayHeaderLength, _reader.U16(classDef + ClassArrayCountField) * 2),
            ClassRangeFormat => Fits(classDef + ClassRangesField, _reader.U16(classDef + ClassRangeCountField) * ClassRangeRecordLength),
            _ => true };
    }

    /// <summary>
    /// The sum is taken in long so an offset near int.MaxValue plus a length cannot wrap around and
    /// pass.
    /// </summary>
    private bool Fits(int offset, int length) => offset >= 0 && (long)offset + length <= _reader.Data.Length;

    /// <summary>
    /// Builds a ClassDefTable view over the class definition at each call.
    /// </summary>
    private int ClassOf(int classDef, int glyph) => new ClassDefTable(_reader, classDef).ClassOf(glyph);

    /// <summary>
    /// Handlers return true only when they applied, having moved i past the glyphs they consumed;
    /// false lets ApplySubtables try the next subtable, and unknown types always return false.
    /// </summary>
    private bool ApplyGpos(LookupState c, int type, int sub, ref int i) {
        switch (type) {
            case SinglePositioning: return SinglePos(c, sub, ref i);
            case PairPositioning: return PairPos(c, sub, ref i);
            case CursivePositioning: return CursivePos(c, sub, ref i);
            case MarkToBasePositioning or MarkToLigaturePositioning or MarkToMarkPositioning:
                return MarkPos(c, type, sub, ref i);
            case ContextPositioning or ChainedContextPositioning:
                return ContextLookup(c, sub, chained: type == ChainedContextPositioning, ref i);
            default: return false;
        }
    }

    /// <summary>
    /// Format 1 has one value record for every covered glyph; format 2 has one per coverage index,
    /// each ValueRecord.Size(format) bytes long. A format 2 index past the value count, or any
    /// other format, does nothing.
    /// </summary>
    private bool SinglePos(LookupState c, int sub, ref int i) {
        int coverage = CoverageOf(sub, c.Buf[i].Gid);
        if (coverage < 0) return false;
        int format = _reader.U16(sub + SingleValueFormatField);
        int record = _reader.U16(sub) switch {
            SingleValueFormat => sub + SingleValueField,
            SingleValueListFormat when coverage < _reader.U16(sub + SingleValueCountField) => sub + SingleValuesField + coverage * ValueRecord.Size(format),
            _ => -1,
        };
        if (record < 0) return false;
        ApplyValue(c, i, format, record);
        i++;
        return true;
    }

    /// <summary>
    /// Reads signed 16-bit values in the order XPlacement, YPlacement, XAdvance, YAdvance, stepping
    /// past only the fields whose bits are set, and adds them to the glyph's current values, so
    /// several lookups accumulate. Other format bits are not read.
    /// </summary>
    private void ApplyValue(LookupState c, int i, int format, int record) {
        GlyphRun buf = c.Buf;
        GlyphInfo g = buf[i];
        int at = record;
        if ((format & ValueRecord.XPlacement) != 0) { g.XOffset += _reader.S16(at); at += 2; }
        if ((format & ValueRecord.YPlacement) != 0) { g.YOffset += _reader.S16(at); at += 2; }
        if ((format & ValueRecord.XAdvance) != 0) { g.XAdvance += _reader.S16(at); at += 2; }
        if ((format & YAdvanceValue) != 0) { g.YAdvance += _reader.S16(at); }
        buf[i] = g;
    }

    /// <summary>
    /// The second glyph of the pair is the next glyph that passes the lookup flags. When the second
    /// value format is empty, i stops on that glyph so it can start the next pair: with A B C, both
    /// A B and B C can be kerned. Otherwise the second glyph has been positioned and is stepped
    /// over.
    /// </summary>
    private bool PairPos(LookupState c, int sub, ref int i) {
        int coverage = CoverageOf(sub, c.Buf[i].Gid);
        if (coverage < 0) return false;
        int second = NextMatch(c, i);
        if (second < 0) return false;
        int format1 = _reader.U16(sub + ValueFormat1Field), format2 = _reader.U16(sub + ValueFormat2Field);
        int record = _reader.U16(sub) switch {
            PairSetFormat => PairSetRecord(sub, coverage, format1, format2, c.Buf[second].Gid),
            ClassPairFormat => ClassPairRecord(sub, format1, format2, c.Buf[i].Gid, c.Buf[second].Gid),
            _ => -1,
        };
        if (record < 0) return false;
        ApplyValue(c, i, format1, record);
        ApplyValue(c, second, format2, record + ValueRecord.Size(format1));
        i = format2 != 0 ? second + 1 : second;
        return true;
    }

    /// <summary>
    /// Binary search over the pair set's records, which are sorted by second glyph ID; each record
    /// is the 2-byte glyph followed by both value records. Returns the offset of the first value
    /// record, or -1 when the glyph is absent or the coverage index is past the pair set count.
    /// </summary>
    private int PairSetRecord(int sub, int index, int format1, int format2, int second) {
        if (index >= _reader.U16(sub + PairSetCountField)) return -1;
        int set = sub + _reader.U16(sub + PairSetOffsetsField + index * 2);
        int size = SecondGlyphLength + ValueRecord.Size(format1) + ValueRecord.Size(format2);
        int low = 0, high = _reader.U16(set) - 1;
        while (low <= high) {
            int mid = (low + high) >> 1;
            int record = set + PairValueRecordsField + mid * size;
            int g = _reader.U16(record);
            if (g < second) low = mid + 1; else if (g > second) high = mid - 1; else return record + SecondGlyphLength;
        }
        return -1;
    }

    /// <summary>
    /// The records form a class1 by class2 matrix in row order: with 5 second classes, class 2
    /// followed by class 3 selects record 2 * 5 + 3 = 13. A class at or past its count means no
    /// adjustment.
    /// </summary>
    private int ClassPairRecord(int sub, int format1, int format2, int first, int second) {
        int c1 = ClassOf(sub + _reader.U16(sub + ClassDef1Field), first);
        int c2 = ClassOf(sub + _reader.U16(sub + ClassDef2Field), second);
        int count1 = _reader.U16(sub + Class1CountField), count2 = _reader.U16(sub + Class2CountField);
        if (c1 >= count1 || c2 >= count2) return -1;
        return sub + ClassRecordsField + (c1 * count2 + c2) * (ValueRecord.Size(format1) + ValueRecord.Size(format2));
    }

    /// <summary>
    /// Reads only the X and Y coordinates, whatever the anchor's format.
    /// </summary>
    private (int X, int Y) Anchor(int anchor) =>
        (_reader.S16(anchor + AnchorXField), _reader.S16(anchor + AnchorYField));

    /// <summary>
    /// Joins the current glyph's entry anchor to the exit anchor of the preceding glyph that passes
    /// the flags. Left to right: with exitX 500 and no offset, the earlier glyph's advance becomes
    /// 500; with entryX 50 the current glyph's advance and X offset both drop by 50, putting its
    /// entry point on the pen position. Right to left mirrors this. The vertical gap entryY - exitY
    /// is left to AttachCursively.
    /// </summary>
    private bool CursivePos(LookupState c, int sub, ref int i) {
        GlyphRun buf = c.Buf;
        if (_reader.U16(sub) != OnlyFormat) return false;
        int coverage = sub + _reader.U16(sub + CoverageField);
        int entry = CursiveAnchor(sub, coverage, buf[i].Gid, EntryAnchorField);
        if (entry == 0) return false;
        int previous = PreviousMatch(c, i);
        if (previous < 0) return false;
        int exit = CursiveAnchor(sub, coverage, buf[previous].Gid, ExitAnchorField);
        if (exit == 0) return false;
        var (exitX, exitY) = Anchor(sub + exit);
        var (entryX, entryY) = Anchor(sub + entry);
        GlyphInfo before = buf[previous];
        GlyphInfo current = buf[i];
        if (!c.Rtl) {
            before.XAdvance = exitX + before.XOffset;
            int shift = entryX + current.XOffset;
            current.XAdvance -= shift;
            current.XOffset -= shift;
        } else {
            int shift = exitX + before.XOffset;
            before.XAdvance -= shift;
            before.XOffset -= shift;
            current.XAdvance = entryX + current.XOffset;
        }
        buf[previous] = before;
        buf[i] = current;
        AttachCursively(c, previous, i, entryY - exitY);
        i++;
        return true;
    }

    /// <summary>
    /// Returns the anchor offset relative to the subtable, or 0 when the glyph is not covered, its
    /// index is past the record count, or the record holds no anchor; callers treat 0 as "no
    /// anchor".
    /// </summary>
    private int CursiveAnchor(int sub, int coverage, int gid, int anchorField) {
        int index = CoverageIndex(coverage, gid);
        if (index < 0 || index >= _reader.U16(sub + EntryExitCountField)) return 0;
        return _reader.U16(sub + EntryExitRecordsField + index * EntryExitRecordLength + anchorField);
    }

    /// <summary>
    /// Without the RightToLeft lookup flag, the later glyph becomes the child and the Y difference
    /// is negated; with it, the earlier glyph hangs off the later one. An existing chain from the
    /// child is reversed first so the child links only to its new parent, and a parent that pointed
    /// straight back at the child loses that link so the two do not point at each other.
    /// </summary>
    private static void AttachCursively(LookupState c, int earlier, int later, int yOffset) {
        GlyphRun buf = c.Buf;
        int child = earlier, parent = later;
        if ((c.LookupFlag & RightToLeft) == 0) {
            (child, parent) = (parent, child);
            yOffset = -yOffset;
        }
        ReverseCursiveMinorOffset(buf, child, parent);
        GlyphInfo g = buf[child];
        g.AttachType = AttachCursive;
        g.AttachChain = parent - child;
        g.YOffset = yOffset;
        buf[child] = g;
        if (buf[parent].AttachChain == -g.AttachChain) {
            GlyphInfo p = buf[parent];
            p.AttachChain = 0;
            buf[parent] = p;
        }
    }

    /// <summary>
    /// Walks the child's old cursive chain recursively, clearing each link and making the next
    /// glyph point back at it with the negated Y offset, so the chain is flipped end to end. The
    /// walk stops at the new parent, at a position outside the buffer, or at a glyph without a
    /// cursive link.
    /// </summary>
    private static void ReverseCursiveMinorOffset(GlyphRun buf, int i, int newParent) {
        GlyphInfo g = buf[i];
        int chain = g.AttachChain;
        if (chain == 0 || (g.AttachType & AttachCursive) == 0) return;
        g.AttachChain = 0;
        buf[i] = g;
        int j = i + chain;
        if (j == newParent || j < 0 || j >= buf.Count) return;
        ReverseCursiveMinorOffset(buf, j, newParent);
        GlyphInfo next = buf[j];
        next.YOffset = -buf[i].YOffset;
        next.AttachChain = -chain;
        next.AttachType = g.AttachType;
        buf[j] = next;
    }

    /// <summary>
    /// Finds the mark's class and anchor, picks the glyph it attaches to, looks that glyph up in
    /// the subtable's second coverage and reads the matching anchor. The mark is then placed by the
    /// anchor difference, and AttachChain keeps the distance to its target, negative because the
    /// target comes first, for Propagate to resolve.
    /// </summary>
    private bool MarkPos(LookupState c, int type, int sub, ref int i) {
        GlyphRun buf = c.Buf;
        if (_reader.U16(sub) != OnlyFormat) return false;
        int markIndex = CoverageIndex(sub + _reader.U16(sub + MarkCoverageField), buf[i].Gid);
        if (markIndex < 0) return false;
        int classCount = _reader.U16(sub + MarkClassCountField);
        int markArray = sub + _reader.U16(sub + MarkArrayField);
        int baseArray = sub + _reader.U16(sub + BaseArrayField);
        if (markIndex >= _reader.U16(markArray)) return false;
        int markRecord = markArray + MarkRecordsField + markIndex * MarkRecordLength;
        int markClass = _reader.U16(markRecord + MarkClassField);
        int markAnchor = markArray + _reader.U16(markRecord + MarkAnchorField);
        if (markClass >= classCount) return false;
        int baseCoverage = sub + _reader.U16(sub + BaseCoverageField);
        // Mark-to-ligature passes NoValue, so IsBase skips its multiple-substitution test;
        // mark-to-mark looks only at the directly preceding mark.
        int target = type switch {
            MarkToLigaturePositioning => PreviousBase(c, i, NoValue),
            MarkToMarkPositioning => PreviousMarkToAttachTo(c, i),
            _ => PreviousBase(c, i, baseCoverage),
        };
        if (target < 0) return false;
        int baseIndex = CoverageIndex(baseCoverage, buf[target].Gid);
        if (baseIndex < 0 || baseIndex >= _reader.U16(baseArray)) return false;
        int anchor = type == MarkToLigaturePositioning
            ? LigatureAnchor(baseArray, baseIndex, classCount, markClass, buf[i], buf[target])
            : BaseAnchor(baseArray, baseIndex, classCount, markClass);
        if (anchor < 0) return false;
        var (baseX, baseY) = Anchor(anchor);
        var (markX, markY) = Anchor(markAnchor);
        GlyphInfo mark = buf[i];
        mark.XOffset = baseX - markX;
        mark.YOffset = baseY - markY;
        mark.AttachType = AttachMark;
        mark.AttachChain = target - i;
        buf[i] = mark;
        i++;
        return true;
    }

    /// The last base found is remembered, so runs of marks don't search the whole buffer again.
    private int PreviousBase(LookupState c, int i, int baseCoverage) {
        int stop = 0, found = -1;
        if (c.BaseCoverage == baseCoverage && c.BaseSearchedBelow <= i) {
            stop = c.BaseSearchedBelow;
            found = c.LastBase;
        }
        for (int k = i - 1; k >= stop; k--)
            if (IsBase(c, k, baseCoverage)) { found = k; break; }
        c.BaseCoverage = baseCoverage;
        c.BaseSearchedBelow = i;
        c.LastBase = found;
        return found;
    }

    /// <summary>
    /// A base is neither a mark nor a skippable default-ignorable glyph. For mark-to-base, a glyph
    /// produced by multiple substitution that directly continues the previous component of the same
    /// sequence, and is not itself in the base coverage, is passed over so the mark reaches an
    /// earlier glyph of that sequence.
    /// </summary>
    private bool IsBase(LookupState c, int k, int baseCoverage) {
        GlyphRun buf = c.Buf;
        GlyphInfo g = buf[k];
        if ((g.Props & Mark) != 0 || MaySkip(c, g, context: false)) return false;
        if (baseCoverage >= 0 && k > 0 && (g.Substitutions & Multiplied) != 0 && g.LigComp != 0) {
            GlyphInfo previous = buf[k - 1];
            if ((previous.Props & Mark) == 0 && (previous.Substitutions & Multiplied) != 0 && previous.LigId == g.LigId &&
                g.LigComp == previous.LigComp + 1 && CoverageIndex(baseCoverage, g.Gid) < 0) return false;
        }
        return true;
    }

    /// <summary>
    /// The ignore bits are cleared while searching so the preceding glyph is found even if the
    /// lookup ignores marks, and the flag is restored before anything else reads it. The found
    /// glyph must be a mark. Two marks attach when they lie on the same ligature component or both
    /// outside ligatures, or when either one belongs to a ligature with component number 0.
    /// </summary>
    private int PreviousMarkToAttachTo(LookupState c, int i) {
        GlyphRun buf = c.Buf;
        int flag = c.LookupFlag;
        c.LookupFlag &= ~IgnoreFlags;
        int j = PreviousMatch(c, i);
        c.LookupFlag = flag;
        if (j < 0 || (buf[j].Props & Mark) == 0) return -1;
        GlyphInfo mark1 = buf[i], mark2 = buf[j];
        bool attachable = mark1.LigId == mark2.LigId
            ? mark1.LigId == 0 || mark1.LigComp == mark2.LigComp
            : mark1.LigId > 0 && mark1.LigComp == 0 || mark2.LigId > 0 && mark2.LigComp == 0;
        return attachable ? j : -1;
    }

    /// <summary>
    /// Base records hold one anchor offset per mark class: with 2 classes, base index 3 and class 1
    /// read entry 3 * 2 + 1 = 7. A zero offset means no anchor, and the result is -1.
    /// </summary>
    private int BaseAnchor(int baseArray, int baseIndex, int classCount, int markClass) {
        int offset = _reader.U16(baseArray + BaseRecordsField + (baseIndex * classCount + markClass) * 2);
        return offset == 0 ? -1 : baseArray + offset;
    }

    /// <summary>
    /// Each ligature has its own attach table with one row of anchors per component. A mark inside
    /// this ligature uses its component number, clamped to the count: with 3 components, LigComp 2
    /// gives row 1 and LigComp 5 gives row 2. Any other mark attaches to the last component.
    /// </summary>
    private int LigatureAnchor(int baseArray, int baseIndex, int classCount, int markClass, in GlyphInfo mark, in GlyphInfo ligature) {
        int attach = baseArray + _reader.U16(baseArray + BaseRecordsField + baseIndex * 2);
        int components = _reader.U16(attach);
        if (components == 0) return -1;
        int component = ligature.LigId != 0 && ligature.LigId == mark.LigId && mark.LigComp > 0
            ? Math.Min(components, mark.LigComp) - 1
            : components - 1;
        int offset = _reader.U16(attach + ComponentRecordsField + (component * classCount + markClass) * 2);
        return offset == 0 ? -1 : attach + offset;
    }

    /// <summary>
    /// Run once over a positioned buffer. The prefix sums of advances are built only when a mark
    /// whose parent precedes it is reached.
    /// </summary>
    public static void PropagateAttachments(GlyphRun buf, bool rtl) {
        Advances? advances = null;
        for (int i = 0; i < buf.Count; i++) Propagate(buf, i, rtl, MaxAttachmentNesting, ref advances);
    }

    /// <summary>
    /// The link is cleared before recursing, so each glyph is resolved once and a cycle ends at a
    /// glyph already cleared; the parent is resolved first so its final offsets are inherited. A
    /// cursive child inherits only Y. A mark inherits X and Y and, when its parent comes first,
    /// also takes away the advances between them: left to right, a parent at 2 with advance 600 and
    /// a mark at 3 give Between(2, 3) = 600, pulling the mark back 600 units. Right to left adds
    /// the advances from the glyph after the parent through the mark.
    /// </summary>
    private static void Propagate(GlyphRun buf, int i, bool rtl, int nesting, ref Advances? advances) {
        GlyphInfo g = buf[i];
        int chain = g.AttachChain;
        if (chain == 0 || nesting <= 0) return;
        g.AttachChain = 0;
        buf[i] = g;
        int parent = i + chain;
        if (parent < 0 || parent >= buf.Count) return;
        Propagate(buf, parent, rtl, nesting - 1, ref advances);
        g = buf[i];
        GlyphInfo p = buf[parent];
        if ((g.AttachType & AttachCursive) != 0) {
            g.YOffset += p.YOffset;
        } else {
            g.XOffset += p.XOffset;
            g.YOffset += p.YOffset;
            if (parent < i) {
                advances ??= new Advances(buf);
                var (x, y) = rtl ? advances.Between(parent + 1, i + 1) : advances.Between(parent, i);
                if (rtl) { g.XOffset += x; g.YOffset += y; }
                else { g.XOffset -= x; g.YOffset -= y; }
            }
        }
        buf[i] = g;
    }

    /// <summary>
    /// Reverse chaining substitution is not dispatched here; ApplySubtables sends it to
    /// ReverseChainSingle when walking backward.
    /// </summary>
    private bool ApplyGsub(LookupState c, int type, int sub, ref int i) {
        switch (type) {
            case SingleSubstitution: return SingleSubst(c, sub, ref i);
            case MultipleSubstitution: return MultipleSubst(c, sub, ref i);
            case AlternateSubstitution: return AlternateSubst(c, sub, ref i);
            case LigatureSubstitution: return LigatureSubst(c, sub, ref i);
            case ContextSubstitution or ChainedContextSubstitution:
                return ContextLookup(c, sub, chained: type == ChainedContextSubstitution, ref i);
            default: return false;
        }
    }

    /// <summary>
    /// Format 1 adds a signed delta modulo 65536: glyph 10 with delta -20 becomes 65526. Format 2
    /// reads the substitute at the coverage index, provided the index is below the substitute
    /// count.
    /// </summary>
    private bool SingleSubst(LookupState c, int sub, ref int i) {
        int gid = c.Buf[i].Gid, coverage = CoverageOf(sub, gid);
        if (coverage < 0) return false;
        int glyph = _reader.U16(sub) switch {
            DeltaFormat => gid + _reader.S16(sub + DeltaGlyphIdField) & 0xFFFF,
            SubstituteListFormat when coverage < _reader.U16(sub + SubstituteCountField) => _reader.U16(sub + SubstitutesField + coverage * 2),
            _ => -1,
        };
        if (glyph < 0) return false;
        Replace(c, i, glyph);
        i++;
        return true;
    }

    /// <summary>
    /// An empty sequence deletes the glyph without moving i, so the following glyph is examined
    /// next; one glyph is a plain replacement. Longer sequences are refused when the buffer would
    /// grow past MaxLength, that is when Count - 1 + count exceeds it. The copies share the
    /// cluster, later ones get length 0, and they are numbered as components: 1 to count for a
    /// ligature glyph, 0 to count - 1 for a glyph outside any ligature, unchanged otherwise.
    /// </summary>
    private bool MultipleSubst(LookupState c, int sub, ref int i) {
        GlyphRun buf = c.Buf;
        int set = SubstitutionSet(sub, buf[i].Gid);
        if (set < 0) return false;
        int count = _reader.U16(set);
        if (count == 0) { buf.RemoveAt(i); return true; }
        if (count == 1) { Replace(c, i, _reader.U16(set + ArrayEntriesField)); i++; return true; }
        if (buf.Count - 1 > c.MaxLength - count) return false;
        GlyphInfo g = buf[i];
        bool ligature = (g.Props & Ligature) != 0;
        for (int k = 0; k < count; k++) {
            GlyphInfo n = g;
            n.Gid = _reader.U16(set + ArrayEntriesField + k * 2);
            n.Props = Props(n.Gid, g.Props);
            n.Substitutions = (byte)(n.Substitutions | Substituted | Multiplied);
            if (k > 0) n.Length = 0;
            if (ligature) n.LigComp = k + 1;
            else if (g.LigId == 0) n.LigComp = k;
            if (k == 0) buf[i] = n; else buf.Insert(i + k, n);
        }
        i += count;
        return true;
    }

    /// <summary>
    /// Always takes the first alternate; an empty alternate set does nothing.
    /// </summary>
    private bool AlternateSubst(LookupState c, int sub, ref int i) {
        int set = SubstitutionSet(sub, c.Buf[i].Gid);
        if (set < 0 || _reader.U16(set) == 0) return false;
        Replace(c, i, _reader.U16(set + ArrayEntriesField));
        i++;
        return true;
    }

    /// <summary>
    /// Multiple, alternate and ligature substitution subtables share this layout: the set count at
    /// byte 4, then set offsets indexed by coverage index. Only format 1 is read, and an index at
    /// or past the set count gives -1.
    /// </summary>
    private int SubstitutionSet(int sub, int gid) {
        int coverage = CoverageOf(sub, gid);
        if (coverage < 0 || _reader.U16(sub) != CoverageListFormat || coverage >= _reader.U16(sub + SetCountField)) return -1;
        return sub + _reader.U16(sub + SetOffsetsField + coverage * 2);
    }

    /// <summary>
    /// Keeps every other field of the glyph, such as cluster and mask, and takes props from GDEF
    /// when it has glyph classes.
    /// </summary>
    private void Replace(LookupState c, int i, int glyph) {
        GlyphRun buf = c.Buf;
        GlyphInfo g = buf[i];
        g.Gid = glyph;
        g.Props = Props(glyph, g.Props);
        g.Substitutions |= Substituted;
        buf[i] = g;
    }

    /// Glyph classes come from GDEF; without them the buffer's own props are kept.
    private int Props(int gid, int old) => _glyphClassDef < 0 ? old : GlyphProps(gid);

    /// <summary>
    /// Ligatures are tried in the order the set lists them, and the first whose components all
    /// match wins; each attempt spends one operation. Component counts above 16 are skipped because
    /// the position span holds 16 entries.
    /// </summary>
    private bool LigatureSubst(LookupState c, int sub, ref int i) {
        int set = SubstitutionSet(sub, c.Buf[i].Gid);
        if (set < 0) return false;
        Span<int> positions = stackalloc int[MaxLigatureComponents];
        for (int k = 0, n = _reader.U16(set); k < n && Spend(c); k++) {
            int ligature = set + _reader.U16(set + ArrayEntriesField + k * 2);
            int components = _reader.U16(ligature + ComponentCountField);
            if (components is < 1 or > MaxLigatureComponents) continue;
            if (!MatchComponents(c, ligature, i, positions[..components])) continue;
            Ligate(c, positions[..components], _reader.U16(ligature + LigatureGlyphField));
            i++;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each component is found by NextMatch from the previous one, with the expected glyph passed
    /// so a default-ignorable glyph that is itself the component can be matched. Every component
    /// must also carry the lookup mask.
    /// </summary>
    private bool MatchComponents(LookupState c, int ligature, int i, Span<int> positions) {
        GlyphRun buf = c.Buf;
        positions[0] = i;
        for (int k = 1; k < positions.Length; k++) {
            int expected = _reader.U16(ligature + ComponentsField + (k - 1) * 2);
            int j = NextMatch(c, positions[k - 1], expected, SequenceValues.GlyphIds);
            if (j < 0 || (buf[j].Mask & c.LookupMask) == 0 || buf[j].Gid != expected) return false;
            positions[k] = j;
        }
        return true;
    }

    /// Ligation: one glyph covering the consumed input, components renumbered by ligature,
    /// intervening skipped marks assigned the component of the ligature they fall inside.
    /// Unmatched components that were ignored marks survive.
    private void Ligate(LookupState c, ReadOnlySpan<int> pos, int glyph) {
        // When every component is a mark, the ligature gets LigId 0 and its marks are not
        // renumbered.
        GlyphRun buf = c.Buf;
        GlyphInfo first = buf[pos[0]];
        bool separate = true;
        foreach (int at in pos) if ((buf[at].Props & Mark) == 0) separate = false;
        int ligId = separate ? 0 : c.NextLigId++;
        GlyphInfo last = buf[pos[^1]];
        // The ligature's cluster span runs from the first component to the end of whichever of the
        // first and last components reaches further.
        int cluster = Math.Max(first.Cluster + first.Length, last.Cluster + last.Length);
        int comp = 0;
        List<GlyphInfo> kept = c.KeptMarks;
        kept.Clear();
        for (int k = 0; k < pos.Length; k++) {
            GlyphInfo g = buf[pos[k]];
            // comp counts components so far, a component that is itself a ligature adding its own
            // component count. A mark between the first and second components gets LigComp 1, one
            // after a two-part ligature component gets 3.
            comp += Math.Max(1, g.LigComps);
            if (k + 1 < pos.Length)
                for (int j = pos[k] + 1; j < pos[k + 1]; j++) {
                    GlyphInfo mark = buf[j];
                    if (ligId != 0 && (mark.Props & Mark) != 0) { mark.LigId = ligId; mark.LigComp = comp; }
                    kept.Add(mark);
                }
        }
        int laterLig = last.LigId, laterComps = last.LigComps;
        GlyphInfo ligGlyph = first;
        ligGlyph.Gid = glyph;
        ligGlyph.Props = _glyphClassDef < 0 ? (separate ? first.Props : Ligature) : GlyphProps(glyph);
        ligGlyph.Length = cluster - first.Cluster;
        ligGlyph.LigId = ligId;
        ligGlyph.LigComp = 0;
        ligGlyph.LigComps = comp;
        ligGlyph.Substitutions = (byte)((first.Substitutions | Substituted | Ligated) & ~Multiplied);

        // The matched range is replaced by the ligature followed by every glyph that lay between
        // components, so skipped glyphs end up after the ligature in their original order.
        int start = pos[0], end = pos[^1];
        buf.RemoveRange(start, end - start + 1);
        buf.Insert(start, ligGlyph);
        buf.InsertRange(start + 1, kept);
        // Marks that followed the last component and belonged to its earlier ligature are moved
        // onto the new one. With 3 components in all and a last component of 2, a mark on
        // component 2 gets 3 - 2 + 2 = 3, and one with LigComp 0 gets 3 - 2 + 1 = 2.
        if (ligId != 0 && laterLig != 0)
            for (int p = start + 1 + kept.Count; p < buf.Count && buf[p] is var g && g.LigId == laterLig && (g.Props & Mark) != 0; p++) {
                g.LigId = ligId;
                g.LigComp = comp - laterComps + Math.Min(Math.Max(g.LigComp, 1), laterComps);
                buf[p] = g;
            }
    }

    /// Reverse chaining single substitution (GSUB 8, format 1): replaces the glyph by its
    /// coverage index, matching the context around it.
    private bool ReverseChainSingle(LookupState c, int sub, int i) {
        // Unlike the forward handlers it does not move i; ApplyBackwards steps down itself.
        // Backtrack and lookahead entries are coverage offsets relative to the subtable, and the
        // three arrays follow one another after the coverage offset.
        if (_reader.U16(sub) != OnlyFormat) return false;
        int coverage = CoverageOf(sub, c.Buf[i].Gid);
        if (coverage < 0) return false;
        CountedArrays arrays = new(_reader, sub + BacktrackCountField);
        CountedArray backtrack = arrays.Next();
        if (!MatchBacktrack(c, i, backtrack, SequenceValues.Coverages(sub))) return false;
        CountedArray lookahead = arrays.Next();
        if (!MatchLookahead(c, i, lookahead, SequenceValues.Coverages(sub))) return false;
        CountedArray replacements = arrays.Next();
        if (coverage >= replacements.Count) return false;
        Replace(c, i, _reader.U16(replacements.Start + coverage * 2));
        return true;
    }

    /// <summary>
    /// Format 3 has no coverage offset at byte 2, so it is sent off before CoverageOf is tried.
    /// Used for GSUB types 5 and 6 and GPOS types 7 and 8.
    /// </summary>
    private bool ContextLookup(LookupState c, int sub, bool chained, ref int i) {
        int gid = c.Buf[i].Gid;
        int format = _reader.U16(sub);
        if (format == CoverageRulesFormat)
            return chained ? ChainCoverageRules(c, sub, ref i) : CoverageRules(c, sub, ref i);
        int coverage = CoverageOf(sub, gid);
        if (coverage < 0) return false;
        return format switch {
            GlyphRulesFormat => GlyphRules(c, sub, coverage, chained, ref i),
            ClassRulesFormat => ClassRules(c, sub, gid, chained, ref i),
            _ => false,
        };
    }

    /// <summary>
    /// The rule set is chosen by coverage index, and all parts of the rule compare glyph IDs.
    /// </summary>
    private bool GlyphRules(LookupState c, int sub, int index, bool chained, ref int i) {
        int set = RuleSet(sub, RuleSetCountField, index);
        SequenceValues values = SequenceValues.GlyphIds;
        return set >= 0 && ApplyRuleSet(c, set, chained, values, values, values, ref i);
    }

    /// <summary>
    /// The rule set is chosen by the first glyph's class in the input class definition, not by
    /// coverage index; the coverage test in ContextLookup still has to pass first. Chained rules
    /// read backtrack, input and lookahead classes each from their own class definition.
    /// </summary>
    private bool ClassRules(LookupState c, int sub, int gid, bool chained, ref int i) {
        SequenceValues backtrack = SequenceValues.GlyphIds;
        SequenceValues lookahead = SequenceValues.GlyphIds;
        SequenceValues input;
        int countField;
        if (chained) {
            backtrack = SequenceValues.Classes(sub + _reader.U16(sub + BacktrackClassDefField));
            input = SequenceValues.Classes(sub + _reader.U16(sub + InputClassDefField));
            lookahead = SequenceValues.Classes(sub + _reader.U16(sub + LookaheadClassDefField));
            countField = ChainClassRuleSetCountField;
        } else {
            input = SequenceValues.Classes(sub + _reader.U16(sub + ClassDefField));
            countField = ClassRuleSetCountField;
        }
        int set = RuleSet(sub, countField, ClassOf(input.ClassDef, gid));
        return set >= 0 && ApplyRuleSet(c, set, chained, backtrack, input, lookahead, ref i);
    }

    /// <summary>
    /// The offsets follow the 2-byte count. An index at or past the count, or a zero offset, means
    /// no rules.
    /// </summary>
    private int RuleSet(int sub, int countField, int index) {
        if (index >= _reader.U16(sub + countField)) return -1;
        int offset = _reader.U16(sub + countField + 2 + index * 2);
        return offset == 0 ? -1 : sub + offset;
    }

    /// <summary>
    /// The first rule that matches is applied and ends the search; each rule tried spends one
    /// operation.
    /// </summary>
    private bool ApplyRuleSet(LookupState c, int set, bool chained, SequenceValues backtrack, SequenceValues input, SequenceValues lookahead, ref int i) {
        for (int k = 0, n = _reader.U16(set); k < n && Spend(c); k++) {
            int rule = set + _reader.U16(set + RuleSetOffsetsField + k * 2);
            if (chained ? ChainRule(c, rule, backtrack, input, lookahead, ref i) : Rule(c, rule, input, ref i)) return true;
        }
        return false;
    }

    /// <summary>
    /// A chained rule holds the backtrack, the input without its first glyph, the lookahead and the
    /// lookup records, each preceded by a count; the input count includes the first glyph, so a
    /// count of 0 is malformed. The input is matched first because the lookahead starts from the
    /// last input position.
    /// </summary>
    private bool ChainRule(LookupState c, int rule, SequenceValues backtrackValues, SequenceValues inputValues, SequenceValues lookaheadValues, ref int i) {
        CountedArrays arrays = new(_reader, rule);
        CountedArray backtrack = arrays.Next();
        CountedArray input = arrays.Next(firstGlyphOmitted: true);
        if (input.Count == 0) return false;
        CountedArray lookahead = arrays.Next();
        CountedArray records = arrays.Next();
        Span<int> positions = stackalloc int[Math.Min(input.Count, MaxInputGlyphs)];
        if (!MatchInput(c, i, input, inputValues, positions, out int last) ||
            !MatchBacktrack(c, i, backtrack, backtrackValues) ||
            !MatchLookahead(c, last, lookahead, lookaheadValues)) return false;
        ApplyRecords(c, positions, records, ref i);
        return true;
    }

    /// A context rule (formats 1 and 2): the input without its first glyph, then the lookup
    /// records.
    private bool Rule(LookupState c, int rule, SequenceValues inputValues, ref int i) {
        // Records start right after the input values: an input count of 3 stores two values at
        // bytes 4 and 6, and the records begin at byte 8.
        CountedArray input = new(_reader.U16(rule + RuleInputCountField), rule + RuleInputField);
        if (input.Count == 0) return false;
        CountedArray records = new(_reader.U16(rule + RuleLookupCountField), input.Start + (input.Count - 1) * 2);
        Span<int> positions = stackalloc int[Math.Min(input.Count, MaxInputGlyphs)];
        if (!MatchInput(c, i, input, inputValues, positions, out _)) return false;
        ApplyRecords(c, positions, records, ref i);
        return true;
    }

    /// Context format 3: one coverage per input glyph, then the lookup records.
    private bool CoverageRules(LookupState c, int sub, ref int i) {
        int count = _reader.U16(sub + CoverageInputCountField);
        if (count == 0 || CoverageIndex(sub + _reader.U16(sub + CoverageInputField), c.Buf[i].Gid) < 0) return false;
        // The lookup records follow all count coverage offsets, which start at byte 6.
        CountedArray records = new(_reader.U16(sub + CoverageLookupCountField), sub + CoverageInputField + count * 2);
        Span<int> positions = stackalloc int[Math.Min(count, MaxInputGlyphs)];
        // The first coverage was tested above, so the input starts at the second.
        if (!MatchInput(c, i, new CountedArray(count, sub + CoverageInputField + 2), SequenceValues.Coverages(sub), positions, out _)) return false;
        ApplyRecords(c, positions, records, ref i);
        return true;
    }

    private bool ChainCoverageRules(LookupState c, int sub, ref int i) {
        // Format 3 stores four counted arrays of coverage offsets from byte 2: backtrack, input,
        // lookahead and lookup records. The first input coverage is tested here, so matching
        // starts at the second offset with the count unchanged.
        CountedArrays arrays = new(_reader, sub + ChainArraysField);
        CountedArray backtrack = arrays.Next();
        CountedArray input = arrays.Next();
        CountedArray lookahead = arrays.Next();
        CountedArray records = arrays.Next();
        if (input.Count == 0 || CoverageIndex(sub + _reader.U16(input.Start), c.Buf[i].Gid) < 0) return false;
        SequenceValues values = SequenceValues.Coverages(sub);
        Span<int> positions = stackalloc int[Math.Min(input.Count, MaxInputGlyphs)];
        if (!MatchInput(c, i, input with { Start = input.Start + 2 }, values, positions, out int last) ||
            !MatchBacktrack(c, i, backtrack, values) ||
            !MatchLookahead(c, last, lookahead, values)) return false;
        ApplyRecords(c, positions, records, ref i);
        return true;
    }

    /// <summary>
    /// A coverage base takes precedence over a class definition; in coverage mode the value is an
    /// offset from the subtable to a coverage table.
    /// </summary>
    private bool ValueMatches(int gid, int value, SequenceValues values) {
        if (values.CoverageBase >= 0) return CoverageIndex(values.CoverageBase + value, gid) >= 0;
        if (values.ClassDef >= 0) return ClassOf(values.ClassDef, gid) == value;
        return gid == value;
    }

    /// <summary>
    /// positions[0] is the current glyph, and each further glyph is the next one after the previous
    /// match that passes the flags, carries the lookup mask and matches its value. A rule with more
    /// glyphs than positions can hold fails. last is the final matched position, where lookahead
    /// matching starts.
    /// </summary>
    private bool MatchInput(LookupState c, int i, CountedArray input, SequenceValues values, Span<int> positions, out int last) {
        last = i;
        if (input.Count > positions.Length) return false;
        positions[0] = i;
        GlyphRun buf = c.Buf;
        for (int k = 1; k < input.Count; k++) {
            int value = _reader.U16(input.Start + (k - 1) * 2);
            int j = NextMatch(c, positions[k - 1], value, values);
            if (j < 0 || (buf[j].Mask & c.LookupMask) == 0) return false;
            if (!ValueMatches(buf[j].Gid, value, values)) return false;
            positions[k] = j;
        }
        last = positions[input.Count - 1];
        return true;
    }

    /// <summary>
    /// Backtrack values are stored nearest first, so each is sought further back from the previous
    /// match. The context flag relaxes the mask requirement and changes which joiners may be
    /// skipped.
    /// </summary>
    private bool MatchBacktrack(LookupState c, int i, CountedArray backtrack, SequenceValues values) {
        for (int k = 0, j = i; k < backtrack.Count; k++) {
            int value = _reader.U16(backtrack.Start + k * 2);
            j = PreviousMatch(c, j, value, values, context: true);
            if (j < 0 || !ValueMatches(c.Buf[j].Gid, value, values)) return false;
        }
        return true;
    }

    /// <summary>
    /// Starts after the last input glyph and moves forward one value at a time, under the same
    /// rules as the backtrack.
    /// </summary>
    private bool MatchLookahead(LookupState c, int last, CountedArray lookahead, SequenceValues values) {
        for (int k = 0, j = last; k < lookahead.Count; k++) {
            int value = _reader.U16(lookahead.Start + k * 2);
            j = NextMatch(c, j, value, values, context: true);
            if (j < 0 || !ValueMatches(c.Buf[j].Gid, value, values)) return false;
        }
        return true;
    }

    /// Applies the nested lookups of a matched rule, keeping the matched positions in step with
    /// glyphs the nested lookups insert or remove.
    private void ApplyRecords(LookupState c, Span<int> matched, CountedArray records, ref int i) {
        // end is one past the last matched glyph. After each nested lookup the change in buffer
        // length shifts the later positions; inserted glyphs take consecutive positions after the
        // one the lookup ran at, and removed glyphs drop positions that follow it. At the depth
        // limit no records run, but i still moves past the match.
        int end = matched[^1] + 1;
        if (c.Depth < MaxNestingDepth) {
            Span<int> positions = stackalloc int[MaxInputGlyphs];
            matched.CopyTo(positions);
            int count = matched.Length;
            int table = c.Gpos ? _gpos : _gsub;
            for (int r = 0; r < records.Count && Spend(c); r++) {
                int record = records.Start + r * LookupRecordLength;
                int index = _reader.U16(record + RecordSequenceIndexField);
                int lookupIndex = _reader.U16(record + RecordLookupIndexField);
                if (index >= count) continue;
                int lookup = LookupOffset(table, lookupIndex);
                if (lookup < 0) continue;
                int at = positions[index];
                if (at >= c.Buf.Count) continue;
                int delta = ApplyNestedLookup(c, lookup, at);
                if (delta == 0) continue;
                end += delta;
                // If the nested lookup removed glyphs reaching beyond the match, end is held at
                // the glyph it worked on and the delta is cut to match.
                if (end < at) {
                    delta += at - end;
                    end = at;
                }
                int next = index + 1;
                if (delta > 0) {
                    // Growth that would push the matched positions past MaxInputGlyphs stops the
                    // remaining records.
                    if (count + delta > MaxInputGlyphs) break;
                } else {
                    // Shrinking drops at most the positions after index. With positions 5, 6, 7
                    // and a ligature at index 0 that removes two glyphs, delta is -2 and only
                    // position 5 remains.
                    delta = Math.Max(delta, next - count);
                    next -= delta;
                }
                positions.Slice(next, count - next).CopyTo(positions.Slice(next + delta));
                next += delta;
                count += delta;
                // Example of growth: positions 5, 7, 8 with two glyphs inserted at index 0 become
                // 5, 6, 7, 9, 10.
                for (int k = index + 1; k < next; k++) positions[k] = positions[k - 1] + 1;
                for (; next < count; next++) positions[next] += delta;
            }
        }
        // Continues after the matched glyphs, but always at least one glyph on.
        i = Math.Max(end, i + 1);
    }

    /// <summary>
    /// The nested lookup runs with its own flag at one more level of depth, and only if the glyph
    /// passes that flag; the lookup mask is not checked at this level. position is a local copy, so
    /// the nested handler's advance does not move the caller. Returns the change in buffer length.
    /// </summary>
    private int ApplyNestedLookup(LookupState c, int lookup, int at) {
        GlyphRun buf = c.Buf;
        int flag = c.LookupFlag;
        c.LookupFlag = LookupFlagOf(lookup);
        c.Depth++;
        int count = buf.Count;
        int position = at;
        if (Matches(c, buf[at])) ApplySubtables(c, lookup, ref position, reverse: false);
        c.Depth--;
        c.LookupFlag = flag;
        return buf.Count - count;
    }

    /// Script, language system and feature selection, then all referenced lookups
    /// deduplicated in the order the font lists them.
    public List<int> FeatureLookups(bool gpos, uint script, uint feature) {
        // The required feature is visited first, then the listed features in order; only features
        // whose tag equals the requested one contribute, and collecting stops once the collector
        // has read MaxLookupIndexReads indexes.
        List<int> lookups = [];
        int table = gpos ? _gpos : _gsub;
        if (table < 0) return lookups;
        int system = LanguageSystem(table, script);
        if (system < 0) return lookups;
        int featureList = table + _reader.U16(table + FeatureListField);
        LookupCollector collector = new(lookups);
        AddFeatureLookups(ref collector, featureList, _reader.U16(system + RequiredFeatureField), feature);
        for (int k = 0, n = _reader.U16(system + FeatureIndexCountField); k < n && !collector.Full; k++)
            AddFeatureLookups(ref collector, featureList, _reader.U16(system + FeatureIndexesField + k * 2), feature);
        return lookups;
    }

    /// <summary>
    /// Tests only the exact script tag, without the fallback scripts LanguageSystem uses.
    /// </summary>
    public bool HasScript(bool gpos, uint script) {
        int table = gpos ? _gpos : _gsub;
        return table >= 0 && FindScript(table + _reader.U16(table + ScriptListField), script) >= 0;
    }

    /// <summary>
    /// Collects the full lookup list only to test whether it is empty.
    /// </summary>
    public bool HasFeature(bool gpos, uint script, uint feature) => FeatureLookups(gpos, script, feature).Count > 0;

    /// A feature can be referenced several times by a language system; without this skip the
    /// lookup run gets the feature twice.
    private void AddFeatureLookups(ref LookupCollector collector, int features, int featureIndex, uint tag) {
        // An index at or past the feature count is ignored like the "no required feature" value.
        if (featureIndex == NoRequiredFeature || featureIndex >= _reader.U16(features)) return;
        int record = features + ListRecordsField + featureIndex * ListRecordLength;
        if (_reader.U32(record) != tag || !collector.FirstVisit(featureIndex)) return;
        int feat = features + _reader.U16(record + ListRecordOffsetField);
        for (int lp = 0, n = _reader.U16(feat + LookupIndexCountField); lp < n && !collector.Full; lp++)
            collector.Add(_reader.U16(feat + LookupIndexesField + lp * 2));
    }

    /// <summary>
    /// Uses only the script's default language system. The requested script is tried first, then
    /// DFLT, dflt and latn; a script without a default language system gives -1.
    /// </summary>
    private int LanguageSystem(int table, uint script) {
        int scripts = table + _reader.U16(table + ScriptListField);
        int s = FindScript(scripts, script);
        for (int k = 0; s < 0 && k < FallbackScripts.Length; k++) s = FindScript(scripts, FallbackScripts[k]);
        if (s < 0) return -1;
        int deflt = _reader.U16(s + DefaultLanguageSystemField);
        return deflt == 0 ? -1 : s + deflt;
    }

    /// <summary>
    /// Linear search over 6-byte records, each a 4-byte tag and a 2-byte offset from the list.
    /// </summary>
    private int FindScript(int scripts, uint tag) {
        for (int i = 0, n = _reader.U16(scripts); i < n; i++) {
            int record = scripts + ListRecordsField + i * ListRecordLength;
            if (_reader.U32(record) == tag) return scripts + _reader.U16(record + ListRecordOffsetField);
        }
        return -1;
    }

    /// <summary>
    /// Returns -1 for an index at or past the lookup count.
    /// </summary>
    private int LookupOffset(int table, int index) {
        int lookups = table + _reader.U16(table + LookupListField);
        if (index >= _reader.U16(lookups)) return -1;
        return lookups + _reader.U16(lookups + LookupOffsetsField + index * 2);
    }

    /// <summary>
    /// Checks the bounds of the three lists and of the script, language system and feature tables
    /// they point to.
    /// </summary>
    private bool ValidLists(int table) =>
        ValidScriptList(table + _reader.U16(table + ScriptListField)) &&
        ValidFeatureList(table + _reader.U16(table + FeatureListField)) &&
        ValidLookupList(table + _reader.U16(table + LookupListField));

    /// <summary>
    /// Each script table must hold its default language system offset, and a default language
    /// system must hold its header and feature index array.
    /// </summary>
    private bool ValidScriptList(int scripts) {
        if (!ValidRecordList(scripts)) return false;
        for (int i = 0, n = _reader.U16(scripts); i < n; i++) {
            int script = scripts + _reader.U16(scripts + ListRecordsField + i * ListRecordLength + ListRecordOffsetField);
            if (!Fits(script, ScriptTableMinimumLength)) return false;
            int deflt = _reader.U16(script);
            if (deflt != 0) {
                int lang = script + deflt;
                if (!Fits(lang, LanguageSystemHeaderLength) || !Fits(lang + LanguageSystemHeaderLength,
                    _reader.U16(lang + FeatureIndexCountField) * 2)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Each feature table must hold its 4-byte header and its lookup index array.
    /// </summary>
    private bool ValidFeatureList(int features) {
        if (!ValidRecordList(features)) return false;
        for (int i = 0, n = _reader.U16(features); i < n; i++) {
            int feature = features + _reader.U16(features + ListRecordsField + i * ListRecordLength + ListRecordOffsetField);
            if (!Fits(feature, FeatureHeaderLength) ||
                !Fits(feature + FeatureHeaderLength, _reader.U16(feature + LookupIndexCountField) * 2)) return false;
        }
        return true;
    }

    /// <summary>
    /// The lookup list must hold its count and its array of 2-byte lookup offsets.
    /// </summary>
    private bool ValidLookupList(int lookups) =>
        Fits(lookups, LookupOffsetsField) &&
        Fits(lookups + LookupOffsetsField, _reader.U16(lookups) * 2);

    /// <summary>
    /// The record list must hold its count and its 6-byte records.
    /// </summary>
    private bool ValidRecordList(int list) =>
        Fits(list, ListRecordsField) && Fits(list + ListRecordsField, _reader.U16(list) * ListRecordLength);

    /// <summary>
    /// Computed in long and capped at int.MaxValue: 1000 glyphs give 100000 + 5000 * 1000 = 5100000
    /// operations.
    /// </summary>
    public static int OperationBudget(int glyphs) => (int)Math.Min(int.MaxValue, BaseOperations + OperationsPerGlyph * (long)glyphs);

    /// <summary>
    /// 32 glyphs per input glyph, clamped between 16384 and Array.MaxLength: 100 glyphs give 3200,
    /// raised to 16384; 1000 glyphs give 32000.
    /// </summary>
    public static int MaxRunLength(int glyphs) => (int)Math.Clamp((long)RunLengthPerGlyph * glyphs, MinRunLength, Array.MaxLength);

    public void ApplyLookup(GlyphRun buf, bool gpos, int lookupIndex, uint mask, bool rtl, ref int nextLigId,
        ref int operations, int maxLength, bool perSyllable = false, bool manualJoiners = false) {
        // nextLigId and operations are passed by ref so successive lookups continue the same
        // ligature numbering and share one budget. The call does nothing when the table is
        // missing, the budget is spent or the index is out of range.
        int table = gpos ? _gpos : _gsub;
        if (table < 0 || operations <= 0) return;
        int lookup = LookupOffset(table, lookupIndex);
        if (lookup < 0) return;
        LookupState c = t_state ??= new LookupState();
        c.Buf = buf; c.Gpos = gpos; c.Rtl = rtl; c.LookupMask = mask;
        c.PerSyllable = perSyllable; c.ManualJoiners = manualJoiners; c.Syllable = 0;
        c.Depth = 0; c.NextLigId = nextLigId; c.Operations = operations; c.MaxLength = maxLength;
        // Resets the base search cache so PreviousBase cannot reuse a result from an earlier
        // lookup.
        c.BaseCoverage = int.MinValue;
        int type = _reader.U16(lookup);
        c.LookupFlag = LookupFlagOf(lookup);
        // Reverse chaining is detected through SubtableType, which looks inside an extension
        // lookup, and applies only to GSUB.
        if (!gpos && SubtableType(lookup, type) == ReverseChainingSubstitution) ApplyBackwards(c, lookup);
        else ApplyForwards(c, lookup);
        nextLigId = c.NextLigId;
        operations = c.Operations;
    }

    /// <summary>
    /// Takes one operation and returns true while the budget was positive; once it reaches zero
    /// every scan and subtable loop stops and matching fails.
    /// </summary>
    private static bool Spend(LookupState c) => c.Operations > 0 && (--c.Operations, true).Item2;

    private void ApplyBackwards(LookupState c, int lookup) {
        GlyphRun buf = c.Buf;
        // Runs from the last glyph to the first; reverse chaining replaces one glyph at a time, so
        // the length does not change and positions stay valid.
        for (int i = buf.Count - 1; i >= 0 && c.Operations > 0; i--)
            if ((buf[i].Mask & c.LookupMask) != 0 && Matches(c, buf[i])) {
                c.Syllable = c.PerSyllable ? buf[i].Syllable : (byte)0;
                ApplySubtables(c, lookup, ref i, reverse: true);
            }
    }

    private void ApplyForwards(LookupState c, int lookup) {
        GlyphRun buf = c.Buf;
        int i = 0;
        while (i < buf.Count && c.Operations > 0) {
            if ((buf[i].Mask & c.LookupMask) != 0 && Matches(c, buf[i])) {
                // With per-syllable matching, the current glyph's syllable bounds how far
                // NextMatch and PreviousMatch may reach.
                c.Syllable = c.PerSyllable ? buf[i].Syllable : (byte)0;
                int at = i, count = buf.Count;
                if (ApplySubtables(c, lookup, ref i, reverse: false)) {
                    // A handler that moved i forward, or that removed glyphs, has left i at the
                    // next glyph to examine.
                    if (i > at || buf.Count < count) continue;
                    i = at + 1;   // the advance rule, when nothing was inserted or fully consumed
                    continue;
                }
            }
            i++;
        }
    }

    /// With UseMarkFilteringSet the mark filtering set index follows the subtable offsets; it
    /// is kept in the upper half of the flag.
    private int LookupFlagOf(int lookup) {
        // Example: flag 0x0010 with mark filtering set 2 becomes 0x20010. The set index is the
        // 2-byte value after the subtable offsets.
        int flag = _reader.U16(lookup + LookupFlagField);
        if ((flag & UseMarkFilteringSet) != 0) flag |= _reader.U16(lookup + SubtableOffsetsField + _reader.U16(lookup + SubtableCountField) * 2) << MarkFilteringSetShift;
        return flag;
    }

    private int SubtableType(int lookup, int type) {
        // For an extension substitution lookup the real type is read from its first subtable's
        // extension header; other types and lookups without subtables keep the given type.
        if (type != ExtensionSubstitution || _reader.U16(lookup + SubtableCountField) == 0) return type;
        int sub = lookup + _reader.U16(lookup + SubtableOffsetsField);
        return _reader.U16(sub + ExtensionLookupTypeField);
    }

    /// <summary>
    /// Subtables are tried in order and the first that applies ends the attempt; each one tried
    /// spends one operation.
    /// </summary>
    private bool ApplySubtables(LookupState c, int lookup, ref int i, bool reverse) {
        LayoutLookup l = new LayoutLookup(_reader, lookup);
        int extension = c.Gpos ? ExtensionPositioning : ExtensionSubstitution;
        for (int s = 0; s < l.SubtableCount && Spend(c); s++) {
            var (type, sub) = l.Subtable(s, extension);
            if (reverse ? ReverseChainSingle(c, sub, i)
                : c.Gpos ? ApplyGpos(c, type, sub, ref i) : ApplyGsub(c, type, sub, ref i)) return true;
        }
        return false;
    }

    // --- lookup flag matching -----------------------------------------------------------------

    private bool Matches(LookupState c, in GlyphInfo g) {
        // The ignore bits of props and flag line up, so one AND tests them. For marks, a filtering
        // set takes precedence over an attachment type; a flag of 0x0300 admits only marks whose
        // attachment class is 3, while non-marks pass both tests.
        int props = g.Props, flag = c.LookupFlag;
        if ((props & flag & IgnoreFlags) != 0) return false;
        if ((props & Mark) != 0) {
            if ((flag & UseMarkFilteringSet) != 0) return MarkSetCovers(flag >>> MarkFilteringSetShift, g.Gid);
            if ((flag & MarkAttachmentType) != 0) return (flag & MarkAttachmentType) == (props & MarkAttachmentType);
        }
        return true;
    }

    private bool MarkSetCovers(int set, int gid) {
        // The set index must be below the set count, and each set's coverage offset is a 32-bit
        // value relative to the mark glyph sets table.
        return _markGlyphSets >= 0 && set < _reader.U16(_markGlyphSets + MarkGlyphSetCountField) &&
            CoverageIndex(_markGlyphSets + (int)_reader.U32(_markGlyphSets + MarkGlyphSetCoveragesField + set * 4), gid) >= 0;
    }

    /// <summary>
    /// Glyphs rejected by the lookup flag are passed over. The first glyph that is not skippable
    /// ends the search, returning -1 if it lies in another syllable; a skippable glyph is returned
    /// only when it is the expected value. Every step spends one operation.
    /// </summary>
    private int NextMatch(LookupState c, int i, int value = NoValue, SequenceValues values = default, bool context = false) {
        GlyphRun buf = c.Buf;
        for (int j = i + 1; j < buf.Count && Spend(c); j++) {
            if (Matches(c, buf[j])) {
                if (!MaySkip(c, buf[j], context)) return InSyllable(c, buf[j]) ? j : -1;
                if (ExpectedHere(c, buf[j], value, values, context)) return j;
            }
        }
        return -1;
    }

    private int PreviousMatch(LookupState c, int i, int value = NoValue, SequenceValues values = default, bool context = false) {
        GlyphRun buf = c.Buf;
        for (int j = i - 1; j >= 0 && Spend(c); j--) {
            if (Matches(c, buf[j])) {
                if (!MaySkip(c, buf[j], context)) return InSyllable(c, buf[j]) ? j : -1;
                if (ExpectedHere(c, buf[j], value, values, context)) return j;
            }
        }
        return -1;
    }

    /// <summary>
    /// A current syllable of 0 places no restriction.
    /// </summary>
    private static bool InSyllable(LookupState c, in GlyphInfo g) => c.Syllable == 0 || g.Syllable == c.Syllable;

    /// <summary>
    /// Only default-ignorable code points from U+00AD up that have not been substituted may be
    /// skipped. Zero width non-joiner is skipped in GPOS, or in context matching unless joiners are
    /// manual; zero width joiner in context matching, or anywhere when joiners are not manual. The
    /// combining grapheme joiner, the Mongolian variation selectors and the tag characters are
    /// skipped only in GPOS, and other default-ignorables always.
    /// </summary>
    private static bool MaySkip(LookupState c, in GlyphInfo g, bool context) {
        int cp = g.CodePoint;
        if (cp < 0x00AD || !UnicodeTables.IsDefaultIgnorable(cp) || (g.Substitutions & Substituted) != 0) return false;
        return cp switch {
            0x200C => c.Gpos || context && !c.ManualJoiners,
            0x200D => context || !c.ManualJoiners,
            0x034F or (>= 0x180B and <= 0x180D) or 0x180F or (>= 0xE0020 and <= 0xE007F) => c.Gpos,
            _ => true,
        };
    }

    private bool ExpectedHere(LookupState c, in GlyphInfo g, int value, SequenceValues values, bool context) {
        // A skipped glyph counts as a match only if a value is expected, it lies in the syllable,
        // and, outside context matching, it carries the lookup mask.
        if (value == NoValue || !InSyllable(c, g)) return false;
        return (context || (g.Mask & c.LookupMask) != 0) && ValueMatches(g.Gid, value, values);
    }

    /// <summary>
    /// Every subtable that uses it keeps its coverage offset at byte 2.
    /// </summary>
    private int CoverageOf(int subtable, int gid) => CoverageIndex(subtable + _reader.U16(subtable + CoverageField), gid);

    /// Returns the coverage index of a glyph, or -1, by binary search over glyph lists and ranges.
    private int CoverageIndex(int coverage, int gid) {
        int format = _reader.U16(coverage), count = _reader.U16(coverage + CoverageCountField);
        int low = 0, high = count - 1;
        if (format == CoverageListFormat) {
            while (low <= high) {
                // Format 1 is a sorted glyph array, and the index is the array position.
                int mid = low + high >> 1;
                int glyph = _reader.U16(coverage + CoverageEntriesField + mid * 2);
                if (glyph < gid) low = mid + 1; else if (glyph > gid) high = mid - 1; else return mid;
            }
        } else if (format == CoverageRangeFormat) {
            while (low <= high) {
                int mid = low + high >> 1, record = coverage + CoverageEntriesField + mid * CoverageRangeLength;
                if (gid < _reader.U16(record)) high = mid - 1;
                else if (gid > _reader.U16(record + CoverageRangeEndField)) low = mid + 1;
                else return _reader.U16(record + CoverageRangeStartIndexField) + gid - _reader.U16(record);
            }
        }
        return -1;
    }

    // --- short circuit ------------------------------------------------------------------------

    /// Whether one of the lookups would substitute the glyph sequence as a whole. With
    /// zeroContext, chained rules must have no backtrack or lookahead. A malformed table counts
    /// as no.
    public bool WouldSubstitute(int[] lookups, ReadOnlySpan<int> glyphs, bool zeroContext) {
        if (_gsub < 0 || glyphs.IsEmpty) return false;
        // Reads past the font data in a malformed table surface as these exceptions, and the
        // result is then false.
        try {
            foreach (int index in lookups) {
                int lookup = LookupOffset(_gsub, index);
                if (lookup < 0) continue;
                LayoutLookup l = new LayoutLookup(_reader, lookup);
                for (int s = 0; s < l.SubtableCount; s++) {
                    var (type, sub) = l.Subtable(s, ExtensionSubstitution);
                    if (SubtableWouldApply(type, sub, glyphs, zeroContext)) return true;
                }
            }
        } catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException) {
            // Treating a malformed table as "would not substitute" only skips a cheap performance path.
        }
        return false;
    }

    private bool SubtableWouldApply(int type, int sub, ReadOnlySpan<int> glyphs, bool zeroContext) {
        switch (type) {
            // These types replace one glyph, so only a one-glyph sequence in the coverage counts;
            // for reverse chaining the context is not checked.
            case SingleSubstitution or MultipleSubstitution or AlternateSubstitution or ReverseChainingSubstitution:
                return glyphs.Length == 1 && CoverageOf(sub, glyphs[0]) >= 0;
            case LigatureSubstitution:
                return LigatureWouldApply(sub, glyphs);
            case ContextSubstitution:
                return ContextWouldApply(sub, glyphs, chained: false, zeroContext);
            case ChainedContextSubstitution:
                return ContextWouldApply(sub, glyphs, chained: true, zeroContext);
            default:
                return false;
        }
    }

    /// <summary>
    /// Requires a ligature with exactly as many components as glyphs and equal glyph IDs in order,
    /// with no glyph skipping.
    /// </summary>
    private bool LigatureWouldApply(int sub, ReadOnlySpan<int> glyphs) {
        int set = SubstitutionSet(sub, glyphs[0]);
        if (set < 0) return false;
        for (int k = 0, n = _reader.U16(set); k < n; k++) {
            int ligature = set + _reader.U16(set + ArrayEntriesField + k * 2);
            if (_reader.U16(ligature + ComponentCountField) != glyphs.Length) continue;
            bool same = true;
            for (int m = 1; m < glyphs.Length && same; m++) same = _reader.U16(ligature + ComponentsField + (m - 1) * 2) == glyphs[m];
            if (same) return true;
        }
        return false;
    }

    private bool ContextWouldApply(int sub, ReadOnlySpan<int> glyphs, bool chained, bool zeroContext) {
        int format = _reader.U16(sub);
        // Format 3 compares each glyph with its input coverage; for chained rules with
        // zeroContext, any backtrack or lookahead rejects the subtable.
        if (format == CoverageRulesFormat) {
            CountedArray input;
            if (chained) {
                CountedArrays arrays = new(_reader, sub + ChainArraysField);
                CountedArray backtrack = arrays.Next();
                input = arrays.Next();
                CountedArray lookahead = arrays.Next();
                if (zeroContext && (backtrack.Count != 0 || lookahead.Count != 0)) return false;
            } else
                input = new CountedArray(_reader.U16(sub + CoverageInputCountField), sub + CoverageInputField);
            if (input.Count != glyphs.Length) return false;
            for (int k = 0; k < glyphs.Length; k++)
                if (!ValueMatches(glyphs[k], _reader.U16(input.Start + k * 2), SequenceValues.Coverages(sub))) return false;
            return true;
        }
        // Formats 1 and 2 choose the rule set as ContextLookup does, then look for a rule with the
        // same input length whose values match every glyph after the first. Rules with context are
        // rejected only under zeroContext; otherwise their context is not checked.
        int coverage = CoverageOf(sub, glyphs[0]);
        if (coverage < 0) return false;
        int set;
        SequenceValues values;
        if (format == GlyphRulesFormat) {
            set = RuleSet(sub, RuleSetCountField, coverage);
            values = SequenceValues.GlyphIds;
        } else if (format == ClassRulesFormat) {
            values = SequenceValues.Classes(sub + _reader.U16(sub + (chained ? InputClassDefField : ClassDefField)));
            set = RuleSet(sub, chained ? ChainClassRuleSetCountField : ClassRuleSetCountField, ClassOf(values.ClassDef, glyphs[0]));
        } else
            return false;
        if (set < 0) return false;
        for (int k = 0, n = _reader.U16(set); k < n; k++) {
            int rule = set + _reader.U16(set + RuleSetOffsetsField + k * 2);
            CountedArray input;
            if (chained) {
                CountedArrays arrays = new(_reader, rule);
                CountedArray backtrack = arrays.Next();
                input = arrays.Next(firstGlyphOmitted: true);
                CountedArray lookahead = arrays.Next();
                if (zeroContext && (backtrack.Count != 0 || lookahead.Count != 0)) continue;
            }
            else
                input = new CountedArray(_reader.U16(rule + RuleInputCountField), rule + RuleInputField);
            if (input.Count != glyphs.Length) continue;
            bool same = true;
            for (int m = 1; m < glyphs.Length && same; m++) same = ValueMatches(glyphs[m], _reader.U16(input.Start + (m - 1) * 2), values);
            if (same) return true;
        }
        return false;
    }

    /// <summary>
    /// Upper bound on lookup indexes LookupCollector reads for one FeatureLookups call, counting
    /// duplicates.
    /// </summary>
    internal const int MaxLookupIndexReads = 65536;

    /// <summary>
    /// Prefix sums of advances kept in long; Between(a, b) is the total advance of glyphs a to b -
    /// 1. Advances 300, 400 and 500 give sums 0, 300, 700, 1200, so Between(1, 3) = 900.
    /// </summary>
    private sealed class Advances {
        private readonly long[] _x;
        private readonly long[] _y;

        public Advances(GlyphRun buf) {
            _x = new long[buf.Count + 1];
            _y = new long[buf.Count + 1];
            for (int i = 0; i < buf.Count; i++) {
                _x[i + 1] = _x[i] + buf[i].XAdvance;
                _y[i + 1] = _y[i] + buf[i].YAdvance;
            }
        }

        public (int X, int Y) Between(int start, int end) =>
            ((int)(_x[end] - _x[start]), (int)(_y[end] - _y[start]));
    }

    /// <summary>
    /// Says how a rule's values are compared: both fields -1 means glyph IDs, otherwise class
    /// numbers in ClassDef or coverage offsets from CoverageBase.
    /// </summary>
    private readonly record struct SequenceValues(int ClassDef, int CoverageBase) {
        public static SequenceValues GlyphIds => new(NoValue, NoValue);
        public static SequenceValues Classes(int classDef) => new(classDef, NoValue);
        public static SequenceValues Coverages(int subtable) => new(NoValue, subtable);
    }

    /// <summary>
    /// A mutable struct passed by ref, so the lazily created sets and the read count stay with the
    /// caller's copy. FirstVisit lets each feature contribute once, and Add keeps only the first
    /// occurrence of each lookup index.
    /// </summary>
    private struct LookupCollector(List<int> lookups) {
        private List<int> _lookups = lookups;
        private HashSet<int>? _features;
        private HashSet<int>? _added;
        private int _reads;

        public readonly bool Full => _reads >= MaxLookupIndexReads;

        public bool FirstVisit(int featureIndex) => (_features ??= []).Add(featureIndex);

        public void Add(int lookupIndex) {
            _reads++;
            if ((_added ??= []).Add(lookupIndex)) _lookups.Add(lookupIndex);
        }
    }

    /// <summary>
    /// Count of uint16 values and the absolute offset of the first one.
    /// </summary>
    private readonly record struct CountedArray(int Count, int Start);

    /// <summary>
    /// Reads consecutive arrays, each a uint16 count followed by uint16 values. Input arrays of
    /// chained rules store count - 1 values: count 3 at p starts the values at p + 2 and the next
    /// count at p + 6.
    /// </summary>
    private ref struct CountedArrays(TableReader reader, int position) {
        private TableReader _reader = reader;
        private int _position = position;

        public CountedArray Next(bool firstGlyphOmitted = false) {
            int count = _reader.U16(_position);
            CountedArray array = new(count, _position += 2);
            _position += ((firstGlyphOmitted ? count - 1 : count) * 2);
            return array;
        }
    }

    /// <summary>
    /// Mutable state of one ApplyLookup call and the nested lookups it runs, reused per thread;
    /// Depth counts nesting and LookupFlag is swapped for each nested lookup and restored.
    /// </summary>
    private sealed class LookupState {
        public GlyphRun Buf = null!;
        public bool Gpos;
        public bool Rtl;
        public uint LookupMask;
        public int LookupFlag;
        public bool PerSyllable;
        public bool ManualJoiners;
        public byte Syllable;
        public int Depth;
        public int Operations;
        public int MaxLength;
        /// <summary>
        /// BaseSearchedBelow, LastBase and BaseCoverage form PreviousBase's cache of its last
        /// search.
        /// </summary>
        public int BaseSearchedBelow;
        public int LastBase;
        public int NextLigId = 1;
        /// <summary>
        /// Reused by each Ligate call on the thread, which clears it first.
        /// </summary>
        public readonly List<GlyphInfo> KeptMarks = [];
        public int BaseCoverage = int.MinValue;
    }
}
