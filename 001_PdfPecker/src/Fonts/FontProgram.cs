using System.Text;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;

namespace PdfPecker.Fonts;

/// <summary>
/// A TrueType or OpenType font program (plain sfnt or WOFF) read from the tables needed to map
/// characters to glyphs, measure them and name the font.
/// </summary>
internal sealed class FontProgram
{
    // --- cmap ---

    const int CmapNumTablesField = 2;
    const int CmapRecordsField = 4;
    const int CmapRecordLength = 8;
    const int CmapRecordEncodingField = 2;
    const int CmapRecordOffsetField = 4;
    const int UnicodePlatform = 0, MacintoshPlatform = 1, WindowsPlatform = 3;
    const int UnicodeFullEncoding = 4;             // Unicode, full repertoire
    const int UnicodeVariationEncoding = 6;
    const int WindowsSymbolEncoding = 0;
    const int WindowsUnicodeBmpEncoding = 1;
    const int WindowsUnicodeFullEncoding = 10;     // Windows Unicode full repertoire, format 12
    const int MacintoshRomanEncoding = 0;
    const int SymbolMapScore = 2;
    const int SymbolCodeBase = 0xF000;             // symbol fonts store glyphs at F000+code
    const int SymbolFirstCode = 0x20;
    const int SymbolLastCode = 0xFF;
    const int ByteEncodingFormat = 0;              // 256-byte array
    const int SegmentMappingFormat = 4;
    const int TrimmedTableFormat = 6;
    const int SegmentedCoverageFormat = 12;        // the usual deep-coverage table
    const int ByteEncodingGlyphsField = 6;
    const int ByteEncodingCodes = 256;
    const int TrimmedTableFirstCodeField = 6;
    const int TrimmedTableCountField = 8;
    const int TrimmedTableGlyphsField = 10;
    const int SegmentCountX2Field = 6;             // format 4: after format, length, language
    const int EndCodesField = 14;                  // format 4: format, length, language, segCountX2, searchRange, entrySelector, rangeShift
    const int ReservedPadLength = 2;
    const int LastSegmentEndCode = 0xFFFF;
    const int GroupCountField = 12;                // format 12: format, reserved, length, language
    const int GroupsField = 16;
    const int GroupLength = 12;
    const int GroupEndCodeField = 4;
    const int GroupStartGlyphField = 8;
    const int MaxCodePoint = 0x10FFFF;

    // --- font file ---

    const uint TrueTypeVersion = 0x00010000;
    const uint OpenTypeVersion = 0x4F54544F;   // 'OTTO'
    const uint AppleTrueTypeVersion = 0x74727565;   // 'true'
    const uint CollectionVersion = 0x74746366;      // 'ttcf'
    const uint WoffSignature = 0x774F4646;          // 'wOFF'
    const uint Woff2Signature = 0x774F4632;         // 'wOF2'
    const int MinimumFileLength = 12;
    const int NumTablesField = 4;
    const int OffsetTableLength = 12;
    const int TableRecordLength = 16;
    const int RecordOffsetField = 8;
    const int RecordLengthField = 12;
    const int CollectionCountField = 8;
    const int CollectionOffsetsField = 12;
    const int MaxCollectionFonts = 256;
    const uint TagCff = 0x43464620;
    const uint TagCff2 = 0x43464632;

    // --- head ---

    const int HeadMinimumLength = 54;
    const int UnitsPerEmField = 18;
    const int XMinField = 36;
    const int YMinField = 38;
    const int XMaxField = 40;
    const int YMaxField = 42;
    const int MacStyleField = 44;
    const int MacStyleItalic = 2;
    const int MinUnitsPerEm = 16;
    const int MaxUnitsPerEm = 16384;
    const int DefaultUnitsPerEm = 1000;

    // --- maxp / hhea / metrics ---

    const int MaxpMinimumLength = 6;
    const int NumGlyphsField = 4;
    const int HheaMinimumLength = 36;
    const int AscenderField = 4;
    const int DescenderField = 6;
    const int LineGapField = 8;
    const int NumberOfHMetricsField = 34;
    const int FullMetricLength = 4;    // advance width, left side bearing
    const int BearingOnlyLength = 2;   // the left side bearings that repeat the last advance
    const int BearingField = 2;

    // --- OS/2 ---

    const int Os2MinimumLength = 78;          // through typo line gap
    const int Os2VersionField = 0;
    const int Os2CapHeightVersion = 2;           // sCapHeight arrived in version 2
    const int Os2CapHeightMinimumLength = 90;
    const int WeightClassField = 4;
    const int SelectionField = 62;
    const int TypoAscenderField = 68;
    const int TypoDescenderField = 70;
    const int TypoLineGapField = 72;
    const int CapHeightField = 88;
    const int XHeightField = 86;
    const int SelectionItalicOrOblique = 0x0201;  // ITALIC or OBLIQUE
    const int SelectionUseTypoMetrics = 0x0080;
    const int DefaultWeightClass = 400;            // usWeightClass 1..1000
    const int MinWeightClass = 1;
    const int MaxWeightClass = 1000;
    const double CapHeightShareOfAscender = 0.7;  // share of the ascender when sCapHeight is absent

    // --- post ---

    const int PostMinimumLength = 16;
    const int ItalicAngleField = 4;
    const int UnderlinePositionField = 8;
    const int IsFixedPitchField = 12;

    /// <summary>Most variation instances or feature variants cached per font program.</summary>
    const int MaxInstances = 64;

