using System;
using System.Collections.Generic;

namespace PdfPecker.Fonts;

/// <summary>Reads a font's OpenType colour glyphs -- <c>COLR</c> versions 0 and 1 with the default <c>CPAL</c> palette -- into paint trees; tables that do not parse give none.</summary>
internal sealed class ColorGlyphs
{
    // ─── ColrHeader ───  https://learn.microsoft.com/typography/opentype/spec/colr#colr-header
    private const int ColrV0HeaderLength = 14;
    private const int ColrV1HeaderLength = 34;
    private const int NumBaseGlyphRecordsField = 2;
    private const int BaseGlyphRecordsField = 4;
    private const int LayerRecordsField = 8;
    private const int NumLayerRecordsField = 12;
    private const int BaseGlyphListField = 14;
    private const int LayerListField = 18;
    private const int ClipListField = 22;
    private const int VarIndexMapField = 26;
    private const int VariationStoreField = 30;

    // ─── Records ───
    private const int BaseGlyphRecordLength = 6;
    private const int LayerRecordLength = 4;
    private const int BaseGlyphPaintRecordLength = 6;
    private const int ClipRecordLength = 7;

    // ─── CPALHeader ───  https://learn.microsoft.com/typography/opentype/spec/cpal#palette-table-header-version-0
    private const int CpalHeaderLength = 12;
    private const int PaletteEntriesField = 2;
    private const int NumPalettesField = 4;
    private const int NumColorRecordsField = 6;
    private const int ColorRecordsField = 8;
    private const int FirstPaletteIndexField = 12;

    /// <summary>The palette index a colour asks for its own colour instead.</summary>
    public const int ForegroundIndex = 0xFFFF;

    /// <summary>The deepest paint nesting read.</summary>
    private const int MaxDepth = 64;

    /// <summary>The most paints one tree may refer to, through sharing as much as cycles.</summary>
    private const int MaxPaints = 50_000;

    /// <summary>The most paints a scan for the foreground colour will follow, so a font shipping millions of colour glyphs cannot stall on one that never uses it -- past it, it is assumed to.</summary>
    private const int MaxScannedPaints = 1_000_000;
    private const float F2Dot14 = 1f / (1 << 14);

    /// <summary>A <c>Fixed</c> is a 16.16 number.</summary>
    private const float Fixed = 1f / (1 << 16);

    /// <summary>The variation index base of a value without variation.</summary>
    private const uint NoVariation = 0xFFFF_FFFF;

    private readonly byte[] _d;
    private readonly TableReader _r;
    private readonly int _colr, _end;
    private readonly int _baseRecords, _numBaseRecords;
    private readonly int _layerRecords, _numLayerRecords;
    private readonly int _baseGlyphList;
    private readonly int _layerList;
    private readonly int _clipList;
    private readonly int _varIndexMap;
    private readonly VariationStore? _store;
    private readonly uint[] _palette;
    private readonly object _lock = new();
    private bool? _usesForeground;

    private ColorGlyphs(FontProgram p, (int Offset, int Length) colr, (int Offset, int Length) cpal)
    {
        _d = p.Data;
        _r = new TableReader(_d);
        _colr = colr.Offset;
        _end = colr.Offset + colr.Length;
        Need(_colr, ColrV0HeaderLength);
        var version = _r.U16(_colr);
        _numBaseRecords = _r.U16(_colr + NumBaseGlyphRecordsField);
        // An offset of zero means the table is absent and stays zero; any other offset must land
        // strictly inside COLR or the whole load fails.
        _baseRecords = Sub(_colr, _r.U32(_colr + BaseGlyphRecordsField));
        _layerRecords = Sub(_colr, _r.U32(_colr + LayerRecordsField));
        _numLayerRecords = _r.U16(_colr + NumLayerRecordsField);
        // Record arrays are bounds-checked once here, so the binary searches and layer loops below
        // can index them without further checks.
        if (_numBaseRecords > 0) Need(_baseRecords, _numBaseRecords * BaseGlyphRecordLength);
        if (_numLayerRecords > 0) Need(_layerRecords, _numLayerRecords * LayerRecordLength);
        // A version-1 header that is too short for its extra fields is read as version 0, and the
        // version-1 lists all stay zero.
        if (version >= 1 && colr.Length >= ColrV1HeaderLength)
        {
            _baseGlyphList = Sub(_colr, _r.U32(_colr + BaseGlyphListField));
            _layerList = Sub(_colr, _r.U32(_colr + LayerListField));
            _clipList = Sub(_colr, _r.U32(_colr + ClipListField));
            _varIndexMap = Sub(_colr, _r.U32(_colr + VarIndexMapField));
            var store = Sub(_colr, _r.U32(_colr + VariationStoreField));
            // The counts are widened to long before multiplying, so a count near 2^32 cannot
            // overflow the check and slip past it.
            if (_baseGlyphList != 0) Need(_baseGlyphList, 4L + (long)_r.U32(_baseGlyphList) * BaseGlyphPaintRecordLength);
            if (_layerList != 0) Need(_layerList, 4L + (long)_r.U32(_layerList) * 4);
            // The clip list starts with a one-byte format ahead of its 32-bit count, hence the
            // count at +1 and the records at +5.
            if (_clipList != 0) Need(_clipList, 5L + (long)_r.U32(_clipList + 1) * ClipRecordLength);
            // Deltas are only applied when the font has instance coordinates; otherwise _store
            // stays null and every Delta is zero.
            if (store != 0 && p.InstanceCoordinates is { } coordinates)
                _store = new VariationStore(_d, store, _end, coordinates);
        }
        _palette = ReadPalette(cpal);
    }

