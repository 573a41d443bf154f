namespace PdfPecker.Text;

/// <summary>
/// How strictly East Asian line breaking follows the rules (CSS <c>line-break</c>).
/// </summary>
internal enum LineBreakStrictness
{
    Normal,
    Strict,
    Loose,
}
