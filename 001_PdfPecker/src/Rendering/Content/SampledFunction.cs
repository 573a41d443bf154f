using System;

namespace PdfPecker.Rendering.Content;

internal sealed partial class SampledFunction
{
    /// <summary>Multilinear interpolation between the samples at the corners of the input's
    /// cell, mapped through Decode and clipped to the Range.</summary>
    public override void Eval(ReadOnlySpan<double> input, Span<double> output)
    {
        int inputs = _sizes.Length;
        Span<int> start = stackalloc int[inputs];
        Span<double> fraction = stackalloc double[inputs];
        for (int i = 0; i < inputs; i++) LocateInCell(input, i, out start[i], out fraction[i]);

        int n = Math.Min(_outputs, output.Length);
        output[..n].Clear();
        for (int corner = 0; corner < 1 << inputs; corner++)
        {
            var (weight, offset) = Corner(corner, start, fraction);
            if (weight == 0) continue;
            for (int j = 0; j < n; j++) output[j] += weight * _samples[offset + j];
        }
        // Samples are held as 0..1, so Decode maps that range onto its own.
        for (int j = 0; j < n; j++) output[j] = Interpolate(output[j], 0, 1, _decode[2 * j], _decode[2 * j + 1]);
        ClipOutput(output[..n]);
    }
}