    /// <summary>Reads the colour tables, or says there are none -- a monochrome font, or tables that do not parse.</summary>
    public static ColorGlyphs? Load(FontProgram p)
    {
        // Both tables must be present, because a COLR without a CPAL has no colours to resolve.
        if (p.Table("COLR") is not { } colr || p.Table("CPAL") is not { } cpal) return null;
        try
        {
            var glyphs = new ColorGlyphs(p, colr, cpal);
            // A font whose tables parse but list no coloured glyph in either version counts as
            // monochrome.
            return glyphs._numBaseRecords > 0 || glyphs._baseGlyphList != 0 && glyphs._r.U32(glyphs._baseGlyphList) > 0 ? glyphs : null;
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException) { return null; }
    }

    /// <summary>Whether a glyph is coloured.</summary>
    public bool Has(int gid)
    {
        // The version-1 paint list is asked first, so a glyph listed in both versions is drawn
        // from its version-1 paint.
        try { return BasePaint(gid) != 0 || BaseRecord(gid) != 0; }
        catch (FormatException) { return true; } // a malformed table claims the glyph so it is drawn as a box
    }

    /// <summary>Whether any glyph's paint refers to the foreground colour.</summary>
    public bool UsesForeground
    {
        get
        {
            // The scan runs once under the lock; later callers get the cached answer, including a
            // true that came from a failed parse.
            lock (_lock) return _usesForeground ??= ScanForeground();
        }
    }

    /// <summary>The paint tree of a glyph, or null where the colour tables are broken.</summary>
    public ColorPaint? Paint(int gid) => Paint(gid, out _);

