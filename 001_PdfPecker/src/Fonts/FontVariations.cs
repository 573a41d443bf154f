/*
 * Builds a static font at one point of a variable font's design space. Callers check CanInstance,
 * read the axes with ReadAxes, and turn user axis values into normalized coordinates with
 * Normalize. They then pass those coordinates, the same values and the axes to Instance. Instance
 * takes outlines and horizontal metrics from Cff2Instancer, or from GlyfInstance, which applies
 * gvar deltas to every glyph in one pass and computes boxes in a second. Around those results it
 * rewrites hmtx, head, hhea, OS/2 and GPOS, copies the remaining non-variation tables, and hands
 * the list to SfntBuilder.
 */
using System.Buffers.Binary;

namespace PdfPecker.Fonts;

/// <summary>
/// Variable fonts: the axes of <c>fvar</c>, user values normalized through <c>avar</c>, and a
/// static font made at one point of the design space - TrueType outlines moved by the
/// <c>gvar</c> deltas (untouched points interpolated, advances from the phantom points), or
/// CFF2 outlines through <see cref="Cff2Instancer"/>; GPOS values through the GDEF store.
/// </summary>
internal static class FontVariations
{
    // fvar header and axis record
    const int FvarAxesOffsetField = 4, FvarAxisCountField = 8, FvarAxisSizeField = 10, FvarHeaderLength = 16;
    /// <summary>
    /// An axis record starts with a four-byte tag, followed by min, default and max as 16.16 fixed
    /// values at these offsets. Records may be longer than 20 bytes; the extra bytes are skipped.
    /// </summary>
    const int AxisMinField = 4, AxisDefaultField = 8, AxisMaxField = 12, AxisRecordLength = 20;
    // avar header: version, reserved, axis count, then one segment map per axis
    const int AvarAxisCountField = 6, AvarMapsField = 8;
    // gvar header
    const int GvarAxisCountField = 4, GvarSharedOffsetField = 8, GvarGlyphCountField = 12,
        GvarFlagsField = 14, GvarDataOffsetField = 16, GvarOffsetsField = 20, GvarLongOffsets = 1;
    // GlyphVariationData and TupleVariationHeader flags
    const int SharedPointNumbers = 0x8000, TupleCountMask = 0x0FFF;
    /// <summary>
    /// The tuple index word of a tuple variation header keeps its flags in the top bits and a
    /// shared tuple index in the low twelve.
    /// </summary>
    const int EmbeddedPeakTuple = 0x8000, IntermediateRegion = 0x4000, PrivatePointNumbers = 0x2000, TupleIndexMask = 0x0FFF;
    /// <summary>
    /// In packed point numbers, each control byte starts a run of (low seven bits + 1) numbers,
    /// stored as bytes, or as words when the high bit is set.
    /// </summary>
    const int PointsAreWords = 0x80, PointRunCountMask = 0x7F;
    /// <summary>
    /// In packed deltas, each control byte starts a run of (low six bits + 1) values that are zero
    /// (with no data), words or signed bytes.
    /// </summary>
    const int DeltasAreZero = 0x80, DeltasAreWords = 0x40, DeltaRunCountMask = 0x3F;
    /// <summary>
    /// Four phantom points follow the outline points in gvar numbering; only the first two, origin
    /// and advance on x, are given positions here.
    /// </summary>
    const int PhantomPoints = 4;
    // glyf: simple glyph flags
    const byte OnCurve = 0x01, XShort = 0x02, YShort = 0x04, Repeat = 0x08, XSameOrPositive = 0x10, YSameOrPositive = 0x20;
    const byte KeptSimpleFlags = OnCurve | 0x40;   // on-curve and the overlap bit survive re-encoding
    // glyf: composite glyph flags
    const int ArgsAreWords = 0x0001, ArgsAreXY = 0x0002, HaveScale = 0x0008, MoreComponents = 0x0020,
        HaveXYScale = 0x0040, HaveTwoByTwo = 0x0080, HaveInstructions = 0x0100;
    /// <summary>
    /// The glyph header is the contour count plus the four box words, ten bytes in all.
    /// </summary>
    const int GlyphHeaderLength = 10;
    // head, hhea, OS/2 fields
    const int HeadXMinField = 36, HeadLocaFormatField = 50;
    const int HheaAdvanceMaxField = 10, HheaMetricCountField = 34;
    const int Os2WeightClassField = 4;
    /// <summary>
    /// Scale of an F2Dot14 value: 16384 stands for 1.0.
    /// </summary>
    const float F2Dot14 = 1 << 14;
    const uint Wght = 0x77676874;

    /// <summary>Tables that describe the variations, dropped from an instance.</summary>
    static readonly HashSet<string> VariationTables = ["fvar", "avar", "gvar", "cvar", "HVAR", "VVAR", "MVAR", "STAT", "DSIG"];

    /// <summary>True for a font with axes and outlines that can be instanced.</summary>
    public static bool CanInstance(FontProgram p) =>
        p.Table("fvar") is { Length: >= FvarHeaderLength }
        && (p.Table("CFF2") is not null || p.Table("glyf") is not null && p.Table("loca") is not null);

