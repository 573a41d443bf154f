/*
 * Inverts the two-dimensional wavelet transform of a tile component, in place in its coefficient
 * buffer. InverseDwt climbs from resolution 1 upward. At each step it takes the top-left rectangle
 * of that resolution, whose low and high halves lie side by side. It interleaves and synthesises
 * the rows, then the columns, and the result becomes the low part of the next resolution. Columns
 * are copied out a strip at a time into row-major scratch, so the row helpers can lift whole rows
 * with Vector<float>.
 */
using System.Numerics;

namespace PdfPecker.Rendering.Images;

internal sealed partial class JpxDecoder
{
    /// <summary>The irreversible lifting coefficients; the column transform is vectorized across a strip of columns.</summary>
    private const float Alpha = -1.5861343f;
    private const float Beta = -0.052980117f;
    private const float Gamma = 0.8829111f;
    private const float Delta = 0.44350687f;
    private const float K = 1.2301741f;

    private const int Strip = 32;

    /// <summary>
    /// Inverts the wavelet transform one resolution at a time: rows first, then
    /// strips of columns, both spread over the processors for large levels.
    /// </summary>
    private static void InverseDwt(TileComponent tc)
    {
        var buffer = tc.Buffer;
        int stride = tc.Width;
        bool reversible = tc.Style.Reversible;
        for (int r = 1; r < tc.Resolutions.Length; r++)
        {
            var res = tc.Resolutions[r];
            int width = res.X1 - res.X0;
            int height = res.Y1 - res.Y0;
            if (width <= 0 || height <= 0)
                continue;
            // xLow is where the first low-pass sample lands after interleaving: 0 when X0 is even,
            // 1 when it is odd.
            int lowWidth = CeilDivPow2(res.X1, 1) - CeilDivPow2(res.X0, 1);
            int lowHeight = CeilDivPow2(res.Y1, 1) - CeilDivPow2(res.Y0, 1);
            int xLow = res.X0 & 1;
            int x0 = res.X0;
            // Only levels of at least 512 by 512 go parallel, and then only with 16 or more rows
            // or strips.
            int minParallel = (long)width * height >= 512 * 512 ? 16 : int.MaxValue;
            ParallelRange(height, minParallel, () => new float[width], (y, row) =>
            {
                int at = y * stride;
                // Low samples fill every other slot from xLow, high samples fill the rest, and the
                // synthesised row is copied back over the same span.
                for (int i = 0, x = xLow; i < lowWidth; i++, x += 2)
                    row[x] = buffer[at + i];
                for (int i = lowWidth, x = 1 - xLow; i < width; i++, x += 2)
                    row[x] = buffer[at + i];
                SynthesizeRow(row.AsSpan(0, width), x0, reversible);
                Array.Copy(row, 0, buffer, at, width);
            });
            int yLow = res.Y0 & 1;
            int y0 = res.Y0;
            ParallelRange((width + Strip - 1) / Strip, minParallel, () => new float[Strip * height], (k, strip) =>
            {
                int left = k * Strip;
                int columns = Math.Min(Strip, width - left);
                for (int y = 0; y < height; y++)
                {
                    // Rows are interleaved the same way: low row y goes to yLow + 2y, and high
                    // rows take the other parity.
                    int target = y < lowHeight ? yLow + 2 * y : 1 - yLow + 2 * (y - lowHeight);
                    Array.Copy(buffer, y * stride + left, strip, target * columns, columns);
                }
                SynthesizeColumns(strip, columns, height, y0, reversible);
                for (int y = 0; y < height; y++)
                    Array.Copy(strip, y * columns, buffer, y * stride + left, columns);
            });
        }
    }

    /// <summary>One-dimensional synthesis of an interleaved row whose first sample sits at <paramref name="i0"/>.</summary>
    private static void SynthesizeRow(Span<float> x, int i0, bool reversible)
    {
        int n = x.Length;
        // A lone sample is left as is when it is low-pass, and halved when its coordinate is odd.
        if (n == 1)
        {
            if ((i0 & 1) != 0)
                x[0] /= 2;
            return;
        }
        int low = i0 & 1;
        int high = 1 - low;
        if (reversible)
        {
            // Even-coordinate samples first lose floor((left + right + 2) / 4) of their
            // neighbours; then odd-coordinate samples gain floor((left + right) / 2) of the
            // updated values. Mirror supplies the missing neighbour at each end.
            for (int i = low; i < n; i += 2)
                x[i] -= MathF.Floor((x[Mirror(i - 1, n)] + x[Mirror(i + 1, n)] + 2) / 4);
            for (int i = high; i < n; i += 2)
                x[i] += MathF.Floor((x[Mirror(i - 1, n)] + x[Mirror(i + 1, n)]) / 2);
            return;
        }
        // Low samples are scaled by K and high samples by its reciprocal, then the four lifting
        // steps are undone in reverse order.
        for (int i = low; i < n; i += 2)
            x[i] *= K;
        for (int i = high; i < n; i += 2)
            x[i] *= 0.8128931f;
        Lift(x, low, Delta);
        Lift(x, high, Gamma);
        Lift(x, low, Beta);
        Lift(x, high, Alpha);
    }

