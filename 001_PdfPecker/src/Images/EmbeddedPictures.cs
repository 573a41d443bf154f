using System;
using PdfPecker.Html;

namespace PdfPecker.Images;

/// <summary>
/// An <c>&lt;embed&gt;</c> or <c>&lt;object&gt;</c> whose source is a picture is laid out like the image it is.
/// </summary>
internal static class EmbeddedPictures
{
    /// <summary>
    /// Chooses the picture each embed holds, and flags it, before styles are cascaded; elements that hold no picture
    /// are searched for embeds in turn.
    /// </summary>
    public static void Prepare(Element root, ImageLoader images)
    {
        foreach (Node node in root.Children)
        {
            if (node is not Element element)
            {
                continue;
            }

            // An embed that holds a picture is not searched further. Any other element is
            // searched, including an embed without a picture.
            if (element.Name is "embed" or "object")
            {
                string? source = Picture(element, images);
                if (source is not null)
                {
                    element.EmbedsPicture = true;
                    images.Chosen[element] = (source, 1);

                    // This clears the child's own list, not root.Children, so the enumeration
                    // above is unaffected.
                    if (element.Name == "object")
                    {
                        // The picture replaces an <object>'s fallback children.
                        element.Children.Clear();
                    }

                    continue;
                }
            }

            Prepare(element, images);
        }
    }

    /// <summary>The picture named by an embed, or null when it would not be loaded as one anyway.</summary>
    private static string? Picture(Element element, ImageLoader images)
    {
        // An <embed> names its source in src, and an <object> names it in data.
        string? source = element.GetAttribute(element.Name == "embed" ? "src" : "data");
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        // An explicit non-image type is a document or another media type, which is what embed is for.
        string? type = element.GetAttribute("type");
        // Leading whitespace is allowed and case is ignored, so " Image/PNG" passes.
        if (type is not null && !type.TrimStart().StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Loading decides, so an untyped source, or an image type that fails to load, stays an
        // ordinary embed.
        return images.LoadAny(source) is null ? null : source;
    }
}
