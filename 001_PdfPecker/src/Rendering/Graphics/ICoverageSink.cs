namespace PdfPecker.Rendering.Graphics;

/// <summary>Receives the coverage a rasterizer produces, row by row.</summary>
internal interface ICoverageSink
{
    /// <summary>Coverage of the pixels from <paramref name="x0"/> on, one byte per pixel.</summary>
    void Row(int y, int x0, ReadOnlySpan<byte> cov);

    /// <summary>One coverage value for the pixels from <paramref name="x0"/> up to <paramref name="x1"/> (exclusive).</summary>
    void Span(int y, int x0, int x1, byte cov);
}