    /// <summary>The axes of <c>fvar</c>.</summary>
    public static VariationAxis[] ReadAxes(FontProgram p)
    {
        // The null-forgiving read relies on fvar existing, which CanInstance checks; the axis
        // array offset is relative to the table start.
        var (off, len) = p.Table("fvar")!.Value;
        int axes = off + p.U16(off + FvarAxesOffsetField);
        int count = p.U16(off + FvarAxisCountField), size = p.U16(off + FvarAxisSizeField);
        // The product is taken in long so a large count or record size cannot wrap past the bound
        // check. A record shorter than 20 bytes, or an array running past the table, is rejected.
        if (size < AxisRecordLength || axes + (long)count * size > off + len) throw new FormatException("Bad fvar table.");
        var result = new VariationAxis[count];
        for (int i = 0; i < count; i++)
        {
            int at = axes + i * size;
            result[i] = new VariationAxis(p.U32(at), Fixed(p, at + AxisMinField), Fixed(p, at + AxisDefaultField), Fixed(p, at + AxisMaxField));
        }
        return result;
    }

    /// <summary>
    /// 16.16 fixed: the raw word is reinterpreted as signed, so 0x00640000 reads as 100 and
    /// 0xFFFF0000 as -1.
    /// </summary>
    static float Fixed(FontProgram p, int at) => (int)p.U32(at) / 65536f;

    /// <summary>
    /// The normalized coordinate (-1 to 1) of each axis for the user values (axes not given
    /// stay at their default), mapped through <c>avar</c> when the font has one.
    /// </summary>
    public static float[] Normalize(FontProgram p, VariationAxis[] axes, IReadOnlyDictionary<uint, float> values)
    {
        var coords = new float[axes.Length];
        for (int i = 0; i < axes.Length; i++)
        {
            var axis = axes[i];
            // A given value is clamped into the axis range; a tag absent from values takes the
            // default, which normalizes to 0.
            float v = values.TryGetValue(axis.Tag, out var given) ? Math.Clamp(given, axis.Min, axis.Max) : axis.Default;
            // Below the default the value is scaled by the default-to-min span, above it by the
            // default-to-max span, giving -1..1. With min 100, default 400 and max 900, value 700
            // gives 300 / 500 = 0.6 and value 200 gives -200 / 300, about -0.667. A side with no
            // span maps to 0.
            coords[i] = v < axis.Default ? (axis.Default > axis.Min ? (v - axis.Default) / (axis.Default - axis.Min) : 0f)
                : v > axis.Default ? (axis.Max > axis.Default ? (v - axis.Default) / (axis.Max - axis.Default) : 0f)
                : 0f;
        }
        if (p.Table("avar") is { } avar && avar.Length >= AvarMapsField)
        {
            int end = avar.Offset + avar.Length;
            int at = avar.Offset + AvarMapsField;
            // Segment maps are read in axis order, and axes beyond the map count stored in avar
            // keep their unmapped coordinate.
            int count = Math.Min(p.U16(avar.Offset + AvarAxisCountField), axes.Length);
            for (int i = 0; i < count && at + 2 <= end; i++)
            {
                int pairs = p.U16(at);
                int map = at + 2;
                // Each map is a pair count followed by four bytes per pair, and the next map
                // starts right after it. A map that runs past the table end stops the mapping for
                // that axis and every later one.
                at = map + pairs * 4;
                if (at > end) break;
                coords[i] = MapSegments(p, map, pairs, coords[i]);
            }
        }
        // Coordinates are F2Dot14 values in the tables, so they are held at that precision.
        for (int i = 0; i < coords.Length; i++) coords[i] = MathF.Round(coords[i] * F2Dot14) / F2Dot14;
        // After the rounding above, 0.6 is held as round(9830.4) / 16384 = 9830 / 16384, just
        // under 0.6.
        return coords;
    }

    /// <summary>The piecewise-linear avar mapping of one coordinate.</summary>
    static float MapSegments(FontProgram p, int map, int pairs, float v)
    {
        // An empty map leaves the coordinate unchanged.
        if (pairs == 0) return v;
        // Pairs are (from, to) in F2Dot14 and are walked in stored order; a coordinate at or below
        // the first from maps to the first to.
        float previousFrom = p.S16(map) / F2Dot14, previousTo = p.S16(map + 2) / F2Dot14;
        if (v <= previousFrom) return previousTo;
        for (int k = 1; k < pairs; k++)
        {
            float from = p.S16(map + k * 4) / F2Dot14, to = p.S16(map + k * 4 + 2) / F2Dot14;
            // Between two pairs the coordinate is interpolated linearly, so pairs (0, 0) and (0.5,
            // 0.8) map 0.25 to 0.4. When two pairs share a from value, the later to is taken and
            // the division is never reached.
            if (v <= from)
                return from == previousFrom ? to : previousTo + (v - previousFrom) * (to - previousTo) / (from - previousFrom);
            previousFrom = from;
            previousTo = to;
        }
        // Past the last from, the last to is returned.
        return previousTo;
    }

