using System.Runtime.CompilerServices;
using PdfPecker.Fonts;
using PdfPecker.Rendering.Fonts;
using PdfPecker.Rendering.Graphics;

namespace PdfPecker.Layout;

/// <summary>
/// The ink silhouette of TrueType and CFF glyph outlines, flattened once per glyph and cached per
/// font program: <see cref="Intercept"/> clips the outline to a band and walks the flattened
/// segments for the crossings, with <see cref="Bounds"/> for the full extent.
/// </summary>
internal static class GlyphInk
{
   // 1/1000 em.
   private const float FlattenTolerance = 0.001f;

   private sealed class Outlines
   {
      private readonly IGlyphSource _source;
      private readonly Dictionary<int, Contours> _glyphs = [];
      private readonly FlatPath _flat = new();

      /// <summary>A whole font file, parsed as an sfnt; <see cref="GlyphId"/> maps characters
      /// through its Windows Unicode <c>cmap</c>.</summary>
      public Outlines(byte[] data) => _source = data == null ? null : TrueTypeFont.Parse(data);

      public Outlines(FontProgram program)
      {
         var tags = program.Tables.Select(t => (TagName(t.Tag), t.Offset, t.Length));
         var ttf = TrueTypeFont.Parse(program.Data, tags);

         // A program that carries a CFF table takes its outlines from there instead.
         var cff = ttf?.CffTable;
         _source = cff == null ? ttf : CffFont.Parse(cff);
      }

      /// <summary>
      /// Only a TrueType source is looked up, through platform 3 encoding 1. A CFF source, or a
      /// missing font, always maps to glyph 0.
      /// </summary>
      public int GlyphId(char c) => _source is TrueTypeFont ttf ? ttf.Lookup(3, 1, c) : 0;

      public Contours Glyph(int gid)
      {
         // One Outlines instance is shared by every caller of a font program, and the flattening
         // buffer is reused, so lookup and flatten run under the lock. A null result is cached
         // too, so a bad glyph is not parsed again.
         lock (_glyphs)
            return _glyphs.TryGetValue(gid, out var c) ? c : _glyphs[gid] = Flatten(gid);
      }

      private Contours Flatten(int gid)
      {
         // An out-of-range or negative id, or a font that failed to parse, yields no ink rather
         // than an exception.
         if (_source == null || gid < 0 || gid >= _source.GlyphCount)
            return null;

         PathData path;
         try { path = _source.GetGlyph(gid); }
         catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or OverflowException or InvalidOperationException)
         {
            return null;     // a malformed outline is treated as no ink
         }

         if (path == null || path.IsEmpty)
            return null;

         _flat.Flatten(path, _source.FontMatrix, FlattenTolerance);
         // Each contour gets one extra pair for its NaN terminator, so the buffer holds every
         // flattened point plus one pair per contour.
         var points = new float[(_flat.Count + _flat.ContourCount) * 2];
         float bottom = float.MaxValue, top = float.MinValue;
         int n = 0;

         // A NaN pair ends each contour, so the scan can close every contour back to its start.
         for (int c = 0; c < _flat.ContourCount; c++)
         {
            for (int i = _flat.Starts[c], e = _flat.ContourEnd(c); i < e; i++)
            {
               float x = _flat.Pts[i * 2], y = _flat.Pts[i * 2 + 1];
               points[n++] = x; points[n++] = y;

               if (y < bottom) bottom = y;
               if (y > top) top = y;
            }
            points[n++] = float.NaN; points[n++] = float.NaN;
         }

         // Contours whose end does not advance past their start add only the terminator, so the
         // array can come out shorter than its allocation.
         if (n < points.Length)
            Array.Resize(ref points, n);

         return new(points, bottom, top);
      }