    /// <summary>The paint tree of a glyph together with how many paints it read, so a cache can weigh what it keeps.</summary>
    public ColorPaint? Paint(int gid, out int read)
    {
        // The budget covers every paint read in this glyph's tree, so a paint shared many times is
        // charged each time it is reached.
        var budget = MaxPaints;
        try
        {
            var paints = new List<int>();
            var paint = Glyph(gid, paints, 0, ref budget);
            // A tree that reads 120 paints leaves 49,880 of the budget, giving read = 120.
            read = MaxPaints - budget;
            return paint;
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
        {
            // The cost already spent, so one glyph whose tables break on the way never resets what the others cost.
            read = Math.Clamp(MaxPaints - budget, 1, MaxPaints);
            return null;
        }
    }

    /// <summary>The paint tree of a glyph, or null for a glyph without colour.</summary>
    private ColorPaint? Glyph(int gid, List<int> stack, int depth, ref int budget)
    {
        // Only the glyphs currently being expanded are on the stack, so a glyph reused side by
        // side is allowed but one that contains itself is refused.
        if (stack.Contains(gid)) throw new FormatException("A cycle of colour glyphs.");
        stack.Add(gid);
        ColorPaint? paint;
        if (BasePaint(gid) is var base1 && base1 != 0) paint = Read(base1, stack, depth, ref budget);
        else if (BaseRecord(gid) is var record && record != 0)
        {
            var first = _r.U16(record + 2);
            var count = _r.U16(record + 4);
            // first + count is computed in int from two 16-bit values, so it cannot overflow; the
            // limit is the record count checked in the constructor.
            if (first + count > _numLayerRecords) throw new FormatException("Bad COLR layer range.");
            var layers = new ColorPaint[count];
            for (var n = 0; n < count; n++)
            {
                var layer = _layerRecords + (first + n) * LayerRecordLength;
                // Each version-0 layer yields a clip and a solid, so it is charged two paints.
                Spend(ref budget, 2);
                // Version-0 layers are always fully opaque, so alpha is 1 and only the palette
                // entry's own alpha applies.
                layers[n] = new ColorGlyphClip(_r.U16(layer), Solid(_r.U16(layer + 2), 1));
            }
            paint = new ColorLayers(layers);
        }
        else paint = null;
        // The glyph is popped only on success; on a throw the whole stack is discarded by the
        // caller.
        stack.RemoveAt(stack.Count - 1);
        // The clip box wraps the finished paint, so it bounds the whole tree, including any nested
        // colour glyphs.
        return paint is not null && ClipBox(gid) is var box && box is { } bounds ? new ColorClipBox(bounds.XMin, bounds.YMin, bounds.XMax, bounds.YMax, paint) : paint;
    }

    // ─── Paints ───

    /// <summary>Reads one paint.</summary>
    private ColorPaint Read(int p, List<int> stack, int depth, ref int budget)
    {
        // Depth counts paint nesting, separate from the budget, so a narrow but very deep chain
        // fails here before it can exhaust the call stack.
        if (depth > MaxDepth) throw new FormatException("COLR paints nested too deep.");
        Spend(ref budget, 1);
        Need(p, 1);
        var format = _d[p];
        // Formats 16 to 31 are the eight scale, rotate and skew kinds, each as a plain and a
        // variable pair.
        if (format >= 16 && format <= 31) return ReadScaleRotateSkew(p, format, stack, depth, ref budget);
        switch (format)
        {
            case 1: // ColrLayers
                Need(p, 6);
                var count = _d[p + 1];
                long first = _r.U32(p + 2);
                // first is a long and the count is one byte, so first + count cannot overflow
                // before it is compared.
                if (_layerList == 0 || first + count > _r.U32(_layerList)) throw new FormatException("Bad COLR layer range.");
                var paints = new ColorPaint[count];
                // Each layer offset is relative to the start of the layer list, not to this paint.
                for (var n = 0; n < count; n++) paints[n] = Read(Sub(_layerList, _r.U32(_layerList + 4 + (int)(first + n) * 4)), stack, depth + 1, ref budget);
                return new ColorLayers(paints);
            case 2: // PaintSolid / VarSolid
            case 3:
                Need(p, format == 2 ? 5 : 9);
                // Alpha is an F2Dot14, so a raw 16384 gives 1.0 and 8192 gives 0.5; its delta is
                // scaled the same way.
                return Solid(_r.U16(p + 1), _r.S16(p + 3) * F2Dot14 + Delta(format == 3 ? _r.U32(p + 5) : NoVariation, 0) * F2Dot14);
            case 4: // PaintLinearGradient / PaintVarLinearGradient
            case 5:
            {
                Need(p, format == 4 ? 16 : 20);
                var @var = format == 5 ? _r.U32(p + 16) : NoVariation;
                var g = new ColorGradient { Kind = ColorGradientKind.Linear };
                // The colour line offset is a 24-bit value relative to this paint.
                ReadColorLine(Sub24(p, p + 1), format == 5, g);
                g.X0 = Coord(p + 4, @var, 0); g.Y0 = Coord(p + 6, @var, 1);
                g.X1 = Coord(p + 8, @var, 2); g.Y1 = Coord(p + 10, @var, 3);
                g.X2 = Coord(p + 12, @var, 4); g.Y2 = Coord(p + 14, @var, 5);
                return g;
            }
            case 6: // PaintRadialGradient / PaintVarRadialGradient
            case 7:
            {
                Need(p, format == 6 ? 16 : 20);
                var @var = format == 7 ? _r.U32(p + 16) : NoVariation;
                var g = new ColorGradient { Kind = ColorGradientKind.Radial };
                ReadColorLine(Sub24(p, p + 1), format == 7, g);
                // Radii are unsigned 16-bit values, while the centres are signed.
                g.X0 = Coord(p + 4, @var, 0); g.Y0 = Coord(p + 6, @var, 1); g.R0 = _r.U16(p + 8) + Delta(@var, 2);
                g.X1 = Coord(p + 10, @var, 3); g.Y1 = Coord(p + 12, @var, 4); g.R1 = _r.U16(p + 14) + Delta(@var, 5);
                return g;
            }
            case 8: // PaintSweepGradient / PaintVarSweepGradient
            case 9:
            {
                Need(p, format == 8 ? 12 : 16);
                var @var = format == 9 ? _r.U32(p + 12) : NoVariation;
                var g = new ColorGradient { Kind = ColorGradientKind.Sweep };
                ReadColorLine(Sub24(p, p + 1), format == 9, g);
                g.X0 = Coord(p + 4, @var, 0); g.Y0 = Coord(p + 6, @var, 1);
                // Angles are stored in half-turns biased by one: a raw 0 gives (0 + 1) * 180 = 180
                // degrees, and -8192 (that is -0.5) gives 90 degrees.
                g.StartAngle = ((_r.S16(p + 8) + Delta(@var, 2)) * F2Dot14 + 1) * 180;
                g.EndAngle = ((_r.S16(p + 10) + Delta(@var, 3)) * F2Dot14 + 1) * 180;
                return g;
            }
            case 10: // PaintGlyph
                Need(p, 6);
                return new ColorGlyphClip(_r.U16(p + 4), Read(Sub24(p, p + 1), stack, depth + 1, ref budget));
            case 11: // PaintColrGlyph
                Need(p, 3);
                // A nested glyph without colour still yields a paint, an empty one, so the parent
                // tree keeps its shape.
                return Glyph(_r.U16(p + 1), stack, depth + 1, ref budget) ?? new ColorLayers([]);
            case 12: // PaintTransform / PaintVarTransform
            case 13:
                Need(p, 7);
                var m = Sub24(p, p + 4);
                // The matrix is a separate table of six 16.16 values, 24 bytes, with 4 more bytes
                // for a variation base.
                Need(m, format == 12 ? 24 : 28);
                var vm = format == 13 ? _r.U32(m + 24) : NoVariation;
                // Each matrix element is read as a signed 16.16 value and takes its own delta
                // index, 0 to 5.
                float F(int n) => ((int)_r.U32(m + n * 4) + Delta(vm, n)) * Fixed;
                return new ColorTransform(new(F(0), F(1), F(2), F(3), F(4), F(5)), Read(Sub24(p, p + 1), stack, depth + 1, ref budget));
            case 14: // PaintTranslate / PaintVarTranslate
            case 15:
                Need(p, format == 14 ? 8 : 12);
                var t = format == 15 ? _r.U32(p + 8) : NoVariation;
                return new ColorTransform(PdfPecker.Svg.Matrix.Translate(Coord(p + 4, t, 0), Coord(p + 6, t, 1)), Read(Sub24(p, p + 1), stack, depth + 1, ref budget));
            case 32: // PaintComposite
            {
                Need(p, 8);
                var source = Read(Sub24(p, p + 1), stack, depth + 1, ref budget);
                var backdrop = Read(Sub24(p, p + 5), stack, depth + 1, ref budget);
                // The mode byte is passed through unchecked, so a renderer may see values above
                // Plus.
                return new ColorComposite(_d[p + 4], source, backdrop);
            }
            default: // a paint format the spec does not know -- drawn as nothing rather than refused
                return new ColorLayers([]);
        }
    }

    /// <summary>Reads one of the scale, rotate and skew paints.</summary>
    private ColorTransform ReadScaleRotateSkew(int p, int format, List<int> stack, int depth, ref int budget)
    {
        var variable = (format & 1) == 1;
        // Plain and variable formats share a kind: formats 16 and 17 are kind 0, 30 and 31 are
        // kind 7.
        var kind = (format - 16) / 2;
        // Scale and skew take two values, uniform scale and rotate one.
        var axes = kind switch { 0 or 1 => 2, 2 or 3 => 1, 4 or 5 => 1, _ => 2 };
        var pivot = kind is 1 or 3 or 5 or 7;
        // Example: format 21, a uniform scale around a centre, is 4 + 1*2 + 4 = 10 bytes, plus 4
        // more for a variable format.
        var length = 4 + axes * 2 + (pivot ? 4 : 0);
        // ScaleAroundCenter, RotateAroundCenter and SkewAroundCenter name a pivot the scale and rotation and skew are about.
        Need(p, length + (variable ? 4 : 0));
        var @var = variable ? _r.U32(p + length) : NoVariation;
        // Scale values are F2Dot14 multipliers; rotate and skew values are half-turns, hence the
        // multiplication by 180 or π.
        float Value(int n) => (_r.S16(p + 4 + n * 2) + Delta(@var, n)) * F2Dot14;
        var matrix = kind switch
        {
            0 or 1 => PdfPecker.Svg.Matrix.Scale(Value(0), Value(1)),
            2 or 3 => PdfPecker.Svg.Matrix.Scale(Value(0), Value(0)),
            4 or 5 => PdfPecker.Svg.Matrix.Rotate(Value(0) * 180),
            _ => new PdfPecker.Svg.Matrix(1, MathF.Tan(Value(1) * MathF.PI), -MathF.Tan(Value(0) * MathF.PI), 1, 0, 0),
        };
        if (pivot)
        {
            // The pivot follows the values and is the centre the matrix acts around.
            var cx = Coord(p + 4 + axes * 2, @var, axes);
            var cy = Coord(p + 6 + axes * 2, @var, axes + 1);
            // The matrix moves the pivot to the origin, applies the scale, rotation or skew, then
            // moves it back, so the pivot itself stays fixed.
            matrix = PdfPecker.Svg.Matrix.Translate(-cx, -cy).Then(matrix).Then(PdfPecker.Svg.Matrix.Translate(cx, cy));
        }
        return new(matrix, Read(Sub24(p, p + 1), stack, depth + 1, ref budget));
    }

    /// <summary>Reads a ColorLine's extend and stops into the gradient it describes, resolving the colours through the palette.</summary>
    private void ReadColorLine(int line, bool variable, ColorGradient g)
    {
        Need(line, 3);
        var count = _r.U16(line + 1);
        var stopLength = variable ? 10 : 6;
        // All the stops are bounds-checked at once, so the loop below reads them without further
        // checks.
        Need(line + 3, count * stopLength);
        // Any extend value other than 1 or 2 is read as pad.
        g.Extend = _d[line] switch { 1 => ColorExtend.Repeat, 2 => ColorExtend.Reflect, _ => ColorExtend.Pad };
        g.Stops = new ColorStop[count];
        for (var n = 0; n < count; n++)
        {
            var stop = line + 3 + n * stopLength;
            var @var = variable ? _r.U32(stop + 6) : NoVariation;
            var offset = (_r.S16(stop) + Delta(@var, 0)) * F2Dot14;
            var paint = Solid(_r.U16(stop + 2), (_r.S16(stop + 4) + Delta(@var, 1)) * F2Dot14);
            // Only the stop's colour and foreground flag are kept from the solid that was built.
            g.Stops[n] = new(offset, paint.Color, paint.Foreground);
        }
    }

    /// <summary>A coloured flat fill at <paramref name="alpha"/>, with palette entry 0xFFFF resolved to be the foreground colour the drawing supplies.</summary>
    private ColorSolid Solid(int index, float alpha)
    {
        var foreground = index == ForegroundIndex;
        // The foreground colour starts as opaque black, so its alpha is the stop's or paint's
        // alpha alone; an index past the palette gives fully transparent black.
        var rgba = foreground ? 0xFF000000 : index < _palette.Length ? _palette[index] : 0;
        // An alpha past 1 or below 0 is clamped, so for example an opaque entry at 0.5 gives
        // round(127.5) = 128.
        var a = (uint)MathF.Round(Math.Clamp((rgba >> 24) * alpha, 0, 255));
        return new((a << 24) | (rgba & 0xFFFFFF), foreground);
    }

    // ─── Variations ───

    /// <summary>A coordinate's value with its delta at <paramref name="varIndexBase"/> + <paramref name="field"/> through the variation index map and item variation store, zero delta without either.</summary>
    private float Coord(int offset, uint varIndexBase, int field) => _r.S16(offset) + Delta(varIndexBase, field);

    private float Delta(uint varIndexBase, int field)
    {
        if (_store is null || varIndexBase == NoVariation) return 0;
        var index = varIndexBase + field;
        // A base near the top of the 32-bit range plus a field index could reach the no-variation
        // marker, so such an index counts as no variation.
        if (index >= NoVariation) return 0;
        long outer, inner;
        if (_varIndexMap != 0)
        {
            (outer, inner) = VariationStore.MapIndex(_d, _varIndexMap, _end, (int)Math.Min(index, int.MaxValue));
        }
        else
        {
            // Without a map, the index splits into an outer and an inner 16-bit part: 0x0002_0005
            // gives outer 2, inner 5.
            outer = index >> 16;
            inner = index & 0xFFFF;
        }
        return _store.Delta((int)outer, (int)inner);
    }

    // ─── Base glyphs ───

    /// <summary>The paint of a coloured glyph, or zero for none.</summary>
    private int BasePaint(int gid)
    {
        if (_baseGlyphList == 0) return 0;
        // BaseGlyphPaint records are sorted by glyph index, so a binary search finds one.
        int low = 0, high = (int)Math.Min(_r.U32(_baseGlyphList), int.MaxValue) - 1;
        while (low <= high)
        {
            // The unsigned shift keeps the midpoint from going negative if the sum overflows.
            var mid = (low + high) >>> 1;
            var record = _baseGlyphList + 4 + mid * BaseGlyphPaintRecordLength;
            var glyph = _r.U16(record);
            if (glyph == gid) return Sub(_baseGlyphList, _r.U32(record + 2));
            if (glyph < gid) low = mid + 1; else high = mid - 1;
        }
        return 0;
    }

    /// <summary>The offset of a glyph's layer range in the version-0 base records, or zero.</summary>
    private int BaseRecord(int gid)
    {
        int low = 0, high = _numBaseRecords - 1;
        while (low <= high)
        {
            var mid = (low + high) >>> 1;
            var record = _baseRecords + mid * BaseGlyphRecordLength;
            var glyph = _r.U16(record);
            if (glyph == gid) return record;
            if (glyph < gid) low = mid + 1; else high = mid - 1;
        }
        return 0;
    }

    /// <summary>A glyph's boundary from the version-1 clip list, in font units, or null for none.</summary>
    private (float XMin, float YMin, float XMax, float YMax)? ClipBox(int gid)
    {
        if (_clipList == 0) return null;
        ulong count = _r.U32(_clipList + 1);
        // Clip records hold ranges of glyphs rather than single glyphs, so the search compares
        // against both ends of each range.
        int low = 0, high = (int)Math.Min(count, int.MaxValue) - 1;
        while (low <= high)
        {
            var mid = (low + high) >>> 1;
            var record = _clipList + 5 + mid * ClipRecordLength;
            var first = _r.U16(record);
            var last = _r.U16(record + 2);
            if (gid < first) high = mid - 1;
            else if (gid > last) low = mid + 1;
            else
            {
                var box = Sub24(_clipList, record + 4);
                Need(box, 9);
                var @var = NoVariation;
                // Format 2 is the variable clip box, which carries a variation base after the four
                // coordinates.
                if (_d[box] == 2)
                {
                    Need(box, 13);
                    @var = _r.U32(box + 9);
                }
                return (Coord(box + 1, @var, 0), Coord(box + 3, @var, 1), Coord(box + 5, @var, 2), Coord(box + 7, @var, 3));
            }
        }
        return null;
    }

    // ─── Palettes ───

    /// <summary>The colours of the default palette, <c>0xAARRGGBB</c> -- or none, the <c>CPAL</c> having no palette or no entries.</summary>
    private uint[] ReadPalette((int Offset, int Length) cpal)
    {
        int h = cpal.Offset, end = cpal.Offset + cpal.Length;
        if (cpal.Length < CpalHeaderLength) throw new FormatException("Bad CPAL table.");
        int entriesPerPalette = _r.U16(h + PaletteEntriesField),
            numPalettes = _r.U16(h + NumPalettesField),
            numColorRecords = _r.U16(h + NumColorRecordsField);
        long records = h + _r.U32(h + ColorRecordsField);
        // An empty palette is not an error; every colour then resolves to transparent unless it is
        // the foreground colour.
        if (numPalettes == 0 || entriesPerPalette == 0) return [];
        var first = _r.U16(h + FirstPaletteIndexField);
        // Only the first palette is read, starting at the record index the header gives for it.
        if (first + entriesPerPalette > numColorRecords || records + numColorRecords * 4L > end)
            throw new FormatException("Bad CPAL table.");
        var palette = new uint[entriesPerPalette];
        for (var n = 0; n < entriesPerPalette; n++)
        {
            var c = (int)records + (first + n) * 4; // a colour record stores blue, green, red and then alpha
            palette[n] = ((uint)_d[c + 3] << 24) | ((uint)_d[c + 2] << 16) | ((uint)_d[c + 1] << 8) | _d[c];
        }
        return palette;
    }

    // ─── Foreground ───

    /// <summary>Whether any paint asks for the foreground colour, visiting each paint once since a font can make its paints cyclic.</summary>
    private bool ScanForeground()
    {
        try
        {
            for (var n = 0; n < _numLayerRecords; n++)
                if (_r.U16(_layerRecords + n * LayerRecordLength + 2) == ForegroundIndex) return true;
            if (_baseGlyphList == 0) return false;
            var seen = new HashSet<int>();
            var stack = new Stack<int>();
            var count = _r.U32(_baseGlyphList);
            for (var n = 0; n < count; n++) stack.Push(Sub(_baseGlyphList, _r.U32(_baseGlyphList + 4 + n * BaseGlyphPaintRecordLength + 2)));
            if (_layerList != 0) for (long n = 0, c = _r.U32(_layerList); n < c; n++) stack.Push(Sub(_layerList, _r.U32(_layerList + 4 + (int)n * 4)));
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                // The seen set visits each paint only once, which ends cycles and stops shared
                // paints from being scanned again.
                if (p == 0 || !seen.Add(p)) continue;
                if (seen.Count > MaxScannedPaints) return true; // a colour font with that many paints is assumed to use it
                Need(p, 1);
                var format = _d[p];
                // Formats 10 and 12 to 31 all keep their child paint's offset at byte 1.
                if (format is 10 or (>= 12 and <= 31)) { stack.Push(Sub24(p, p + 1)); continue; } // the paint a glyph clip or transform wraps
                switch (format)
                {
                    case 2 or 3:
                        Need(p, 3);
                        if (_r.U16(p + 1) == ForegroundIndex) return true;
                        break;
                    case >= 4 and <= 9:
                        var line = Sub24(p, p + 1);
                        Need(line, 3);
                        var stop = (format & 1) == 1 ? 10 : 6;
                        var count2 = _r.U16(line + 1);
                        Need(line + 3, count2 * stop);
                        for (var n = 0; n < count2; n++) if (_r.U16(line + 3 + n * stop + 2) == ForegroundIndex) return true;
                        break;
                    case 32: Need(p, 8); stack.Push(Sub24(p, p + 1)); stack.Push(Sub24(p, p + 5)); break;
                }
            }
            return false;
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
        {
            return true; // a font whose colour tables do not parse is given the colour it might want
        }
    }

    // ─── Primitives ───

    /// <summary>Charges one paint or one paint-bearing table against a render's budget.</summary>
    private static void Spend(ref int budget, int paints)
    {
        // Once the budget runs out, the whole tree is given up; no part of it is kept.
        if ((budget -= paints) < 0) throw new FormatException("COLR glyph too large.");
    }

    /// <summary>An offset from a table's start, zero for a null one -- one past the table is refused.</summary>
    private int Sub(int from, uint offset)
    {
        if (offset == 0) return 0;
        // An offset that lands at or past the end of COLR is refused, even when the read there
        // would have been shorter.
        if (from + offset >= _end) throw new FormatException("COLR offset out of range.");
        return (int)(from + offset);
    }

    /// <summary>A 24-bit offset from a table's start; a null one is refused.</summary>
    private int Sub24(int from, int field)
    {
        Need(field, 3);
        var offset = (_d[field] << 16) | (_d[field + 1] << 8) | _d[field + 2];
        // A child paint is required, so a zero offset here is an error, unlike the optional table
        // offsets.
        return offset == 0 ? throw new FormatException("Null COLR paint offset.") : Sub(from, (uint)offset);
    }

    private void Need(long offset, long length)
    {
        // Reads are confined to the COLR table, so CPAL offsets never pass through this check.
        if (offset < _colr || length < 0 || offset + length > _end) throw new FormatException("COLR data out of range.");
    }
}

/// <summary>A colour glyph's paint tree.</summary>
internal abstract class ColorPaint;

/// <summary>Runs of paint added over one another, in order.</summary>
internal sealed class ColorLayers(ColorPaint[] layers) : ColorPaint
{
    /// <summary>The layers, bottom first.</summary>
    public readonly ColorPaint[] Layers = layers;
}

/// <summary>One stop of a gradient's colour line.</summary>
/// <param name="Color">Straight colour, <c>0xAARRGGBB</c>.</param>
/// <param name="Foreground">Draws with whatever colour the glyph is drawn in.</param>
internal readonly record struct ColorStop(float Offset, uint Color, bool Foreground);

/// <summary>A gradient a colour line's stops spread along.</summary>
internal sealed class ColorGradient : ColorPaint
{
    /// <summary>The stops of a colour line, in the order read.</summary>
    public ColorStop[] Stops = [];

