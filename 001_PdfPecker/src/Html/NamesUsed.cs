namespace PdfPecker.Html;

/// <summary>
/// What <see cref="HtmlParser"/> saw while reading a document: the element names that need extra
/// work later (form controls, images, embedded objects, a title) and whether a doctype selects
/// standards mode. One bit each.
/// </summary>
[Flags]
internal enum NamesUsed
{
    FormControls = 1,
    Img = 2,
    Embed = 4,
    Title = 8,
    StandardsMode = 16,
}
