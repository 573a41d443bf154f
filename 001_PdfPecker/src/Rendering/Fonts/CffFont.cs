/*
 * Parses a bare CFF font program held in a byte array and turns glyph ids into outlines and
 * advance widths. Parse runs Load once, which reads the header's INDEXes, the Top DICT, the
 * CharStrings INDEX, the private dictionaries (one per FDArray entry for a CID-keyed program,
 * otherwise one from the Top DICT), the FDSelect, the charset and, for name-keyed programs, the
 * built-in encoding. GetGlyph then runs the nested Type2Glyph interpreter on a glyph's charstring
 * with the private dictionary PrivateOf picks, and caches both the path and the width the run
 * found; Advance triggers the same run while a width is still unknown. Name and CID lookups go
 * through the maps the charset produced, the name map being built on first use.
 */
using System.Text;
using PdfPecker.Fonts.Cff;
using PdfPecker.Rendering.Graphics;

namespace PdfPecker.Rendering.Fonts;

/// <summary>
/// A bare CFF font program (a FontFile3 of subtype Type1C or CIDFontType0C, or the CFF table of
/// an OpenType): Type 2 charstrings, the charset and the built-in encoding, and for a CID-keyed
/// program the CID of each glyph and the private dictionary each glyph takes its subroutines from.
/// </summary>
internal sealed class CffFont : IGlyphSource
{
    // Top DICT and Private DICT operators.
    private const int CharsetOp = 15, EncodingOp = 16, CharStringsOp = 17, PrivateOp = 18, SubrsOp = 19,
        DefaultWidthOp = 20, NominalWidthOp = 21;
    /// <summary>
    /// Two-byte (escape) operators are keyed as CffDict.Escape plus their second byte, so they
    /// share one dictionary with the one-byte operators.
    /// </summary>
    private const int FontMatrixOp = CffDict.Escape + 7, RosOp = CffDict.Escape + 30,
        FdArrayOp = CffDict.Escape + 36, FdSelectOp = CffDict.Escape + 37;

    // Predefined charsets and encodings are given by these offsets.
    private const int IsoAdobeCharset = 0, ExpertCharset = 1, ExpertSubsetCharset = 2;
    /// <summary>
    /// Encoding values 0 and 1 name the predefined Standard and Expert encodings instead of being
    /// offsets into the data.
    /// </summary>
    private const int StandardEncodingOffset = 0, ExpertEncodingOffset = 1;
    /// <summary>
    /// The high bit of an encoding's format byte says a supplement table follows the codes; the low
    /// bits give the format.
    /// </summary>
    private const int SupplementFlag = 0x80;

    /// <summary>Type 2 allows 48 operands; a little more room tolerates sloppy producers.</summary>
    private const int StackCapacity = 96;
    /// <summary>
    /// The transient array that put and get index; indexes outside it are ignored by put and read
    /// as 0 by get.
    /// </summary>
    private const int TransientSize = 32;

    /// <summary>
    /// The whole program; every offset read from a DICT is an index into this array.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// All three stay default, with no items, if Load returns before setting them; _charStrings is
    /// always set when Load succeeds.
    /// </summary>
    private CffIndex _charStrings, _globalSubrs, _strings;
    /// <summary>
    /// One entry per FDArray font dictionary for a CID-keyed program, otherwise the single Top DICT
    /// private; never empty after a successful Load.
    /// </summary>
    private Private[] _privates = [];
    /// <summary>
    /// Glyph id to an index into _privates; null when there is no FDSelect, so every glyph uses the
    /// first private dictionary.
    /// </summary>
    private byte[]? _fdSelect;
    /// <summary>
    /// Names by glyph id for a name-keyed program; stays null for a CID-keyed one, which makes
    /// GlyphByName and GlyphName find nothing.
    /// </summary>
    private string?[]? _glyphNames;
    /// <summary>
    /// Built from _glyphNames on the first GlyphByName call.
    /// </summary>
    private Dictionary<string, int>? _nameToGid;
    /// <summary>
    /// Only set for a CID-keyed program with its own charset; without it GidForCid treats a CID as
    /// the glyph id.
    /// </summary>
    private Dictionary<int, int>? _cidToGid;
    /// <summary>
    /// Both arrays are indexed by glyph id and sized to the glyph count in Load; GetGlyph fills
    /// them together.
    /// </summary>
    private PathData?[] _cache = [];
    private double[] _widths = [];

    /// <summary>A private dictionary's local subroutines and width defaults.</summary>
    private readonly record struct Private(CffIndex Subrs, double DefaultWidth, double NominalWidth);

    /// <summary>
    /// Only Parse constructs, so a program whose Load fails is never handed out.
    /// </summary>
    private CffFont(byte[] data) => _data = data;

    /// <summary>
    /// Glyph space to text space; the default 1/1000 scale is replaced in Load by the program's own
    /// matrix when it has a usable one.
    /// </summary>
    public Matrix FontMatrix { get; private set; } = Matrix.Scale(0.001, 0.001);

    public int GlyphCount => _charStrings.Count;

    /// <summary>True for a CID-keyed program, whose charset holds CIDs rather than names.</summary>
    public bool IsCid { get; private set; }

    /// <summary>The program's own encoding, code to glyph id; 0 where it sets nothing.</summary>
    public int[] BuiltinEncoding { get; } = new int[256];

    /// <summary>Reads a CFF program; null when it is not one or is too damaged to use.</summary>
    public static CffFont? Parse(byte[] data)
    {
        // The filter catches the exceptions a truncated or inconsistent program raises while being
        // read; any other exception still propagates.
        try
        {
            var font = new CffFont(data);
            return font.Load() ? font : null;
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or FormatException or OverflowException)
        {
            return null;
        }
    }