    /// <summary>
    /// Each sample of the given parity loses c times the sum of its two neighbours. At an end, the
    /// single neighbour counts twice, which is the symmetric extension. At least two samples are
    /// needed, which the n == 1 case in the callers guarantees.
    /// </summary>
    private static void Lift(Span<float> x, int start, float c)
    {
        int n = x.Length;
        int i = start;
        if (i == 0)
        {
            x[0] -= c * 2 * x[1];
            i = 2;
        }
        for (; i < n - 1; i += 2)
            x[i] -= c * (x[i - 1] + x[i + 1]);
        if (i == n - 1)
            x[i] -= c * 2 * x[n - 2];
    }

    /// <summary>Symmetric extension of an index into 0..n-1.</summary>
    private static int Mirror(int i, int n) => i < 0 ? -i : i < n ? i : 2 * (n - 1) - i;

    /// <summary>One-dimensional synthesis down the columns of a strip, a whole row of the strip at a time.</summary>
    private static void SynthesizeColumns(float[] data, int w, int h, int i0, bool reversible)
    {
        // Works like SynthesizeRow, with row j standing for sample j of every column in the strip.
        if (h == 1)
        {
            if ((i0 & 1) != 0)
            {
                for (int x = 0; x < w; x++)
                    data[x] /= 2;
            }
            return;
        }
        int low = i0 & 1;
        int high = 1 - low;
        if (reversible)
        {
            for (int j = low; j < h; j += 2)
                RowLift53(data, w, j, Mirror(j - 1, h), Mirror(j + 1, h), true);
            for (int j = high; j < h; j += 2)
                RowLift53(data, w, j, Mirror(j - 1, h), Mirror(j + 1, h), false);
            return;
        }
        for (int j = 0; j < h; j++)
            RowScale(data.AsSpan(j * w, w), ((j - low) & 1) == 0 ? K : 0.8128931f);
        LiftRows(data, w, h, low, Delta);
        LiftRows(data, w, h, high, Gamma);
        LiftRows(data, w, h, low, Beta);
        LiftRows(data, w, h, high, Alpha);
    }

    private static void LiftRows(float[] data, int w, int h, int start, float c)
    {
        for (int j = start; j < h; j += 2)
            RowLift97(data, w, j, Mirror(j - 1, h), Mirror(j + 1, h), c);
    }

    private static void RowScale(Span<float> row, float s)
    {
        int i = 0;
        // Vectors handle whole chunks, and the scalar loop finishes the tail, or the whole row
        // when SIMD is not accelerated.
        if (Vector.IsHardwareAccelerated)
        {
            int count = Vector<float>.Count;
            var scale = new Vector<float>(s);
            for (; i + count <= row.Length; i += count)
                (new Vector<float>(row.Slice(i, count)) * scale).CopyTo(row.Slice(i, count));
        }
        for (; i < row.Length; i++)
            row[i] *= s;
    }

    /// <summary>One irreversible lifting step on row <paramref name="j"/> from rows <paramref name="ja"/> and <paramref name="jb"/>.</summary>
    private static void RowLift97(float[] data, int w, int j, int ja, int jb, float c)
    {
        var row = data.AsSpan(j * w, w);
        var above = data.AsSpan(ja * w, w);
        var below = data.AsSpan(jb * w, w);
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            int count = Vector<float>.Count;
            var factor = new Vector<float>(c);
            for (; i + count <= w; i += count)
            {
                var value = new Vector<float>(row.Slice(i, count));
                var sum = new Vector<float>(above.Slice(i, count)) + new Vector<float>(below.Slice(i, count));
                (value - factor * sum).CopyTo(row.Slice(i, count));
            }
        }
        for (; i < w; i++)
            row[i] -= c * (above[i] + below[i]);
    }

    /// <summary>One reversible lifting step on row <paramref name="j"/> from rows <paramref name="ja"/> and <paramref name="jb"/>.</summary>
    private static void RowLift53(float[] data, int w, int j, int ja, int jb, bool lowStep)
    {
        var row = data.AsSpan(j * w, w);
        var above = data.AsSpan(ja * w, w);
        var below = data.AsSpan(jb * w, w);
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            int count = Vector<float>.Count;
            var two = new Vector<float>(2f);
            var quarter = new Vector<float>(0.25f);
            var half = new Vector<float>(0.5f);
            for (; i + count <= w; i += count)
            {
                var value = new Vector<float>(row.Slice(i, count));
                var sum = new Vector<float>(above.Slice(i, count)) + new Vector<float>(below.Slice(i, count));
                (lowStep ? value - Vector.Floor((sum + two) * quarter) : value + Vector.Floor(sum * half))
                    .CopyTo(row.Slice(i, count));
            }
        }
        for (; i < w; i++)
            row[i] = lowStep
                ? row[i] - MathF.Floor((above[i] + below[i] + 2) / 4)
                : row[i] + MathF.Floor((above[i] + below[i]) / 2);
    }
}
