/*
 * Reads an embedded TrueType or OpenType font program and serves glyph outlines, advances,
 * code-to-glyph maps and post glyph names. Parse fills the tag-to-span table directory, and Load
 * then reads head, CFF, maxp, loca, hmtx and cmap in a fixed order, because each step uses counts
 * set by the one before. GetGlyph builds glyf outlines on demand and caches them per glyph id.
 * Composite glyphs recurse through AddGlyph, each component carrying its own transform composed
 * with its parent's. Post names are read lazily on the first GlyphByName call.
 */
using System.Buffers.Binary;
using System.Text;
using PdfPecker.Rendering.Graphics;

namespace PdfPecker.Rendering.Fonts;

/// <summary>
/// A TrueType or OpenType font program as a PDF embeds it: glyf outlines, hmtx advances, the cmap
/// subtables, post glyph names, and the CFF table of an OpenType with CFF outlines. Tables that
/// are missing or damaged leave their part empty rather than failing the font.
/// </summary>
internal sealed class TrueTypeFont : IGlyphSource
{
    /// <summary>
    /// Bounds composite recursion, so a composite that refers to itself or to a long chain stops
    /// after nine levels (depth 0 through 8).
    /// </summary>
    const int MaxCompositeDepth = 8;
    /// <summary>
    /// A collection header starts with this tag, and its first font's table directory offset is
    /// stored at byte 12.
    /// </summary>
    const int CollectionTag = 0x74746366; // 'ttcf'

    // Composite glyph flags.
    const int ArgsAreWords = 0x1, ArgsAreXYValues = 0x2, HasScale = 0x8, MoreComponents = 0x20,
        HasXYScale = 0x40, HasTwoByTwo = 0x80;

    // Simple glyph flags.
    const int OnCurve = 0x1, XShort = 0x2, YShort = 0x4, Repeat = 0x8, XSameOrPositive = 0x10, YSameOrPositive = 0x20;

    /// <summary>
    /// The whole font file; table spans and loca offsets are absolute positions in it.
    /// </summary>
    readonly byte[] _data;
    /// <summary>
    /// Maps a four-character table tag to its byte span in _data; Table() checks and clips these
    /// raw entries before use.
    /// </summary>
    readonly Dictionary<string, (int Offset, int Length)> _tables = new(StringComparer.Ordinal);
    /// <summary>
    /// Glyph units per em from head; FontMatrix divides by it, so with 2048 a glyph coordinate of
    /// 2048 becomes 1.0 in text space.
    /// </summary>
    int _unitsPerEm = 1000;
    /// <summary>
    /// Set from maxp, then possibly lowered by LoadLoca to the number of glyphs the loca table can
    /// describe.
    /// </summary>
    int _numGlyphs;
    /// <summary>
    /// Holds glyphs+1 absolute offsets into _data, so glyph g spans _loca[g] to _loca[g+1].
    /// </summary>
    int[] _loca = [];
    int[] _advances = [];
    /// <summary>
    /// One slot per glyph, sized in Load after _numGlyphs is final; a filled slot is handed back to
    /// every later caller of GetGlyph.
    /// </summary>
    PathData?[] _cache = [];
    /// <summary>
    /// Keyed by (platform, encoding); when several records share a key, the first one read
    /// successfully is kept.
    /// </summary>
    readonly Dictionary<(int Platform, int Encoding), Dictionary<int, int>> _cmaps = [];
    (int Platform, int Encoding)? _firstCmap;
    /// <summary>
    /// Filled on the first GlyphByName call.
    /// </summary>
    Dictionary<string, int>? _names;

    TrueTypeFont(byte[] data) => _data = data;

    public Matrix FontMatrix => Matrix.Scale(1.0 / _unitsPerEm, 1.0 / _unitsPerEm);

    public int GlyphCount => _numGlyphs;

    /// <summary>True when the program has TrueType outlines (glyf and loca).</summary>
    public bool HasGlyf { get; private set; }

    /// <summary>The bare CFF table of an OpenType with CFF outlines, else null.</summary>
    public byte[]? CffTable { get; private set; }

    public bool HasAnyCmap => _cmaps.Count > 0;

