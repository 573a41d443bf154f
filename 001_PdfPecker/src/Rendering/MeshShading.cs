using PdfPecker.Rendering.Content;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering;

/// <summary>
/// Shading types 4–7 (ISO 32000-2 §8.7.4.5.5–8): free-form and lattice
/// gouraud-shaded triangle meshes and Coons and tensor-product patches.
/// </summary>
internal static partial class MeshShading
{
    // Shading-type numbers these painters answer (§8.7.4.2).
    private const int FreeFormType = 4;
    private const int LatticeType = 5;
    private const int CoonsType = 6;
    private const int TensorType = 7;

    // Defaults for the vertex record widths.
    private const int DefaultBitsPerCoordinate = 16;
    private const int DefaultBitsPerComponent = 8;
    private const int DefaultBitsPerFlag = 8;

    // Every lattice row holds at least two vertices; 2^16
    // is more than any page or buffer budget could paint anyway.
    private const int DefaultVerticesPerRow = 2;
    private const int MinVerticesPerRow = 2;
    private const int MaxVerticesPerRow = 65536;

    // A Coons patch has twelve boundary points, a tensor patch sixteen;
    // edge flags 1–3 carry four points and two colours over from the
    // previous patch.
    private const int TriangleCorners = 3;
    private const int PatchCorners = 4;
    private const int CoonsPoints = 12;
    private const int TensorPoints = 16;
    private const int SharedEdgePoints = 4;
    private const int SharedEdgeColors = 2;
    private static ReadOnlySpan<byte> SharedEdgePointIndices =>
    [
        3, 4, 5, 6, // flag 1: shared edge p4 p5 p6 p7
        6, 7, 8, 9, // flag 2: shared edge p7 p8 p9 p10
        9, 10, 11, 0, // flag 3: shared edge p10 p11 p12 p1
    ];

    private static ReadOnlySpan<byte> SharedEdgeColorIndices =>
    [
        1, 2, // flag 1: shared edge colours c2 c3
        2, 3, // flag 2: shared edge colours c3 c4
        3, 0, // flag 3: shared edge colours c4 c1
    ];

    public static void Paint(
        PdfFile file,
        PdfDict shading,
        int type,
        ColorSpace cs,
        PdfFunction? fn,
        Matrix toDevice,
        Canvas layer,
        int layerX,
        int layerY,
        ClipRegion clip,
        int pageWidth,
        int pageHeight)
    {
        var format = new MeshFormat(
            file.GetInt(shading, "BitsPerCoordinate", DefaultBitsPerCoordinate),
            file.GetInt(shading, "BitsPerComponent", DefaultBitsPerComponent),
            file.GetInt(shading, "BitsPerFlag", DefaultBitsPerFlag),
            ColorComponents: fn != null ? 1 : cs.Components);

        // /Decode [xmin xmax ymin ymax c1min c1max …] maps every
        // coordinate and colour component onto its range.
        double[]? decode = file.GetNumbers(shading, "Decode");
        // Lattice meshes carry no edge flags, so their /BitsPerFlag is not checked.
        if (!format.IsValid(type != LatticeType))
            return;
        // With a function there is one colour component, so this guarantees the slots 4 and 5 that
        // WithFunction and ReadColor index directly. The long arithmetic keeps a huge component
        // count from overflowing.
        if (decode == null || decode.Length < 4 + 2L * format.ColorComponents)
            return;

        // Only a stream shading carries vertex data. The data's length
        // adds to the work allowance.
        byte[] data = shading is PdfStream stream
            ? file.DecodeStream(stream)
            : [];
        // The budget is fixed before painting, so one mesh can never spend more than this
        // allowance however its vertices are laid out.
        long budget = MeshPainter.WorkBudget(pageWidth, pageHeight, data.Length);
        MeshPainter painter = fn == null
            ? new MeshPainter(layer, layerX, layerY, clip, budget)
            : MeshPainter.WithFunction(
                layer, layerX, layerY, clip, budget, cs, fn, decode);
        var reader = new MeshReader(data, format, decode, in toDevice, cs,
            parametric: fn != null);
        // Any other shading type paints nothing; the budget and decoded data are simply dropped.
        switch (type)
        {
            case FreeFormType:
                PaintFreeForm(ref reader, painter);
                break;
            case LatticeType:
                PaintLattice(ref reader, painter,
                    file.GetInt(shading, "VerticesPerRow", DefaultVerticesPerRow));
                break;
            case CoonsType or TensorType:
                PaintPatches(ref reader, painter, tensor: type == TensorType);
                break;
        }
    }

