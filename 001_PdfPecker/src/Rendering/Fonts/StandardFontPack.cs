using System.IO.Compression;
using System.Text;
using PdfPecker.Rendering.Graphics;

namespace PdfPecker.Rendering.Fonts;

/// <summary>
/// The standard faces as a single embedded, deflate-compressed pack. The pack
/// also carries a glyph-name → Unicode table, so glyph names from the standard
/// encodings can be mapped to characters.
/// </summary>
internal static class StandardFontPack
{
    public const string ResourceName = "PdfPecker.Rendering.Fonts.StandardFonts.bin";

    /// <summary>Standard-encoding glyph name → Unicode scalar.</summary>
    public static int? NameToUnicode(string name) =>
        Data.Value.Names.TryGetValue(name, out int u) ? u : null;

    /// <summary>A standard face by its name, or null if absent.</summary>
    public static PackFace? Face(string name) =>
        Data.Value.Faces.TryGetValue(name, out var f) ? f : null;

    private sealed class Pack
    {
        public readonly Dictionary<string, int> Names = new(StringComparer.Ordinal);
        public readonly Dictionary<string, PackFace> Faces = new(StringComparer.Ordinal);
    }

    private static readonly Lazy<Pack> Data = new(Load);

    private static Pack Load()
    {
        var pack = new Pack();
        using var stream = typeof(StandardFontPack).Assembly.GetManifestResourceStream(ResourceName);
        // A missing resource or a bad magic gives an empty pack, so every lookup then returns
        // null.
        if (stream == null) return pack; // resource absent: empty pack
        using var deflate = new DeflateStream(stream, CompressionMode.Decompress);
        using var raw = new MemoryStream();
        deflate.CopyTo(raw);
        var r = new Reader(raw.ToArray());
        if (r.Byte() != (byte)'P' || r.Byte() != (byte)'P' || r.Byte() != (byte)'F' || r.Byte() != (byte)'1')
            return pack;
        int nCount = r.VarInt();
        for (int i = 0; i < nCount; i++)
        {
            string name = r.Str();
            pack.Names[name] = r.VarInt();
        }
        int fCount = r.VarInt();
        for (int i = 0; i < fCount; i++)
        {
            var face = PackFace.Read(r);
            // A later face with the same name replaces an earlier one.
            pack.Faces[face.Name] = face;
        }
        return pack;
    }

    /// <summary>Sequential reader over the prepared format.</summary>
    internal sealed class Reader
    {
        public readonly byte[] D;
        public int Pos;
        public Reader(byte[] d) { D = d; }
        public byte Byte() => D[Pos++];

        public int VarInt()
        {
            int r = 0, shift = 0;
            byte b;
            // Little-endian base-128 varint: the high bit marks a following byte. For example, the
            // bytes 0x96 0x01 give 150.
            do { b = D[Pos++]; r |= (b & 0x7F) << shift; shift += 7; } while ((b & 0x80) != 0);
            return r;
        }

        public int ZigZag()
        {
            int v = VarInt();
            // Undoes the zigzag mapping: 0, 1, 2, 3 decode to 0, -1, 1, -2.
            return (v >> 1) ^ -(v & 1);
        }

        public string Str()
        {
            // The length is a single byte, so names are at most 255 Latin-1 bytes.
            int n = Byte();
            string s = Encoding.Latin1.GetString(D, Pos, n);
            Pos += n;
            return s;
        }
    }
}

/// <summary>A pack face: cmap + per-glyph compressed outlines.</summary>
internal sealed class PackFace : IGlyphSource
{
    public string Name = "";
    public int UnitsPerEm = 2048;
    public int Ascent, Descent;
    byte[] _data = System.Array.Empty<byte>();
    int[] _offsets = System.Array.Empty<int>();
    int[] _advances = System.Array.Empty<int>();
    PathData[] _cache = System.Array.Empty<PathData>();
    readonly Dictionary<int, int> _cmap = new();

    public Matrix FontMatrix => Matrix.Scale(1.0 / UnitsPerEm, 1.0 / UnitsPerEm);
    public int GlyphCount => _offsets.Length;
    /// <summary>
    /// Unmapped code points fall back to glyph 0.
    /// </summary>
    public int Lookup(int unicode) => _cmap.TryGetValue(unicode, out int gid) ? gid : 0;
    /// <summary>
    /// -1 marks an out-of-range glyph id.
    /// </summary>
    public double Advance(int gid) => gid >= 0 && gid < _advances.Length ? _advances[gid] : -1;