    /// <summary>Reads a font file through its own table directory; a collection gives its first font.</summary>
    public static TrueTypeFont? Parse(byte[] data)
    {
        try
        {
            var font = new TrueTypeFont(data);
            int dir = 0;
            // The table directory starts at 0 for a single font; for a collection, only the first
            // font is read.
            if (U32(data, 0) == CollectionTag)
                dir = (int)U32(data, 12);
            // numTables sits at offset 4; each 16-byte record after the 12-byte header holds the
            // tag, a checksum, the offset and the length, and the checksum is skipped.
            int count = U16(data, dir + 4);
            for (int i = 0; i < count; i++)
            {
                int at = dir + 12 + 16 * i;
                var tag = Encoding.Latin1.GetString(data, at, 4);
                font._tables[tag] = ((int)U32(data, at + 8), (int)U32(data, at + 12));
            }
            // A truncated file makes the slicing in U16 or U32 throw ArgumentOutOfRangeException,
            // which the filter below turns into a null result.
            return font.Load() ? font : null;
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>Reads a font whose table directory the caller already knows.</summary>
    public static TrueTypeFont? Parse(byte[] data, IEnumerable<(string Tag, int Offset, int Length)> tables)
    {
        try
        {
            // Used when the directory comes from elsewhere; offsets are taken as given and checked
            // later by Table().
            var font = new TrueTypeFont(data);
            foreach (var (tag, offset, length) in tables)
                font._tables[tag] = (offset, length);
            return font.Load() ? font : null;
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    bool Load()
    {
        // unitsPerEm is read at offset 18 of head; a head shorter than 54 bytes is ignored as a
        // whole.
        if (Table("head") is { } head && head.Length >= 54)
        {
            int upem = U16(_data, head.Offset + 18);
            // Zero or absurd values keep the usual 1000.
            if (upem is >= 16 and <= 16384) _unitsPerEm = upem;
        }
        // The CFF table is copied out so it can be read on its own apart from the rest of the
        // file.
        if (Table("CFF ") is { } cff && cff.Length > 4)
            CffTable = _data.AsSpan(cff.Offset, cff.Length).ToArray();

        if (Table("maxp") is { } maxp && maxp.Length >= 6)
            _numGlyphs = U16(_data, maxp.Offset + 4);
        // LoadLoca must follow the maxp read, because it caps the glyph count by maxp; LoadMetrics
        // must follow LoadLoca, because it sizes the advances with the final count.
        LoadLoca();
        LoadMetrics();
        LoadCmaps();
        _cache = new PathData?[_numGlyphs];
        // The font is accepted when it has at least one table and outlines of either kind or a
        // usable cmap.
        return _tables.Count > 0 && (HasGlyf || CffTable is not null || _cmaps.Count > 0);
    }

    (int Offset, int Length)? Table(string tag)
    {
        // Rejects unknown tags, negative values and offsets at or past the end of the data.
        if (!_tables.TryGetValue(tag, out var t) || t.Offset < 0 || t.Length < 0 || t.Offset >= _data.Length)
            return null;
        // A length running past the data is cut to what is there.
        return (t.Offset, Math.Min(t.Length, _data.Length - t.Offset));
    }

    void LoadLoca()
    {
        if (Table("loca") is not { } loca || Table("glyf") is not { } glyf || Table("head") is not { } head)
            return;
        // indexToLocFormat at head offset 50 chooses between 32-bit offsets and 16-bit offsets
        // stored halved.
        bool longOffsets = U16(_data, head.Offset + 50) != 0;
        int entries = longOffsets ? loca.Length / 4 : loca.Length / 2;
        // Without maxp the loca table decides how many glyphs there are.
        int glyphs = _numGlyphs > 0 ? Math.Min(_numGlyphs, entries - 1) : entries - 1;
        if (glyphs <= 0) return;
        _loca = new int[glyphs + 1];
        for (int i = 0; i <= glyphs; i++)
        {
            // A short entry of 0x0010 means byte 32 of glyf.
            long offset = longOffsets ? U32(_data, loca.Offset + 4 * i) : 2L * U16(_data, loca.Offset + 2 * i);
            // Offsets are clamped to the end of glyf, so a glyph can never reach past its table.
            _loca[i] = (int)Math.Min(glyf.Offset + offset, glyf.Offset + glyf.Length);
        }
        _numGlyphs = glyphs;
        HasGlyf = true;
    }

    void LoadMetrics()
    {
        if (Table("hhea") is not { } hhea || Table("hmtx") is not { } hmtx || hhea.Length < 36)
            return;
        // numberOfHMetrics sits at hhea offset 34 and is capped by how many 4-byte records hmtx
        // actually holds.
        int metrics = Math.Min(U16(_data, hhea.Offset + 34), hmtx.Length / 4);
        if (metrics <= 0) return;
        // Sized for every glyph, so glyphs without their own record still get an advance.
        _advances = new int[Math.Max(_numGlyphs, metrics)];
        for (int i = 0; i < _advances.Length; i++)
            // Glyphs past the last full metric share its advance.
            _advances[i] = U16(_data, hmtx.Offset + 4 * Math.Min(i, metrics - 1));
    }

    /// <summary>
    /// Advances are in glyph units, and a glyph id outside the table gives -1.
    /// </summary>
    public double Advance(int gid) => gid >= 0 && gid < _advances.Length ? _advances[gid] : -1;

    // ---- cmap ----

    void LoadCmaps()
    {
        // Needs at least the version and numTables fields.
        if (Table("cmap") is not { } cmap || cmap.Length < 4) return;
        int count = U16(_data, cmap.Offset + 2);
        for (int i = 0; i < count; i++)
        {
            // Each 8-byte record holds platformID, encodingID and a 32-bit offset counted from the
            // start of cmap.
            int record = cmap.Offset + 4 + 8 * i;
            if (record + 8 > cmap.Offset + cmap.Length) break;
            var key = (U16(_data, record), U16(_data, record + 2));
            long sub = cmap.Offset + U32(_data, record + 4);
            if (_cmaps.ContainsKey(key) || sub + 4 > cmap.Offset + cmap.Length) continue;
            Dictionary<int, int>? map;
            // A subtable that fails to read is skipped without affecting the others.
            try { map = ReadCmap((int)sub, cmap.Offset + cmap.Length); }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException) { map = null; }
            if (map is null) continue;
            _cmaps[key] = map;
            // Only a subtable that was read successfully can become the fallback for AnyCmap.
            _firstCmap ??= key;
        }
    }

    /// <summary>
    /// Builds a code-to-glyph map for formats 0, 4, 6 and 12; any other format gives null. Codes
    /// that map to glyph 0 are left out.
    /// </summary>
    Dictionary<int, int>? ReadCmap(int at, int end)
    {
        var map = new Dictionary<int, int>();
        switch (U16(_data, at))
        {
            case 0:
                // Format 0 holds 256 one-byte glyph ids starting at offset 6.
                for (int c = 0; c < 256 && at + 6 + c < end; c++)
                    if (_data[at + 6 + c] != 0) map[c] = _data[at + 6 + c];
                return map;
            case 4:
            {
                // The header stores twice the segment count; the end codes start at offset 14.
                int segments = U16(_data, at + 6) / 2;
                // Start codes follow a 2-byte pad after the end codes, then come the deltas, the
                // range offsets, and finally the glyph id array.
                int ends = at + 14, starts = ends + 2 * segments + 2, deltas = starts + 2 * segments, ranges = deltas + 2 * segments;
                for (int s = 0; s < segments; s++)
                {
                    int last = U16(_data, ends + 2 * s), first = U16(_data, starts + 2 * s);
                    int delta = (short)U16(_data, deltas + 2 * s), rangeOffset = U16(_data, ranges + 2 * s);
                    // Stopping at 0xFFFF skips the closing segment that every format 4 table ends
                    // with.
                    for (int c = first; c <= last && c != 0xFFFF; c++)
                    {
                        int gid;
                        // Delta arithmetic wraps at 16 bits, so code 0x41 with delta -29 gives
                        // glyph 36.
                        if (rangeOffset == 0) gid = (c + delta) & 0xFFFF;
                        else
                        {
                            // The offset counts from the range-offset entry itself.
                            int glyphAt = ranges + 2 * s + rangeOffset + 2 * (c - first);
                            // With 2 segments, s=0, rangeOffset 4 and c=first+1, glyphAt is
                            // ranges+6, which is entry 1 of the glyph array that starts at
                            // ranges+4.
                            if (glyphAt + 2 > end) continue;
                            gid = U16(_data, glyphAt);
                            // A zero read from the array stays unmapped; any other value still
                            // gets the delta.
                            if (gid != 0) gid = (gid + delta) & 0xFFFF;
                        }
                        if (gid != 0) map[c] = gid;
                    }
                }
                return map;
            }
            case 6:
            {
                // firstCode and entryCount sit at offsets 6 and 8, and 16-bit glyph ids follow
                // from offset 10.
                int first = U16(_data, at + 6), count = U16(_data, at + 8);
                for (int i = 0; i < count && at + 12 + 2 * i <= end; i++)
                    if (U16(_data, at + 10 + 2 * i) is var gid and not 0) map[first + i] = gid;
                return map;
            }
            case 12:
            {
                // Format 12 keeps its group count at offset 12, and 12-byte groups of first code,
                // last code and start glyph follow from offset 16.
                long groups = U32(_data, at + 12);
                for (long g = 0; g < groups && at + 16 + 12 * (g + 1) <= end; g++)
                {
                    int p = at + 16 + (int)(12 * g);
                    long first = U32(_data, p), last = U32(_data, p + 4), gid = U32(_data, p + 8);
                    // Huge groups are cut to the Unicode range.
                    for (long c = first; c <= Math.Min(last, 0x10FFFF); c++)
                        if (gid + c - first is var g2 and > 0 and < 65536) map[(int)c] = (int)g2;
                }
                return map;
            }
            default:
                return null;
        }
    }

    /// <summary>The code-to-glyph map of one cmap subtable, or null when the font has none.</summary>
    public Dictionary<int, int>? GetCmap(int platform, int encoding) =>
        _cmaps.TryGetValue((platform, encoding), out var map) ? map : null;

    /// <summary>The first cmap subtable the font lists.</summary>
    public Dictionary<int, int>? AnyCmap() => _firstCmap is { } key ? _cmaps[key] : null;

    /// <summary>A code's glyph in one cmap subtable; 0 when not mapped.</summary>
    public int Lookup(int platform, int encoding, int code) =>
        GetCmap(platform, encoding) is { } map && map.TryGetValue(code, out var gid) ? gid : 0;

    // ---- post ----

    /// <summary>A glyph by its post table name; -1 when not found.</summary>
    public int GlyphByName(string name)
    {
        // Built once and reused; a missing or damaged post table gives an empty map, so later
        // lookups return -1.
        _names ??= ReadPostNames();
        return _names.TryGetValue(name, out var gid) ? gid : -1;
    }

    Dictionary<string, int> ReadPostNames()
    {
        var names = new Dictionary<string, int>(StringComparer.Ordinal);
        if (Table("post") is not { } post || post.Length < 32) return names;
        try
        {
            // Version 1.0 uses the standard name order directly, and version 2.0 has its own index
            // array; any other version yields no names.
            uint version = U32(_data, post.Offset);
            if (version == 0x00010000)
            {
                for (int g = 0; g < Math.Min(_numGlyphs, MacGlyphNames.Length); g++)
                    names.TryAdd(MacGlyphNames[g], g);
            }
            else if (version == 0x00020000)
            {
                // numGlyphs sits at offset 32 and the 16-bit name indices start at 34.
                int count = U16(_data, post.Offset + 32);
                int indexAt = post.Offset + 34;
                // The Pascal strings follow the index array, numbered from 258.
                var extra = new List<string>();
                // Each string is a length byte followed by that many bytes; reading stops at the
                // first string that would run past the table.
                int p = indexAt + 2 * count, end = post.Offset + post.Length;
                while (p < end)
                {
                    int length = _data[p];
                    if (p + 1 + length > end) break;
                    extra.Add(Encoding.Latin1.GetString(_data, p + 1, length));
                    p += 1 + length;
                }
                for (int g = 0; g < count; g++)
                {
                    int index = U16(_data, indexAt + 2 * g);
                    // An index below the standard count names a standard glyph, and a higher one
                    // picks a string, so index 260 gives extra[2]; out-of-range indices give no
                    // name.
                    var name = index < MacGlyphNames.Length ? MacGlyphNames[index]
                        : index - MacGlyphNames.Length < extra.Count ? extra[index - MacGlyphNames.Length] : null;
                    // The first glyph to carry a name keeps it.
                    if (name is not null) names.TryAdd(name, g);
                }
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException) { }
        // A damaged table returns whatever names were collected before the failure.
        return names;
    }

    // ---- glyf ----

    public PathData? GetGlyph(int gid)
    {
        // CFF-only fonts return null here, since only glyf outlines are built.
        if (!HasGlyf || gid < 0 || gid >= _numGlyphs) return null;
        if (_cache[gid] is { } cached) return cached;
        var path = new PathData();
        try { AddGlyph(path, gid, Matrix.Identity, 0); }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException) { }
        // The path is cached even when reading failed partway, so a damaged glyph keeps whatever
        // contours were appended before the failure.
        return _cache[gid] = path;
    }

    void AddGlyph(PathData path, int gid, in Matrix m, int depth)
    {
        if (gid < 0 || gid >= _numGlyphs || depth > MaxCompositeDepth) return;
        // gid+1 is always in range, because loca holds _numGlyphs+1 entries.
        int at = _loca[gid], end = _loca[gid + 1];
        // An empty glyph, such as the space, has no data at all.
        if (end - at < 10) return;
        // The 10-byte glyph header starts with a signed contour count followed by the bounding
        // box; a negative count marks a composite.
        int contours = (short)U16(_data, at);
        if (contours >= 0) AddSimple(path, at, contours, m);
        else AddComposite(path, at + 10, m, depth);
    }

    void AddSimple(PathData path, int at, int contours, in Matrix m)
    {
        var ends = new int[contours];
        for (int c = 0; c < contours; c++) ends[c] = U16(_data, at + 10 + 2 * c);
        // Point count is the last contour's end index plus one.
        int points = contours == 0 ? 0 : ends[^1] + 1;
        int p = at + 10 + 2 * contours;
        // Skips the instruction bytes together with their 16-bit length.
        p += 2 + U16(_data, p); // instructions

        var flags = new byte[points];
        for (int i = 0; i < points;)
        {
            byte f = _data[p++];
            flags[i++] = f;
            // A Repeat flag is followed by a count byte, so a flag with Repeat and count 3 fills
            // four points.
            if ((f & Repeat) != 0)
                for (int r = _data[p++]; r > 0 && i < points; r--) flags[i++] = f;
        }
        var xs = new double[points];
        var ys = new double[points];
        int v = 0;
        for (int i = 0; i < points; i++)
        {
            byte f = flags[i];
            // A short x is an unsigned byte whose sign comes from XSameOrPositive; a long x is a
            // signed 16-bit delta; SameOrPositive without Short repeats the previous x.
            if ((f & XShort) != 0) v += (f & XSameOrPositive) != 0 ? _data[p++] : -_data[p++];
            else if ((f & XSameOrPositive) == 0) { v += (short)U16(_data, p); p += 2; }
            xs[i] = v;
        }
        v = 0;
        for (int i = 0; i < points; i++)
        {
            byte f = flags[i];
            // The y coordinates follow all x coordinates and are decoded in the same way with the
            // Y flags.
            if ((f & YShort) != 0) v += (f & YSameOrPositive) != 0 ? _data[p++] : -_data[p++];
            else if ((f & YSameOrPositive) == 0) { v += (short)U16(_data, p); p += 2; }
            ys[i] = v;
        }

        var glyph = new PathData();
        int start = 0;
        foreach (int last in ends)
        {
            int n = last - start + 1;
            // Stops at an end index that does not move forward or that points past the point
            // arrays.
            if (n <= 0 || last >= points) break;
            var on = new bool[n];
            for (int i = 0; i < n; i++) on[i] = (flags[start + i] & OnCurve) != 0;
            PackFace.AddContour(glyph, xs[start..(last + 1)], ys[start..(last + 1)], on);
            start = last + 1;
        }
        // The glyph is built untransformed and then appended through m, which carries any
        // composite placement down from the parents.
        glyph.AppendTransformed(path, m);
    }

    void AddComposite(PathData path, int p, in Matrix m, int depth)
    {
        while (true)
        {
            // Each component record starts with its flags and glyph id, followed by two arguments
            // of either bytes or words.
            int flags = U16(_data, p), gid = U16(_data, p + 2);
            p += 4;
            double dx = 0, dy = 0;
            // Without ArgsAreXYValues, the arguments are point numbers; they are read past, and dx
            // and dy stay 0.
            if ((flags & ArgsAreWords) != 0)
            {
                if ((flags & ArgsAreXYValues) != 0) { dx = (short)U16(_data, p); dy = (short)U16(_data, p + 2); }
                p += 4;
            }
            else
            {
                if ((flags & ArgsAreXYValues) != 0) { dx = (sbyte)_data[p]; dy = (sbyte)_data[p + 1]; }
                p += 2;
            }
            // Point-matched components are placed without an offset.
            double a = 1, b = 0, c = 0, d = 1;
            // Scales are 2.14 fixed point: 0x4000 is 1.0 and 0xC000 is -1.0.
            if ((flags & HasScale) != 0) { a = d = F2Dot14(p); p += 2; }
            else if ((flags & HasXYScale) != 0) { a = F2Dot14(p); d = F2Dot14(p + 2); p += 4; }
            else if ((flags & HasTwoByTwo) != 0) { a = F2Dot14(p); b = F2Dot14(p + 2); c = F2Dot14(p + 4); d = F2Dot14(p + 6); p += 8; }

            // The component transform is composed with the parent matrix before recursing, and
            // depth+1 enforces MaxCompositeDepth.
            AddGlyph(path, gid, new Matrix(a, b, c, d, dx, dy).Multiply(m), depth + 1);
            if ((flags & MoreComponents) == 0) break;
        }
    }

    double F2Dot14(int at) => (short)U16(_data, at) / 16384.0;

    /// <summary>
    /// Reads big-endian; a read past the end throws ArgumentOutOfRangeException from AsSpan, which
    /// the callers' exception filters catch.
    /// </summary>
    static int U16(byte[] d, int at) => BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(at, 2));

    static uint U32(byte[] d, int at) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at, 4));