    internal readonly byte[] Data;
    public readonly int UnitsPerEm;
    public readonly int NumGlyphs;
    public readonly bool IsCff;
    public readonly short XMin, YMin, XMax, YMax;
    public readonly int Ascender, Descender, LineGap;       // hhea, per em
    /// <summary>Line-spacing use: OS/2 sTypoAscender/sTypoDescender/sTypoLineGap when the
    /// USE_TYPO_METRICS flag is set or hhea carries no ascender and descender, else hhea
    /// Ascender/Descender/LineGap.</summary>
    public readonly int LineAscender, LineDescender, LineGapUnits;
    /// <summary>Cap height in em units: OS/2 sCapHeight, or 70% of the ascender when absent.</summary>
    public readonly int CapHeight;
    /// <summary>OS/2 sxHeight, or 0 when the font does not carry one.</summary>
    readonly int _os2XHeight;
    public readonly float ItalicAngle;   // degrees counter-clockwise from vertical
    public readonly int UnderlinePosition;
    /// <summary>The descent as a share of the font's height (ascent minus descent), taken from
    /// the OS/2 typo metrics when they span a height, else from hhea. Clamped to 0..1; 0 when
    /// the metrics carry no height.</summary>
    public readonly float EmDescent;
    public readonly bool FixedPitch;
    /// <summary>OS/2 usWeightClass (1..1000; 400 when the font carries none): the font's own
    /// weight.</summary>
    public readonly int WeightClass;
    /// <summary>Font itself is italic: macStyle or the OS/2 selection flags.</summary>
    public readonly bool IsItalic;
    /// <summary>Names from the name table. FamilyName is the legacy family (name 1), else the
    /// typographic family (16); FullName is name 4, else the family.</summary>
    public readonly string FamilyName, TypographicFamily, FullName;

    readonly int _numHMetrics;
    readonly int _hmtx, _hmtxLength;

    /// <summary>Code point to glyph id for the BMP (glyph 0 = .notdef), built lazily.</summary>
    ushort[] _bmp;
    /// <summary>Code points above the BMP — emoji, historic scripts — built on first need.</summary>
    Dictionary<int, ushort> _astral;

    /// <summary>All 65536 BMP code points translated to advance widths in 1000-unit em, built
    /// once per font program.</summary>
    public short[] CharWidths => _charWidths ?? BuildCharWidths();
    short[] _charWidths;

    short[] BuildCharWidths()
    {
        lock (_lock)
        {
            // This is the double-checked build under _lock. A second thread that waited on the
            // lock returns the table the first one built.
            if (_charWidths is not null) return _charWidths;
            var map = _bmp ?? BuildCharMap();
            // At least one slot exists, so glyph 0 can be indexed even when maxp declares no
            // glyphs.
            var per = new short[Math.Max(1, NumGlyphs)];
            // Per-glyph widths are computed once and clamped into short range. The 65536 code
            // points then share them by lookup, with no rounding repeated per code.
            for (int i = 0; i < per.Length; i++) per[i] = (short)Math.Clamp(Advance1000(i), short.MinValue, short.MaxValue);
            var t = new short[65536];
            // Unmapped codes carry glyph 0, so they get the .notdef advance rather than zero.
            for (int c = 0; c < t.Length; c++) t[c] = per[map[c]];
            return _charWidths = t;
        }
    }

    ushort[] BuildCharMap()
    {
        lock (_lock)
        {
            if (_bmp is not null) return _bmp;
            var map = new CharMap(new ushort[65536], NumGlyphs);
            if (Table("cmap") is { } cm)
                try
                {
                    var (sub, pri) = SelectCmapSubtable(cm);
                    if (sub >= 0)
                    {
                        ReadCmapSubtable(sub, ref map);
                        // Score 2 is exactly the Windows symbol encoding. Only that subtable gets
                        // the Latin-1 copy.
                        if (pri == SymbolMapScore) map.MapSymbolsToLatin1();
                    }
                }
                catch (Exception ex) when (IsFormatError(ex)) { }
            // _astral is assigned before _bmp. Readers test _bmp outside the lock, so the astral
            // map must already be in place once _bmp is visible.
            _astral = map.Astral;
            return _bmp = map.Bmp;
        }
    }

    (int Subtable, int Score) SelectCmapSubtable((int Offset, int Length) cmap)
    {
        int sub = -1, pri = -1;
        int numTables = Reader.U16(cmap.Offset + CmapNumTablesField);
        for (int i = 0; i < numTables; i++)
        {
            int rec = cmap.Offset + CmapRecordsField + i * CmapRecordLength;
            int platform = Reader.U16(rec), encoding = Reader.U16(rec + CmapRecordEncodingField);
            // Symbol fonts store glyphs at U+F000+code: their score marks them for the Latin-1 copy.
            int score = platform == WindowsPlatform && encoding == WindowsUnicodeFullEncoding ? 6
                      : platform == UnicodePlatform && encoding is UnicodeFullEncoding or UnicodeVariationEncoding ? 5
                      : platform == WindowsPlatform && encoding == WindowsUnicodeBmpEncoding ? 4
                      : platform == UnicodePlatform ? 3
                      : platform == WindowsPlatform && encoding == WindowsSymbolEncoding ? 2
                      : platform == MacintoshPlatform && encoding == MacintoshRomanEncoding ? 1 : -1;
            int at = cmap.Offset + (int)Reader.U32(rec + CmapRecordOffsetField);
            // A record whose subtable offset lies outside the cmap table is skipped, not read.
            if (at + 2 > cmap.Offset + cmap.Length) continue;
            int format = Reader.U16(at);
            // Only formats 0, 4, 6 and 12 can be read, so a better-scoring subtable in another
            // format still loses to a readable one.
            if (format != ByteEncodingFormat && format != TrimmedTableFormat && format != SegmentMappingFormat && format != SegmentedCoverageFormat) continue;
            if (score > pri) { pri = score; sub = at; }
        }
        return (sub, pri);
    }

    /// <summary>Reads one cmap subtable into a holder that already knows the glyph count: every
    /// format below funnels each code point through <see cref="CharMap.Map"/>, whose rejection
    /// rules are what keep a broken table from poisoning the map.</summary>
    void ReadCmapSubtable(int subtable, ref CharMap map)
    {
        switch (Reader.U16(subtable))
        {
            case ByteEncodingFormat: ReadByteEncoding(subtable, ref map); break;
            case TrimmedTableFormat: ReadTrimmedTable(subtable, ref map); break;
            case SegmentMappingFormat: ReadSegmentMapping(subtable, ref map); break;
            case SegmentedCoverageFormat: ReadSegmentedCoverage(subtable, ref map); break;
        }
    }

