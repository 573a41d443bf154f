using System.Runtime.CompilerServices;

namespace PdfPecker.Rendering.Graphics;

/// <summary>
/// Filled-polygon rasterizer producing 8-bit coverage (anti-aliasing) per scanline.
///
/// Algorithm overview:
/// 1. Each edge is split into 1-pixel tall segments. The signed analytic area between the edge
///    and a unit vertical line is added to the pixel cells of the scanline it crosses.
/// 2. Prefix-summing along each row gives per-pixel winding; we then convert to coverage through
///    the nonzero <c>min(|w|,1)</c> or even-odd <c>1 − |1 − mod(w, 2)|</c> rule.
///
/// The accumulator is laid out with stride <c>width+2</c> so boundary writes never go out of
/// bounds. A per-row active range, plus a global active row range, allows <see cref="Render"/>
/// to skip empty scanlines quickly.
/// </summary>
internal sealed class Rasterizer
{
    private int _x0;
    private int _y0;
    private int _w;
    private int _h;
    private int _stride;
    private int _minRow;
    private int _maxRow;

    /// <summary>Start the rasterizer at the given pixel region [x0..x1) ×[y0..y1).</summary>
    public bool Begin(int x0, int y0, int x1, int y1)
    {
        if (x1 <= x0 || y1 <= y0) return false;
        _x0 = x0;
        _y0 = y0;
        _w = x1 - x0;
        _h = y1 - y0;
        _stride = _w + 2;

        // The cap at int.MaxValue / 2 leaves room for the doubling growth below without
        // overflowing an int-sized array length.
        long cells = (long)_stride * _h;
        if (cells > int.MaxValue / 2) return false;

        if (_acc.Length < cells)
            _acc = new float[Math.Max(cells, _acc.Length * 2L > int.MaxValue / 2 ? cells : _acc.Length * 2L)];
        if (_rowMin.Length < _h)
        {
            _rowMin = new int[Math.Max(_h, _rowMin.Length * 2)];
            _rowMax = new int[_rowMin.Length];
        }
        // Row ranges start empty (min above max) so the first touched column sets both bounds.
        for (int i = 0; i < _h; i++) { _rowMin[i] = int.MaxValue; _rowMax[i] = -1; }
        // The coverage buffer holds one byte per column of a row, so it must be at least one
        // stride long.
        if (_cov.Length < _stride) _cov = new byte[_stride * 2];
        _minRow = int.MaxValue;
        _maxRow = -1;
        return true;
    }

    public void AddPath(FlatPath p)
    {
        var pts = p.Pts;
        for (int c = 0; c < p.ContourCount; c++)
        {
            int s = p.Starts[c];
            int e = p.ContourEnd(c);
            if (e - s < 2) continue;
            // Starting from the last point closes every contour implicitly, so the fill is the
            // same whether or not the contour was marked closed.
            float xx = pts[(e - 1) * 2], yy = pts[(e - 1) * 2 + 1];
            for (int i = s; i < e; i++)
            {
                float xx2 = pts[i * 2], yy2 = pts[i * 2 + 1];
                Line(xx, yy, xx2, yy2);
                xx = xx2;
                yy = yy2;
            }
        }
    }

    public void Line(float ax, float ay, float bx, float by)
    {
        ax -= _x0; bx -= _x0;
        ay -= _y0; by -= _y0;
        // Horizontal edges add no winding, and a NaN anywhere would poison every cell it touches,
        // so both are dropped.
        if (ay == by || float.IsNaN(ax + ay + bx + by)) return;
        float dir = 1f;
        if (ay > by)
        {
            (ax, bx) = (bx, ax);
            (ay, by) = (by, ay);
            // Edges are walked top to bottom; dir keeps the original up or down sense so winding
            // still cancels correctly.
            dir = -1f;
        }
        // The edge lies entirely above or below the region, so it cannot change any row.
        if (by <= 0 || ay >= _h) return;
        float dxdy = (bx - ax) / (by - ay);
        if (ay < 0)
        {
            // Moves the start onto row 0 along the edge, keeping its slope; for example a slope of
            // 2 with ay = -1.5 shifts ax right by 3.
            ax -= ay * dxdy;
            ay = 0;
        }
        if (by > _h)
        {
            bx -= (by - _h) * dxdy;
            by = _h;
        }
        // Clipping can collapse the edge to zero height through float rounding.
        if (by <= ay) return;
        // If the clipped edge straddles the left or right pixel border, split it there so each
        // piece lies entirely on one side of the border.
        if ((ax < 0) != (bx < 0) && ax != bx)
        {
            float h = ay + (0 - ax) / (bx - ax) * (by - ay);
            // The clamp keeps rounding from putting the split point outside the clipped vertical
            // range.
            h = Math.Clamp(h, ay, by);
            PieceSplitRight(ax, ay, 0, h, dir);
            PieceSplitRight(0, h, bx, by, dir);
        }
        else
        {
            PieceSplitRight(ax, ay, bx, by, dir);
        }
    }

