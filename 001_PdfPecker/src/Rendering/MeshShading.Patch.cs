namespace PdfPecker.Rendering;

internal static partial class MeshShading
{
    private sealed partial class MeshPainter
    {
        /// <summary>
        /// A Coons (12 points) or tensor (16 points) patch in stream order: the points go to
        /// their grid places, a Coons patch gets its four inner points, and the surface is cut
        /// into cells about <see cref="PixelsPerPatchStep"/> device pixels wide, each filled as
        /// two triangles, with colours interpolated between the four corners.
        /// </summary>
        public void FillPatch(ReadOnlySpan<(double X, double Y)> points, ReadOnlySpan<VertexColor> colors, bool tensor)
        {
            Span<(double X, double Y)> p = stackalloc (double X, double Y)[TensorPoints];
            int count = tensor ? TensorPoints : CoonsPoints;
            for (int i = 0; i < count; i++)
                p[PatchPointGridPositions[i]] = points[i];
            if (!tensor)
                AddCoonsInnerPoints(p);

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var (x, y) in p)
            {
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            // A patch with a non-finite point has no shape to fill.
            if (!double.IsFinite(maxX - minX) || !double.IsFinite(maxY - minY))
                return;
            int steps = (int)Math.Clamp(Math.Ceiling(Math.Max(maxX - minX, maxY - minY) / PixelsPerPatchStep), 1, MaxPatchSteps);

            int side = steps + 1;
            var grid = new Vertex[side * side];
            Span<double> rowWeights = stackalloc double[4];
            Span<double> columnWeights = stackalloc double[4];
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                Bernstein(t, rowWeights);
                for (int j = 0; j <= steps; j++)
                {
                    double s = (double)j / steps;
                    Bernstein(s, columnWeights);
                    double x = 0, y = 0;
                    for (int r = 0; r < 4; r++)
                        for (int c = 0; c < 4; c++)
                        {
                            double w = rowWeights[r] * columnWeights[c];
                            x += w * p[r * 4 + c].X;
                            y += w * p[r * 4 + c].Y;
                        }
                    grid[i * side + j] = new Vertex(x, y, CornerMix(colors, s, t));
                }
            }

            for (int i = 0; i < steps; i++)
                for (int j = 0; j < steps; j++)
                {
                    if (!HasBudget)
                        return;
                    ref var a = ref grid[i * side + j];
                    ref var b = ref grid[i * side + j + 1];
                    ref var c = ref grid[(i + 1) * side + j + 1];
                    ref var d = ref grid[(i + 1) * side + j];
                    FillTriangle(a, b, c);
                    FillTriangle(a, c, d);
                }
        }

        /// <summary>
        /// Bilinear colour over the patch: c1 sits at the first point, c2 at the fourth, c3 at the
        /// seventh and c4 at the tenth, the patch's corners in stream order.
        /// </summary>
        private static VertexColor CornerMix(ReadOnlySpan<VertexColor> c, double s, double t)
        {
            double w0 = (1 - s) * (1 - t), w1 = s * (1 - t), w2 = s * t, w3 = (1 - s) * t;
            return new VertexColor(
                c[0].C0 * w0 + c[1].C0 * w1 + c[2].C0 * w2 + c[3].C0 * w3,
                c[0].C1 * w0 + c[1].C1 * w1 + c[2].C1 * w2 + c[3].C1 * w3,
                c[0].C2 * w0 + c[1].C2 * w1 + c[2].C2 * w2 + c[3].C2 * w3);
        }
    }
}