    /// <summary>Format 0: one glyph byte for each of the first 256 codes.</summary>
    void ReadByteEncoding(int subtable, ref CharMap map)
    {
        for (int i = 0; i < ByteEncodingCodes; i++)
            map.Map(i, Data[subtable + ByteEncodingGlyphsField + i]);
    }

    /// <summary>The trimmed table: one contiguous run of code points starting at firstCode.</summary>
    void ReadTrimmedTable(int subtable, ref CharMap map)
    {
        int firstCode = Reader.U16(subtable + TrimmedTableFirstCodeField);
        int count = Reader.U16(subtable + TrimmedTableCountField);
        for (int i = 0; i < count; i++)
            map.Map(firstCode + i, Reader.U16(subtable + TrimmedTableGlyphsField + i * 2));
    }

    /// <summary>Format 4: parallel segments over the shared header.</summary>
    void ReadSegmentMapping(int subtable, ref CharMap map)
    {
        int segCount = Reader.U16(subtable + SegmentCountX2Field);
        // segCount here is the stored segCountX2, so it is a byte length: each of the four
        // parallel arrays spans segCount bytes, and the start codes sit after the end codes plus
        // the two-byte reserved pad. With segCountX2 = 8 and the end codes at offset 14, the start
        // codes begin at 24, the deltas at 32 and the range offsets at 40.
        int ends = subtable + EndCodesField, starts = ends + segCount + ReservedPadLength, deltas = starts + segCount, offsets = deltas + segCount;
        // seg steps by 2 because it is a byte offset into each array, not a segment index, which
        // lets one value address the same entry in all four arrays.
        for (int seg = 0; seg < segCount; seg += 2)
        {
            int end = Reader.U16(ends + seg), start = Reader.U16(starts + seg);
            int delta = Reader.S16(deltas + seg), rangeOffset = Reader.U16(offsets + seg);
            if (start > end) continue;  // malformed
            // Code 0xFFFF is never mapped, so the closing segment that ends there adds nothing to
            // the map.
            for (int c = start; c <= end && c != LastSegmentEndCode; c++)
            {
                int glyph;
                // Delta arithmetic wraps modulo 65536. For example, code 0x41 with delta -29 gives
                // glyph 36, and a negative sum wraps back into 0..0xFFFF.
                if (rangeOffset == 0) glyph = c + delta & LastSegmentEndCode;
                else
                {
                    // idRangeOffset counts from the address of its own entry, so the glyph index
                    // lives at that entry's address plus the offset plus two bytes per code past
                    // the segment start.
                    int at = offsets + seg + rangeOffset + (c - start) * 2;
                    // A range offset that points past the file ends this segment instead of
                    // reading out of bounds.
                    if (at + 2 > Data.Length) break;
                    glyph = Reader.U16(at);
                    // A zero read from the glyph array stays .notdef. Only non-zero glyphs get the
                    // delta added.
                    if (glyph != 0) glyph = glyph + delta & LastSegmentEndCode;
                }
                map.Map(c, glyph);
            }
        }
    }

    /// <summary>Format 12: groups of consecutive code points mapped to consecutive glyphs.</summary>
    void ReadSegmentedCoverage(int subtable, ref CharMap map)
    {
        long groups = Reader.U32(subtable + GroupCountField);
        // The group count is capped by how many whole 12-byte groups fit between the groups array
        // and the end of the file, so a huge declared count cannot drive reads past the data.
        groups = Math.Min(groups, Math.Max(0L, ((long)Data.Length - subtable - GroupsField) / GroupLength));
        for (long g = 0; g < groups; g++)
        {
            int at = subtable + GroupsField + (int)g * GroupLength;
            long start = Reader.U32(at), end = Reader.U32(at + GroupEndCodeField), glyph = Reader.U32(at + GroupStartGlyphField);
            if (end > MaxCodePoint || start > end) continue;  // malformed
            // The start glyph is compared with NumGlyphs before the trim above, so the subtraction
            // there is never negative.
            if (glyph >= NumGlyphs) continue;                  // no glyph of the run lies in the font
            // The end of the run is trimmed so the last glyph is NumGlyphs - 1. With NumGlyphs =
            // 100, a start glyph of 90 and start code 0x1F600, the codes stop at 0x1F609.
            end = Math.Min(end, start + (NumGlyphs - 1 - glyph));
            for (long c = start; c <= end; c++)
                map.Map((int)c, (int)(glyph + c - start));
        }
    }
    public string? PostScriptName { get; private set; }

    readonly Dictionary<uint, (int Offset, int Length)> _tables = new();
    readonly object _lock = new();
    ConcurrentDictionary<string, FontProgram> _instances = new(StringComparer.Ordinal);          // per-instance coordinates; lock-free reads
    internal readonly LinkedList<EmbeddedFontFiles.Entry> EmbeddedFiles = new();

    int _xHeight = -1;            // lazy

    // --- glyph table ---

    const int LocaFormatField = 50;        // indexToLocFormat (0 = short, 1 = long)
    const int GlyphHeaderLength = 10;      // numberOfContours + xMin, yMin, xMax, yMax
    const int GlyphTopField = 8;           // yMax

    // --- name table ---

    const int NameCountField = 2;
    const int NameStringOffsetField = 4;
    const int NameRecordsField = 6;
    const int NameRecordLength = 12;
    const int NameEncodingField = 2;
    const int NameLanguageField = 4;
    const int NameIdField = 6;
    const int NameLengthField = 8;
    const int NameOffsetField = 10;
    const int FamilyNameId = 1;
    const int FullNameId = 4;
    const int PostScriptNameId = 6;
    const int TypographicFamilyId = 16;
    const int NameIdCount = 26;
    const int WindowsEnglishLanguage = 0x0409, MacintoshEnglishLanguage = 0;

    /// <summary>PDF name lexical delimiters and markers (7.3.5), removed when sanitising a name.</summary>
    const string PdfNameDelimiters = "()<>[]{}/%#";

    /// <summary>Longest PostScript name kept for /BaseFont.</summary>
    const int MaxPostScriptNameLength = 100;