    public ColorGradientKind Kind;
    public ColorExtend Extend;

    /// <summary>The points a gradient names, in font units.</summary>
    public float X0, Y0, X1, Y1, X2, Y2;

    /// <summary>The two circles a radial gradient spreads between.</summary>
    public float R0, R1;

    /// <summary>A sweep gradient's two angles, in degrees.</summary>
    public float StartAngle, EndAngle;
}

/// <summary>The shape of a gradient.</summary>
internal enum ColorGradientKind { Linear, Radial, Sweep }

/// <summary>How a gradient keeps painting past its end points; <a href="https://learn.microsoft.com/typography/opentype/spec/colr#colorlines">ColorLine</a>'s extend.</summary>
internal enum ColorExtend { Pad, Repeat, Reflect }

/// <summary>A flat fill.</summary>
internal sealed class ColorSolid(uint color, bool foreground) : ColorPaint
{
    /// <summary>The fill, straight colour <c>0xAARRGGBB</c>.</summary>
    public readonly uint Color = color;

    /// <summary>Draws with whatever colour the glyph is drawn in; see <see cref="Resolve"/>.</summary>
    public readonly bool Foreground = foreground;

    /// <summary>Straight colour <c>0xAARRGGBB</c>, the foreground colour substituted keeping its alpha where this is one.</summary>
    public uint Resolve(uint foregroundColor)
        => Foreground ? (Color & 0xFF00_0000) | (foregroundColor & 0x00FF_FFFF) : Color;
}

/// <summary>Paint confined to one glyph's own outline.</summary>
internal sealed class ColorGlyphClip(int gid, ColorPaint paint) : ColorPaint
{
    /// <summary>The glyph whose outline the paint is confined to.</summary>
    public readonly int Gid = gid;

