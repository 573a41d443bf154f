using PdfPecker.Rendering.Content;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Images;

namespace PdfPecker.Rendering;

/// <summary>
/// IShader over another canvas, looked up in that canvas's own pixel space offset by (x, y). Out-of-range
/// samples return a caller-chosen color.
/// </summary>
internal sealed class CanvasShader : IShader
{
    private readonly Canvas _src;
    private readonly int _x, _y;
    private readonly uint _outside;

    public CanvasShader(Canvas src) { _src = src; }
    public CanvasShader(Canvas src, int x, int y, uint outside) { _src = src; _x = x; _y = y; _outside = outside; }

    public void Shade(int y, int x0, Span<uint> colors)
    {
        // Translate the device row and run start into source pixel coordinates.
        int ty = y - _y, tx = x0 - _x;
        // A run that lies wholly inside the source is a straight copy rather than a per-pixel bounds-checked get.
        if (ty >= 0 && ty < _src.Height && tx >= 0 && tx + colors.Length <= _src.Width)
        {
            // The source is row-major with stride Width, so row ty starts at ty * Width.
            _src.Pixels.AsSpan(ty * _src.Width + tx, colors.Length).CopyTo(colors);
            return;
        }
        for (int j = 0; j < colors.Length; j++)
        {
            int tx2 = tx + j;
            // Each sample is bounds-checked on its own, so a run may straddle the source edge and
            // mix source pixels with the outside color.
            colors[j] = ty >= 0 && ty < _src.Height && tx2 >= 0 && tx2 < _src.Width ? _src.Pixels[ty * _src.Width + tx2] : _outside;
        }
    }
}

/// <summary>
/// Image fills: inverse-map the device pixel into image texel space, then sample nearest-pixel or bilinearly
/// as the caller chose. Stencil images scale the fill color (or an inner shader's colors) by their coverage.
/// </summary>
internal sealed class ImageShader : IShader
{
    private readonly DecodedImage _img;
    private readonly double _ua, _ub, _uc, _va, _vb, _vc;
    private readonly bool _nearest, _stencil;
    private readonly uint _color;
    private readonly IShader _inner;

    public ImageShader(DecodedImage img, in Matrix deviceToUser, bool nearest, bool stencil, uint color, IShader inner)
    {
        _img = img; _nearest = nearest; _stencil = stencil; _color = color; _inner = inner;
        // CTM maps device→image space (unit square, top→bottom); scale by pixel counts for texel lookup.
        var m = deviceToUser;
        // The u row of the inverse matrix is scaled by Width, so that u is in texels; e.g. a
        // 100-pixel-wide image covering u from 0 to 1 gives u from 0 to 100.
        _ua = m.A * img.Width; _ub = m.C * img.Width; _uc = m.E * img.Width;
        // v is flipped as 1 - y, because image row 0 is the top of the unit square while
        // user-space y points up.
        _va = -m.B * img.Height; _vb = -m.D * img.Height; _vc = (1 - m.F) * img.Height;
    }

