namespace PdfPecker.Rendering.Graphics;

/// <summary>Gives one colour per device pixel, in place of a solid paint colour.</summary>
internal interface IShader
{
    /// <summary>Fills <paramref name="colors"/> with the colours of row <paramref name="y"/> from pixel <paramref name="x0"/> on.</summary>
    void Shade(int y, int x0, Span<uint> colors);
}