    /// <summary>The paint confined.</summary>
    public readonly ColorPaint Paint = paint;
}

/// <summary>Paint confined to a box in font units, from the clip list.</summary>
internal sealed class ColorClipBox(float xMin, float yMin, float xMax, float yMax, ColorPaint paint) : ColorPaint
{
    /// <summary>The box, in font units.</summary>
    public readonly float XMin = xMin, YMin = yMin, XMax = xMax, YMax = yMax;

    /// <summary>The paint confined.</summary>
    public readonly ColorPaint Paint = paint;
}

/// <summary>A matrix applied to everything inside it.</summary>
internal sealed class ColorTransform(PdfPecker.Svg.Matrix matrix, ColorPaint paint) : ColorPaint
{
    /// <summary>The matrix, in font units.</summary>
    public readonly PdfPecker.Svg.Matrix Matrix = matrix;

    /// <summary>The paint transformed.</summary>
    public readonly ColorPaint Paint = paint;
}

/// <summary>Source composited over backdrop with a Porter-Duff operator; <a href="https://learn.microsoft.com/typography/opentype/spec/colr#format-32-paintcomposite">CompositeMode</a>.</summary>
internal sealed class ColorComposite(int mode, ColorPaint source, ColorPaint backdrop) : ColorPaint
{
    /// <summary>Nothing.</summary>
    public const int Clear = 0;

