using PdfPecker.Rendering.Content;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering;

// Geometry shadings (types 2/3): /Coords in the shading's own space, /Domain to the stop parameter,
// /Extend for out-of-range.

/// <summary>Nested levels of clip boxes: a point paints when, at every level, it lies inside an odd number of
/// that level's boxes. Paints everywhere when there are no levels.</summary>
internal readonly struct ClipBoxes
{
    private readonly (double, double, double, double)[][] act;
    public ClipBoxes((double, double, double, double)[][] levels) => act = levels;
    public bool Paints(double x, double y)
    {
        // A default struct has no levels and therefore never clips.
        if (act == null) return true;
        foreach (var level in act)
        {
            int hits = 0;
            foreach (var b in level) if (x >= b.Item1 && x <= b.Item3 && y >= b.Item2 && y <= b.Item4) hits++;
            // An even number of hits, including zero, means the point is outside this level, so
            // the even-odd rule applies per level.
            if (hits % 2 == 0) return false;
        }
        return true;
    }
    /// <summary>Bounding rectangle (x0,y0,x1,y1): the intersection of each non-empty level's bounding box.
    /// Null when there is none.</summary>
    public (double, double, double, double)? Bounds()
    {
        if (act == null) return null;
        // The extreme sentinels widen the box by any level. If no level is non-empty, x0 keeps its
        // sentinel and Bounds returns null.
        double x0 = double.MinValue, y0 = double.MinValue, x1 = double.MaxValue, y1 = double.MaxValue;
        foreach (var level in act)
        {
            if (level.Length == 0) continue;
            x0 = Math.Max(x0, level.Min(b => b.Item1)); y0 = Math.Max(y0, level.Min(b => b.Item2));
            x1 = Math.Min(x1, level.Max(b => b.Item3)); y1 = Math.Min(y1, level.Max(b => b.Item4));
        }
        return x0 == double.MinValue ? null : (x0, y0, x1, y1);
    }
}

/// <summary>
/// Repeating canvas tile. Device pixel → tile space via the composed device-to-pattern and pattern-to-tile
/// matrices, then wrap by the tile's pixel size and sample nearest-pixel.
/// </summary>
internal sealed class TileShader : IShader
{
    private readonly Canvas _tile;
    private readonly Matrix _inv, _m;            // device→pattern, pattern→device
    private readonly double _a, _b, _c, _d, _e, _f; // deviceToTile composed once
    private readonly double _pw, _ph;             // wrap sizes

    public TileShader(Canvas tile, in Matrix deviceToPattern, in Matrix patternToDevice, in Matrix toTile, double xs, double ys, double bx0, double by0)
    {
        _tile = tile; _inv = deviceToPattern; _m = patternToDevice;
        // The two transforms are composed once, so each pixel costs one affine map.
        var M = deviceToPattern.Multiply(in toTile);
        _a = M.A; _b = M.B; _c = M.C; _d = M.D; _e = M.E; _f = M.F;
        _pw = tile.Width; _ph = tile.Height;
    }

    public bool SameOrigin(in Matrix m) => Math.Abs(m.E - _m.E) < 1e-6 && Math.Abs(m.F - _m.F) < 1e-6;

    public void Shade(int y, int x0, Span<uint> colors)
    {
        int W = _tile.Width, H = _tile.Height;
        var px = _tile.Pixels;
        double u = x0 + 0.5, v = y + 0.5;
        // Sampling uses pixel centres, like the other shaders.
        double tu = _a * u + _c * v + _e, tv = _b * u + _d * v + _f;
        for (int j = 0; j < colors.Length; j++)
        {
            // Floored modulo keeps the wrapped coordinates in [0, size) even for negative tile
            // coordinates; e.g. tu = -3 with width 10 gives 7.
            double wu = tu - Math.Floor(tu / _pw) * _pw, wv = tv - Math.Floor(tv / _ph) * _ph;
            // Rounding at the top of the range can make wu equal the width, so the index is
            // clamped to the last texel.
            int tx = Math.Min(W - 1, (int)wu), ty = Math.Min(H - 1, (int)wv);
            colors[j] = px[ty * W + tx];
            // Moving one pixel right adds the first column of the composed matrix.
            tu += _a; tv += _b;
        }
    }
}

/// <summary>Shared shading colors: the /Function → colour space lookup that shadings sample by t.</summary>
internal static class ShadingColor
{
    public static uint Eval(ColorSpace cs, PdfFunction fn, double t, Span<double> outBuf, Span<float> comps)
    {
        if (fn != null)
        {
            Span<double> inp = stackalloc double[] { t };
            fn.Eval(inp, outBuf);
            // Components the function does not output are set to 0.
            for (int j = 0; j < comps.Length; j++) comps[j] = (float)(j < outBuf.Length ? outBuf[j] : 0);
        }
        // Alpha is always forced opaque; the colour space only supplies RGB.
        return cs.ToRgb(comps) | 0xFF000000u;
    }

