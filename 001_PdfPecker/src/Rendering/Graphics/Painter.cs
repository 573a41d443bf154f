using System;

namespace PdfPecker.Rendering.Graphics;

/// <summary>
/// The compositing half of the renderer: coverage masks go in, premultiplied pixels come out. Fills,
/// strokes and rectangles end up here as (x0, coverage[]).
///
/// Each coverage value is modulated by the clip mask, the soft mask and the constant alpha. The source is
/// either the solid colour or one colour per pixel from the shader. It is then combined with the
/// destination through the blend mode, all in a single pass over the scanline.
/// </summary>
internal sealed class Painter : ICoverageSink
{
    private const int RedShift = 0;
    private const int GreenShift = 8;
    private const int BlueShift = 16;
    private const int AlphaShift = 24;
    private const int FullCoverage = 255;
    private const int ScratchSize = 1024;

    public Canvas Canvas { get; set; } = null!;
    public ClipRegion Clip { get; set; }
    public uint Color { get; set; }          // source colour, alpha in the top byte
    public int Alpha { get; set; } = 255;    // constant alpha (ca/CA)
    public IShader? Shader { get; set; }

    /// <summary>How source and destination combine. <c>Normal</c> is <c>Over</c>.</summary>
    public BlendMode Blend { get; set; }
    public byte[]? SoftMask { get; set; }    // shape, one byte per pixel, canvas-sized

    private uint[] _colors = new uint[ScratchSize];
    private byte[] _coverage = new byte[ScratchSize];

    /// <summary>Every pixel becomes the source regardless of existing paint, when <see cref="OverwritesWithSolidColor"/>.</summary>
    private bool OverwritesWithSolidColor =>
        Clip.Mask is null && SoftMask is null && Alpha == 255 && Shader is null &&
        Blend == BlendMode.Normal && Color >> AlphaShift == 255;

    public void Row(int y, int x0, ReadOnlySpan<byte> cov)
    {
        // x1 is exclusive; cov[i] belongs to pixel x0 + i, so clipping moves the slice start by
        // cx0 - x0.
        int x1 = x0 + cov.Length;
        int cx0 = Math.Max(x0, Clip.X0), cx1 = Math.Min(x1, Clip.X1);
        // Rows outside the clip's vertical range, or spans with nothing left after horizontal
        // clipping, are dropped before any buffer is touched.
        if (cx1 <= cx0 || y < Clip.Y0 || y >= Clip.Y1)
        {
            return;
        }

        Composite(y, cx0, cov.Slice(cx0 - x0, cx1 - cx0));
    }

    public void Span(int y, int x0, int x1, byte cov)
    {
        // x1 is exclusive here too; an empty or inverted span gives cx1 <= cx0 and paints nothing.
        int cx0 = Math.Max(x0, Clip.X0), cx1 = Math.Min(x1, Clip.X1);
        if (cx1 <= cx0 || y < Clip.Y0 || y >= Clip.Y1)
        {
            return;
        }

        int n = cx1 - cx0;
        // A full-coverage opaque span with nothing to modulate it collapses to a single fill.
        if (cov == FullCoverage && OverwritesWithSolidColor)
        {
            // Skipping Composite here is only valid because OverwritesWithSolidColor has ruled out
            // every mask, alpha, shader and blend that could change the result.
            Canvas.Pixels.AsSpan(y * Canvas.Width + cx0, n).Fill(Color);
            return;
        }

        // The span coverage goes in the shared scratch buffer, so nothing may hold a span of
        // _coverage across this call.
        EnsureCoverageCapacity(n);
        var coverage = _coverage.AsSpan(0, n);
        coverage.Fill(cov);
        Composite(y, cx0, coverage);
    }

