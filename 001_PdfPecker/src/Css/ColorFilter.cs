/*
 * Folds the color operations of a CSS filter list into matrices and applies them in order to pixel
 * colors, clamping after each step. The ARGB overload unpacks channels to 0–1, runs the float
 * overload, repacks them with the original alpha, and caches results behind a lock.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfPecker.Css;

/// <summary>
/// HTML 强制深色模式的颜色滤镜：把一串 CSS filter 中的颜色操作折叠成一组 5×4 颜色矩阵，
/// 再把矩阵应用到像素颜色上。
/// </summary>
sealed class ColorFilter
{
    readonly float[][] _matrices;
    readonly Dictionary<uint, uint> _cache = new();

    /// <summary>颜色分量（5×4）。每个矩阵对应一次 filter 操作。</summary>
    public ColorFilter(IEnumerable<FilterFunction> functions)
    {
        // Non-color functions are dropped, and the rest keep their input order.
        _matrices = functions
            .Where(f => f.IsColor)
            .Select(f => f.Matrix())
            .ToArray();
    }

    public bool IsIdentity => _matrices.Length == 0;

    /// <summary>由全部矩阵数值拼成的 key 字符串。</summary>
    public string Key =>
        string.Join(";", _matrices.Select(m =>
            string.Join(",", m.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));

    /// <summary>对一个 ARGB 像素应用颜色矩阵。</summary>
    public uint Apply(uint argb)
    {
        // The lock is released while computing, so two threads may compute the same pixel and both
        // store the same value.
        lock (_cache)
            if (_cache.TryGetValue(argb, out uint cached)) return cached;

        float r = ((argb >> 16) & 0xFF) / 255f;
        float g = ((argb >> 8) & 0xFF) / 255f;
        float b = (argb & 0xFF) / 255f;
        Apply(ref r, ref g, ref b);
        uint outArgb = (argb & 0xFF000000u) | ((uint)MathF.Round(r * 255) << 16) | ((uint)MathF.Round(g * 255) << 8) | (uint)MathF.Round(b * 255);
        lock (_cache)
        {
            // The cache stops growing at 4096 entries; later misses are still computed but not
            // stored.
            if (_cache.Count < 4096) _cache[argb] = outArgb;
        }
        return outArgb;
    }

    /// <summary>对 rgb 三通道（0~1）依次应用矩阵：后者 = 前者之后继续应用。</summary>
    public void Apply(ref float r, ref float g, ref float b)
    {
        foreach (var m in _matrices)
        {
            // Rows have stride 5, so green starts at m[5]. m[3] and m[4] are both added
            // unweighted.
            float rr = m[0] * r + m[1] * g + m[2] * b + m[3] + m[4];
            float gg = m[5] * r + m[6] * g + m[7] * b + m[8] + m[9];
            float bb = m[10] * r + m[11] * g + m[12] * b + m[13] + m[14];
            // Clamping after each matrix cuts an out-of-range value before the next matrix reads
            // it.
            r = Math.Clamp(rr, 0, 1); g = Math.Clamp(gg, 0, 1); b = Math.Clamp(bb, 0, 1);
        }
    }
}