    public void Shade(int y, int x0, Span<uint> colors)
    {
        int w = _img.Width, h = _img.Height, n = colors.Length;
        double u = x0 + 0.5, v = y + 0.5;
        double uu = _ua * u + _ub * v + _uc, vv = _va * u + _vb * v + _vc;
        // Stepping one device pixel right adds the x column of the matrix, so texel coordinates
        // advance incrementally without another multiply per pixel.
        double du = _ua, dv = _va;

        if (_stencil)
        {
            // With an inner shader the stencil clips its colors; otherwise it clips the flat fill color.
            if (_inner != null) _inner.Shade(y, x0, colors);
            byte[] st = _img.Stencil!; // 255 = opaque ink, 0 = transparent
            for (int i = 0; i < n; i++, uu += du, vv += dv)
            {
                int s = _nearest ? SampleNearest(st, w, h, uu, vv) : SampleBilinear(st, w, h, uu, vv);
                // Fully covered texels keep the inner pattern/color as computed; fully transparent ones stay
                // transparent. Partially covered ones scale the color by their coverage.
                int a = s + (s >> 7);
                uint basec = _inner != null ? colors[i] : _color;
                colors[i] = s == 255 ? basec : s == 0 ? 0u : Canvas.Scale(basec, (uint)a);
            }
            return;
        }

        var px = _img.Pixels;
        if (_nearest)
        {
            for (int i = 0; i < n; i++, uu += du, vv += dv)
            {
                // Nearest sampling clamps to the edge texel instead of returning transparent
                // outside the image.
                int a = Math.Clamp((int)Math.Floor(uu), 0, w - 1);
                int b = Math.Clamp((int)Math.Floor(vv), 0, h - 1);
                colors[i] = px[b * w + a];
            }
            return;
        }

        // Bilinear: blend the four surrounding texels with 8-bit weights. When all four are equal the texel
        // is copied as is.
        for (int i = 0; i < n; i++, uu += du, vv += dv)
        {
            // Subtracting 0.5 puts texel centres on integer coordinates, so a sample exactly at a
            // centre gets weight 0 from its neighbours.
            double fu = uu - 0.5, fv = vv - 0.5;
            int iu = (int)Math.Floor(fu), ju = (int)Math.Floor(fv);
            // The fractional position becomes an 8-bit weight from 0 to 255; 256 is never reached,
            // so b never fully replaces a.
            int tx = (int)((fu - iu) * 256), ty = (int)((fv - ju) * 256);
            int xa = Math.Clamp(iu, 0, w - 1), xb = Math.Clamp(iu + 1, 0, w - 1);
            int ya = Math.Clamp(ju, 0, h - 1), yb = Math.Clamp(ju + 1, 0, h - 1);
            uint p00 = px[ya * w + xa], p10 = px[ya * w + xb], p01 = px[yb * w + xa], p11 = px[yb * w + xb];
            // This skips the blend in flat areas and avoids the small darkening that truncating
            // shifts would otherwise add.
            if (p00 == p10 && p01 == p11 && p00 == p01) { colors[i] = p00; continue; }
            colors[i] = Lerp(Lerp(p00, p10, tx), Lerp(p01, p11, tx), ty);
        }
    }

    private static uint Lerp(uint a, uint b, int t)
    {
        uint w1 = (uint)(256 - t), w2 = (uint)t;
        // Red and blue are blended in one multiply each, because the zero byte between them
        // absorbs carries: 255*256 still fits in 16 bits.
        uint rb = (((a & 0x00FF00FF) * w1 + (b & 0x00FF00FF) * w2) >> 8) & 0x00FF00FF;
        // Alpha and green are shifted into the same lanes so that all four channels are blended in
        // two multiplies.
        uint g = (((a >> 8) & 0x00FF00FF) * w1 + ((b >> 8) & 0x00FF00FF) * w2) >> 8 & 0x00FF00FF;
        return rb | (g << 8);
    }

    private static int SampleNearest(byte[] st, int w, int h, double u, double v)
    {
        int a = Math.Clamp((int)Math.Floor(u), 0, w - 1);
        int b = Math.Clamp((int)Math.Floor(v), 0, h - 1);
        return st[b * w + a];
    }

    private static int SampleBilinear(byte[] st, int w, int h, double u, double v)
    {
        double fu = u - 0.5, fv = v - 0.5;
        int x0 = (int)Math.Floor(fu), y0 = (int)Math.Floor(fv);
        int tx = (int)((fu - x0) * 256), ty = (int)((fv - y0) * 256);
        int xa = Math.Clamp(x0, 0, w - 1), xb = Math.Clamp(x0 + 1, 0, w - 1);
        int ya = Math.Clamp(y0, 0, h - 1), yb = Math.Clamp(y0 + 1, 0, h - 1);

        int row0 = st[ya * w + xa] * (256 - tx) + st[ya * w + xb] * tx;
        int row1 = st[yb * w + xa] * (256 - tx) + st[yb * w + xb] * tx;
        // Each weight sums to 256, so the product carries a 2^16 scale that the final shift
        // removes, giving 0..255 again.
        return (row0 * (256 - ty) + row1 * ty) >> 16;
    }
}