    public static uint[] BuildLut(ColorSpace cs, PdfFunction fn, double t0, double t1, int n)
    {
        var lut = new uint[n];
        // The output buffer holds at least 8 slots, so components can be read without a length
        // check when the function declares fewer outputs.
        Span<double> outBuf = new double[Math.Max(8, fn?.Outputs ?? 0)];
        Span<float> comps = new float[Math.Max(1, cs.Components)];
        Span<double> inp = stackalloc double[1];
        for (int k = 0; k < n; k++)
        {
            // This needs n >= 2; entry 0 is t0 and entry n-1 is exactly t1.
            double t = t0 + (t1 - t0) * k / (n - 1);
            if (fn != null)
            {
                inp[0] = t;
                // The buffer is cleared before each call so that outputs the function leaves
                // unwritten read as 0, not as the previous entry's values.
                outBuf.Clear();
                fn.Eval(inp, outBuf);
                for (int j = 0; j < comps.Length; j++) comps[j] = (float)outBuf[j];
            }
            lut[k] = cs.ToRgb(comps) | 0xFF000000u;
        }
        return lut;
    }
}

/// <summary>
/// Axial (type 2) / radial (type 3) shading.
/// Per pixel: inverse-CTM to shading space, solve the gradient for t (axial projection or two-circle
/// quadratic), Extend handling, then look up the Function's color in a 1024-entry LUT over /Domain.
/// </summary>
internal sealed class GradientShader : IShader
{
    private const int LutSize = 1024;
    private readonly uint[] _lut;
    private readonly Matrix _inv;
    private readonly bool _radial, _extend0, _extend1;
    private readonly double _x0, _y0, _r0, _x1, _y1, _r1;
    private readonly uint _background;

    private GradientShader(uint[] lut, in Matrix inv, bool radial, double[] coords, bool e0, bool e1, uint background)
    {
        _lut = lut; _inv = inv; _radial = radial; _extend0 = e0; _extend1 = e1; _background = background;
        if (radial) { _x0 = coords[0]; _y0 = coords[1]; _r0 = coords[2]; _x1 = coords[3]; _y1 = coords[4]; _r1 = coords[5]; }
        else { _x0 = coords[0]; _y0 = coords[1]; _x1 = coords[2]; _y1 = coords[3]; }
    }

    public static GradientShader Create(PdfFile file, PdfDict d, int type, ColorSpace cs, PdfFunction fn, in Matrix inv, uint background)
    {
        var coords = file.GetNumbers(d, "Coords");
        // A shading with too few coordinates or no function is not drawn at all.
        if (coords == null || coords.Length < (type == 2 ? 4 : 6) || fn == null) return null;
        var dom = file.GetNumbers(d, "Domain") ?? new double[] { 0, 1 };
        if (dom.Length < 2) dom = new double[] { 0, 1 };
        var ext = file.GetArray(d, "Extend");
        // Extend entries that are missing or not a boolean count as false.
        bool e0 = ext is { Count: > 0 } && file.Resolve(ext[0]) is PdfBool { Value: true };
        bool e1 = ext is { Count: > 1 } && file.Resolve(ext[1]) is PdfBool { Value: true };
        // The lookup table is built over /Domain, but t below is solved in 0..1, so index 0 maps
        // to dom[0] and the last index maps to dom[1].
        return new GradientShader(ShadingColor.BuildLut(cs, fn, dom[0], dom[1], LutSize), in inv, type == 3, coords, e0, e1, background);
    }