    /// <summary>Big-endian container header in a WOFF (see <see cref="DecodeWoff"/>), and one
    /// directory entry: tag, file offset, stored length, original length.</summary>
    const int WoffFlavorField = 4, WoffNumTablesField = 12, WoffHeaderLength = 44, WoffEntryLength = 20;
    const int WoffEntryOffsetField = 4, WoffEntryCompressedLengthField = 8, WoffEntryOriginalLengthField = 12;

    /// <summary>Hard ceiling on inflated WOFF output (a real font is far below): guards
    /// zip-bomb tables against both aggregate and per-entry byte budgets.</summary>
    const long MaxWoffSize = 64L << 20;
    const long MaxZlibExpansion = 1100, ZlibExpansionSlack = 1 << 10;

    /// <summary>Re-assembles a WOFF 1.0 file as a plain sfnt: every compressed table
    /// zlib-inflated, the rest carried as stored.</summary>
    static byte[] DecodeWoff(byte[] woff)
    {
        var span = woff.AsSpan();
        int count = BinaryPrimitives.ReadUInt16BigEndian(span[WoffNumTablesField..]);
        var flavor = BinaryPrimitives.ReadUInt32BigEndian(span[WoffFlavorField..]);
        var tables = new List<(uint Tag, byte[] Data)>(count);
        long inflatedTotal = 0;
        for (int i = 0; i < count; i++)
        {
            var entry = span.Slice(WoffHeaderLength + i * WoffEntryLength);
            uint tag = BinaryPrimitives.ReadUInt32BigEndian(entry);
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(entry[WoffEntryOffsetField..]);
            int compressedLength = (int)BinaryPrimitives.ReadUInt32BigEndian(entry[WoffEntryCompressedLengthField..]);
            int originalLength = (int)BinaryPrimitives.ReadUInt32BigEndian(entry[WoffEntryOriginalLengthField..]);
            // The casts from uint can turn large values negative, so the sign checks reject
            // offsets and lengths above int.MaxValue. The long sum keeps offset plus length from
            // overflowing.
            if (offset < 0 || compressedLength < 0 || originalLength < 0 || (long)offset + compressedLength > woff.Length)
                throw new FormatException("Damaged WOFF table.");
            // zlib stretches bytes by at most ~1032x; reject a directory entry that claims otherwise.
            inflatedTotal += originalLength;
            // The budget is checked before any allocation. It covers the running total of every
            // table's original length and also each entry's ratio of original to compressed size.
            // For example, a 1000-byte entry may claim at most 1,101,024 bytes.
            if (inflatedTotal > MaxWoffSize || originalLength > compressedLength * MaxZlibExpansion + ZlibExpansionSlack)
                throw new FormatException("Damaged WOFF table.");
            // The inflate step runs only when the stored length is smaller than the original
            // length. An entry stored at full size is copied as-is.
            var data = compressedLength < originalLength ? Inflate(woff, offset, compressedLength, originalLength) : span.Slice(offset, originalLength).ToArray();
            tables.Add((tag, data));                                 // uncompressed: carried as-is
        }
        return SfntBuilder.Build(flavor, tables);
    }

