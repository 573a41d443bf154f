using System;

namespace PdfPecker.Rendering.Graphics
{
  /// <summary>
  /// An immutable clip: a half-open device-space rect plus an optional
  /// coverage mask for paths. The mask is rasterized at intersection time
  /// via <see cref="Rasterizer"/>.
  /// </summary>
  internal sealed class ClipRegion
  {
    public ClipRegion(int x0, int y0, int x1, int y1, byte[] mask = null, int maskX0 = 0, int maskY0 = 0, int maskStride = 0)
    {
      // Inverted bounds collapse to an empty rect instead of going negative.
      X0 = x0; Y0 = y0; X1 = Math.Max(x0, x1); Y1 = Math.Max(y0, y1);
      Mask = mask; MaskX0 = maskX0; MaskY0 = maskY0; MaskStride = maskStride;
    }

    public int X0 { get; }
    public int Y0 { get; }
    public int X1 { get; }
    public int Y1 { get; }
    public byte[] Mask { get; }
    public int MaskX0 { get; }
    public int MaskY0 { get; }
    public int MaskStride { get; }
    public bool IsEmpty => X1 <= X0 || Y1 <= Y0;

    /// <summary>Rect∩clip. Clamping can empty it; the mask is kept.</summary>
    public ClipRegion IntersectRect(int x0, int y0, int x1, int y1)
    {
      int nx0 = Math.Max(X0, x0), ny0 = Math.Max(Y0, y0), nx1 = Math.Min(X1, x1), ny1 = Math.Min(Y1, y1);
      // Returns the same instance when nothing changes, which lets callers compare by reference.
      return nx0 == X0 && ny0 == Y0 && nx1 == X1 && ny1 == Y1 ? this : new ClipRegion(nx0, ny0, nx1, ny1, Mask, MaskX0, MaskY0, MaskStride);
    }

    /// <summary>
    /// Intersection with a path's coverage. The path rasterizes into a mask
    /// over its own bounds (clipped to the current region), multiplied with
    /// the current mask if there is one, then the result is shrunk to the
    /// covered bounds.
    /// </summary>
    public ClipRegion IntersectPath(FlatPath devicePath, bool evenOdd, Rasterizer raster)
    {
      int left = Math.Max(X0, (int)MathF.Floor(devicePath.MinX));
      int top = Math.Max(Y0, (int)MathF.Floor(devicePath.MinY));
      // The +1 keeps the pixel column and row holding the ceiling of the path's extent, which the
      // half-open bounds would otherwise leave out.
      int right = Math.Min(X1, (int)MathF.Ceiling(devicePath.MaxX) + 1);
      int bottom = Math.Min(Y1, (int)MathF.Ceiling(devicePath.MaxY) + 1);
      if (devicePath.Count == 0 || right <= left || bottom <= top) return Empty();
      int w = right - left, h = bottom - top;
      var mask = new byte[w * h];
      if (raster.Begin(left, top, right, bottom))
      {
        raster.AddPath(devicePath);
        raster.Render(evenOdd, new MaskWriter(mask, left, top, w));
      }
      // Only the overlap of the new mask and the current one survives, using the same rounded
      // division by 255 as the pixel blend.
      if (Mask != null) MultiplyByCurrentMask(mask, left, top, w, h);
      return !TryFindCoveredBounds(mask, w, h, out int x0, out int y0, out int x1, out int y1)
        ? Empty() : new ClipRegion(left + x0, top + y0, left + x1 + 1, top + y1 + 1, mask, left, top, w);
    }

    static ClipRegion Empty() => new ClipRegion(0, 0, 0, 0);

    void MultiplyByCurrentMask(byte[] mask, int left, int top, int width, int height)
    {
      var old = Mask;
      for (int y = 0; y < height; y++)
      {
        // The new bounds lie within the current rect, which the current mask covers, so the source
        // index stays inside the old mask.
        int di = y * width, si = (y + top - MaskY0) * MaskStride + (left - MaskX0);
        for (int x = 0; x < width; x++)
        {
          int c = mask[di + x];
          if (c != 0) mask[di + x] = (byte)((c * old[si + x] + 127) / 255);
        }
      }
    }

    static bool TryFindCoveredBounds(byte[] mask, int width, int height, out int minX, out int minY, out int maxX, out int maxY)
    {
      minX = width; minY = height; maxX = -1; maxY = -1;
      for (int y = 0; y < height; y++)
      {
        var row = mask.AsSpan(y * width, width);
        int first = row.IndexOfAnyExcept((byte)0);
        if (first < 0) continue;
        minX = Math.Min(minX, first);
        maxX = Math.Max(maxX, row.LastIndexOfAnyExcept((byte)0));
        minY = Math.Min(minY, y);
        maxY = y;
      }
      // maxX stays -1 only when every row is fully zero.
      return maxX >= 0;
    }

    sealed class MaskWriter : ICoverageSink
    {
      readonly byte[] _m;
      readonly int _x0, _y0, _stride;
      public MaskWriter(byte[] m, int x0, int y0, int stride) { _m = m; _x0 = x0; _y0 = y0; _stride = stride; }
      public void Row(int y, int rowX0, ReadOnlySpan<byte> cov)
        => cov.CopyTo(_m.AsSpan((y - _y0) * _stride + rowX0 - _x0));
      public void Span(int y, int spanX0, int spanX1, byte cov)
        => _m.AsSpan((y - _y0) * _stride + spanX0 - _x0, spanX1 - spanX0).Fill(cov);
    }
  }
}