      private static string TagName(uint tag) => string.Create(4, tag, static (s, t) =>
      {
         // Unpacks a big-endian four-byte table tag into its four characters, high byte first.
         s[0] = (char)(t >> 24); s[1] = (char)(t >> 16 & 0xFF); s[2] = (char)(t >> 8 & 0xFF); s[3] = (char)(t & 0xFF);
      });
   }

   private sealed class Contours
   {
      public readonly float[] Points;
      public readonly float Bottom;
      public readonly float Top;

      public Contours(float[] points, float bottom, float top)
      {
         Points = points;
         Bottom = bottom;
         Top = top;
      }
   }

   private static readonly ConditionalWeakTable<FontProgram, Outlines> Fonts = new();
   private static readonly Lazy<Outlines>[] StandardFonts =
      StandardFont.All.Select(sf => new Lazy<Outlines>(() => new(BundledFonts.Data(sf)))).ToArray();

   /// <summary>
   /// The horizontal extent of the glyph's ink inside the band, or <c>false</c> when the
   /// program has no contour data or nothing of the glyph lies in the band.
   /// </summary>
   public static bool Intercept(FontProgram program, int gid, float low, float high, float skew,
      out float left, out float right) =>
      Intercept(Fonts.GetValue(program, static p => new(p)).Glyph(gid), low, high, skew, out left, out right);

   /// <summary>The ink band intercept of a standard-14 character, through the bundled font's outlines.</summary>
   public static bool Intercept(StandardFont font, char c, float low, float high, float skew,
      out float left, out float right)
   {
      var o = StandardFonts[font.Index].Value;
      return Intercept(o.Glyph(o.GlyphId(c)), low, high, skew, out left, out right);
   }

   private static bool Intercept(Contours contours, float low, float high, float skew,
      out float left, out float right)
   {
      left = float.MaxValue;
      right = float.MinValue;
      // The cached vertical extent rejects a glyph wholly above or below the band before any
      // segment is walked.
      if (contours == null || contours.Top < low || contours.Bottom > high)
         return false;

      var p = contours.Points;
      int s = 0;     // start of the contour being closed

      for (int i = 0; i + 1 < p.Length; i += 2)
      {
         if (!float.IsNaN(p[i]))
            continue;

         // Walks every edge of the contour. The last point pairs with the contour's first point,
         // which closes the outline.
         for (int j = s; j < i; j += 2)
         {
            int k = j + 2 < i ? j + 2 : s;
            Clip(p[j], p[j + 1], p[k], p[k + 1], low, high, skew, ref left, ref right);
         }

         // The next contour starts just after the NaN pair.
         s = i + 2;
      }

      // No segment reached the band when left is still MaxValue and right is still MinValue.
      return left <= right;     // any ink inside the band leaves samples in both
   }

   /// <summary>The horizontal extent over all of the glyph's outline, band-free.</summary>
   public static bool Extent(FontProgram program, int gid, out float left, out float right) =>
      Intercept(program, gid, float.NegativeInfinity, float.PositiveInfinity, 0f, out left, out right);

   /// <summary>
   /// The ink bounds of a glyph, with x sheared by <paramref name="skew"/> times y.
   /// </summary>
   public static bool Bounds(FontProgram program, int gid, float skew,
      out float left, out float bottom, out float right, out float top) =>
      Bounds(Fonts.GetValue(program, static p => new(p)).Glyph(gid), skew, out left, out bottom, out right, out top);

   /// <summary>The ink bounds of a standard-14 character, through the bundled font's outlines.</summary>
   public static bool Bounds(StandardFont font, char c,
      out float left, out float bottom, out float right, out float top)
   {
      var o = StandardFonts[font.Index].Value;
      return Bounds(o.Glyph(o.GlyphId(c)), 0f, out left, out bottom, out right, out top);
   }

   private static bool Bounds(Contours contours, float skew,
      out float left, out float bottom, out float right, out float top)
   {
      left = bottom = float.MaxValue;
      right = top = float.MinValue;
      if (contours == null)
         return false;

      var p = contours.Points;
      // NaN terminator pairs are skipped. An empty point list leaves the sentinels in place, so
      // the method returns false.
      for (int i = 0; i + 1 < p.Length; i += 2)
      {
         float y = p[i + 1];
         if (float.IsNaN(y)) continue;
         float x = p[i] + skew * y;
         if (x < left) left = x;
         if (x > right) right = x;
         if (y < bottom) bottom = y;
         if (y > top) top = y;
      }

      return left <= right;
   }

   private static void Clip(float x0, float y0, float x1, float y1, float low, float high, float skew,
      ref float left, ref float right)
   {
      if (Math.Max(y0, y1) < low || Math.Min(y0, y1) > high)
         return;

      float a = 0f, b = 1f;
      // A horizontal segment lies wholly inside the band once the earlier test passes, so both
      // ends are kept with t at 0 and 1.
      if (y1 != y0)
      {
         // These are the parameters where the segment meets each band edge; they are clamped to
         // the segment. For example, y0 0, y1 10 and a band from 2 to 4 give t values 0.2 and 0.4.
         float ta = (low - y0) / (y1 - y0), tb = (high - y0) / (y1 - y0);
         a = Math.Clamp(Math.Min(ta, tb), 0f, 1f);
         b = Math.Clamp(Math.Max(ta, tb), 0f, 1f);
      }

      for (int e = 0; e < 2; e++)
      {
         float t = e == 0 ? a : b;
         float y = y0 + (y1 - y0) * t;
         // The shear uses the clipped y, so a slanted band edge is measured at its own height.
         float x = x0 + (x1 - x0) * t + skew * y;
         if (x < left) left = x;
         if (x > right) right = x;
      }
   }
}