    private bool Load()
    {
        // Only CFF version 1; the header size says where the Name INDEX starts.
        if (_data.Length < 4 || _data[0] != 1) return false;
        // Header byte 2 is the header size, which is where the Name INDEX starts.
        int pos = _data[2];
        // The Name INDEX is read only to move pos past it; the INDEXes follow one another in this
        // fixed order.
        CffIndex.Read(_data, ref pos);
        var topDicts = CffIndex.Read(_data, ref pos);
        _strings = CffIndex.Read(_data, ref pos);
        _globalSubrs = CffIndex.Read(_data, ref pos);
        // A program without a Top DICT is rejected; only the first Top DICT is used.
        if (topDicts.Count == 0) return false;
        var (topStart, topEnd) = topDicts.CheckedRange(0);
        var top = CffDict.Parse(_data, topStart, topEnd);
        // The CharStrings offset is required, since glyphs cannot be drawn without it.
        if (!top.TryGetValue(CharStringsOp, out var charStrings) || charStrings.Length == 0) return false;
        int at = (int)charStrings[0];
        _charStrings = CffIndex.Read(_data, ref at);
        int glyphs = _charStrings.Count;
        // A program with no charstrings is rejected; every per-glyph array below is sized by this
        // count.
        if (glyphs == 0) return false;

        // The ROS operator is what marks a CID-keyed program.
        IsCid = top.ContainsKey(RosOp);
        // May be null here; null means neither the Top DICT nor a font dictionary gave a usable
        // matrix.
        var matrix = ReadMatrix(top);
        // A CID-keyed program without an FDArray falls through to the single private dictionary
        // from the Top DICT.
        if (IsCid && top.TryGetValue(FdArrayOp, out var fdArrayAt) && fdArrayAt.Length > 0)
        {
            at = (int)fdArrayAt[0];
            var fdArray = CffIndex.Read(_data, ref at);
            _privates = new Private[fdArray.Count];
            for (int i = 0; i < fdArray.Count; i++)
            {
                var (start, end) = fdArray.CheckedRange(i);
                var fontDict = CffDict.Parse(_data, start, end);
                _privates[i] = ReadPrivate(fontDict);
                // The first font dictionary's matrix maps glyph space for all glyphs, on top of the
                // Top DICT's own when it has one.
                if (i == 0 && ReadMatrix(fontDict) is { } fdMatrix)
                    matrix = matrix is { } topMatrix ? fdMatrix.Multiply(topMatrix) : fdMatrix;
            }
            // FDSelect is only read for a CID-keyed program with an FDArray; without it _fdSelect
            // stays null and PrivateOf uses the first font dictionary for every glyph.
            if (top.TryGetValue(FdSelectOp, out var fdSelectAt) && fdSelectAt.Length > 0)
                _fdSelect = ReadFdSelect((int)fdSelectAt[0], glyphs);
        }
        // Guarantees at least one private dictionary, so PrivateOf can always fall back to index
        // 0.
        if (_privates.Length == 0) _privates = [ReadPrivate(top)];
        FontMatrix = matrix ?? Matrix.Scale(0.001, 0.001);

        // A missing charset entry means the ISOAdobe charset, offset 0.
        ReadCharset(top.TryGetValue(CharsetOp, out var charset) && charset.Length > 0 ? (int)charset[0] : IsoAdobeCharset, glyphs);
        // Only name-keyed programs get a built-in encoding; for a CID-keyed one BuiltinEncoding
        // stays all zeros.
        if (!IsCid)
            ReadEncoding(top.TryGetValue(EncodingOp, out var encoding) && encoding.Length > 0 ? (int)encoding[0] : StandardEncodingOffset);

        // Each glyph starts uncached; GetGlyph fills its slot the first time it is asked for.
        _cache = new PathData?[glyphs];
        _widths = new double[glyphs];
        // NaN marks a width not yet known; running the glyph fills it in.
        Array.Fill(_widths, double.NaN);
        return true;
    }

    /// <summary>
    /// A matrix needs all six numbers and a nonzero first entry, otherwise the caller keeps its
    /// default.
    /// </summary>
    private static Matrix? ReadMatrix(Dictionary<int, double[]> dict) =>
        dict.TryGetValue(FontMatrixOp, out var m) && m.Length == 6 && m[0] != 0
            ? new Matrix(m[0], m[1], m[2], m[3], m[4], m[5])
            : null;