    /// <summary>zlib-framed deflate (the WOFF 1.0 table codec), inflated to its exact length.</summary>
    static byte[] Inflate(byte[] woff, int offset, int compressedLength, int originalLength)
    {
        var output = new byte[originalLength];
        // ReadExactly demands the full declared length. A stream that ends short throws, and that
        // becomes a FormatException.
        try { using var z = new ZLibStream(new MemoryStream(woff, offset, compressedLength), CompressionMode.Decompress); z.ReadExactly(output); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { throw new FormatException("Damaged WOFF table.", ex); }
        return output;
    }

    /// <summary>A cmap subtable's mappings, accepting only glyph ids inside the glyph table.</summary>
    struct CharMap
    {
        public CharMap(ushort[] bmp, int numGlyphs) { Bmp = bmp; _numGlyphs = numGlyphs; }
        readonly int _numGlyphs;
        public readonly ushort[] Bmp;
        public Dictionary<int, ushort>? Astral { get; private set; }
        public void Map(int code, int glyph)
        {
            // Glyph 0 and any id at or past the glyph count are dropped. A bad subtable can then
            // only leave a code unmapped and can never point it at a missing glyph.
            if (glyph <= 0 || glyph >= _numGlyphs) return;
            // A negative code is ignored. Codes from 0x10000 up to 0x10FFFF go to the astral
            // dictionary, which is created only when the first such code arrives.
            if (code < 0x10000) { if (code >= 0) Bmp[code] = (ushort)glyph; }
            else if (code <= MaxCodePoint) (Astral ??= new())[code] = (ushort)glyph;
        }
        /// <summary>Symbol fonts map their characters at U+F000+code: copy those into
        /// U+0020..U+00FF wherever the plain range has no glyph of its own.</summary>
        public readonly void MapSymbolsToLatin1()
        {
            for (int x = SymbolFirstCode; x <= SymbolLastCode; x++)
                if (Bmp[x] == 0) Bmp[x] = Bmp[SymbolCodeBase + x];
        }
    }

    FontProgram(byte[] data, int offsetTable)
    {
        Data = data;
        ReadTableDirectory(offsetTable);
        int head = RequireTable("head", HeadMinimumLength, "The font has no complete head table.");
        UnitsPerEm = Reader.U16(head + UnitsPerEmField);
        // A unitsPerEm outside 16..16384 falls back to 1000. That keeps every division by
        // UnitsPerEm away from zero.
        if (UnitsPerEm < MinUnitsPerEm || UnitsPerEm > MaxUnitsPerEm) UnitsPerEm = DefaultUnitsPerEm;
        XMin = Reader.S16(head + XMinField);
        YMin = Reader.S16(head + YMinField);
        XMax = Reader.S16(head + XMaxField);
        YMax = Reader.S16(head + YMaxField);
        int macStyle = Reader.U16(head + MacStyleField);
        int maxp = RequireTable("maxp", MaxpMinimumLength, "The font has no complete maxp table.");
        NumGlyphs = Reader.U16(maxp + NumGlyphsField);
        int hhea = RequireTable("hhea", HheaMinimumLength, "The font has no complete hhea table.");
        Ascender = Reader.S16(hhea + AscenderField);
        Descender = Reader.S16(hhea + DescenderField);
        LineGap = Reader.S16(hhea + LineGapField);
        if (Table("hmtx") is not { } hmtx) throw new FormatException("The font has no hmtx table.");
        _hmtx = hmtx.Offset;
        _hmtxLength = hmtx.Length;
        // The metric count is capped by what hmtx can hold and never drops below 1. That keeps
        // _numHMetrics - 1 a valid index in Advance.
        _numHMetrics = Math.Max(1, Math.Min(Reader.U16(hhea + NumberOfHMetricsField), _hmtxLength / FullMetricLength));
        IsCff = _tables.ContainsKey(TagCff) || _tables.ContainsKey(TagCff2);
        // Either CFF/CFF2 outlines or the glyf and loca pair must exist. Otherwise the program is
        // rejected.
        if (!IsCff && (Table("glyf") is null || Table("loca") is null))
            throw new FormatException("The font has no outlines.");

        var style = ReadStyle();
        WeightClass = style.WeightClass;
        IsItalic = style.Italic || (macStyle & MacStyleItalic) != 0;
        // For example, with an ascender of 800 and no sCapHeight, the cap height is 560.
        CapHeight = style.CapHeight ?? (int)(Ascender * CapHeightShareOfAscender);
        _os2XHeight = style.XHeight ?? 0;
        LineAscender = style.TypoAscender ?? Ascender;
        LineDescender = style.TypoDescender ?? Descender;
        LineGapUnits = style.TypoLineGap ?? LineGap;

        if (Table("post") is { } post && post.Length >= PostMinimumLength)
        {
            // post.italicAngle is 16.16 fixed point. The signed high word plus the fraction gives,
            // for example, -12.5 from 0xFFF3_8000.
            ItalicAngle = Reader.S16(post.Offset + ItalicAngleField) + Reader.U16(post.Offset + ItalicAngleField + 2) / 65536f;
            FixedPitch = Reader.U32(post.Offset + IsFixedPitchField) != 0;
            UnderlinePosition = Reader.S16(post.Offset + UnderlinePositionField);
        }

        int ascent = Ascender, descent = Descender;
        // The typo metrics are used for EmDescent only when they span a positive height. This is
        // separate from the USE_TYPO_METRICS choice made for the line metrics.
        if (Table("OS/2") is { } os2 && os2.Length >= Os2MinimumLength
            && Reader.S16(os2.Offset + TypoAscenderField) - Reader.S16(os2.Offset + TypoDescenderField) > 0)
        {
            ascent = Reader.S16(os2.Offset + TypoAscenderField);
            descent = Reader.S16(os2.Offset + TypoDescenderField);
        }
        // For example, an ascent of 800 and a descent of -200 give 0.2.
        EmDescent = ascent - descent > 0 ? Math.Clamp((float)-descent / (ascent - descent), 0f, 1f) : 0f;

        var names = Table("name") is { } name ? ReadNames(name) : default;
        TypographicFamily = names.TypographicFamily;
        FamilyName = names.Family ?? TypographicFamily ?? "Font";
        FullName = names.Full ?? FamilyName;
        // The sanitised name always holds at least one character and at most 100, so it can stand
        // as a /BaseFont token.
        PostScriptName = SanitizeName(names.PostScript ?? FullName);
    }

    void ReadTableDirectory(int offsetTable)
    {
        int n = Reader.U16(offsetTable + NumTablesField);
        for (int i = 0; i < n; i++)
        {
            int rec = offsetTable + OffsetTableLength + i * TableRecordLength;
            uint tag = Reader.U32(rec);
            int off = (int)Reader.U32(rec + RecordOffsetField), len = (int)Reader.U32(rec + RecordLengthField);
            // Records whose range falls outside the data are dropped, so every stored (offset,
            // length) lies inside Data. A repeated tag keeps its last record.
            if (off >= 0 && len >= 0 && off <= Data.Length && len <= Data.Length - off) _tables[tag] = (off, len);
        }
    }

    int RequireTable(string tag, int minimumLength, string missingMessage)
    {
        if (Table(tag) is not { } t || t.Length < minimumLength) throw new FormatException(missingMessage);
        return t.Offset;
    }

    /// <summary>OS/2 weight, italic flags, typo metrics and cap/x heights; the defaults when the
    /// table is missing or short.</summary>
    StyleFields ReadStyle()
    {
        var style = new StyleFields(DefaultWeightClass, false, null, null, null, null, null);
        if (Table("OS/2") is not { } os2 || os2.Length < Os2MinimumLength) return style;
        int weight = Reader.U16(os2.Offset + WeightClassField);
        if (weight is < MinWeightClass or > MaxWeightClass) weight = DefaultWeightClass;
        int selection = Reader.U16(os2.Offset + SelectionField);
        style = style with
        {
            WeightClass = weight,
            Italic = (selection & SelectionItalicOrOblique) != 0,
        };
        // The typo values also apply when hhea has a zero ascender and descender, because the line
        // metrics would otherwise be empty.
        if ((selection & SelectionUseTypoMetrics) != 0 || (Ascender == 0 && Descender == 0))
            style = style with
            {
                TypoAscender = Reader.S16(os2.Offset + TypoAscenderField),
                TypoDescender = Reader.S16(os2.Offset + TypoDescenderField),
                TypoLineGap = Reader.S16(os2.Offset + TypoLineGapField),
            };
        // Both the version and the length are checked: a version-2 header can still be truncated
        // before sCapHeight.
        if (Reader.U16(os2.Offset + Os2VersionField) >= Os2CapHeightVersion && os2.Length >= Os2CapHeightMinimumLength)
            style = style with
            {
                CapHeight = Reader.S16(os2.Offset + CapHeightField),
                XHeight = Reader.S16(os2.Offset + XHeightField),
            };
        return style;
    }

    /// <summary>Every usable face in font data: the one face of a TrueType, OpenType, WOFF or
    /// WOFF2 file, or each face of a collection. Damaged faces, and data in no format read
    /// here, give no face.</summary>
    public static List<FontProgram> Load(byte[] data)
    {
        var fonts = new List<FontProgram>();
        if (data.Length < MinimumFileLength) return fonts;
        uint signature = BinaryPrimitives.ReadUInt32BigEndian(data);
        switch (signature)
        {
            case TrueTypeVersion or OpenTypeVersion or AppleTrueTypeVersion:
                TryAdd(fonts, data, 0);
                break;
            case CollectionVersion:
                // Faces share the collection's buffer; each offset table is checked to lie inside it.
                long count = Math.Min(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(CollectionCountField)), MaxCollectionFonts);
                for (int i = 0; i < count && CollectionOffsetsField + (i + 1) * 4 <= data.Length; i++)
                {
                    long offset = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(CollectionOffsetsField + i * 4));
                    if (offset + OffsetTableLength <= data.Length) TryAdd(fonts, data, (int)offset);
                }
                break;
            case WoffSignature or Woff2Signature:
                byte[] sfnt;
                try { sfnt = signature == WoffSignature ? DecodeWoff(data) : Woff2.Decode(data); }
                catch (Exception ex) when (IsFormatError(ex)) { break; }
                TryAdd(fonts, sfnt, 0);
                break;
        }
        return fonts;
    }

    static void TryAdd(List<FontProgram> fonts, byte[] data, int offsetTable)
    {
        // Only format errors are swallowed. Any other exception still escapes from the face being
        // read.
        try { fonts.Add(new FontProgram(data, offsetTable)); }
        catch (Exception ex) when (IsFormatError(ex)) { } // damaged face: the collection's other faces still count
    }

    internal static bool IsFormatError(Exception ex) => ex is FormatException or IndexOutOfRangeException or ArgumentException or OverflowException or InvalidDataException or NotSupportedException or EndOfStreamException;

    public (int Offset, int Length)? Table(string tag) => _tables.TryGetValue(Tag(tag), out var t) ? t : null;

    /// <summary>Every table the font declares: tag, offset and length.</summary>
    public IEnumerable<(uint Tag, int Offset, int Length)> Tables => _tables.Select(kv => (kv.Key, kv.Value.Offset, kv.Value.Length));

    public static uint Tag(string s) => (uint)s[0] << 24 | (uint)s[1] << 16 | (uint)s[2] << 8 | s[3];

    /// <summary>Height of lowercase letters: OS/2 sxHeight when carried, else the 'x' glyph's
    /// top; half an em when the font carries neither.</summary>
    public int XHeight => _xHeight >= 0 ? _xHeight
        : _xHeight = _os2XHeight > 0 ? _os2XHeight
        : GlyphTop(GlyphId('x')) is > 0 and var top ? top : UnitsPerEm / 2;

    /// <summary>yMax of the glyph's header in glyf; 0 for CFF fonts or an unusable loca/glyf
    /// pair.</summary>
    int GlyphTop(int gid)
    {
        if (IsCff || gid <= 0 || gid >= NumGlyphs
            || Table("loca") is not { } loca || Table("glyf") is not { } glyf || Table("head") is not { } head)
            return 0;
        bool longFormat = Reader.U16(head.Offset + LocaFormatField) != 0;
        int entry = longFormat ? 4 : 2;
        // Reading glyph gid needs entries gid and gid+1, so gid + 2 entries must fit in loca. The
        // long arithmetic keeps that product from overflowing.
        if ((gid + 2L) * entry > loca.Length) return 0;
        // Short loca entries store half the offset, so they are doubled.
        long start = longFormat ? Reader.U32(loca.Offset + gid * 4) : (long)Reader.U16(loca.Offset + gid * 2) * 2;
        long end = longFormat ? Reader.U32(loca.Offset + gid * 4 + 4) : (long)Reader.U16(loca.Offset + gid * 2 + 2) * 2;
        // The glyph needs room for its 10-byte header. An empty glyph, where start equals end,
        // yields 0.
        if (end - start < GlyphHeaderLength || end > glyf.Length) return 0;
        return Reader.S16(glyf.Offset + (int)start + GlyphTopField);
    }

    /// <summary>The glyph id for a code point (0 when the font has no glyph for it).</summary>
    public int GlyphId(int codePoint)
    {
        var bmp = _bmp ?? BuildCharMap();
        // The unsigned cast sends negative code points to the astral path, where they are not
        // found and give 0.
        if ((uint)codePoint < 0x10000) return bmp[codePoint];
        return _astral is not null && _astral.TryGetValue(codePoint, out var g) ? g : 0;
    }

    /// <summary>Feature tags applied to this variant; null for the original program.</summary>
    public string[]? ShapedFeatures { get; private set; }

    /// <summary>A copy of this face with the named features layered onto its cmap. The same
    /// program comes back when the features change nothing or the cache is full; variants are
    /// cached per feature set.</summary>
    public FontProgram WithFeatures(string features)
    {
        var cache = LazyInitializer.EnsureInitialized(ref _featureVariants, () => new ConcurrentDictionary<string, FontProgram>());
        if (cache.TryGetValue(features, out var v)) return v;
        // A full cache returns this program unchanged and stores nothing. Lookups for feature sets
        // already cached still succeed.
        return cache.Count >= MaxInstances ? this : cache.GetOrAdd(features, MakeVariant);
    }
    ConcurrentDictionary<string, FontProgram>? _featureVariants;

    FontProgram MakeVariant(string features)
    {
        int[]? map;
        string[]? applied;
        try { map = FontFeatures.Substitutions(this, features, out applied); }
        catch (Exception ex) when (IsFormatError(ex)) { map = null; applied = null; }
        // Returning this means nothing applied. Returning a clone with map null means features
        // were recorded without any glyph substitution.
        if (map is null && applied is null) return this;
        var v = (FontProgram)MemberwiseClone();
        // The clone would otherwise share the source's variant cache.
        v._featureVariants = null;
        v.ShapedFeatures = applied;
        if (map is null) return v;     // no glyph substitutions
        var bmp = _bmp ?? BuildCharMap();
        var mapped = new ushort[bmp.Length];
        // A glyph outside the substitution map keeps its id.
        for (int c = 0; c < bmp.Length; c++) mapped[c] = bmp[c] < map.Length ? (ushort)map[bmp[c]] : bmp[c];
        v._astral = _astral?.ToDictionary(kv => kv.Key, kv => kv.Value < map.Length ? (ushort)map[kv.Value] : kv.Value);
        v._bmp = mapped;
        // The widths are cleared so they are rebuilt from the substituted glyphs rather than
        // shared with the source.
        v._charWidths = null;          // rebuilt from the substituted glyphs
        return v;
    }

    /// <summary>A shallow copy with fresh instance and feature caches, everything else shared.</summary>
    internal FontProgram Copy()
    {
        var c = (FontProgram)MemberwiseClone();
        // A MemberwiseClone would share both caches with the source, so fresh ones are made to
        // keep instances apart.
        c._instances = new(StringComparer.Ordinal);
        c._featureVariants = null;
        return c;
    }

    /// <summary>Builds every shared derived table up front — char widths, kerning, ligatures,
    /// layout — so the font can be shared across threads with no first-access writes left to
    /// race on.</summary>
    internal void BuildSharedTables()
    {
        // Each read forces its lazy build now. Later reads from other threads then find the loaded
        // flag already set.
        _ = CharWidths;
        _ = Kerning;
        _ = Ligatures;
        _ = Layout;
    }

    public int Advance(int gid)
    {
        // An out-of-range glyph, negative ones included through the unsigned compare, measures as
        // .notdef.
        if ((uint)gid >= (uint)NumGlyphs) gid = 0;
        // Glyphs past the metric count repeat the last full advance, as hmtx defines.
        int metric = Math.Min(gid, _numHMetrics - 1);
        return Reader.U16(_hmtx + metric * FullMetricLength);
    }
    public short LeftSideBearing(int gid)
    {
        if (gid < _numHMetrics) return Reader.S16(_hmtx + gid * FullMetricLength + BearingField);
        // The bearing-only entries follow the full metrics. An entry beyond the table's length
        // gives 0.
        int at = _numHMetrics * FullMetricLength + (gid - _numHMetrics) * BearingOnlyLength;
        return at + BearingOnlyLength <= _hmtxLength ? Reader.S16(_hmtx + at) : (short)0;
    }

    /// <summary>The variation axes of the font; empty when it cannot be instanced.</summary>
    public VariationAxis[] Axes
    {
        get
        {
            // Racing threads may each compute the axes. The result is the same, and the volatile
            // write publishes a fully built array.
            var axes = Volatile.Read(ref _axes);
            if (axes is not null) return axes;
            try { axes = FontVariations.CanInstance(this) ? FontVariations.ReadAxes(this) : Array.Empty<VariationAxis>(); }
            catch (Exception ex) when (IsFormatError(ex)) { axes = Array.Empty<VariationAxis>(); }
            Volatile.Write(ref _axes, axes);
            return axes;
        }
    }
    VariationAxis[]? _axes;

    public VariationAxis? Axis(uint tag)
    {
        foreach (var axis in Axes)
            if (axis.Tag == tag) return axis;
        return null;
    }

    /// <summary>This font instanced at the given axis values, cached per normalized coordinate
    /// set; the same program when nothing varies, the cache is full or instancing fails.</summary>
    public FontProgram Instance(IReadOnlyDictionary<uint, float> values)
    {
        var axes = Axes;
        if (axes.Length == 0 || values.Count == 0) return this;
        try
        {
            float[] coords = FontVariations.Normalize(this, axes, values);
            // An all-default coordinate set reuses this program, except for CFF2 fonts, which are
            // still instanced at the default.
            if (coords.All(c => c == 0f) && Table("CFF2") is null) return this;
            // The key quantises each coordinate to F2Dot14 steps. For example, 0.5 becomes 8192,
            // so nearly equal requests share an instance.
            string key = string.Join(",", coords.Select(c => ((int)MathF.Round(c * 16384f)).ToString(CultureInfo.InvariantCulture)));
            if (_instances.TryGetValue(key, out var cached)) return cached;
            // The count check and the GetOrAdd are not atomic, so the cache can briefly exceed 64
            // entries under a race.
            if (_instances.Count >= MaxInstances) return this;
            var instance = new FontProgram(FontVariations.Instance(this, coords, values, axes), 0);
            instance.PostScriptName = SanitizeName(PostScriptName + InstanceNameSuffix(axes, coords, values));
            instance.InstanceCoordinates = coords;
            // GetOrAdd returns whichever instance won a race, so every caller sees a single cached
            // program per key.
            return _instances.GetOrAdd(key, instance);
        }
        catch (Exception ex) when (IsFormatError(ex) || ex is InvalidOperationException)
        {
            return this;
        }
    }

    /// <summary>"-AxisNameValue" for every axis moved off its default.</summary>
    static string InstanceNameSuffix(VariationAxis[] axes, float[] coords, IReadOnlyDictionary<uint, float> values)
    {
        var b = new StringBuilder();
        for (int i = 0; i < axes.Length; i++)
        {
            if (coords[i] == 0f) continue;
            // The name records the requested value clamped to the axis range, or the default when
            // the axis was not given, rounded to one decimal.
            float value = values.TryGetValue(axes[i].Tag, out var v) ? Math.Clamp(v, axes[i].Min, axes[i].Max) : axes[i].Default;
            b.Append('-').Append(axes[i].Name.Trim()).Append(MathF.Round(value, 1).ToString(CultureInfo.InvariantCulture));
        }
        return b.ToString();
    }

    /// <summary>Horizontal advance of <paramref name="gid"/> in PDF 1000-unit em.</summary>
    public int Advance1000(int gid) => (int)Math.Round(Advance(gid) * 1000.0 / UnitsPerEm);

    public Kerning? Kerning => Volatile.Read(ref _kerningLoaded) ? _kerning : LoadKerning();
    /// <summary>Double-checked so the shared tables are loaded on one thread only; the volatile
    /// read keeps the flag from racing ahead of the fields it guards.</summary>
    Kerning? LoadKerning()
    {
        lock (_lock)
            if (!_kerningLoaded)
            {
                _kerning = Kerning.Load(this);
                Volatile.Write(ref _kerningLoaded, true);
            }
        return _kerning;
    }
    bool _kerningLoaded;
    Kerning? _kerning;

    public Ligatures? Ligatures => Volatile.Read(ref _ligaturesLoaded) ? _ligatures : LoadLigatures();
    Ligatures? LoadLigatures()
    {
        lock (_lock)
            if (!_ligaturesLoaded)
            {
                _ligatures = Ligatures.Load(this);
                Volatile.Write(ref _ligaturesLoaded, true);
            }
        return _ligatures;
    }
    bool _ligaturesLoaded;
    Ligatures? _ligatures;

    /// <summary>Normalized variation coordinates this program was instanced at, set by
    /// <see cref="Instance"/>; null for a font that is not an instance.</summary>
    internal float[]? InstanceCoordinates { get; private set; }

    public ColorGlyphs? ColorGlyphs => Volatile.Read(ref _colorGlyphsLoaded) ? _colorGlyphs : LoadColorGlyphs();
    ColorGlyphs? LoadColorGlyphs()
    {
        lock (_lock)
            if (!_colorGlyphsLoaded)
            {
                _colorGlyphs = ColorGlyphs.Load(this);
                Volatile.Write(ref _colorGlyphsLoaded, true);
            }
        return _colorGlyphs;
    }
    bool _colorGlyphsLoaded;
    ColorGlyphs? _colorGlyphs;

    public OpenTypeLayout? Layout => Volatile.Read(ref _layoutLoaded) ? _layout : LoadLayout();
    OpenTypeLayout? LoadLayout()
    {
        lock (_lock)
            if (!_layoutLoaded)
            {
                // A layout with neither GSUB nor GPOS is stored as null, so callers test for null
                // only.
                try { var l = new OpenTypeLayout(this); _layout = l.HasGsub || l.HasGpos ? l : null; }
                catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException) { _layout = null; }
                Volatile.Write(ref _layoutLoaded, true);
            }
        return _layout;
    }
    bool _layoutLoaded;
    OpenTypeLayout? _layout;

    /// <summary>Kerning for a glyph pair, in PDF 1000-unit em units (0 when not kerned).</summary>
    public int Kern1000(int left, int right)
    {
        if (Kerning is not { } kern) return 0;
        int value = kern.Pair(left, right);
        // For example, -50 units at 2048 per em gives -24 after rounding.
        return value == 0 ? 0 : (int)Math.Round(value * 1000.0 / UnitsPerEm);
    }

    // --- readers over the tables ---

    TableReader Reader => new(Data);

    /// <summary>Raw big-endian field reads.</summary>
    internal int U16(int offset) => Reader.U16(offset);
    internal short S16(int offset) => Reader.S16(offset);
    internal uint U32(int offset) => Reader.U32(offset);

    readonly record struct StyleFields(int WeightClass, bool Italic, int? CapHeight, int? XHeight, int? TypoAscender, int? TypoDescender, int? TypoLineGap);

    readonly record struct FontNames(string? Family, string? TypographicFamily, string? Full, string? PostScript);

    FontNames ReadNames((int Offset, int Length) table)
    {
        string? family = null, full = null, posts = null, typo = null;
        int count = Reader.U16(table.Offset + NameCountField), storage = table.Offset + Reader.U16(table.Offset + NameStringOffsetField);
        // Prefer English Windows/Mac records; otherwise keep the first variant seen.
        var bestScore = new int[NameIdCount];
        for (int i = 0; i < count; i++)
        {
            int rec = table.Offset + NameRecordsField + i * NameRecordLength;
            if (rec + NameRecordLength > table.Offset + table.Length) break;
            int platform = Reader.U16(rec), encoding = Reader.U16(rec + NameEncodingField), language = Reader.U16(rec + NameLanguageField), id = Reader.U16(rec + NameIdField);
            int length = Reader.U16(rec + NameLengthField), offset = storage + Reader.U16(rec + NameOffsetField);
            // The offset check is against the whole file rather than the name table.
            if (id is not (FamilyNameId or FullNameId or PostScriptNameId or TypographicFamilyId) || offset + length > Data.Length) continue;
            int score = NameScore(platform, encoding, language);
            // bestScore holds score + 1, so the zeroed array means none seen yet, and a Mac
            // non-English record with score 0 can still be taken first. Equal scores keep the
            // first record.
            if (score < 0 || score + 1 <= bestScore[id]) continue;
            bestScore[id] = score + 1;
            // Mac records are read as Latin-1 and all others as UTF-16BE. Padding NULs and spaces
            // are trimmed, and a name that ends up empty is skipped.
            var text = (platform == MacintoshPlatform ? Encoding.Latin1 : Encoding.BigEndianUnicode).GetString(Data, offset, length).Trim('\0', ' ');
            if (text.Length == 0) continue;
            switch (id)
            {
                case FamilyNameId: family = text; break;
                case TypographicFamilyId: typo = text; break;
                case FullNameId: full = text; break;
                case PostScriptNameId: posts = text; break;
            }
        }
        return new(family, typo, full, posts);
    }

    static int NameScore(int platform, int encoding, int language) => platform switch
    {
        WindowsPlatform when encoding is WindowsUnicodeBmpEncoding or WindowsUnicodeFullEncoding => language == WindowsEnglishLanguage ? 4 : 3,
        UnicodePlatform => 2,
        MacintoshPlatform when encoding is MacintoshRomanEncoding => language == MacintoshEnglishLanguage ? 1 : 0,
        _ => -1,
    };

    static string SanitizeName(string name)
    {
        // Printable ASCII only, without PDF's lexical delimiters: the name becomes the /BaseFont
        // token.
        var b = new StringBuilder(name.Length);
        foreach (char c in name)
            if (c > ' ' && c < 0x7F && PdfNameDelimiters.IndexOf(c) < 0) b.Append(c);
        if (b.Length == 0) b.Append("Font");
        return b.Length <= MaxPostScriptNameLength ? b.ToString() : b.ToString(0, MaxPostScriptNameLength);
    }
}