    /// <summary>Type 4 (§8.7.4.5.5): a stream of flagged vertices.</summary>
    private static void PaintFreeForm(ref MeshReader reader, MeshPainter painter)
    {
        // With edge flag 0 a vertex starts a new triangle of three
        // vertices; flags 1 and 2 continue a fan or strip begun by the
        // previous triangle, naming the shared edge to rebuild.
        long position = reader.Format.FlaggedVertexBits;
        var first = default(Vertex);
        var a = default(Vertex);
        var b = default(Vertex);
        // Counts the vertices gathered for the current triangle, 0 to 3; it stays at 3 while a
        // strip or fan continues.
        int done = 0;
        while (reader.HasMore(position) && painter.HasBudget)
        {
            int flag = reader.ReadFlag();
            var c = reader.ReadVertex();
            // Each flagged vertex record is padded to a whole byte before the next flag is read.
            reader.AlignToByte();
            // Only once a triangle is complete can flags 1 and 2 reuse its vertices. Flag 1 keeps
            // edge (a, b) and flag 2 keeps (first, b); either way the new vertex becomes b.
            if (done == TriangleCorners && flag != 0)
            {
                if (flag == 1)
                    first = a;
                a = b;
                b = c;
                painter.FillTriangle(in first, in a, in b);
            }
            else
            {
                // A flag the previous triangle couldn't follow starts
                // a fresh fan.
                if (done == TriangleCorners)
                    done = 0;
                switch (done++)
                {
                    case 0: first = c; break;
                    case 1: a = c; break;
                    default:
                        b = c;
                        painter.FillTriangle(in first, in a, in b);
                        break;
                }
            }
        }
    }

    /// <summary>Type 5 (§8.7.4.5.6): vertices laid out in rows of a known width, each cell between two rows split into two triangles.</summary>
    private static void PaintLattice(ref MeshReader reader, MeshPainter painter, int verticesPerRow)
    {
        if (verticesPerRow is < MinVerticesPerRow or > MaxVerticesPerRow)
            return;
        // Two row buffers are swapped after each row instead of being reallocated;
        // MaxVerticesPerRow bounds their size.
        var previous = new Vertex[verticesPerRow];
        var current = new Vertex[verticesPerRow];
        int row = 0;
        // A row cut short by the end of the data is never painted, because TryReadRow stops before
        // reading a vertex that doesn't fit whole.
        while (painter.HasBudget && TryReadRow(ref reader, current))
        {
            if (row > 0)
            {
                for (int i = 0; i + 1 < verticesPerRow; i++)
                {
                    // Each cell (i, i+1) between two rows becomes two triangles sharing the
                    // diagonal from previous[i+1] to current[i].
                    painter.FillTriangle(in previous[i], in previous[i + 1], in current[i]);
                    painter.FillTriangle(in previous[i + 1], in current[i + 1], in current[i]);
                }
            }
            (previous, current) = (current, previous);
            row++;
        }
    }

    private static bool TryReadRow(ref MeshReader reader, Span<Vertex> row)
    {
        long width = reader.Format.VertexBits;
        for (int i = 0; i < row.Length; i++)
        {
            if (!reader.HasMore(width))
                return false;
            row[i] = reader.ReadVertex();
        }

        return true;
    }

    /// <summary>
    /// Types 6–7: each patch is read whole, or with one edge and two
    /// colours carried over from the previous patch as its edge flag
    /// names, and handed to the painter.
    /// </summary>
    private static void PaintPatches(ref MeshReader reader, MeshPainter painter, bool tensor)
    {
        int points = tensor ? TensorPoints : CoonsPoints;
        var patch = new (double, double)[TensorPoints];
        var colors = new VertexColor[PatchCorners];
        var previousPoints = new (double, double)[TensorPoints];
        var previousColors = new VertexColor[PatchCorners];
        bool havePatch = false;
        // The flag check only covers the flag itself; the rest of the patch is checked once the
        // flag says how many points and colours follow.
        while (reader.HasMore(reader.Format.BitsPerFlag) && painter.HasBudget)
        {
            int flag = reader.ReadFlag();
            int morePoints = 0; // points carried over from the previous patch
            int moreColors = 0;
            if (flag != 0)
            {
                // A flag promising shared edges in front of a mesh
                // with none ends the mesh.
                if (!havePatch)
                    break;
                // These shared points and colours fill slots 0–3 and 0–1, and the loops below read
                // the rest from the stream.
                CopySharedEdge(flag, previousPoints, previousColors, patch, colors);
                morePoints = SharedEdgePoints;
                moreColors = SharedEdgeColors;
            }
            // A truncated final patch is dropped whole rather than painted from stale slots.
            if (!reader.HasMore(reader.Format.PatchBits(
                    points - morePoints, PatchCorners - moreColors)))
                break;
            for (int i = morePoints; i < points; i++)
                patch[i] = reader.ReadPoint();
            for (int i = moreColors; i < PatchCorners; i++)
                colors[i] = reader.ReadColor();
            reader.AlignToByte();
            painter.FillPatch(patch, colors, tensor);
            // The previous patch is kept in stream order, so SharedEdgePointIndices can name its
            // points by stream position.
            patch.CopyTo(previousPoints.AsSpan());
            colors.CopyTo(previousColors.AsSpan());
            havePatch = true;
        }
    }