    /// <summary>The 258 standard Macintosh glyph names that post tables number from.</summary>
    static readonly string[] MacGlyphNames =
    [
        ".notdef", ".null", "nonmarkingreturn", "space", "exclam", "quotedbl", "numbersign", "dollar",
        "percent", "ampersand", "quotesingle", "parenleft", "parenright", "asterisk", "plus", "comma",
        "hyphen", "period", "slash", "zero", "one", "two", "three", "four",
        "five", "six", "seven", "eight", "nine", "colon", "semicolon", "less",
        "equal", "greater", "question", "at", "A", "B", "C", "D",
        "E", "F", "G", "H", "I", "J", "K", "L",
        "M", "N", "O", "P", "Q", "R", "S", "T",
        "U", "V", "W", "X", "Y", "Z", "bracketleft", "backslash",
        "bracketright", "asciicircum", "underscore", "grave", "a", "b", "c", "d",
        "e", "f", "g", "h", "i", "j", "k", "l",
        "m", "n", "o", "p", "q", "r", "s", "t",
        "u", "v", "w", "x", "y", "z", "braceleft", "bar",
        "braceright", "asciitilde", "Adieresis", "Aring", "Ccedilla", "Eacute", "Ntilde", "Odieresis",
        "Udieresis", "aacute", "agrave", "acircumflex", "adieresis", "atilde", "aring", "ccedilla",
        "eacute", "egrave", "ecircumflex", "edieresis", "iacute", "igrave", "icircumflex", "idieresis",
        "ntilde", "oacute", "ograve", "ocircumflex", "odieresis", "otilde", "uacute", "ugrave",
        "ucircumflex", "udieresis", "dagger", "degree", "cent", "sterling", "section", "bullet",
        "paragraph", "germandbls", "registered", "copyright", "trademark", "acute", "dieresis", "notequal",
        "AE", "Oslash", "infinity", "plusminus", "lessequal", "greaterequal", "yen", "mu",
        "partialdiff", "summation", "product", "pi", "integral", "ordfeminine", "ordmasculine", "Omega",
        "ae", "oslash", "questiondown", "exclamdown", "logicalnot", "radical", "florin", "approxequal",
        "Delta", "guillemotleft", "guillemotright", "ellipsis", "nonbreakingspace", "Agrave", "Atilde", "Otilde",
        "OE", "oe", "endash", "emdash", "quotedblleft", "quotedblright", "quoteleft", "quoteright",
        "divide", "lozenge", "ydieresis", "Ydieresis", "fraction", "currency", "guilsinglleft", "guilsinglright",
        "fi", "fl", "daggerdbl", "periodcentered", "quotesinglbase", "quotedblbase", "perthousand", "Acircumflex",
        "Ecircumflex", "Aacute", "Edieresis", "Egrave", "Iacute", "Icircumflex", "Idieresis", "Igrave",
        "Oacute", "Ocircumflex", "apple", "Ograve", "Uacute", "Ucircumflex", "Ugrave", "dotlessi",
        "circumflex", "tilde", "macron", "breve", "dotaccent", "ring", "cedilla", "hungarumlaut",
        "ogonek", "caron", "Lslash", "lslash", "Scaron", "scaron", "Zcaron", "zcaron",
        "brokenbar", "Eth", "eth", "Yacute", "yacute", "Thorn", "thorn", "minus",
        "multiply", "onesuperior", "twosuperior", "threesuperior", "onehalf", "onequarter", "threequarters", "franc",
        "Gbreve", "gbreve", "Idotaccent", "Scedilla", "scedilla", "Cacute", "cacute", "Ccaron",
        "ccaron", "dcroat",
    ];
}
