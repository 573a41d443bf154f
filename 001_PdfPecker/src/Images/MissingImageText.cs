using PdfPecker.Html;

namespace PdfPecker.Images;

/// <summary>An image that cannot be drawn — unreachable or not a format we decode — keeps its description: the
/// `alt` text stands in for it as plain text so what the page offered in its place is not lost.</summary>
internal static class MissingImageText
{
    /// <summary>
    /// Walks the tree depth-first; an img is not descended into, so text appended to it is not
    /// visited again.
    /// </summary>
    public static void Prepare(Element root, ImageLoader images)
    {
        foreach (var node in root.Children)
        {
            if (node is not Element e) continue;
            if (e.Name == "img")
            {
                var alt = e.GetAttribute("alt");
                // The image is loaded, not only checked, so a picture that does load keeps no alt
                // text node and the result is cached for drawing.
                if (alt is not null && !string.IsNullOrWhiteSpace(alt)
                    && images.LoadAny(images.SourceOf(e)) is null)
                { e.AltText = alt; e.AppendChild(new TextNode(alt)); }
            }
            else Prepare(e, images);
        }
    }
}