    private static void CopySharedEdge(
        int flag,
        ReadOnlySpan<(double X, double Y)> previousPoints,
        ReadOnlySpan<VertexColor> previousColors,
        Span<(double X, double Y)> points,
        Span<VertexColor> colors)
    {
        // Any flag above 3 is treated like flag 3.
        int edge = flag == 1 ? 0 : flag == 2 ? 1 : 2;
        ReadOnlySpan<byte> pointIndices = SharedEdgePointIndices.Slice(
            edge * SharedEdgePoints, SharedEdgePoints);
        ReadOnlySpan<byte> colorIndices = SharedEdgeColorIndices.Slice(
            edge * SharedEdgeColors, SharedEdgeColors);
        for (int i = 0; i < SharedEdgePoints; i++)
            points[i] = previousPoints[pointIndices[i]];
        for (int i = 0; i < SharedEdgeColors; i++)
            colors[i] = previousColors[colorIndices[i]];
    }

    /// <summary>A vertex colour: RGB channels, or the function parameter in C0.</summary>
    private readonly record struct VertexColor(double C0, double C1, double C2);

    /// <summary>A vertex is a device-space position and its colour.</summary>
    private readonly record struct Vertex(double X, double Y, VertexColor Color);

    /// <summary>
    /// /BitsPerCoordinate, /BitsPerComponent and /BitsPerFlag. A
    /// vertex holds its coordinates first, then the colour components,
    /// each a whole number of bits.
    /// </summary>
    private readonly record struct MeshFormat(
        int BitsPerCoordinate,
        int BitsPerComponent,
        int BitsPerFlag,
        int ColorComponents)
    {
        public long PointBits => 2L * BitsPerCoordinate;
        public long ColorBits => (long)ColorComponents * BitsPerComponent;
        public long VertexBits => PointBits + ColorBits;
        public long FlaggedVertexBits => BitsPerFlag + VertexBits;

        /// <summary>
        /// For example, a Coons patch with 16-bit coordinates and 3 colour components of 8 bits,
        /// continuing from an edge, needs 8 × 32 + 2 × 24 = 304 bits.
        /// </summary>
        public long PatchBits(int points, int colors) => points * PointBits + colors * ColorBits;

        /// <summary>
        /// Coordinates allow 1, 2, 4, 8, 12, 16, 24, 32 bits. A width
        /// outside the allowed sets leaves the shading alone.
        /// Lattice meshes carry no flags.
        /// </summary>
        public bool IsValid(bool flagged)
        {
            bool bits = BitsPerCoordinate switch
            {
                1 or 2 or 4 or 8 or 12 or 16 or 24 or 32 => true,
                _ => false,
            };
            bits = bits && BitsPerComponent is 1 or 2 or 4 or 8 or 12 or 16;
            bits = bits && (!flagged || BitsPerFlag is 2 or 4 or 8);
            // A zero component count passes here; the /Decode length check then only needs the
            // coordinate slots.
            return bits && ColorComponents >= 0;
        }
    }

    /// <summary>Fills triangles and patches onto a layer within a clip region.</summary>
    private sealed partial class MeshPainter
    {
        // Colour lookup over the function's parameter range; 1024
        // entries are finer than 8-bit output shows.
        private const int LutSize = 1024;

        // Patch density: one step spans about 3 device pixels,
        // capped at 64 steps per axis.
        private const double PixelsPerPatchStep = 3;
        private const int MaxPatchSteps = 64;