    private void PieceSplitRight(float ax, float ay, float bx, float by, float dir)
    {
        float hi = _w;
        if ((ax > hi) != (bx > hi) && ax != bx)
        {
            float h = ay + (hi - ax) / (bx - ax) * (by - ay);
            h = Math.Clamp(h, ay, by);
            Piece(ax, ay, hi, h, dir);
            Piece(hi, h, bx, by, dir);
        }
        else
        {
            Piece(ax, ay, bx, by, dir);
        }
    }

    private void Piece(float ax, float ay, float bx, float by, float dir)
    {
        if (by <= ay) return;
        // Area entirely right of the region never reaches a visible pixel, because the prefix sum
        // only runs left to right.
        if (ax >= _w && bx >= _w) return;
        if (ax <= 0 && bx <= 0)
        {
            // Area left of the region is folded onto column 0 so the winding it contributes still
            // reaches every pixel in the row.
            ax = bx = 0;
        }
        else if ((ax < 0) != (bx < 0))
        {
            ax = Math.Max(0, ax);
            bx = Math.Max(0, bx);
        }
        ax = Math.Min(ax, _w);
        bx = Math.Min(bx, _w);
        Accumulate(ax, ay, bx, by, dir);
    }

    private void Accumulate(float ax, float ay, float bx, float by, float dir)
    {
        var acc = _acc;
        int stride = _stride;
        float dxdy = (bx - ax) / (by - ay);
        float x = ax;
        int yTop = (int)ay;
        // Rows are clamped to _h so a float bottom just past the region cannot index past the last
        // row.
        int yBottom = Math.Min(_h, (int)MathF.Ceiling(by));
        if (yTop < _minRow) _minRow = yTop;
        if (yBottom - 1 > _maxRow) _maxRow = yBottom - 1;

        for (int y = yTop; y < yBottom; y++)
        {
            int baseIdx = y * stride;
                // The vertical extent of the edge inside this row, for example 0.25 when the edge
                // ends a quarter of the way down.
                float ySpan = MathF.Min(y + 1, by) - MathF.Max(y, ay);
            float x2 = x + dxdy * ySpan;
            float signedSpan = ySpan * dir;

            float xMin = x;
            float xMax = x2;
            if (xMin > xMax) (xMin, xMax) = (xMax, xMin);
            float xMinFloor = MathF.Floor(xMin);
            int xi = (int)xMinFloor;
            float xMaxCeil = MathF.Ceiling(xMax);
            int xLast = (int)xMaxCeil;

            if (xi < _rowMin[y]) _rowMin[y] = xi;
            // At least two columns are marked because the two-column case below always writes to
            // xi + 1.
            int wideEnd = Math.Max(xLast, xi + 1);
            if (wideEnd > _rowMax[y]) _rowMax[y] = wideEnd;

            if (xLast <= xi + 1)
            {
                // Span crosses at most two pixel columns: split the signed area between them.
                float xm = 0.5f * (x + x2) - xMinFloor;
                // xm is the span midpoint within the column; for example xm = 0.3 puts 70% of the
                // signed area in xi and 30% in xi + 1.
                acc[baseIdx + xi] += signedSpan - signedSpan * xm;
                acc[baseIdx + xi + 1] += signedSpan * xm;
                x = x2;
                continue;
            }

            float invDx = 1f / (xMax - xMin);
            float frac = xMin - xMinFloor;
            // The triangle cut off in the first column, 0.5·(1−frac)²/dx, is scaled by the whole
            // span so the pieces sum to signedSpan.
            float firstPixelArea = 0.5f * invDx * (1f - frac) * (1f - frac);
            float resultRemainder = xMax - xMaxCeil + 1f;
            float lastPixelArea = 0.5f * invDx * resultRemainder * resultRemainder;
            acc[baseIdx + xi] += signedSpan * firstPixelArea;

            if (xLast == xi + 2)
            {
                acc[baseIdx + xi + 1] += signedSpan * (1f - firstPixelArea - lastPixelArea);
            }
            else
            {
                // The running area from xMin to the right edge of column xi+1 is (1.5 − frac)/dx.
                float midPixelArea = invDx * (1.5f - frac);
                acc[baseIdx + xi + 1] += signedSpan * (midPixelArea - firstPixelArea);
                var spanWeight = signedSpan * invDx;
                // Each fully crossed interior column receives an equal share of 1/dx of the span.
                for (int j = xi + 2; j < xLast - 1; j++)
                    acc[baseIdx + j] += spanWeight;
                float midPixelArea2 = midPixelArea + (xLast - xi - 3) * invDx;
                // The second-to-last column takes what is left, so the total over all columns
                // stays exactly signedSpan.
                acc[baseIdx + xLast - 1] += signedSpan * (1f - midPixelArea2 - lastPixelArea);
            }
            // This writes up to index _w + 1, which the stride of width+2 reserves.
            acc[baseIdx + xLast] += signedSpan * lastPixelArea;
            x = x2;
        }
    }