    internal static PackFace Read(StandardFontPack.Reader r)
    {
        var f = new PackFace
        {
            Name = r.Str(),
            UnitsPerEm = r.VarInt(),
            Ascent = r.ZigZag(),
            Descent = r.ZigZag()
        };
        int glyphs = r.VarInt();
        int cp = r.VarInt();
        int code = 0;
        for (int i = 0; i < cp; i++)
        {
            // Cmap code points are stored as gaps from the previous one. For example, the gaps 32,
            // 1, 1 give the codes 32, 33 and 34.
            code += r.VarInt();
            f._cmap[code] = r.VarInt();
        }
        // Scan, not decode: only each glyph's offset is recorded here.
        f._data = r.D;
        f._offsets = new int[glyphs];
        f._advances = new int[glyphs];
        f._cache = new PathData[glyphs];
        for (int g = 0; g < glyphs; g++)
        {
            f._advances[g] = r.VarInt();
            // The offset points at the contour count, after the advance, so an outline decoder
            // starts reading from the contour count.
            f._offsets[g] = r.Pos;
            int n = r.VarInt();
            for (int c = 0; c < n; c++)
            {
                // Each contour holds m points: a flag bitmap of (m+7)/8 bytes, then an x and a y
                // varint per point. For example, m = 10 skips 2 flag bytes and reads 20 varints.
                int m = r.VarInt();
                r.Pos += (m + 7) / 8;
                for (int k = 0; k < 2 * m; k++) r.VarInt();
            }
        }
        return f;
    }

    /// <summary>
    /// The glyph's outline in font units, decoded on first use and then kept. Points are zigzag
    /// deltas from the previous point, running on across contours; a set flag bit (lowest bit
    /// first) marks an on-curve point, and two off-curve points in a row imply the on-curve
    /// point halfway between them.
    /// </summary>
    public PathData? GetGlyph(int gid)
    {
        if (gid < 0 || gid >= _offsets.Length) return null;
        var cached = _cache[gid];
        if (cached != null) return cached;
        var r = new StandardFontPack.Reader(_data) { Pos = _offsets[gid] };
        var path = new PathData();
        int n = r.VarInt();
        int x = 0, y = 0;
        for (int c = 0; c < n; c++)
        {
            int m = r.VarInt();
            int flags = r.Pos;
            r.Pos += (m + 7) / 8;
            var xs = new double[m];
            var ys = new double[m];
            var on = new bool[m];
            for (int k = 0; k < m; k++)
            {
                x += r.ZigZag();
                y += r.ZigZag();
                xs[k] = x;
                ys[k] = y;
                on[k] = ((_data[flags + (k >> 3)] >> (k & 7)) & 1) != 0;
            }
            AddContour(path, xs, ys, on);
        }
        return _cache[gid] = path;
    }

    /// <summary>One closed quadratic contour, written as cubics.</summary>
    internal static void AddContour(PathData path, double[] xs, double[] ys, bool[] on)
    {
        int m = xs.Length;
        if (m == 0) return;
        // The contour starts on its first on-curve point; one with none starts halfway between
        // its last and first points.
        int start = Array.IndexOf(on, true);
        double sx = start >= 0 ? xs[start] : (xs[m - 1] + xs[0]) / 2;
        double sy = start >= 0 ? ys[start] : (ys[m - 1] + ys[0]) / 2;
        double px = sx, py = sy, cx = 0, cy = 0;
        bool pending = false;
        path.Move(sx, sy);

        void Quad(double qx, double qy, double ex, double ey)
        {
            path.Cubic(px + 2.0 / 3 * (qx - px), py + 2.0 / 3 * (qy - py),
                ex + 2.0 / 3 * (qx - ex), ey + 2.0 / 3 * (qy - ey), ex, ey);
            px = ex;
            py = ey;
        }

        void Point(double x, double y, bool onCurve)
        {
            if (onCurve)
            {
                if (pending) Quad(cx, cy, x, y);
                else { path.Line(x, y); px = x; py = y; }
                pending = false;
                return;
            }
            if (pending) Quad(cx, cy, (cx + x) / 2, (cy + y) / 2);
            cx = x;
            cy = y;
            pending = true;
        }

        for (int k = 1; k < m + (start >= 0 ? 0 : 1); k++)
        {
            int i = start >= 0 ? (start + k) % m : k - 1;
            Point(xs[i], ys[i], on[i]);
        }
        Point(sx, sy, true);
        path.ClosePath();
    }
}