        // Near-degenerate triangles are skipped; pixels a hair outside
        // an edge still count, so adjoining triangles leave no seams.
        private const double MinArea = 1e-12;
        private const double EdgeTolerance = -1e-7;
        private const uint OpaqueAlpha = 0xFF000000U;
        // Each spent unit covers at least one candidate pixel, so the
        // budget bounds the fill work even for one-pixel slivers.
        private const long BaseBudget = 1 << 20;
        private const long BudgetPerPixel = 64;
        // Longer vertex data earns a larger allowance.
        private const long BudgetPerDataByte = 16;
        // How much work passes between cancellation checks.
        private const long CancelCheckInterval = 1 << 16;

        /// <summary>
        /// Grid position (row * 4 + column) of each patch point in
        /// stream order: the twelve boundary points walk round the
        /// 4×4 grid, then the four inner points of a tensor patch.
        /// </summary>
        private static ReadOnlySpan<byte> PatchPointGridPositions =>
        [
            0, 1, 2, 3,
            7, 11, 15, 14, 13,
            12, 8, 4, 5, 6,
            10, 9,
        ];

        private readonly uint[] _pixels;
        private readonly int _width;
        private readonly int _layerX;
        private readonly int _layerY;
        private readonly int _clipX0;
        private readonly int _clipY0;
        private readonly int _clipX1;
        private readonly int _clipY1;
        private readonly uint[]? _lut;
        private readonly double _t0;
        private readonly double _tRange;
        private long _budget;
        private long _nextCancelCheck;

        public MeshPainter(
            Canvas layer,
            int layerX,
            int layerY,
            ClipRegion clip,
            long budget)
        {
            _pixels = layer.Pixels;
            _width = layer.Width;
            _layerX = layerX;
            _layerY = layerY;
            // The clip is narrowed to the layer's own bounds, so every pixel index computed from
            // it falls inside _pixels.
            _clipX0 = Math.Max(clip.X0, layerX);
            _clipY0 = Math.Max(clip.Y0, layerY);
            _clipX1 = Math.Min(clip.X1, layerX + layer.Width);
            _clipY1 = Math.Min(clip.Y1, layerY + layer.Height);
            _budget = budget;
            // The first cancellation check comes after CancelCheckInterval units have been spent.
            _nextCancelCheck = budget - CancelCheckInterval;
        }

        /// <summary>As above, with a colour lookup over the function parameter.</summary>
        private MeshPainter(
            Canvas layer,
            int layerX,
            int layerY,
            ClipRegion clip,
            long budget,
            uint[] lut,
            double t0,
            double t1)
            : this(layer, layerX, layerY, clip, budget)
        {
            _lut = lut;
            _t0 = t0;
            _tRange = t1 - t0;
        }

        /// <summary>
        /// Colour lookup over /Function, sampled across the parameter's
        /// /Decode range.
        /// </summary>
        public static MeshPainter WithFunction(
            Canvas layer,
            int layerX,
            int layerY,
            ClipRegion clip,
            long budget,
            ColorSpace cs,
            PdfFunction fn,
            ReadOnlySpan<double> decode)
        {
            double t0 = decode[4];
            double t1 = decode[5];
            return new MeshPainter(layer, layerX, layerY, clip, budget,
                ShadingColor.BuildLut(cs, fn, t0, t1, LutSize), t0, t1);
        }

        /// <summary>
        /// Per-mesh spending allowance. Triangles beyond it are
        /// dropped — never a partial triangle, so whatever is left
        /// paints exactly.
        /// </summary>
        public static long WorkBudget(int pageWidth, int pageHeight, int dataLength) =>
            BaseBudget + BudgetPerPixel * pageWidth * pageHeight + BudgetPerDataByte * dataLength;

        public bool HasBudget => _budget > 0;

        private void Spend(long work)
        {
            _budget -= work;
            // Check whether the round crossed the cancel cadence, not
            // whether it hit it: fills of ~CancelCheckInterval pixels
            // leave the remainder under the cadence and stride forever.
            if (_budget <= _nextCancelCheck)
            {
                PdfFile.CheckCancel();
                _nextCancelCheck = _budget - CancelCheckInterval;
            }
        }

