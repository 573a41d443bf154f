using System;

namespace PdfPecker.Rendering.Content;

/// <summary>Separation / DeviceN tint spaces: tint components converted through
/// the alternate space's tint transform.</summary>
internal sealed partial class SeparationSpace(int n, bool none, bool all, ColorSpace? alt, PdfFunction? fn)
    : ColorSpace
{
    private const int LutSize = 256;
    private readonly int _n = n;
    public readonly bool IsNone = none;     // Separation /None paints nothing.
    public readonly bool IsAll = all;       // Separation /All paints on every colorant.
    private readonly ColorSpace? _alt = alt;
    private readonly PdfFunction? _fn = fn;
    private uint[]? _lut;

    override public int Components => _n;
    override public string Name => "Separation";

    /// <summary>
    /// The initial colour is tint 1 in every component, which is full coverage.
    /// </summary>
    override public float[] InitialColor() { var c = new float[_n]; Array.Fill(c, 1f); return c; }

    /// <summary>Last-resort alternate colour for an unconvertible tint vector: the
    /// strongest tint as gray (or as black in a four-component alternate).
    /// Full coverage is black in both shapes.</summary>
    private void TintAsGray(ReadOnlySpan<double> tints, Span<double> alternate)
    {
        double most = 0;
        foreach (double t in tints) most = Math.Max(most, t);
        // This requires a non-null alternate space and an output span at least as long as its
        // component count.
        int alt = _alt!.Components;
        for (int i = 0; i < alt; i++)
            alternate[i] = alt == 4 ? (i == 3 ? most : 0) : 1 - most;
    }

    /// <summary>For single-component spaces, samples the whole tint range once
    /// into a lookup table.</summary>
    public void BuildLut()
    {
        // The table is built only once and only for a single tint component.
        if (_n != 1 || _lut != null) return;
        var lut = new uint[LutSize];
        Span<float> one = stackalloc float[1];
        for (int i = 0; i < lut.Length; i++)
        {
            // i / 255 covers tints 0 to 1 in 256 steps.
            one[0] = i / 255f;
            lut[i] = ToRgb(one);
        }
        _lut = lut;
    }
}