    /// <summary>
    /// A static font (sfnt data) at the normalized <paramref name="coords"/>: outlines, advances
    /// and GPOS values moved, the variation tables dropped, and the OS/2 weight class set to a
    /// given <c>wght</c> value.
    /// </summary>
    public static byte[] Instance(FontProgram p, float[] coords, IReadOnlyDictionary<uint, float> values, VariationAxis[] axes)
    {
        int n = p.NumGlyphs;
        var tables = new List<(uint Tag, byte[] Data)>();
        bool cff2 = p.Table("CFF2") is not null;
        int[] advances;
        short[] lsbs;
        (int XMin, int YMin, int XMax, int YMax)? box = null;
        // For CFF2 fonts Cff2Instancer's result is stored under the CFF tag, and any of its
        // per-glyph boxes that exist are merged into the font box.
        if (cff2)
        {
            var result = Cff2Instancer.Instance(p, coords, p.PostScriptName ?? "Instance");
            tables.Add((FontProgram.Tag("CFF "), result.Cff));
            advances = result.Advances;
            lsbs = result.Lsbs;
            foreach (var b in result.Boxes)
                if (b is { } g) box = Union(box, (g.Xmin, g.Ymin, g.Xmax, g.Ymax));
        }
        else
        {
            // For TrueType fonts glyf and loca are rebuilt; Run must finish before the arrays and
            // the box are read.
            var glyphs = new GlyfInstance(p, coords);
            glyphs.Run();
            tables.Add((FontProgram.Tag("glyf"), glyphs.Glyf));
            tables.Add((FontProgram.Tag("loca"), glyphs.Loca));
            advances = glyphs.Advances;
            lsbs = glyphs.Lsbs;
            box = glyphs.Box;
        }

        var hmtx = new byte[n * 4];
        int advanceMax = 0;
        for (int g = 0; g < n; g++)
        {
            // Advances are clamped into the unsigned 16-bit range that hmtx stores, and the
            // largest clamped advance goes into hhea.
            int advance = Math.Clamp(advances[g], 0, ushort.MaxValue);
            advanceMax = Math.Max(advanceMax, advance);
            BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(g * 4), (ushort)advance);
            BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(g * 4 + 2), lsbs[g]);
        }
        tables.Add((FontProgram.Tag("hmtx"), hmtx));

        // head must exist, since Copy throws otherwise; the font box is written only when some
        // glyph had a box.
        var head = Copy(p, "head");
        if (box is { } all)
        {
            BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(HeadXMinField), Short(all.XMin));
            BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(HeadXMinField + 2), Short(all.YMin));
            BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(HeadXMinField + 4), Short(all.XMax));
            BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(HeadXMinField + 6), Short(all.YMax));
        }
        // The rebuilt loca always has long offsets.
        if (!cff2) BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(HeadLocaFormatField), 1);
        tables.Add((FontProgram.Tag("head"), head));

        var hhea = Copy(p, "hhea");
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(HheaAdvanceMaxField), (ushort)advanceMax);
        // The metric count equals the glyph count because every glyph was given a full four-byte
        // hmtx record above.
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(HheaMetricCountField), (ushort)n);
        tables.Add((FontProgram.Tag("hhea"), hhea));

        // OS/2 is copied even without a weight value. The weight class changes only when wght is
        // both given and an axis of the font; it is rounded and clamped to 1..1000, so 652.4 gives
        // 652.
        if (p.Table("OS/2") is { Length: >= Os2WeightClassField + 2 })
        {
            var os2 = Copy(p, "OS/2");
            if (values.TryGetValue(Wght, out var weight) && Array.Exists(axes, a => a.Tag == Wght))
                BinaryPrimitives.WriteUInt16BigEndian(os2.AsSpan(Os2WeightClassField), (ushort)Math.Clamp((int)MathF.Round(weight), 1, 1000));
            tables.Add((FontProgram.Tag("OS/2"), os2));
        }

        if (p.Table("GPOS") is not null)
        {
            var gpos = Copy(p, "GPOS");
            // GPOS values are resolved through the GDEF variation store at the same coordinates;
            // without a store, GPOS is copied unchanged.
            var store = VariationStore.FromGdef(p, coords);
            tables.Add((FontProgram.Tag("GPOS"), store == null ? gpos : GposVariations.Instance(gpos, store)));
        }

        // Every other table is carried over as it is.
        var done = new HashSet<uint>(tables.Select(t => t.Tag));
        // The set of already-built tags keeps a copy from adding a second head, hhea, hmtx and so
        // on. CFF2, glyf and loca are left out because their instanced form is already in the
        // list.
        foreach (var (tag, _, _) in p.Tables)
        {
            string name = TagName(tag);
            if (done.Contains(tag) || VariationTables.Contains(name) || name is "CFF2" or "glyf" or "loca") continue;
            tables.Add((tag, Copy(p, name)));
        }
        // The sfnt version passed depends on whether the outlines are CFF or TrueType.
        return SfntBuilder.Build(cff2 ? 0x4F54544Fu : 0x00010000u, tables);
    }

    /// <summary>
    /// The tag's four bytes as characters, high byte first.
    /// </summary>
    static string TagName(uint tag) => new([(char)(tag >> 24), (char)(tag >> 16 & 0xFF), (char)(tag >> 8 & 0xFF), (char)(tag & 0xFF)]);

    static byte[] Copy(FontProgram p, string tag)
    {
        var (off, len) = p.Table(tag) ?? throw new FormatException("The font has no " + tag + " table.");
        return p.Data.AsSpan(off, len).ToArray();
    }

    /// <summary>
    /// Clamps into the signed 16-bit range of the header and side-bearing fields, so an
    /// out-of-range value saturates instead of wrapping.
    /// </summary>
    static short Short(int v) => (short)Math.Clamp(v, short.MinValue, short.MaxValue);

    /// <summary>
    /// A null box acts as the empty box, so the first union simply returns b.
    /// </summary>
    static (int XMin, int YMin, int XMax, int YMax) Union((int XMin, int YMin, int XMax, int YMax)? a, (int XMin, int YMin, int XMax, int YMax) b) =>
        a is { } x ? (Math.Min(x.XMin, b.XMin), Math.Min(x.YMin, b.YMin), Math.Max(x.XMax, b.XMax), Math.Max(x.YMax, b.YMax)) : b;

    /// <summary>The scalar of one tuple variation at the coordinates (product of the per-axis tents).</summary>
    static float Scalar(float[] coords, ReadOnlySpan<float> peak, ReadOnlySpan<float> start, ReadOnlySpan<float> end, bool intermediate)
    {
        float scalar = 1f;
        for (int a = 0; a < peak.Length; a++)
        {
            float pk = peak[a];
            // A zero peak leaves the axis out of the product.
            if (pk == 0f) continue;
            // Axes beyond the coordinates count as 0, which zeroes any tuple that peaks on them.
            float v = a < coords.Length ? coords[a] : 0f;
            // Without an intermediate region, the tent runs from 0 to the peak on the peak's side.
            float s = intermediate ? start[a] : Math.Min(pk, 0f), e = intermediate ? end[a] : Math.Max(pk, 0f);
            if (v == pk) continue;
            // An off-peak coordinate at 0 or outside the region, or a region whose peak lies
            // outside start..end, contributes nothing to the glyph.
            if (v == 0f || v < s || v > e || s > pk || pk > e) return 0f;
            // The rising side is (v - s) / (pk - s) and the falling side is (e - v) / (e - pk).
            // Peak 1 at coordinate 0.6 gives 0.6; an intermediate region 0.2, 0.5, 1 at 0.8 gives
            // (1 - 0.8) / (1 - 0.5) = 0.4.
            scalar *= v < pk ? (pk == s ? 1f : (v - s) / (pk - s)) : (e == pk ? 1f : (e - v) / (e - pk));
        }
        return scalar;
    }

    /// <summary>The glyf, loca and metrics of a TrueType instance.</summary>
    sealed class GlyfInstance(FontProgram p, float[] coords)
    {
        readonly TableReader _r = new(p.Data);
        readonly int _n = p.NumGlyphs;
        /// <summary>
        /// One re-encoded glyph per index, filled by Glyph; Run later patches composite headers
        /// with their boxes.
        /// </summary>
        readonly byte[][] _glyphs = new byte[p.NumGlyphs][];
        /// <summary>
        /// Simple glyphs get their boxes from Simple and all glyphs get them in Run's second pass;
        /// glyphs without points stay null.
        /// </summary>
        readonly (int XMin, int YMin, int XMax, int YMax)?[] _boxes = new (int, int, int, int)?[p.NumGlyphs];
        /// <summary>
        /// Each composite's components as glyph, offset and 2x2 matrix, for Bounds to use; null for
        /// simple and empty glyphs.
        /// </summary>
        readonly List<(int Glyph, int Dx, int Dy, float[] Matrix)>?[] _components = new List<(int, int, int, float[])>?[p.NumGlyphs];
        int _glyf, _loca;
        bool _longLoca;
        /// <summary>
        /// _gvar below 0 means there is no usable gvar, and Deltas then returns zeros.
        /// </summary>
        int _gvar = -1, _gvarEnd, _axisCount, _sharedTuples, _gvarData;
        bool _gvarLongOffsets;

        /// <summary>
        /// The results are valid only after Run.
        /// </summary>
        public byte[] Glyf = [];
        public byte[] Loca = [];
        public int[] Advances = [];
        public short[] Lsbs = [];
        public (int XMin, int YMin, int XMax, int YMax)? Box;

        public void Run()
        {
            _glyf = p.Table("glyf")!.Value.Offset;
            var loca = p.Table("loca")!.Value;
            _loca = loca.Offset;
            var head = p.Table("head")!.Value.Offset;
            // A nonzero loca format in head means 32-bit offsets; otherwise each stored value is
            // half the byte offset.
            _longLoca = _r.U16(head + HeadLocaFormatField) != 0;
            // loca must hold n + 1 entries, so the last glyph has an end offset.
            if ((_n + 1L) * (_longLoca ? 4 : 2) > loca.Length) throw new FormatException("Short loca table.");
            if (p.Table("gvar") is { } gvar && gvar.Length >= GvarOffsetsField)
            {
                _gvar = gvar.Offset;
                _gvarEnd = gvar.Offset + gvar.Length;
                _axisCount = _r.U16(_gvar + GvarAxisCountField);
                _sharedTuples = _gvar + (int)_r.U32(_gvar + GvarSharedOffsetField);
                _gvarData = _gvar + (int)_r.U32(_gvar + GvarDataOffsetField);
                _gvarLongOffsets = (_r.U16(_gvar + GvarFlagsField) & GvarLongOffsets) != 0;
                // gvar is ignored when it covers fewer glyphs than the font or its axis count
                // differs from the coordinate count, and the glyphs keep their default outlines.
                if (_r.U16(_gvar + GvarGlyphCountField) < _n || _axisCount != coords.Length) _gvar = -1;
            }

            Advances = new int[_n];
            Lsbs = new short[_n];
            // Every glyph is instanced before any box is computed. A composite can name components
            // with higher indexes, and their boxes exist only after this pass.
            for (int g = 0; g < _n; g++) Glyph(g);
            for (int g = 0; g < _n; g++)
            {
                // The second pass computes each box, recursing through composites. Outlines were
                // shifted so the moved origin sits at x = 0, so the left side bearing is simply
                // the box's left edge; glyphs without a box keep 0.
                var b = Bounds(g, 0);
                _boxes[g] = b;
                if (b is { } box)
                {
                    Box = Union(Box, box);
                    Lsbs[g] = Short(box.XMin);
                    if (_components[g] != null)
                    {
                        // A composite's header box is written once its components are known.
                        BinaryPrimitives.WriteInt16BigEndian(_glyphs[g].AsSpan(2), Short(box.XMin));
                        BinaryPrimitives.WriteInt16BigEndian(_glyphs[g].AsSpan(4), Short(box.YMin));
                        BinaryPrimitives.WriteInt16BigEndian(_glyphs[g].AsSpan(6), Short(box.XMax));
                        BinaryPrimitives.WriteInt16BigEndian(_glyphs[g].AsSpan(8), Short(box.YMax));
                    }
                }
            }

            // The new loca always has four-byte offsets and n + 1 entries. Each glyph is padded to
            // a multiple of four bytes, and the last entry holds the total glyf length.
            Loca = new byte[(_n + 1) * 4];
            using var glyf = new MemoryStream();
            for (int g = 0; g < _n; g++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(Loca.AsSpan(g * 4), (uint)glyf.Length);
                glyf.Write(_glyphs[g]);
                if ((glyf.Length & 3) != 0) glyf.Write(new byte[4 - (glyf.Length & 3)]);
            }
            BinaryPrimitives.WriteUInt32BigEndian(Loca.AsSpan(_n * 4), (uint)glyf.Length);
            Glyf = glyf.ToArray();
        }

        (int XMin, int YMin, int XMax, int YMax)? Bounds(int g, int depth)
        {
            // Simple and empty glyphs return their stored box.
            if (_components[g] is not { } components) return _boxes[g];
            // Nesting deeper than 8 composite levels, which includes any cycle of composites,
            // yields no box.
            if (depth > 8) return null;
            (int XMin, int YMin, int XMax, int YMax)? box = null;
            foreach (var (glyph, dx, dy, m) in components)
            {
                // Out-of-range component indexes and components with no box are skipped.
                if ((uint)glyph >= (uint)_n || Bounds(glyph, depth + 1) is not { } b) continue;
                // The corners of the component's box through its transform, then moved.
                foreach (var (x, y) in new[] { (b.Item1, b.Item2), (b.Item3, b.Item2), (b.Item1, b.Item4), (b.Item3, b.Item4) })
                {
                    // The matrix is [m0, m1, m2, m3] as read by Matrix, so x' = m0*x + m2*y + dx
                    // and y' = m1*x + m3*y + dy. Point-matched components have a zero offset here.
                    int tx = (int)MathF.Round(m[0] * x + m[2] * y) + dx, ty = (int)MathF.Round(m[1] * x + m[3] * y) + dy;
                    box = Union(box, (tx, ty, tx, ty));
                }
            }
            return box;
        }

        (int Start, int End) Range(int g)
        {
            // Short loca stores half offsets, hence the doubling.
            long start = _longLoca ? _r.U32(_loca + g * 4) : _r.U16(_loca + g * 2) * 2L;
            long end = _longLoca ? _r.U32(_loca + g * 4 + 4) : _r.U16(_loca + g * 2 + 2) * 2L;
            // A reversed or out-of-file range reads as empty, so Glyph handles it like a glyph
            // without outline.
            if (end < start || _glyf + end > p.Data.Length) return (0, 0);
            return (_glyf + (int)start, _glyf + (int)end);
        }

        void Glyph(int g)
        {
            var (start, end) = Range(g);
            // origin below is xMin - lsb, the x position of the left phantom point in design
            // units.
            int advance = p.Advance(g), lsb = p.LeftSideBearing(g);
            if (end - start < GlyphHeaderLength)
            {
                // An empty glyph moves only its phantom points.
                var d = Deltas(g, new float[PhantomPoints], new float[PhantomPoints], null);
                Advances[g] = advance + (int)MathF.Round(d.X[1] - d.X[0]);
                _glyphs[g] = [];
                return;
            }
            // A non-negative contour count marks a simple glyph and a negative one a composite.
            int contours = _r.S16(start);
            int xMin = _r.S16(start + 2);
            if (contours >= 0) Simple(g, start, end, contours, xMin - lsb, advance);
            else Composite(g, start, end, xMin - lsb, advance);
        }

        void Simple(int g, int start, int end, int contours, int origin, int advance)
        {
            // After the header come the contour end points, the instruction length and bytes, the
            // flags, then the x and y coordinates.
            int at = start + GlyphHeaderLength;
            var ends = new int[contours];
            for (int c = 0; c < contours; c++) ends[c] = _r.U16(at + c * 2);
            at += contours * 2;
            // The point count is the last contour's end point plus one; zero contours give no
            // points.
            int points = contours == 0 ? 0 : ends[^1] + 1;
            int instructionLength = _r.U16(at);
            var instructions = p.Data.AsSpan(at + 2, instructionLength).ToArray();
            at += 2 + instructionLength;
            var flags = new byte[points];
            for (int k = 0; k < points;)
            {
                byte f = p.Data[at++];
                flags[k++] = f;
                // A Repeat flag is followed by a count of extra copies; copies past the point
                // count are not stored.
                if ((f & Repeat) != 0)
                    for (int r = p.Data[at++]; r > 0 && k < points; r--) flags[k++] = f;
            }
            var x = new float[points + PhantomPoints];
            var y = new float[points + PhantomPoints];
            int v = 0;
            for (int k = 0; k < points; k++)
            {
                byte f = flags[k];
                // x values are deltas from the previous point. XShort means one unsigned byte,
                // with XSameOrPositive giving its sign. Without XShort, XSameOrPositive means the
                // same value with no bytes, and neither flag means a signed word.
                if ((f & XShort) != 0) v += (f & XSameOrPositive) != 0 ? p.Data[at++] : -p.Data[at++];
                else if ((f & XSameOrPositive) == 0) { v += _r.S16(at); at += 2; }
                x[k] = v;
            }
            v = 0;
            for (int k = 0; k < points; k++)
            {
                byte f = flags[k];
                // y uses the same encoding with its own flag bits.
                if ((f & YShort) != 0) v += (f & YSameOrPositive) != 0 ? p.Data[at++] : -p.Data[at++];
                else if ((f & YSameOrPositive) == 0) { v += _r.S16(at); at += 2; }
                y[k] = v;
            }
            if (at > end) throw new FormatException("Damaged glyph.");
            // The two horizontal phantom points sit at the origin and at origin + advance; their y
            // values and both vertical phantom points stay 0.
            x[points] = origin;
            x[points + 1] = origin + advance;

            var d = Deltas(g, x, y, ends);
            // The moved left phantom point is the new origin.
            float shift = d.X[points];
            // The new advance is the distance between the moved phantom points. Origin 20, advance
            // 600 and deltas 5 and 35 give 620 + 35 - 20 - 5 = 630.
            Advances[g] = (int)MathF.Round(x[points + 1] + d.X[points + 1] - x[points] - shift);
            var outX = new int[points];
            var outY = new int[points];
            (int, int, int, int)? box = null;
            for (int k = 0; k < points; k++)
            {
                // Each point moves by its delta and is shifted so the moved origin lands at x = 0;
                // y needs no shift.
                outX[k] = (int)MathF.Round(x[k] + d.X[k] - shift - origin);
                outY[k] = (int)MathF.Round(y[k] + d.Y[k]);
                box = Union(box, (outX[k], outY[k], outX[k], outY[k]));
            }
            _boxes[g] = box;

            // Re-encoded with every coordinate a signed word: no short or repeated forms.
            using var o = new MemoryStream();
            // A glyph without points is written with a zero header box.
            var b = box ?? (0, 0, 0, 0);
            Write16(o, contours);
            Write16(o, b.Item1); Write16(o, b.Item2); Write16(o, b.Item3); Write16(o, b.Item4);
            foreach (var e in ends) Write16(o, e);
            Write16(o, instructions.Length);
            o.Write(instructions);
            // Clearing the short, same and repeat bits makes readers take each stored coordinate
            // as a signed word and gives one flag byte per point.
            for (int k = 0; k < points; k++) o.WriteByte((byte)(flags[k] & KeptSimpleFlags));
            // Coordinates are stored as differences from the previous point, starting from 0.
            for (int k = 0, last = 0; k < points; k++) { Write16(o, outX[k] - last); last = outX[k]; }
            for (int k = 0, last = 0; k < points; k++) { Write16(o, outY[k] - last); last = outY[k]; }
            _glyphs[g] = o.ToArray();
        }

        void Composite(int g, int start, int end, int origin, int advance)
        {
            var records = new List<(int Flags, int Glyph, int Arg1, int Arg2, int TransformStart, int TransformLength)>();
            int at = start + GlyphHeaderLength;
            int flags;
            // Records are read until one lacks MoreComponents. Arguments are signed offsets when
            // ArgsAreXY is set and unsigned point numbers otherwise, stored as words or bytes.
            do
            {
                flags = _r.U16(at);
                int glyph = _r.U16(at + 2);
                at += 4;
                int arg1, arg2;
                if ((flags & ArgsAreWords) != 0)
                {
                    arg1 = (flags & ArgsAreXY) != 0 ? _r.S16(at) : _r.U16(at);
                    arg2 = (flags & ArgsAreXY) != 0 ? _r.S16(at + 2) : _r.U16(at + 2);
                    at += 4;
                }
                else
                {
                    arg1 = (flags & ArgsAreXY) != 0 ? _r.S8(at) : p.Data[at];
                    arg2 = (flags & ArgsAreXY) != 0 ? _r.S8(at + 1) : p.Data[at + 1];
                    at += 2;
                }
                // A transform takes 2 bytes for one F2Dot14 scale, 4 for separate x and y scales,
                // or 8 for a 2x2 matrix.
                int transform = (flags & HaveScale) != 0 ? 2 : (flags & HaveXYScale) != 0 ? 4 : (flags & HaveTwoByTwo) != 0 ? 8 : 0;
                records.Add((flags, glyph, arg1, arg2, at, transform));
                at += transform;
                // A record that runs past the glyph's data marks a damaged glyph.
                if (at > end) throw new FormatException("Damaged glyph.");
            }
            while ((flags & MoreComponents) != 0);
            int instructionsStart = at;

            int count = records.Count;
            // Each component counts as one gvar point at its offset, and the phantom points
            // follow.
            var x = new float[count + PhantomPoints];
            var y = new float[count + PhantomPoints];
            for (int k = 0; k < count; k++)
            {
                x[k] = records[k].Arg1;
                y[k] = records[k].Arg2;
            }
            x[count] = origin;
            x[count + 1] = origin + advance;
            // Point-matched components still take a point number here, but their deltas are not
            // used below.
            var d = Deltas(g, x, y, null);
            float shift = d.X[count];
            // The advance is computed as in Simple, as the distance between the moved phantom
            // points.
            Advances[g] = (int)MathF.Round(x[count + 1] + d.X[count + 1] - x[count] - shift);

            using var o = new MemoryStream();
            // A contour count of -1 marks a composite.
            Write16(o, -1);
            o.Write(new byte[8]);   // the box, written once the components are known
            var components = new List<(int, int, int, float[])>(count);
            for (int k = 0; k < count; k++)
            {
                var (f, glyph, arg1, arg2, transformStart, transformLength) = records[k];
                var matrix = Matrix(transformStart, f);
                if ((f & ArgsAreXY) != 0)
                {
                    // Offsets move with their deltas and are written as words.
                    int dx = (int)MathF.Round(arg1 + d.X[k] - shift - origin), dy = (int)MathF.Round(arg2 + d.Y[k]);
                    // ArgsAreWords is forced on because moved offsets may not fit in bytes. The
                    // offset is shifted like outline points so the moved origin stays at x = 0.
                    Write16(o, f | ArgsAreWords);
                    Write16(o, glyph);
                    Write16(o, dx);
                    Write16(o, dy);
                    components.Add((glyph, dx, dy, matrix));
                }
                else
                {
                    // Point-matched components keep their point numbers.
                    Write16(o, f);
                    Write16(o, glyph);
                    if ((f & ArgsAreWords) != 0) { Write16(o, arg1); Write16(o, arg2); }
                    else { o.WriteByte((byte)arg1); o.WriteByte((byte)arg2); }
                    components.Add((glyph, 0, 0, matrix));
                }
                // Transform bytes are copied unchanged, since deltas apply only to offsets.
                o.Write(p.Data.AsSpan(transformStart, transformLength));
            }
            // Instructions follow only when the last record carries HaveInstructions, and their
            // length is clamped to the bytes left in the glyph.
            if ((records[^1].Flags & HaveInstructions) != 0 && instructionsStart + 2 <= end)
            {
                int length = Math.Min(_r.U16(instructionsStart), end - instructionsStart - 2);
                Write16(o, length);
                o.Write(p.Data.AsSpan(instructionsStart + 2, length));
            }
            // Stored so that Run's second pass can compute the box and patch it into the header.
            _components[g] = components;
            _glyphs[g] = o.ToArray();
        }

        float[] Matrix(int at, int flags)
        {
            // The F2Dot14 values come back as [m0, m1, m2, m3]. A lone scale fills both diagonal
            // entries, and no transform gives the identity.
            if ((flags & HaveScale) != 0) { float s = _r.S16(at) / F2Dot14; return [s, 0, 0, s]; }
            if ((flags & HaveXYScale) != 0) return [_r.S16(at) / F2Dot14, 0, 0, _r.S16(at + 2) / F2Dot14];
            if ((flags & HaveTwoByTwo) != 0)
                return [_r.S16(at) / F2Dot14, _r.S16(at + 2) / F2Dot14, _r.S16(at + 4) / F2Dot14, _r.S16(at + 6) / F2Dot14];
            return [1, 0, 0, 1];
        }

        static void Write16(MemoryStream o, int v)
        {
            // Writes the low 16 bits high byte first; negative values come out in two's
            // complement, so -1 is FF FF.
            o.WriteByte((byte)(v >> 8));
            o.WriteByte((byte)v);
        }

        /// <summary>
        /// The summed gvar deltas of the glyph's points (outline points, then the four phantom
        /// points) at the coordinates. Where a tuple moves only some points, the untouched points
        /// of each contour (<paramref name="ends"/>) are interpolated from their touched
        /// neighbours; without contours, untouched points do not move.
        /// </summary>
        (float[] X, float[] Y) Deltas(int g, float[] x, float[] y, int[]? ends)
        {
            int count = x.Length;
            var dx = new float[count];
            var dy = new float[count];
            if (_gvar < 0) return (dx, dy);
            // Start of this glyph's variation data and of the next glyph's, doubled in the short
            // form, relative to the data area.
            long start = _gvarLongOffsets ? _r.U32(_gvar + GvarOffsetsField + g * 4) : _r.U16(_gvar + GvarOffsetsField + g * 2) * 2L;
            long end = _gvarLongOffsets ? _r.U32(_gvar + GvarOffsetsField + g * 4 + 4) : _r.U16(_gvar + GvarOffsetsField + g * 2 + 2) * 2L;
            // No data for the glyph, or data past the end of gvar, leaves every delta at zero.
            if (end <= start || _gvarData + end > _gvarEnd) return (dx, dy);
            int data = _gvarData + (int)start;
            // The top bit of the tuple count says shared point numbers open the serialized data.
            // The second word gives that data's offset from the glyph's record, and reading the
            // shared points moves serialized past them.
            int tupleCount = _r.U16(data);
            int serialized = data + _r.U16(data + 2);
            int header = data + 4;
            int[]? shared = null;
            if ((tupleCount & SharedPointNumbers) != 0) shared = Points(ref serialized, count);

            var peak = new float[_axisCount];
            var from = new float[_axisCount];
            var to = new float[_axisCount];
            var tx = new float[count];
            var ty = new float[count];
            // Each header is a data size and a tuple index, then an embedded peak if flagged or
            // else a shared tuple looked up by index. Start and end tuples follow for an
            // intermediate region.
            for (int t = 0; t < (tupleCount & TupleCountMask); t++)
            {
                int size = _r.U16(header);
                int index = _r.U16(header + 2);
                header += 4;
                if ((index & EmbeddedPeakTuple) != 0)
                {
                    for (int a = 0; a < _axisCount; a++) peak[a] = _r.S16(header + a * 2) / F2Dot14;
                    header += _axisCount * 2;
                }
                else
                    for (int a = 0; a < _axisCount; a++) peak[a] = _r.S16(_sharedTuples + ((index & TupleIndexMask) * _axisCount + a) * 2) / F2Dot14;
                bool intermediate = (index & IntermediateRegion) != 0;
                if (intermediate)
                {
                    for (int a = 0; a < _axisCount; a++) from[a] = _r.S16(header + a * 2) / F2Dot14;
                    for (int a = 0; a < _axisCount; a++) to[a] = _r.S16(header + (_axisCount + a) * 2) / F2Dot14;
                    header += _axisCount * 4;
                }
                // serialized always advances by size, so a skipped tuple still steps past its
                // data.
                int next = serialized + size;
                float scalar = Scalar(coords, peak, from, to, intermediate);
                // Tuples whose region excludes the coordinates are skipped without decoding.
                if (scalar == 0f) { serialized = next; continue; }

                int at = serialized;
                int[]? points = (index & PrivatePointNumbers) != 0 ? Points(ref at, count) : shared;
                // Without point numbers the tuple covers every point, and all x deltas come before
                // the y deltas.
                int moved = points?.Length ?? count;
                var xs = PackedDeltas(ref at, moved);
                var ys = PackedDeltas(ref at, moved);
                serialized = next;

                if (points == null)
                {
                    // Every point has its own delta here, so nothing is interpolated.
                    for (int k = 0; k < count; k++) { dx[k] += xs[k] * scalar; dy[k] += ys[k] * scalar; }
                    continue;
                }
                // tx and ty are reused for each tuple and cleared so one tuple's values do not
                // leak into the next.
                Array.Clear(tx);
                Array.Clear(ty);
                var touched = new bool[count];
                for (int k = 0; k < points.Length; k++)
                {
                    int point = points[k];
                    // Point numbers past this glyph's points are ignored.
                    if ((uint)point >= (uint)count) continue;
                    tx[point] += xs[k];
                    ty[point] += ys[k];
                    touched[point] = true;
                }
                // Interpolation works on this tuple's unscaled deltas and the original positions;
                // the scalar is applied afterwards.
                if (ends != null) Interpolate(x, y, tx, ty, touched, ends);
                for (int k = 0; k < count; k++) { dx[k] += tx[k] * scalar; dy[k] += ty[k] * scalar; }
            }
            return (dx, dy);
        }

        /// <summary>Packed point numbers; null means every point.</summary>
        int[]? Points(ref int at, int count)
        {
            // A first byte of 0 means all points; with its high bit set, the count takes fifteen
            // bits from two bytes.
            int n = p.Data[at++];
            if (n == 0) return null;
            if ((n & 0x80) != 0) n = (n & 0x7F) << 8 | p.Data[at++];
            var points = new int[n];
            int k = 0, point = 0;
            while (k < n)
            {
                int control = p.Data[at++];
                int run = (control & PointRunCountMask) + 1;
                for (int r = 0; r < run && k < n; r++)
                {
                    // Numbers are stored as increments: count 3 with control 0x02 and bytes 1, 2,
                    // 3 gives points 1, 3, 6.
                    if ((control & PointsAreWords) != 0) { point += _r.U16(at); at += 2; }
                    else point += p.Data[at++];
                    points[k++] = point;
                }
            }
            return points;
        }

        float[] PackedDeltas(ref int at, int count)
        {
            var deltas = new float[count];
            int k = 0;
            while (k < count)
            {
                int control = p.Data[at++];
                int run = (control & DeltaRunCountMask) + 1;
                for (int r = 0; r < run && k < count; r++)
                {
                    // Zero runs consume no data bytes, so control 0x81 gives two zeros; control
                    // 0x01 followed by bytes 0x05 and 0xFB gives 5 and -5.
                    if ((control & DeltasAreZero) != 0) deltas[k++] = 0;
                    else if ((control & DeltasAreWords) != 0) { deltas[k++] = _r.S16(at); at += 2; }
                    else deltas[k++] = _r.S8(at++);
                }
            }
            return deltas;
        }

        /// <summary>
        /// Interpolation of untouched points: in each contour, a point between two touched
        /// points (going round) gets, per coordinate, the delta of the nearer one when outside
        /// their range, else the linear blend; a contour with no touched point does not move.
        /// </summary>
        static void Interpolate(float[] x, float[] y, float[] dx, float[] dy, bool[] touched, int[] ends)
        {
            int first = 0;
            foreach (int last in ends)
            {
                // A contour end beyond the point arrays stops the pass.
                if (last >= touched.Length) break;
                int firstTouched = -1;
                for (int k = first; k <= last; k++)
                    if (touched[k]) { firstTouched = k; break; }
                if (firstTouched >= 0)
                {
                    int previous = firstTouched;
                    int length = last - first + 1;
                    for (int step = 1; step <= length; step++)
                    {
                        // The walk goes once round the contour from its first touched point, and
                        // each touched point fills the gap back to the previous one. With a single
                        // touched point the walk returns to it, and every other point gets that
                        // point's delta.
                        int k = first + (firstTouched - first + step) % length;
                        if (!touched[k]) continue;
                        // Points strictly between previous and k (going round) are untouched.
                        for (int m = first + (previous - first + 1) % length; m != k; m = first + (m - first + 1) % length)
                        {
                            dx[m] = Blend(x[m], x[previous], x[k], dx[previous], dx[k]);
                            dy[m] = Blend(y[m], y[previous], y[k], dy[previous], dy[k]);
                        }
                        previous = k;
                    }
                }
                first = last + 1;
            }
        }

        static float Blend(float v, float v1, float v2, float d1, float d2)
        {
            // When both reference positions are equal, the shared delta is kept if the two deltas
            // agree, else the point gets none.
            if (v1 == v2) return d1 == d2 ? d1 : 0f;
            if (v1 > v2) { (v1, v2) = (v2, v1); (d1, d2) = (d2, d1); }
            if (v <= v1) return d1;
            if (v >= v2) return d2;
            // References at 100 and 200 with deltas 10 and 30 give 20 at 150 and 10 at 50.
            return d1 + (v - v1) * (d2 - d1) / (v2 - v1);
        }
    }
}