    /// <summary>
    /// Reads the Private DICT the size and offset operands of the Private operator point at, and
    /// its local subroutines.
    /// </summary>
    private Private ReadPrivate(Dictionary<int, double[]> dict)
    {
        // The operands are size first, then offset; a missing entry gives the default record: no
        // subroutines and both widths 0.
        if (!dict.TryGetValue(PrivateOp, out var at) || at.Length < 2) return default;
        int size = (int)at[0], offset = (int)at[1];
        // A Private DICT that would run past the end of the data is ignored rather than read.
        if (size < 0 || offset < 0 || offset + size > _data.Length) return default;
        var priv = CffDict.Parse(_data, offset, offset + size);
        CffIndex subrs = default;
        // Subrs is an offset from the start of the Private DICT.
        if (priv.TryGetValue(SubrsOp, out var subrsAt) && subrsAt.Length > 0)
        {
            int p = offset + (int)subrsAt[0];
            // A broken Subrs INDEX leaves the subroutines empty, so callsubr finds no valid index
            // and is skipped.
            try { subrs = CffIndex.Read(_data, ref p); }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException) { }
        }
        return new(subrs, First(priv, DefaultWidthOp), First(priv, NominalWidthOp));
    }

    /// <summary>
    /// An absent operator reads as 0, which is the CFF default for both defaultWidthX and
    /// nominalWidthX.
    /// </summary>
    private static double First(Dictionary<int, double[]> dict, int op) =>
        dict.TryGetValue(op, out var v) && v.Length > 0 ? v[0] : 0;

    /// <summary>FDSelect formats 0 (one font index per glyph) and 3 (ranges).</summary>
    private byte[] ReadFdSelect(int at, int glyphs)
    {
        // Glyphs a format does not cover, and all glyphs for a format other than 0 or 3, stay in
        // font dictionary 0.
        var select = new byte[glyphs];
        int format = _data[at];
        if (format == 0)
        {
            // Format 0 stores one byte per glyph right after the format byte.
            for (int g = 0; g < glyphs; g++) select[g] = _data[at + 1 + g];
        }
        else if (format == 3)
        {
            // Format 3 holds a two-byte range count, then three-byte ranges (first glyph, font
            // index) starting at at + 3, then a two-byte sentinel.
            int ranges = U16(at + 1), p = at + 3;
            for (int r = 0; r < ranges; r++, p += 3)
            {
                // Each range runs to the next range's first glyph, the last one to the sentinel.
                int first = U16(p), next = U16(p + 3);
                // The next range's first glyph, or the sentinel after the last range, sits three
                // bytes on; for example ranges (0, fd 0) and (10, fd 1) with sentinel 25 give
                // glyphs 0 to 9 dictionary 0 and glyphs 10 to 24 dictionary 1.
                for (int g = first; g < next && g < glyphs; g++) select[g] = _data[p + 2];
            }
        }
        return select;
    }

    /// <summary>Glyph names for a name-keyed program, the CID of each glyph for a CID-keyed one.</summary>
    private void ReadCharset(int at, int glyphs)
    {
        // Glyph 0 is always .notdef, so the charset data starts at glyph 1 and ids[0] stays 0.
        var ids = new int[glyphs];
        // Offsets 0 to 2 name the predefined charsets rather than data positions.
        if (at is IsoAdobeCharset or ExpertCharset or ExpertSubsetCharset)
        {
            // CID-keyed programs with no charset number their glyphs by CID.
            if (IsCid) return;
            // Predefined charsets give names by glyph position; glyphs beyond the table get no
            // name.
            _glyphNames = new string?[glyphs];
            for (int g = 0; g < glyphs; g++)
                _glyphNames[g] = at switch
                {
                    IsoAdobeCharset => g < StandardStrings.Length ? StandardStrings[g] : null,
                    ExpertCharset => g < ExpertNames.Length ? ExpertNames[g] : null,
                    _ => g < ExpertSubsetNames.Length ? ExpertSubsetNames[g] : null,
                };
            return;
        }

        // Format byte first, then the ids for glyphs 1 onward.
        int format = _data[at], p = at + 1;
        if (format == 0)
        {
            // Format 0 gives each glyph its own two-byte string id or CID.
            for (int g = 1; g < glyphs; g++, p += 2) ids[g] = U16(p);
        }
        else
        {
            // Formats 1 and 2: runs of consecutive ids, with a one- or two-byte count of the rest.
            for (int g = 1; g < glyphs;)
            {
                // Each run is a first id and a count of further ids, so a format 1 run with first
                // 5 and count 2 gives the next three glyphs 5, 6 and 7.
                int first = U16(p);
                int left = format == 1 ? _data[p + 2] : U16(p + 2);
                p += format == 1 ? 3 : 4;
                // The run stops at the glyph count even if the data claims more.
                for (int k = 0; k <= left && g < glyphs; k++) ids[g++] = first + k;
            }
        }

        if (IsCid)
        {
            _cidToGid = new Dictionary<int, int>(glyphs);
            // TryAdd keeps the lowest glyph id when a CID appears twice.
            for (int g = 0; g < glyphs; g++) _cidToGid.TryAdd(ids[g], g);
        }
        else
        {
            _glyphNames = new string?[glyphs];
            // Names come from string ids, so glyph ids the charset reads as 0 get .notdef.
            for (int g = 0; g < glyphs; g++) _glyphNames[g] = StringFor(ids[g]);
        }
    }

    /// <summary>The built-in encoding: the standard one, or the program's own with its supplements.</summary>
    private void ReadEncoding(int at)
    {
        // The Standard encoding gives each code the glyph whose name it has in that encoding, when
        // the program has that glyph.
        if (at == StandardEncodingOffset)
        {
            // The gid > 0 test skips both a missing name (-1) and .notdef.
            for (int code = 0; code < 256; code++)
                if (Encodings.Standard[code] is { } name && GlyphByName(name) is var gid and > 0)
                    BuiltinEncoding[code] = gid;
            return;
        }
        // The expert encoding is left empty; such fonts name their glyphs through Differences.
        if (at == ExpertEncodingOffset) return;

        int format = _data[at], p = at + 1;
        // Format 0, ignoring the supplement bit: a code count, then one code per glyph in glyph
        // order from glyph 1; codes 65, 66, 67 give glyphs 1, 2 and 3.
        if ((format & ~SupplementFlag) == 0)
        {
            // Codes past the glyph count are skipped below, so a count larger than the program
            // leaves later codes unmapped.
            int codes = _data[p++];
            for (int g = 1; g <= codes; g++, p++)
                if (g < GlyphCount) BuiltinEncoding[_data[p]] = g;
        }
        else
        {
            // Any other format is read as ranges: a first code and a count of further codes, the
            // glyph ids running on across ranges; ranges (65, 2) and (97, 0) give codes 65 to 67
            // glyphs 1 to 3 and code 97 glyph 4.
            int ranges = _data[p++];
            for (int r = 0, g = 1; r < ranges; r++, p += 2)
                for (int k = 0, first = _data[p]; k <= _data[p + 1]; k++, g++)
                    if (first + k < 256 && g < GlyphCount) BuiltinEncoding[first + k] = g;
        }

        // Supplements give further codes to glyphs by name.
        if ((format & SupplementFlag) != 0)
        {
            // Each supplement is a one-byte code and a two-byte string id, three bytes in all; p
            // continues from wherever the codes or ranges ended.
            int count = _data[p++];
            for (int i = 0; i < count; i++, p += 3)
                if (StringFor(U16(p + 1)) is { } name && GlyphByName(name) is var gid and > 0)
                    BuiltinEncoding[_data[p]] = gid;
        }
    }

    /// <summary>A string id: the standard strings first, then the program's String INDEX.</summary>
    private string? StringFor(int sid)
    {
        // String ids below 391 are the standard strings, so id 391 is the first entry of the
        // String INDEX.
        if (sid < StandardStrings.Length) return StandardStrings[sid];
        int i = sid - StandardStrings.Length;
        // An id past both tables has no string and gives null.
        return i < _strings.Count ? Encoding.Latin1.GetString(_strings.Item(_data, i)) : null;
    }

    /// <summary>A glyph by its name; -1 when the program has no such glyph, or is CID-keyed.</summary>
    public int GlyphByName(string name)
    {
        // A CID-keyed program has no names, so every lookup fails.
        if (_glyphNames is null) return -1;
        if (_nameToGid is null)
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int g = 0; g < _glyphNames.Length; g++)
                if (_glyphNames[g] is { } n) map.TryAdd(n, g);
            _nameToGid = map;
        }
        return _nameToGid.TryGetValue(name, out var gid) ? gid : -1;
    }

    /// <summary>The glyph's name; null for a CID-keyed program or an unknown glyph.</summary>
    public string? GlyphName(int gid) => _glyphNames is not null && gid >= 0 && gid < _glyphNames.Length ? _glyphNames[gid] : null;

    /// <summary>The glyph a CID selects; 0 (.notdef) when the program lacks it.</summary>
    public int GidForCid(int cid)
    {
        // With a charset map, a CID the program lacks falls back to glyph 0.
        if (_cidToGid is not null) return _cidToGid.TryGetValue(cid, out var gid) ? gid : 0;
        // Without one, the CID is used as the glyph id directly while it is in range.
        return cid >= 0 && cid < GlyphCount ? cid : 0;
    }

    public double Advance(int gid)
    {
        // -1 marks a glyph id outside the program.
        if (gid < 0 || gid >= _widths.Length) return -1;
        // A NaN width means the glyph has not been run yet; running it stores its width.
        if (double.IsNaN(_widths[gid])) GetGlyph(gid);
        return _widths[gid];
    }

    /// <summary>
    /// Runs and caches a glyph's outline on first request, storing its advance width alongside;
    /// null only for a glyph id outside the program.
    /// </summary>
    public PathData? GetGlyph(int gid)
    {
        if (gid < 0 || gid >= _cache.Length) return null;
        // A cached path is returned as is; repeated calls share the same PathData.
        if (_cache[gid] is { } cached) return cached;
        // Top-level glyphs may draw seac accents; the components they pull in may not.
        var glyph = new Type2Glyph(this, gid, accents: true);
        try { glyph.Run(_charStrings.Item(_data, gid), 0); }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or FormatException)
        {
            // A broken charstring keeps what was drawn so far.
        }
        // The width is stored even when the charstring failed partway, so a broken glyph is never
        // run again.
        _widths[gid] = glyph.Width;
        return _cache[gid] = glyph.Finish();
    }

    private Private PrivateOf(int gid)
    {
        // A font index beyond _privates falls back to the first private dictionary.
        int fd = _fdSelect is not null && gid < _fdSelect.Length ? _fdSelect[gid] : 0;
        return _privates[fd < _privates.Length ? fd : 0];
    }

    /// <summary>
    /// CFF numbers in tables are big-endian.
    /// </summary>
    private int U16(int at) => (_data[at] << 8) | _data[at + 1];

    /// <summary>The Type 2 charstring interpreter for one glyph.</summary>
    private sealed class Type2Glyph
    {
        /// <summary>
        /// Interpreter state for one glyph; the same instance runs all its subroutines, so the
        /// stack, current point, stem count and budget carry across calls.
        /// </summary>
        private readonly CffFont _font;
        private readonly Private _private;
        /// <summary>False for a seac component, which cannot pull in further accents.</summary>
        private readonly bool _accents;
        private readonly PathData _path = new();
        /// <summary>
        /// Shared by the charstring and every subroutine it calls, as Type 2 arguments may be
        /// pushed before a call and used after it returns.
        /// </summary>
        private readonly Type2Stack _stack = new(StackCapacity);
        private readonly double[] _transient = new double[TransientSize];
        /// <summary>
        /// One budget for the whole glyph including subroutines; when it runs out the glyph ends
        /// with what it has drawn.
        /// </summary>
        private CharstringBudget _budget = new(CharstringBudget.PerGlyph);
        private double _x, _y;
        /// <summary>
        /// The number of stem hints seen, needed to know how many bytes a hint mask takes.
        /// </summary>
        private int _stems;
        /// <summary>
        /// _open tracks an unclosed contour; _ended is set by endchar or the budget and stops every
        /// nested Run; _haveWidth makes only the first stack-clearing operator read a width.
        /// </summary>
        private bool _open, _ended, _haveWidth;

        public Type2Glyph(CffFont font, int gid, bool accents)
        {
            _font = font;
            _accents = accents;
            _private = font.PrivateOf(gid);
            // The default width stands unless the charstring carries its own width operand.
            Width = _private.DefaultWidth;
        }

        public double Width { get; private set; }

        /// <summary>
        /// Closes a contour left open when the charstring ended without endchar.
        /// </summary>
        public PathData Finish()
        {
            if (_open) _path.ClosePath();
            return _path;
        }

        public void Run(ReadOnlySpan<byte> cs, int depth)
        {
            var s = _stack;
            int p = 0;
            // The loop ends at the end of the bytes, or once endchar or the budget has ended the
            // glyph, even inside a subroutine.
            while (p < cs.Length && !_ended)
            {
                if (!_budget.Spend()) { _ended = true; return; }
                int b = cs[p++];
                if (Type2.IsNumber(b))
                {
                    s.PushNumber(cs, b, ref p);
                    continue;
                }
                switch (b)
                {
                    case 1 or 3 or 18 or 23: // hstem, vstem, hstemhm, vstemhm
                        // Stems come in pairs, so an odd count means a width leads: hstem with
                        // five operands is a width and two stems.
                        TakeWidth(s.Count % 2 != 0);
                        _stems += s.Count / 2;
                        s.Clear();
                        break;
                    case 19 or 20: // hintmask, cntrmask: a vstem list may come right before
                        TakeWidth(s.Count % 2 != 0);
                        _stems += s.Count / 2;
                        s.Clear();
                        // The mask length depends on the stems counted so far, which is why the
                        // implicit vstems are added first.
                        p += Type2.MaskBytes(_stems);
                        break;
                    case 21: // rmoveto
                        // rmoveto takes two operands, so a third means a width leads.
                        TakeWidth(s.Count > 2);
                        if (s.Count >= 2) MoveTo(_x + s[0], _y + s[1]);
                        s.Clear();
                        break;
                    case 22: // hmoveto
                        TakeWidth(s.Count > 1);
                        if (s.Count >= 1) MoveTo(_x + s[0], _y);
                        s.Clear();
                        break;
                    case 4: // vmoveto
                        TakeWidth(s.Count > 1);
                        if (s.Count >= 1) MoveTo(_x, _y + s[0]);
                        s.Clear();
                        break;
                    case 5: // rlineto
                        // Coordinates are relative pairs; an unpaired last operand is dropped.
                        for (int i = 0; i + 1 < s.Count; i += 2) LineTo(_x + s[i], _y + s[i + 1]);
                        s.Clear();
                        break;
                    case 6 or 7: // hlineto, vlineto: the directions alternate
                    {
                        bool horizontal = b == 6;
                        for (int i = 0; i < s.Count; i++, horizontal = !horizontal)
                            if (horizontal) LineTo(_x + s[i], _y);
                            else LineTo(_x, _y + s[i]);
                        s.Clear();
                        break;
                    }
                    case 8: // rrcurveto
                        // Six operands per curve; a partial group left over is dropped.
                        for (int i = 0; i + 5 < s.Count; i += 6) Curve(s[i], s[i + 1], s[i + 2], s[i + 3], s[i + 4], s[i + 5]);
                        s.Clear();
                        break;
                    case 24: // rcurveline
                    {
                        int i = 0;
                        // Curves are drawn while a final line pair remains: eight operands give
                        // one curve from the first six and a line from the last two.
                        for (; i + 6 <= s.Count - 2; i += 6) Curve(s[i], s[i + 1], s[i + 2], s[i + 3], s[i + 4], s[i + 5]);
                        if (i + 1 < s.Count) LineTo(_x + s[i], _y + s[i + 1]);
                        s.Clear();
                        break;
                    }
                    case 25: // rlinecurve
                    {
                        int i = 0;
                        // Lines are drawn while six operands remain for the final curve.
                        for (; i + 2 <= s.Count - 6; i += 2) LineTo(_x + s[i], _y + s[i + 1]);
                        if (i + 5 < s.Count) Curve(s[i], s[i + 1], s[i + 2], s[i + 3], s[i + 4], s[i + 5]);
                        s.Clear();
                        break;
                    }
                    case 26: // vvcurveto: an odd count starts with dx1
                    {
                        int i = 0;
                        // Curves start and end vertical; only the first curve may carry a
                        // horizontal start offset.
                        double dx1 = s.Count % 2 != 0 ? s[i++] : 0;
                        for (; i + 3 < s.Count; i += 4, dx1 = 0) Curve(dx1, s[i], s[i + 1], s[i + 2], 0, s[i + 3]);
                        s.Clear();
                        break;
                    }
                    case 27: // hhcurveto: an odd count starts with dy1
                    {
                        int i = 0;
                        // Curves start and end horizontal; only the first curve may carry a
                        // vertical start offset.
                        double dy1 = s.Count % 2 != 0 ? s[i++] : 0;
                        for (; i + 3 < s.Count; i += 4, dy1 = 0) Curve(s[i], dy1, s[i + 1], s[i + 2], s[i + 3], 0);
                        s.Clear();
                        break;
                    }
                    case 30 or 31: // vhcurveto, hvcurveto: the tangents alternate; a fifth number ends the last curve
                    {
                        // hvcurveto starts horizontal, vhcurveto vertical, and each following
                        // curve switches.
                        bool horizontal = b == 31;
                        for (int i = 0; i + 3 < s.Count; i += 4, horizontal = !horizontal)
                        {
                            // The extra end coordinate only applies to the curve with exactly five
                            // operands left, which is the last.
                            double last = s.Count - i == 5 ? s[i + 4] : 0;
                            if (horizontal) Curve(s[i], 0, s[i + 1], s[i + 2], last, s[i + 3]);
                            else Curve(0, s[i], s[i + 1], s[i + 2], s[i + 3], last);
                        }
                        s.Clear();
                        break;
                    }
                    case 10 or 29: // callsubr, callgsubr
                    {
                        // A call with an empty stack is ignored.
                        if (s.Count < 1) break;
                        var subrs = b == 10 ? _private.Subrs : _font._globalSubrs;
                        // The index operand is popped and biased; the rest of the stack stays for
                        // the subroutine to use.
                        int index = (int)s.Pop() + Type2.SubrBias(subrs.Count);
                        // Calls past the depth limit or to an index outside the INDEX are skipped,
                        // which bounds recursion.
                        if (index >= 0 && index < subrs.Count && depth < Type2.MaxSubrDepth)
                            Run(subrs.Item(_font._data, index), depth + 1);
                        break;
                    }
                    case 11: // return
                        // Returns to the calling Run; at depth 0 it ends the run without ending
                        // the glyph.
                        return;
                    case 14: // endchar, with the four seac arguments for an accented glyph
                        // endchar takes zero or four operands, so one or five means a width leads.
                        TakeWidth(s.Count is 1 or 5);
                        // Four remaining operands make it a seac: accent offset, then the base and
                        // accent codes.
                        if (s.Count >= 4 && _accents) Seac(s[0], s[1], (int)s[2], (int)s[3]);
                        if (_open) { _path.ClosePath(); _open = false; }
                        _ended = true;
                        return;
                    case 12:
                        // An escape byte at the very end of the charstring is ignored.
                        if (p < cs.Length) Escape(cs[p++]);
                        break;
                    default:
                        // Unknown operators discard their operands.
                        s.Clear();
                        break;
                }
            }
        }

        /// <summary>The first stack-clearing operator may carry the width in front of its arguments.</summary>
        private void TakeWidth(bool present)
        {
            // Only the first stack-clearing operator decides the width; later ones leave the stack
            // untouched here.
            if (_haveWidth) return;
            _haveWidth = true;
            if (!present || _stack.Count == 0) return;
            // The width operand is relative to the nominal width: nominal 500 and operand 32 give
            // 532.
            Width = _private.NominalWidth + _stack[0];
            // Drops the width so the operator sees only its own arguments.
            Array.Copy(_stack.Items, 1, _stack.Items, 0, _stack.Count - 1);
            _stack.Count--;
        }

        private void Escape(int op)
        {
            var s = _stack;
            switch (op)
            {
                // hflex: both curves stay horizontal at their ends, the second control height
                // undoing the first so the flex ends at the starting y.
                case 34 when s.Count >= 7: // hflex
                    Curve(s[0], 0, s[1], s[2], s[3], 0);
                    Curve(s[4], 0, s[5], -s[2], s[6], 0);
                    break;
                // Any flex depth operand after the twelve coordinates is not used.
                case 35 when s.Count >= 12: // flex
                    Curve(s[0], s[1], s[2], s[3], s[4], s[5]);
                    Curve(s[6], s[7], s[8], s[9], s[10], s[11]);
                    break;
                case 36 when s.Count >= 9: // hflex1
                    Curve(s[0], s[1], s[2], s[3], s[4], 0);
                    // The final dy returns the end point to the starting height.
                    Curve(s[5], 0, s[6], s[7], s[8], -(s[1] + s[3] + s[7]));
                    break;
                case 37 when s.Count >= 11: // flex1: the last point moves along the longer axis
                {
                    // dx and dy are the offsets the first five points add up to.
                    double dx = s[0] + s[2] + s[4] + s[6] + s[8], dy = s[1] + s[3] + s[5] + s[7] + s[9];
                    Curve(s[0], s[1], s[2], s[3], s[4], s[5]);
                    // The longer axis takes the last operand; the other returns to the start, so
                    // dx 100 and dy 5 make the last dy -5.
                    if (Math.Abs(dx) > Math.Abs(dy)) Curve(s[6], s[7], s[8], s[9], s[10], -dy);
                    else Curve(s[6], s[7], s[8], s[9], -dx, s[10]);
                    break;
                }
                // Arithmetic and storage work on the stack and leave their results on it.
                case 9 when s.Count >= 1: s[s.Count - 1] = Math.Abs(s[s.Count - 1]); return;
                // Arithmetic, logic and storage return early so their results stay on the stack;
                // the path operators above break and reach the Clear at the end.
                case 10 when s.Count >= 2: s[s.Count - 2] += s.Pop(); return;
                case 11 when s.Count >= 2: s[s.Count - 2] -= s.Pop(); return;
                case 12 when s.Count >= 2:
                {
                    double divisor = s.Pop();
                    // Division by zero yields 0 rather than infinity.
                    s[s.Count - 1] = divisor == 0 ? 0 : s[s.Count - 1] / divisor;
                    return;
                }
                case 14 when s.Count >= 1: s[s.Count - 1] = -s[s.Count - 1]; return;
                case 24 when s.Count >= 2: s[s.Count - 2] *= s.Pop(); return;
                case 26 when s.Count >= 1: s[s.Count - 1] = Math.Sqrt(Math.Max(0, s[s.Count - 1])); return;
                case 18 when s.Count >= 1: s.Pop(); return;
                // dup only when the stack has room for another item.
                case 27 when s.Count >= 1 && s.Count < s.Items.Length: s.Items[s.Count] = s[s.Count - 1]; s.Count++; return;
                case 28 when s.Count >= 2: (s[s.Count - 1], s[s.Count - 2]) = (s[s.Count - 2], s[s.Count - 1]); return;
                case 29 when s.Count >= 1:
                {
                    // index: a negative index copies the top element.
                    int i = (int)s[s.Count - 1];
                    // Counts down from the element below the index operand: with stack a, b, c, 0
                    // it copies c, with index 2 it copies a.
                    int from = s.Count - 2 - Math.Max(0, i);
                    // An index reaching below the bottom of the stack yields 0.
                    s[s.Count - 1] = from >= 0 ? s[from] : 0;
                    return;
                }
                case 20 when s.Count >= 2: // put
                {
                    // put takes the index on top and the value below it.
                    int i = (int)s.Pop();
                    double value = s.Pop();
                    if (i >= 0 && i < _transient.Length) _transient[i] = value;
                    return;
                }
                case 21 when s.Count >= 1: // get
                {
                    int i = (int)s[s.Count - 1];
                    s[s.Count - 1] = i >= 0 && i < _transient.Length ? _transient[i] : 0;
                    return;
                }
                case 3 when s.Count >= 2: s[s.Count - 2] = s.Pop() != 0 && s[s.Count - 1] != 0 ? 1 : 0; return;
                case 4 when s.Count >= 2: s[s.Count - 2] = s.Pop() != 0 || s[s.Count - 1] != 0 ? 1 : 0; return;
                case 5 when s.Count >= 1: s[s.Count - 1] = s[s.Count - 1] == 0 ? 1 : 0; return;
                case 15 when s.Count >= 2: s[s.Count - 2] = s.Pop() == s[s.Count - 1] ? 1 : 0; return;
                case 22 when s.Count >= 4: // ifelse
                {
                    // Operands are popped in reverse: s1 s2 v1 v2 leaves s1 when v1 is at most v2,
                    // else s2.
                    double v2 = s.Pop(), v1 = s.Pop(), s2 = s.Pop(), s1 = s.Pop();
                    s.Items[s.Count++] = v1 <= v2 ? s1 : s2;
                    return;
                }
            }
            // An escape operator with too few operands, or an unknown one, clears the stack.
            s.Clear();
        }

        /// <summary>The base and accent glyphs by their standard codes, the accent moved by (adx, ady).</summary>
        private void Seac(double adx, double ady, int baseCode, int accentCode)
        {
            // Draws a seac glyph as its base and accent appended to this glyph's path.
            if (baseCode is < 0 or > 255 || accentCode is < 0 or > 255) return;
            // Codes are read in the Standard encoding and found by name, so a CID-keyed program,
            // having no names, draws neither part.
            if (Encodings.Standard[baseCode] is { } baseName && _font.GlyphByName(baseName) is var baseGid and >= 0)
                Component(baseGid)?.AppendTransformed(_path, Matrix.Identity);
            if (Encodings.Standard[accentCode] is { } accentName && _font.GlyphByName(accentName) is var accentGid and >= 0)
                Component(accentGid)?.AppendTransformed(_path, Matrix.Translation(adx, ady));
        }

        private PathData? Component(int gid)
        {
            // Each component runs with its own stack, budget and private dictionary, and accents
            // off so it cannot pull in another seac; it is not cached.
            var component = new Type2Glyph(_font, gid, accents: false);
            // A broken component keeps what it drew, as a top-level glyph does.
            try { component.Run(_font._charStrings.Item(_font._data, gid), 0); }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or FormatException) { }
            return component.Finish();
        }

        private void MoveTo(double x, double y)
        {
            // A moveto closes the contour before it and starts a new one.
            if (_open) _path.ClosePath();
            _x = x;
            _y = y;
            _path.Move(x, y);
            _open = true;
        }

        private void LineTo(double x, double y)
        {
            // Drawing without a moveto starts a contour at the current point.
            BeginContour();
            _x = x;
            _y = y;
            _path.Line(x, y);
        }

        private void Curve(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
        {
            BeginContour();
            // Each point is relative to the one before: from (0, 0), Curve(10, 0, 10, 10, 0, 10)
            // gives controls (10, 0) and (20, 10) and ends at (20, 20).
            double x1 = _x + dx1, y1 = _y + dy1;
            double x2 = x1 + dx2, y2 = y1 + dy2;
            _x = x2 + dx3;
            _y = y2 + dy3;
            _path.Cubic(x1, y1, x2, y2, _x, _y);
        }

        private void BeginContour()
        {
            // Only opens a contour when none is open; MoveTo opens its own.
            if (_open) return;
            _path.Move(_x, _y);
            _open = true;
        }
    }

    /// <summary>The 391 standard strings string ids below 391 stand for.</summary>
    private static readonly string[] StandardStrings =
    [
        ".notdef", "space", "exclam", "quotedbl", "numbersign", "dollar", "percent", "ampersand",
        "quoteright", "parenleft", "parenright", "asterisk", "plus", "comma", "hyphen", "period",
        "slash", "zero", "one", "two", "three", "four", "five", "six",
        "seven", "eight", "nine", "colon", "semicolon", "less", "equal", "greater",
        "question", "at", "A", "B", "C", "D", "E", "F",
        "G", "H", "I", "J", "K", "L", "M", "N",
        "O", "P", "Q", "R", "S", "T", "U", "V",
        "W", "X", "Y", "Z", "bracketleft", "backslash", "bracketright", "asciicircum",
        "underscore", "quoteleft", "a", "b", "c", "d", "e", "f",
        "g", "h", "i", "j", "k", "l", "m", "n",
        "o", "p", "q", "r", "s", "t", "u", "v",
        "w", "x", "y", "z", "braceleft", "bar", "braceright", "asciitilde",
        "exclamdown", "cent", "sterling", "fraction", "yen", "florin", "section", "currency",
        "quotesingle", "quotedblleft", "guillemotleft", "guilsinglleft", "guilsinglright", "fi", "fl", "endash",
        "dagger", "daggerdbl", "periodcentered", "paragraph", "bullet", "quotesinglbase", "quotedblbase", "quotedblright",
        "guillemotright", "ellipsis", "perthousand", "questiondown", "grave", "acute", "circumflex", "tilde",
        "macron", "breve", "dotaccent", "dieresis", "ring", "cedilla", "hungarumlaut", "ogonek",
        "caron", "emdash", "AE", "ordfeminine", "Lslash", "Oslash", "OE", "ordmasculine",
        "ae", "dotlessi", "lslash", "oslash", "oe", "germandbls", "onesuperior", "logicalnot",
        "mu", "trademark", "Eth", "onehalf", "plusminus", "Thorn", "onequarter", "divide",
        "brokenbar", "degree", "thorn", "threequarters", "twosuperior", "registered", "minus", "eth",
        "multiply", "threesuperior", "copyright", "Aacute", "Acircumflex", "Adieresis", "Agrave", "Aring",
        "Atilde", "Ccedilla", "Eacute", "Ecircumflex", "Edieresis", "Egrave", "Iacute", "Icircumflex",
        "Idieresis", "Igrave", "Ntilde", "Oacute", "Ocircumflex", "Odieresis", "Ograve", "Otilde",
        "Scaron", "Uacute", "Ucircumflex", "Udieresis", "Ugrave", "Yacute", "Ydieresis", "Zcaron",
        "aacute", "acircumflex", "adieresis", "agrave", "aring", "atilde", "ccedilla", "eacute",
        "ecircumflex", "edieresis", "egrave", "iacute", "icircumflex", "idieresis", "igrave", "ntilde",
        "oacute", "ocircumflex", "odieresis", "ograve", "otilde", "scaron", "uacute", "ucircumflex",
        "udieresis", "ugrave", "yacute", "ydieresis", "zcaron", "exclamsmall", "Hungarumlautsmall", "dollaroldstyle",
        "dollarsuperior", "ampersandsmall", "Acutesmall", "parenleftsuperior", "parenrightsuperior", "twodotenleader", "onedotenleader", "zerooldstyle",
        "oneoldstyle", "twooldstyle", "threeoldstyle", "fouroldstyle", "fiveoldstyle", "sixoldstyle", "sevenoldstyle", "eightoldstyle",
        "nineoldstyle", "commasuperior", "threequartersemdash", "periodsuperior", "questionsmall", "asuperior", "bsuperior", "centsuperior",
        "dsuperior", "esuperior", "isuperior", "lsuperior", "msuperior", "nsuperior", "osuperior", "rsuperior",
        "ssuperior", "tsuperior", "ff", "ffi", "ffl", "parenleftinferior", "parenrightinferior", "Circumflexsmall",
        "hyphensuperior", "Gravesmall", "Asmall", "Bsmall", "Csmall", "Dsmall", "Esmall", "Fsmall",
        "Gsmall", "Hsmall", "Ismall", "Jsmall", "Ksmall", "Lsmall", "Msmall", "Nsmall",
        "Osmall", "Psmall", "Qsmall", "Rsmall", "Ssmall", "Tsmall", "Usmall", "Vsmall",
        "Wsmall", "Xsmall", "Ysmall", "Zsmall", "colonmonetary", "onefitted", "rupiah", "Tildesmall",
        "exclamdownsmall", "centoldstyle", "Lslashsmall", "Scaronsmall", "Zcaronsmall", "Dieresissmall", "Brevesmall", "Caronsmall",
        "Dotaccentsmall", "Macronsmall", "figuredash", "hypheninferior", "Ogoneksmall", "Ringsmall", "Cedillasmall", "questiondownsmall",
        "oneeighth", "threeeighths", "fiveeighths", "seveneighths", "onethird", "twothirds", "zerosuperior", "foursuperior",
        "fivesuperior", "sixsuperior", "sevensuperior", "eightsuperior", "ninesuperior", "zeroinferior", "oneinferior", "twoinferior",
        "threeinferior", "fourinferior", "fiveinferior", "sixinferior", "seveninferior", "eightinferior", "nineinferior", "centinferior",
        "dollarinferior", "periodinferior", "commainferior", "Agravesmall", "Aacutesmall", "Acircumflexsmall", "Atildesmall", "Adieresissmall",
        "Aringsmall", "AEsmall", "Ccedillasmall", "Egravesmall", "Eacutesmall", "Ecircumflexsmall", "Edieresissmall", "Igravesmall",
        "Iacutesmall", "Icircumflexsmall", "Idieresissmall", "Ethsmall", "Ntildesmall", "Ogravesmall", "Oacutesmall", "Ocircumflexsmall",
        "Otildesmall", "Odieresissmall", "OEsmall", "Oslashsmall", "Ugravesmall", "Uacutesmall", "Ucircumflexsmall", "Udieresissmall",
        "Yacutesmall", "Thornsmall", "Ydieresissmall", "001.000", "001.001", "001.002", "001.003", "Black",
        "Bold", "Book", "Light", "Medium", "Regular", "Roman", "Semibold",
    ];

    /// <summary>The glyph names of the predefined Expert charset, by glyph id.</summary>
    private static readonly string[] ExpertNames =
    [
        ".notdef", "space", "exclamsmall", "Hungarumlautsmall", "dollaroldstyle", "dollarsuperior", "ampersandsmall", "Acutesmall",
        "parenleftsuperior", "parenrightsuperior", "twodotenleader", "onedotenleader", "comma", "hyphen", "period", "fraction",
        "zerooldstyle", "oneoldstyle", "twooldstyle", "threeoldstyle", "fouroldstyle", "fiveoldstyle", "sixoldstyle", "sevenoldstyle",
        "eightoldstyle", "nineoldstyle", "colon", "semicolon", "commasuperior", "threequartersemdash", "periodsuperior", "questionsmall",
        "asuperior", "bsuperior", "centsuperior", "dsuperior", "esuperior", "isuperior", "lsuperior", "msuperior",
        "nsuperior", "osuperior", "rsuperior", "ssuperior", "tsuperior", "ff", "fi", "fl",
        "ffi", "ffl", "parenleftinferior", "parenrightinferior", "Circumflexsmall", "hyphensuperior", "Gravesmall", "Asmall",
        "Bsmall", "Csmall", "Dsmall", "Esmall", "Fsmall", "Gsmall", "Hsmall", "Ismall",
        "Jsmall", "Ksmall", "Lsmall", "Msmall", "Nsmall", "Osmall", "Psmall", "Qsmall",
        "Rsmall", "Ssmall", "Tsmall", "Usmall", "Vsmall", "Wsmall", "Xsmall", "Ysmall",
        "Zsmall", "colonmonetary", "onefitted", "rupiah", "Tildesmall", "exclamdownsmall", "centoldstyle", "Lslashsmall",
        "Scaronsmall", "Zcaronsmall", "Dieresissmall", "Brevesmall", "Caronsmall", "Dotaccentsmall", "Macronsmall", "figuredash",
        "hypheninferior", "Ogoneksmall", "Ringsmall", "Cedillasmall", "onequarter", "onehalf", "threequarters", "questiondownsmall",
        "oneeighth", "threeeighths", "fiveeighths", "seveneighths", "onethird", "twothirds", "zerosuperior", "onesuperior",
        "twosuperior", "threesuperior", "foursuperior", "fivesuperior", "sixsuperior", "sevensuperior", "eightsuperior", "ninesuperior",
        "zeroinferior", "oneinferior", "twoinferior", "threeinferior", "fourinferior", "fiveinferior", "sixinferior", "seveninferior",
        "eightinferior", "nineinferior", "centinferior", "dollarinferior", "periodinferior", "commainferior", "Agravesmall", "Aacutesmall",
        "Acircumflexsmall", "Atildesmall", "Adieresissmall", "Aringsmall", "AEsmall", "Ccedillasmall", "Egravesmall", "Eacutesmall",
        "Ecircumflexsmall", "Edieresissmall", "Igravesmall", "Iacutesmall", "Icircumflexsmall", "Idieresissmall", "Ethsmall", "Ntildesmall",
        "Ogravesmall", "Oacutesmall", "Ocircumflexsmall", "Otildesmall", "Odieresissmall", "OEsmall", "Oslashsmall", "Ugravesmall",
        "Uacutesmall", "Ucircumflexsmall", "Udieresissmall", "Yacutesmall", "Thornsmall", "Ydieresissmall",
    ];

    /// <summary>The glyph names of the predefined ExpertSubset charset, by glyph id.</summary>
    private static readonly string[] ExpertSubsetNames =
    [
        ".notdef", "space", "dollaroldstyle", "dollarsuperior", "parenleftsuperior", "parenrightsuperior", "twodotenleader", "onedotenleader",
        "comma", "hyphen", "period", "fraction", "zerooldstyle", "oneoldstyle", "twooldstyle", "threeoldstyle",
        "fouroldstyle", "fiveoldstyle", "sixoldstyle", "sevenoldstyle", "eightoldstyle", "nineoldstyle", "colon", "semicolon",
        "commasuperior", "threequartersemdash", "periodsuperior", "asuperior", "bsuperior", "centsuperior", "dsuperior", "esuperior",
        "isuperior", "lsuperior", "msuperior", "nsuperior", "osuperior", "rsuperior", "ssuperior", "tsuperior",
        "ff", "fi", "fl", "ffi", "ffl", "parenleftinferior", "parenrightinferior", "hyphensuperior",
        "colonmonetary", "onefitted", "rupiah", "centoldstyle", "figuredash", "hypheninferior", "onequarter", "onehalf",
        "threequarters", "oneeighth", "threeeighths", "fiveeighths", "seveneighths", "onethird", "twothirds", "zerosuperior",
        "onesuperior", "twosuperior", "threesuperior", "foursuperior", "fivesuperior", "sixsuperior", "sevensuperior", "eightsuperior",
        "ninesuperior", "zeroinferior", "oneinferior", "twoinferior", "threeinferior", "fourinferior", "fiveinferior", "sixinferior",
        "seveninferior", "eightinferior", "nineinferior", "centinferior", "dollarinferior", "periodinferior", "commainferior",
    ];
}