        public void FillTriangle(in Vertex a, in Vertex b, in Vertex c)
        {
            // Every triangle costs one unit even when it is degenerate or clipped away, so a flood
            // of empty triangles still runs out the budget.
            Spend(1);
            // A triangle that would overdraw the budget is skipped whole, so no triangle is ever
            // left half drawn.
            if (!HasBudget)
                return;

            // This is twice the signed area. The weights below divide by it, so triangles of
            // either winding give the same positive weights inside.
            double area = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            if (Math.Abs(area) < MinArea)
                return;
            int x0 = Math.Max(_clipX0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
            // Ceiling on the upper bound may add one column or row past the triangle; the edge
            // test rejects those pixels.
            int x1 = Math.Min(_clipX1 - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
            int y0 = Math.Max(_clipY0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
            int y1 = Math.Min(_clipY1 - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));
            if (x1 < x0 || y1 < y0)
                return;

            // The charge is the area of the clipped bounding box, and it is paid before any pixel
            // is tested.
            Spend((long)(x1 - x0 + 1) * (y1 - y0 + 1));
            double scale = 1 / area;
            for (int y = y0; y <= y1; y++)
            {
                // Pixels are sampled at their centres.
                double py = y + 0.5;
                // row + x gives the offset of (x − _layerX, y − _layerY) in the layer.
                int row = (y - _layerY) * _width - _layerX;
                for (int x = x0; x <= x1; x++)
                {
                    double px = x + 0.5;
                    double w0 = ((b.X - px) * (c.Y - py) - (b.Y - py) * (c.X - px)) * scale;
                    double w1 = ((c.X - px) * (a.Y - py) - (c.Y - py) * (a.X - px)) * scale;
                    // The three weights always sum to 1, so only two need the cross products.
                    double w2 = 1 - w0 - w1;
                    if (w0 < EdgeTolerance || w1 < EdgeTolerance || w2 < EdgeTolerance)
                        continue;
                    _pixels[row + x] = Blend(a.Color, b.Color, c.Color, w0, w1, w2);
                }
            }
        }

        private uint Blend(in VertexColor a, in VertexColor b, in VertexColor c, double w0, double w1, double w2)
        {
            if (_lut != null)
            {
                double value = a.C0 * w0 + b.C0 * w1 + c.C0 * w2;
                // For example, with decode range [0, 1] and value 0.5, the index is (int)(0.5 ×
                // 1023 + 0.5) = 512. A zero-width range always maps to entry 0.
                int index = _tRange == 0
                    ? 0
                    : (int)Math.Clamp((value - _t0) / _tRange * (LutSize - 1) + 0.5, 0, LutSize - 1);
                return _lut[index];
            }
            // With no lookup table, C0–C2 are 0–255 channel values, so rounding and clamping gives
            // a byte.
            int r = (int)Math.Clamp(a.C0 * w0 + b.C0 * w1 + c.C0 * w2 + 0.5, 0, 255);
            int g = (int)Math.Clamp(a.C1 * w0 + b.C1 * w1 + c.C1 * w2 + 0.5, 0, 255);
            int bb = (int)Math.Clamp(a.C2 * w0 + b.C2 * w1 + c.C2 * w2 + 0.5, 0, 255);
            return (uint)(r | g << 8 | bb << 16 | OpaqueAlpha);
        }

        /// <summary>
        /// Rebuild the Coons patch's four inner control points from its
        /// twelve boundary points, all held at their grid positions.
        /// </summary>
        private static void AddCoonsInnerPoints(Span<(double X, double Y)> p)
        {
            p[5] = Inner(p[0], p[1], p[4], p[3], p[12], p[13], p[7], p[15]);
            p[6] = Inner(p[3], p[2], p[7], p[0], p[15], p[14], p[4], p[12]);
            p[9] = Inner(p[12], p[13], p[8], p[15], p[0], p[1], p[11], p[3]);
            p[10] = Inner(p[15], p[14], p[11], p[12], p[3], p[2], p[8], p[0]);
        }

        private static (double X, double Y) Inner(
            (double X, double Y) corner,
            (double X, double Y) n1,
            (double X, double Y) n2,
            (double X, double Y) far1,
            (double X, double Y) far2,
            (double X, double Y) o1,
            (double X, double Y) o2,
            (double X, double Y) opp) => (
            (-4 * corner.X + 6 * (n1.X + n2.X) - 2 * (far1.X + far2.X)
                + 3 * (o1.X + o2.X) - opp.X) / 9,
            (-4 * corner.Y + 6 * (n1.Y + n2.Y) - 2 * (far1.Y + far2.Y)
                + 3 * (o1.Y + o2.Y) - opp.Y) / 9);

        /// <summary>Bernstein basis weights of a cubic Bézier at t.</summary>
        private static void Bernstein(double t, Span<double> b)
        {
            double u = 1 - t;
            b[0] = u * u * u;
            b[1] = 3 * t * u * u;
            b[2] = 3 * t * t * u;
            b[3] = t * t * t;
        }
    }

    /// <summary>
    /// Reads mesh vertices bit by bit. /Decode maps each unsigned
    /// N-bit value onto [Dmin, Dmax] through the 2^N-1 denominator.
    /// </summary>
    private ref struct MeshReader
    {
        // /Decode slots ahead of the colour components.
        private const int XMin = 0;
        private const int XMax = 1;
        private const int YMin = 2;
        private const int YMax = 3;
        public const int ColorDecodeStart = 4;

        private BitReader _bits;
        private readonly ReadOnlySpan<double> _decode;
        private readonly Matrix _toDevice;
        private readonly ColorSpace _space;
        private readonly bool _parametric;
        private readonly float[] _components;

        public MeshReader(
            ReadOnlySpan<byte> data,
            MeshFormat format,
            ReadOnlySpan<double> decode,
            in Matrix toDevice,
            ColorSpace space,
            bool parametric)
        {
            _bits = new BitReader(data);
            Format = format;
            _decode = decode;
            _toDevice = toDevice;
            _space = space;
            _parametric = parametric;
            // The array is sized at least 1 so that a zero-component colour space still gets a
            // buffer.
            _components = new float[Math.Max(1, space.Components)];
        }

        public MeshFormat Format { get; }

        /// <summary>True while at least the given number of bits remain.</summary>
        public readonly bool HasMore(long bits) => _bits.HasMore(bits);

        public void AlignToByte() => _bits.AlignToByte();

        public int ReadFlag() => (int)_bits.Read(Format.BitsPerFlag);

        /// <summary>A device-space point with its /Decode applied.</summary>
        public (double X, double Y) ReadPoint()
        {
            int bits = Format.BitsPerCoordinate;
            double tx = Decode(_bits.Read(bits), bits, _decode[XMin], _decode[XMax]);
            double ty = Decode(_bits.Read(bits), bits, _decode[YMin], _decode[YMax]);
            return _toDevice.Apply(tx, ty);
        }

        public VertexColor ReadColor()
        {
            int bits = Format.BitsPerComponent;
            if (_parametric)
                return new VertexColor(Decode(_bits.Read(bits), bits, _decode[4], _decode[5]), 0, 0);
            int count = Format.ColorComponents;
            for (int i = 0; i < count; i++)
            {
                int slot = ColorDecodeStart + 2 * i;
                _components[i] = (float)Decode(_bits.Read(bits), bits, _decode[slot], _decode[slot + 1]);
            }
            uint rgb = _space.ToRgb(_components);
            // The RGB value is unpacked with red in the low byte, matching how Blend packs it.
            return new VertexColor(rgb & 0xFF, (rgb >> 8) & 0xFF, (rgb >> 16) & 0xFF);
        }

        public Vertex ReadVertex()
        {
            var (x, y) = ReadPoint();
            return new Vertex(x, y, ReadColor());
        }

        private static double Decode(uint raw, int bits, double min, double max)
        {
            // An N-bit field ranges from 0 to 2^N − 1. For example, 8 bits give 255, so a raw
            // value of 255 decodes to max and 0 decodes to min.
            double maxRaw = bits >= 32 ? uint.MaxValue : (1L << bits) - 1;
            return min + raw * (max - min) / maxRaw;
        }
    }

    /// <summary>
    /// Bit reader over shading data. Reads past the end return zeros.
    /// </summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private long _position;

        public BitReader(ReadOnlySpan<byte> data) => _data = data;

        /// <summary>True while whole fields of bits remain.</summary>
        public readonly bool HasMore(long bits) => _position + bits <= _data.Length * 8L;

        /// <summary>Each vertex or patch record ends on a byte boundary.</summary>
        public void AlignToByte() => _position = (_position + 7) & ~7L;

        public uint Read(int bits)
        {
            uint value = 0;
            for (int i = 0; i < bits; i++)
            {
                long bit = _position++;
                long byteIndex = bit >> 3;
                if (byteIndex >= _data.Length)
                    return value << (bits - 1 - i);
                // Bits are taken most-significant first within each byte.
                value = (value << 1) | ((uint)(_data[(int)byteIndex] >> (7 - (int)(bit & 7))) & 1);
            }
            return value;
        }
    }
}