    /// <summary>
    /// Axis-aligned rectangles composite an analytic coverage row (Porter–Duff "over") — the
    /// common case for text backgrounds, banners and table cells. One reused scratch buffer.
    /// </summary>
    public void FillRect(float fx0, float fy0, float fx1, float fy1)
    {
        // Swapping the edges makes an inverted rectangle fill the same area as its normalised
        // form.
        if (fx0 > fx1) { (fx0, fx1) = (fx1, fx0); }
        if (fy0 > fy1) { (fy0, fy1) = (fy1, fy0); }

        // Outer edges are rounded outward so partly covered boundary pixels are kept, then the box
        // is intersected with the clip.
        int x0 = Math.Max(Clip.X0, (int)MathF.Floor(fx0));
        int x1 = Math.Min(Clip.X1, (int)MathF.Ceiling(fx1));
        int y0 = Math.Max(Clip.Y0, (int)MathF.Floor(fy0));
        int y1 = Math.Min(Clip.Y1, (int)MathF.Ceiling(fy1));
        if (x1 <= x0 || y1 <= y0)
        {
            return;
        }

        int width = x1 - x0;
        // Shared between the per-pixel horizontal coverages (second half) and their
        // product with the vertical fraction (first half).
        EnsureCoverageCapacity(width * 2);
        // frac lives in the second half, so writing row (the first half) never overwrites it. If
        // width were not doubled, the two would alias.
        var frac = _coverage.AsSpan(width, width);
        for (int x = x0; x < x1; x++)
        {
            // This is the overlap of [x, x+1) with [fx0, fx1). For fx0 = 2.25 at x = 2, it is 0.75
            // and gives coverage 191.
            float hi = MathF.Min(fx1, x + 1) - MathF.Max(fx0, x);
            frac[x - x0] = (byte)ToCoverage(hi);
        }

        // Only the end columns can be partial, so when both are full every interior column is full
        // as well.
        bool fullX = frac[0] == FullCoverage && frac[width - 1] == FullCoverage;
        for (int y = y0; y < y1; y++)
        {
            // Vertical overlap of this row; a row that is only touched at an edge rounds to 0 and
            // is skipped.
            int vc = ToCoverage(MathF.Min(fy1, y + 1) - MathF.Max(fy0, y));
            if (vc == 0)
            {
                continue;
            }

            if (vc == FullCoverage && fullX)
            {
                // A full row goes through Span so the opaque solid fast path can apply. Span
                // reuses _coverage, but frac is no longer needed for this row.
                Span(y, x0, x1, FullCoverage);
                continue;
            }

            var row = _coverage.AsSpan(0, width);
            for (int i = 0; i < width; i++)
            {
                // Rounded product scaled back to 0..255: frac 191 with vc 128 gives (24448 + 127)
                // / 255 = 96.
                row[i] = (byte)((frac[i] * vc + 127) / 255);
            }

            Composite(y, x0, row);
        }
    }

    private static int ToCoverage(float fraction)
    {
        // Out-of-range fractions (negative overlap, or slightly over 1) are clamped, and adding
        // 0.5 rounds to nearest: 0.5 gives 128.
        return (int)(Math.Clamp(fraction, 0f, 1f) * 255 + 0.5f);
    }

    private void EnsureCoverageCapacity(int length)
    {
        if (_coverage.Length < length)
        {
            // Growth at least doubles the buffer, so repeated wider rows reallocate only a
            // logarithmic number of times.
            _coverage = new byte[Math.Max(length, _coverage.Length * 2)];
        }
    }

    private void Composite(int y, int x0, ReadOnlySpan<byte> coverage)
    {
        int width = coverage.Length;
        var dst = Canvas.Pixels.AsSpan(y * Canvas.Width + x0, width);
        // The clip mask has its own origin and stride, so it is indexed relative to MaskX0/MaskY0,
        // not in canvas coordinates.
        var clip = Clip.Mask is null
            ? default
            : Clip.Mask.AsSpan((y - Clip.MaskY0) * Clip.MaskStride + (x0 - Clip.MaskX0), width);
        // The soft mask is canvas-sized and uses the same indexing as the pixels.
        var soft = SoftMask is null ? default : SoftMask.AsSpan(y * Canvas.Width + x0, width);

        ReadOnlySpan<uint> shaded = default;
        if (Shader is not null)
        {
            if (_colors.Length < width)
            {
                _colors = new uint[Math.Max(width, _colors.Length * 2)];
            }

            shaded = _colors.AsSpan(0, width);
            // The shader fills one colour per pixel of the row into _colors; those colours are
            // used in place of Color.
            Shader.Shade(y, x0, _colors.AsSpan(0, width));
        }

        // Any non-Normal blend takes the general float path, which applies every mask itself, so
        // none of the faster paths below are used.
        if (Blend != BlendMode.Normal)
        {
            CompositeBlended(dst, coverage, clip, soft, shaded);
            return;
        }

        if (clip.IsEmpty && soft.IsEmpty && Alpha == 255)
        {
            if (shaded.IsEmpty && Color >> AlphaShift == 255)
            {
                CompositeOpaqueSolid(dst, coverage);
                return;
            }

            // Plain source-over: no layer to fold in, so the general loop below works out
            // to exactly premul(src) + dst*(1-a) per pixel while paying for shader/mask
            // branches the body never takes.
            CompositeUnmasked(dst, coverage, shaded);
            return;
        }

        CompositeMasked(dst, coverage, clip, soft, shaded);
    }