    /// <summary>The source as-is.</summary>
    public const int Src = 1;

    /// <summary>The backdrop as-is.</summary>
    public const int Dest = 2;

    /// <summary>The source over the backdrop.</summary>
    public const int SrcOver = 3;

    /// <summary>The backdrop over the source.</summary>
    public const int DestOver = 4;

    /// <summary>The source masked by the backdrop's alpha.</summary>
    public const int SrcIn = 5;

    /// <summary>The backdrop masked by the source's alpha.</summary>
    public const int DestIn = 6;

    /// <summary>The source masked by where the backdrop is zero.</summary>
    public const int SrcOut = 7;

    /// <summary>The backdrop masked by where the source is zero.</summary>
    public const int DestOut = 8;

    /// <summary>The source where both are, the backdrop everywhere else.</summary>
    public const int SrcAtop = 9;

    /// <summary>The backdrop where both are, the source everywhere else.</summary>
    public const int DestAtop = 10;

    /// <summary>Each where the other is not.</summary>
    public const int Xor = 11;

    /// <summary>The source added to the backdrop per channel, clamped at one.</summary>
    public const int Plus = 12;

    /// <summary>The operator the paint names.</summary>
    public readonly int Mode = mode;

    /// <summary>The source.</summary>
    public readonly ColorPaint Source = source;

    /// <summary>The backdrop.</summary>
    public readonly ColorPaint Backdrop = backdrop;
}
