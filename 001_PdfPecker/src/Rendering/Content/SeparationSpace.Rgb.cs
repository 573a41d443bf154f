using System;

namespace PdfPecker.Rendering.Content;

internal sealed partial class SeparationSpace
{
    private const int MaxStackComponents = 32;

    /// <summary>The tints through the tint transform into the alternate space; a single tint
    /// reads the lookup table once it is built.</summary>
    public override uint ToRgb(ReadOnlySpan<float> c)
    {
        if (_lut != null) return _lut[ToByte(c.Length > 0 ? c[0] : 0)];

        Span<double> tints = _n <= MaxStackComponents ? stackalloc double[Math.Max(1, _n)] : new double[_n];
        for (int i = 0; i < _n; i++) tints[i] = i < c.Length ? Math.Clamp(c[i], 0, 1) : 0;
        if (_alt is null)
        {
            // Without an alternate space the strongest tint shows as gray.
            double most = 0;
            foreach (double t in tints) most = Math.Max(most, t);
            return Rgb(1 - most, 1 - most, 1 - most);
        }

        int altCount = _alt.Components;
        int size = Math.Max(Math.Max(1, altCount), _fn?.Outputs ?? 0);
        Span<double> alternate = size <= MaxStackComponents ? stackalloc double[size] : new double[size];
        if (_fn is null || _fn.Outputs < altCount) TintAsGray(tints, alternate);
        else _fn.Eval(tints, alternate);

        Span<float> values = altCount <= MaxStackComponents ? stackalloc float[Math.Max(1, altCount)] : new float[altCount];
        for (int i = 0; i < altCount; i++) values[i] = (float)alternate[i];
        return _alt.ToRgb(values[..altCount]);
    }
}