    /// <summary>Coverage × clip × soft-mask × alpha.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int EffectiveCoverage(
        ReadOnlySpan<byte> coverage, ReadOnlySpan<byte> clipMask, ReadOnlySpan<byte> softMask, int alpha, int i)
    {
        int c = coverage[i];
        if (!clipMask.IsEmpty)
        {
            c = Multiply(c, clipMask[i]);
        }

        if (!softMask.IsEmpty)
        {
            c = Multiply(c, softMask[i]);
        }

        // Skipping the multiply when alpha is 255 matters: Multiply(c, 255) is not always c.
        return alpha == 255 ? c : Multiply(c, alpha);
    }

    /// <summary>Product of two 0..255 values, rescaled to 0..255 without a division.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int Multiply(int a, int b) => a * b * 257 >> 16;

    /// <summary>→0..256 fixed point: 0 is empty and 256 is full, so blends avoid dividing by 255.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static uint ToScaleFactor(int coverage) => (uint)(coverage + (coverage >> 7));

    private void CompositeBlended(
        Span<uint> pixels, ReadOnlySpan<byte> coverage, ReadOnlySpan<byte> clipMask, ReadOnlySpan<byte> softMask,
        ReadOnlySpan<uint> shaded)
    {
        uint color = Color;
        int alpha = Alpha;
        bool useShader = !shaded.IsEmpty;
        BlendMode mode = Blend;
        for (int i = 0; i < pixels.Length; i++)
        {
            int cov = EffectiveCoverage(coverage, clipMask, softMask, alpha, i);
            if (cov == 0)
            {
                continue;
            }

            uint src = useShader ? shaded[i] : color;
            // Coverage is folded into the source before blending, so BlendPixel sees a source
            // alpha that is already attenuated.
            pixels[i] = BlendPixel(Canvas.Scale(src, ToScaleFactor(cov)), pixels[i], mode);
        }
    }

    /// <summary>
    /// Full-coverage solid source replaces every pixel: alpha is 255, so the blend term is 0 and the
    /// premultiplied source alone decides the destination. Partial coverage still mixes the two colours,
    /// which lets opaque glyph stems keep their edge antialiasing without the per-pixel Over test.
    /// </summary>
    private void CompositeOpaqueSolid(Span<uint> pixels, ReadOnlySpan<byte> coverage)
    {
        uint color = Color;
        for (int i = 0; i < pixels.Length; i++)
        {
            int cov = coverage[i];
            if (cov == 0)
            {
                continue;
            }

            // A fully covered opaque pixel is just the colour. Partial coverage lerps with weights
            // that sum to 255, so no Over step is needed.
            pixels[i] = cov == FullCoverage
                ? color
                : Canvas.Mul255(color, (uint)cov) + Canvas.Mul255(pixels[i], (uint)(FullCoverage - cov));
        }
    }

    private void CompositeUnmasked(Span<uint> pixels, ReadOnlySpan<byte> coverage, ReadOnlySpan<uint> shaded)
    {
        uint color = Color;
        bool useShader = !shaded.IsEmpty;
        for (int i = 0; i < pixels.Length; i++)
        {
            int cov = coverage[i];
            if (cov == 0)
            {
                continue;
            }

            uint src = useShader ? shaded[i] : color;
            // Full coverage leaves the source unscaled, which avoids a multiply and any rounding
            // from it.
            if (cov != FullCoverage)
            {
                src = Canvas.Scale(src, ToScaleFactor(cov));
            }

            pixels[i] = Canvas.Over(src, pixels[i]);
        }
    }

    private void CompositeMasked(
        Span<uint> pixels, ReadOnlySpan<byte> coverage, ReadOnlySpan<byte> clipMask, ReadOnlySpan<byte> softMask,
        ReadOnlySpan<uint> shaded)
    {
        uint color = Color;
        int alpha = Alpha;
        bool useShader = !shaded.IsEmpty;
        for (int i = 0; i < pixels.Length; i++)
        {
            int cov = EffectiveCoverage(coverage, clipMask, softMask, alpha, i);
            if (cov == 0)
            {
                continue;
            }

            uint src = useShader ? shaded[i] : color;
            if (cov != FullCoverage)
            {
                src = Canvas.Scale(src, ToScaleFactor(cov));
            }

            pixels[i] = Canvas.Over(src, pixels[i]);
        }
    }

    /// <summary>The PDF blend functions, per pixel, on non-premultiplied unit values.</summary>
    private static uint BlendPixel(uint s, uint d, BlendMode mode)
    {
        float sa = Channel(s, AlphaShift);
        // A fully transparent source leaves the destination unchanged and avoids dividing by zero
        // when unpremultiplying.
        if (sa <= 0)
        {
            return d;
        }

        float da = Channel(d, AlphaShift);
        float sr = Channel(s, RedShift), sg = Channel(s, GreenShift), sb = Channel(s, BlueShift);
        float dr = Channel(d, RedShift), dg = Channel(d, GreenShift), db = Channel(d, BlueShift);

        // Unpremultiplied colours: the blend functions act on the colour, not on premultiplied values.
        float ur = sr / sa, ug = sg / sa, ub = sb / sa;
        float vr = Unpremultiply(dr, da), vg = Unpremultiply(dg, da), vb = Unpremultiply(db, da);

        float r, g, b;
        // Hue and the modes after it in the enum are treated as non-separable, so BlendMode's
        // declaration order matters.
        if (mode >= BlendMode.Hue)
        {
            var blended = NonSeparable(mode, new Rgb(vr, vg, vb), new Rgb(ur, ug, ub));
            r = blended.R;
            g = blended.G;
            b = blended.B;
        }
        else
        {
            r = Separable(mode, vr, ur);
            g = Separable(mode, vg, ug);
            b = Separable(mode, vb, ub);
        }

        // Alpha is the union a_s + a_d - a_s*a_d. Each colour term mixes source-only,
        // backdrop-only and blended parts; values are premultiplied.
        float outAlpha = sa + da - sa * da;
        float outR = sr * (1 - da) + dr * (1 - sa) + sa * da * r;
        float outG = sg * (1 - da) + dg * (1 - sa) + sa * da * g;
        float outB = sb * (1 - da) + db * (1 - sa) + sa * da * b;
        return (uint)(ToByte(outR) | ToByte(outG) << GreenShift | ToByte(outB) << BlueShift | ToByte(outAlpha) << AlphaShift);
    }

    private static float Channel(uint pixel, int shift) => ((pixel >> shift) & 0xFF) / 255f;

    private static float Unpremultiply(float channel, float alpha) => alpha > 0 ? channel / alpha : 0f;

    private static int ToByte(float value) => (int)(Math.Clamp(value, 0f, 1f) * 255f + 0.5f);

    private static float Separable(BlendMode mode, float cb, float cs)
    {
        return mode switch
        {
            BlendMode.Multiply => cb * cs,
            BlendMode.Screen => Screen(cb, cs),
            BlendMode.Overlay => HardLight(cs, cb),
            BlendMode.Darken => MathF.Min(cb, cs),
            BlendMode.Lighten => MathF.Max(cb, cs),
            BlendMode.ColorDodge => ColorDodge(cb, cs),
            BlendMode.ColorBurn => ColorBurn(cb, cs),
            BlendMode.HardLight => HardLight(cb, cs),
            BlendMode.SoftLight => SoftLight(cb, cs),
            BlendMode.Difference => MathF.Abs(cb - cs),
            BlendMode.Exclusion => cb + cs - 2 * cb * cs,
            _ => cs,
        };
    }

    private static float Screen(float cb, float cs) => cb + cs - cb * cs;

    private static float ColorDodge(float cb, float cs)
    {
        // Checking cb == 0 before cs >= 1 makes a black backdrop stay black even under a white
        // source.
        if (cb == 0)
        {
            return 0;
        }

        return cs >= 1 ? 1 : MathF.Min(1, cb / (1 - cs));
    }

    private static float ColorBurn(float cb, float cs)
    {
        // Checking cb >= 1 first keeps a white backdrop white even when cs is 0.
        if (cb >= 1)
        {
            return 1;
        }

        return cs <= 0 ? 0 : 1 - MathF.Min(1, (1 - cb) / cs);
    }

    private static float HardLight(float cb, float cs) => cs <= 0.5f ? cb * 2 * cs : Screen(cb, 2 * cs - 1);

    private static float SoftLight(float cb, float cs)
    {
        if (cs <= 0.5f)
        {
            return cb - (1 - 2 * cs) * cb * (1 - cb);
        }

        // Below cb = 0.25 a polynomial is used instead of the square root.
        float one = cb <= 0.25f ? ((16 * cb - 12) * cb + 4) * cb : MathF.Sqrt(cb);
        return cb + (2 * cs - 1) * (one - cb);
    }

    private readonly record struct Rgb(float R, float G, float B);

    /// <summary>The PDF non-separable blend functions.</summary>
    private static Rgb NonSeparable(BlendMode mode, Rgb backdrop, Rgb source)
    {
        return mode switch
        {
            BlendMode.Hue => SetLuminosity(SetSaturation(source, Saturation(backdrop)), Luminosity(backdrop)),
            BlendMode.Saturation => SetLuminosity(SetSaturation(backdrop, Saturation(source)), Luminosity(backdrop)),
            BlendMode.Color => SetLuminosity(source, Luminosity(backdrop)),
            _ => SetLuminosity(backdrop, Luminosity(source)),
        };
    }

    private static float Luminosity(Rgb c) => 0.30f * c.R + 0.59f * c.G + 0.11f * c.B;

    private static float Saturation(Rgb c) => MathF.Max(c.R, MathF.Max(c.G, c.B)) - MathF.Min(c.R, MathF.Min(c.G, c.B));

    private static Rgb SetLuminosity(Rgb c, float luminosity)
    {
        float d = luminosity - Luminosity(c);
        return ClipColor(new Rgb(c.R + d, c.G + d, c.B + d));
    }

    private static Rgb ClipColor(Rgb c)
    {
        float r = c.R, g = c.G, b = c.B;
        float l = Luminosity(c);
        float min = MathF.Min(r, MathF.Min(g, b)), max = MathF.Max(r, MathF.Max(g, b));
        // If a channel is below 0, every channel is pulled toward the luminosity l so the minimum
        // lands on 0 while l is kept.
        if (min < 0)
        {
            r = l + (r - l) * l / (l - min);
            g = l + (g - l) * l / (l - min);
            b = l + (b - l) * l / (l - min);
        }

        if (max > 1)
        {
            r = l + (r - l) * (1 - l) / (max - l);
            g = l + (g - l) * (1 - l) / (max - l);
            b = l + (b - l) * (1 - l) / (max - l);
        }

        return new Rgb(r, g, b);
    }

    private static Rgb SetSaturation(Rgb c, float saturation)
    {
        float max = MathF.Max(c.R, MathF.Max(c.G, c.B)), min = MathF.Min(c.R, MathF.Min(c.G, c.B));

        float Stretch(float channel) => (channel - min) * saturation / (max - min);

        // A grey input (max == min) has no hue to stretch, so the result is black. The check also
        // avoids dividing by zero.
        return max <= min ? new Rgb(0, 0, 0) : new Rgb(Stretch(c.R), Stretch(c.G), Stretch(c.B));
    }
}