    public void Shade(int y, int x0, Span<uint> colors)
    {
        var m = _inv;
        double u = x0 + 0.5, v = y + 0.5;
        double sx = m.A * u + m.C * v + m.E, sy = m.B * u + m.D * v + m.F;

        if (!_radial)
        {
            // Axial: t = proj(p−(x0,y0) on d=(x1−x0,y1−y0)) / |d|².
            double dx = _x1 - _x0, dy = _y1 - _y0, len2 = dx * dx + dy * dy;
            // When both axis points coincide there is no direction, so the whole run is painted
            // the background color.
            if (len2 < 1e-18) { colors.Fill(_background); return; }
            double t = ((sx - _x0) * dx + (sy - _y0) * dy) / len2;
            // t is linear in device x, so each pixel adds a constant step instead of projecting
            // again.
            double dt = (m.A * dx + m.B * dy) / len2;
            for (int i = 0; i < colors.Length; i++, t += dt)
                colors[i] = Lookup(t);
            return;
        }

        // Radial: two circles. t = the greater valid root of
        // |p − c(t)|² = r(t)², c(t)=(x0,y0)+t(dx,dy), r(t)=r0+t·dr; first valid root wins, Extend else background.
        double dx2 = _x1 - _x0, dy2 = _y1 - _y0, dr = _r1 - _r0;
        // This is the quadratic coefficient of a·t² − 2b·t + cc = 0, so the roots are (b ±
        // √disc)/a with disc = b² − a·cc.
        double a = dx2 * dx2 + dy2 * dy2 - dr * dr;
        for (int i = 0; i < colors.Length; i++, sx += m.A, sy += m.B)
        {
            double px = sx - _x0, py = sy - _y0;
            double b = px * dx2 + py * dy2 + _r0 * dr;                // b = pᵀd + r0·dr
            double cc = px * px + py * py - _r0 * _r0;
            double t;
            if (Math.Abs(a) < 1e-12)
            {
                // Linear in t: 2t·b = cc.
                if (Math.Abs(b) < 1e-12) { colors[i] = _background; continue; }
                double r = cc / (2 * b);
                // A negative radius at the root means no circle passes through the point.
                if (_r0 + r * dr < 0) { colors[i] = _background; continue; }
                t = r;
            }
            else
            {
                double disc = b * b - a * cc;
                if (disc < 0) { colors[i] = _background; continue; }
                double s = Math.Sqrt(disc);
                double t1 = (b + s) / a, t0 = (b - s) / a;
                if (t1 < t0) (t0, t1) = (t1, t0);
                // The larger root is tried first, so where circles overlap the later circle is
                // drawn on top.
                if (Valid(t1)) t = t1;
                else if (Valid(t0)) t = t0;
                else { colors[i] = _background; continue; }
            }
            colors[i] = Lookup(t);
        }
    }

    private bool Valid(double s)
    {
        // Circles with a negative radius are never part of the shading.
        if (_r0 + s * (_r1 - _r0) < 0) return false;
        if (s < 0) return _extend0;
        return s <= 1 || _extend1;
    }

    private uint Lookup(double t)
    {
        // Out-of-range t is clamped to the end color when that side is extended; otherwise the
        // background color is used.
        if (t < 0) { if (!_extend0) return _background; t = 0; }
        else if (t > 1) { if (!_extend1) return _background; t = 1; }
        else if (double.IsNaN(t)) return _background;
        // The index is rounded to the nearest entry: t = 0.5 gives (int)(511.5 + 0.5) = 512.
        return _lut[(int)(t * (LutSize - 1) + 0.5)];
    }
}

/// <summary>
/// Function-based shading (type 1): per-pixel Function(x,y) over /Domain=[x0 x1 y0 y1] colored through
/// /ColorSpace. Pixels outside the function's /Domain take the background color.
/// </summary>
internal sealed class FunctionShader : IShader
{
    private readonly PdfFunction _fn;
    private readonly ColorSpace _cs;
    private readonly Matrix _inv;
    private readonly double[] _domain;
    private readonly uint _background;
    private readonly double[] _out;
    private readonly float[] _comps;

    private FunctionShader(PdfFunction fn, ColorSpace cs, in Matrix inv, double[] domain, uint background)
    {
        _fn = fn; _cs = cs; _inv = inv; _domain = domain; _background = background;
        _out = new double[Math.Max(8, fn.Outputs)];
        _comps = new float[Math.Max(1, cs.Components)];
    }

    public static FunctionShader Create(PdfFile file, PdfDict d, ColorSpace cs, PdfFunction fn, in Matrix inv, uint background)
    {
        if (fn == null) return null;
        var dom = file.GetNumbers(d, "Domain") ?? new double[] { 0, 1, 0, 1 };
        if (dom.Length < 4) dom = new double[] { 0, 1, 0, 1 };
        var mtx = Matrix.FromArray(file.GetNumbers(d, "Matrix"));
        // A singular /Matrix cannot be inverted, so the shading is not drawn.
        if (!mtx.TryInvert(out var finv)) return null;
        // Device space goes to shading space through inv, then through the inverse of /Matrix into
        // the function's domain space.
        return new FunctionShader(fn, cs, inv.Multiply(in finv), dom, background);
    }

    public void Shade(int y, int x0, Span<uint> colors)
    {
        Span<double> p = stackalloc double[2];
        var m = _inv;
        for (int i = 0; i < colors.Length; i++)
        {
            double u = x0 + i + 0.5, v = y + 0.5;
            double x = m.A * u + m.C * v + m.E, yy = m.B * u + m.D * v + m.F;
            // The domain test is inclusive on both edges.
            if (x < _domain[0] || x > _domain[1] || yy < _domain[2] || yy > _domain[3])
            {
                // Outside the function's /Domain: paint the background color.
                colors[i] = _background;
                continue;
            }
            p[0] = x; p[1] = yy;
            // Clearing the buffer stops outputs left over from the previous pixel from leaking
            // into components the function does not write.
            Array.Clear(_out);
            _fn.Eval(p, _out);
            for (int j = 0; j < _comps.Length; j++) _comps[j] = (float)_out[j];
            colors[i] = _cs.ToRgb(_comps) | 0xFF000000u;
        }
    }
}
