namespace PdfPecker.Rendering.Html;

internal static partial class PageStructure
{
}
