namespace PdfPecker.Rendering.Graphics;

/// <summary>Line cap style, numbered as the PDF <c>J</c> operator and <c>LC</c> entry number it.</summary>
internal enum LineCap : byte
{
    Butt,
    Round,
    Square,
}
