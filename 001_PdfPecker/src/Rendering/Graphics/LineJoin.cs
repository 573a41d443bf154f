namespace PdfPecker.Rendering.Graphics;

/// <summary>Line join style, numbered as the PDF <c>j</c> operator and <c>LJ</c> entry number it; 2 is bevel.</summary>
internal enum LineJoin : byte
{
    Miter,
    Round,
}