    public void Render(bool evenOdd, ICoverageSink sink)
    {
        var acc = _acc;
        var cov = _cov;
        int stride = _stride;
        int w = _w;
        int yLo = Math.Max(0, _minRow);
        int yHi = Math.Min(_h - 1, _maxRow);
        for (int y = yLo; y <= yHi; y++)
        {
            int first = _rowMin[y];
            if (first == int.MaxValue) continue;
            // Column w + 1 is the last accumulator slot, so the active range never reads past the
            // stride.
            int last = Math.Min(_rowMax[y], w + 1);
            first = Math.Max(0, first);
            int baseIdx = y * stride;
            float wind = 0;
            int n = 0;
            int mainEnd = Math.Min(last, w);
            // Main span [first, mainEnd): write coverage, zero accumulator.
            for (int x = first; x < mainEnd; x++)
            {
                wind += acc[baseIdx + x];
                acc[baseIdx + x] = 0;
                cov[n++] = ToCoverage(wind, evenOdd);
            }
            // Trailing zeros up to stride (acc only — cov slots are no longer needed).
            for (int i = mainEnd; i <= last && i < stride; i++)
            {
                // Slots at or beyond w lie outside the visible row; they are still zeroed but add
                // nothing to the winding.
                if (i < w) wind += acc[baseIdx + i];
                acc[baseIdx + i] = 0;
            }
            if (n > 0) sink.Row(y + _y0, first + _x0, cov.AsSpan(0, n));
            // Right of the active span: the final accumulated winding is constant up to the right edge.
            if (mainEnd < w)
            {
                byte c = ToCoverage(wind, evenOdd);
                if (c != 0) sink.Span(y + _y0, mainEnd + _x0, w + _x0, c);
            }
            // Rows are reset as they are drawn, so the next Begin or path starts from empty state
            // without clearing the whole buffer.
            _rowMin[y] = int.MaxValue;
            _rowMax[y] = -1;
        }
        _minRow = int.MaxValue;
        _maxRow = -1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ToCoverage(float acc, bool evenOdd)
    {
        float f = Math.Abs(acc);
        if (evenOdd)
        {
            f %= 2;
            // Folds the value into a triangle wave: windings of 1 and 3 give full coverage, 0 and
            // 2 give none, with fractions in between.
            if (f > 1) f = 2 - f;
        }
        else if (f > 1) f = 1;
        // Adding 0.5 rounds to the nearest value rather than truncating; f is already at most 1,
        // so the result stays within 255.
        return (byte)(f * 255 + 0.5f);
    }

    private float[] _acc = new float[4096];
    private int[] _rowMin = new int[256];
    private int[] _rowMax = new int[256];
    private byte[] _cov = new byte[1024];
}
