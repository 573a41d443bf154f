using System.Text;
using PdfPecker.Rendering;
using PdfPecker.Rendering.Html;

namespace PdfPecker;

/// <summary>
/// Converts a PDF to one HTML document: by default its text reflowed into headings, paragraphs,
/// lists, tables, links and images; with <c>positioned</c>, each page as its rendered image
/// under a selectable text layer and its clickable links.
/// </summary>
public static class PdfToHtml
{
    /// <summary>Converts every page of <paramref name="pdf"/> to HTML.</summary>
    /// <param name="pdf">The PDF bytes.</param>
    /// <param name="password">The password, for encrypted documents.</param>
    /// <param name="positioned">Whether each page keeps its look as an image with a text layer,
    /// rather than its text flowing as HTML elements.</param>
    /// <param name="cancellationToken">Aborts the conversion when cancelled.</param>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF, or a page content stream is malformed.</exception>
    /// <exception cref="PdfPasswordException">The PDF is encrypted and <paramref name="password"/> does not open it.</exception>
    public static string Convert(byte[] pdf, string? password = null, bool positioned = false, CancellationToken cancellationToken = default) =>
        Convert(PdfRenderer.Open(pdf, password), positioned, cancellationToken);

    /// <inheritdoc cref="Convert(byte[], string?, bool, CancellationToken)"/>
    public static string Convert(Stream pdf, string? password = null, bool positioned = false, CancellationToken cancellationToken = default) =>
        Convert(PdfRenderer.Open(pdf, password), positioned, cancellationToken);

    /// <summary>Converts every page of the PDF file at <paramref name="path"/> to HTML.</summary>
    public static string ConvertFile(string path, string? password = null, bool positioned = false, CancellationToken cancellationToken = default) =>
        Convert(PdfRenderer.OpenFile(path, password), positioned, cancellationToken);

    private static string Convert(PdfRenderer renderer, bool positioned, CancellationToken cancellationToken)
    {
        RenderDocument doc = renderer.Document;
        var links = new PageLinks(doc);
        StructureTree? tree = positioned ? null : StructureTree.Read(doc.File, doc.Pages);
        var sb = new StringBuilder("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<style>\n");
        if (positioned)
        {
            HtmlPageWriter.WriteStyles(sb);
            // Each page prints at its own size, through the page name its element carries.
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                var (width, height) = doc.PageSize(i);
                sb.Append("@page page-").Append(i + 1).Append("{size:").Append(HtmlPageWriter.Number(width))
                  .Append("pt ").Append(HtmlPageWriter.Number(height)).Append("pt}\n");
            }
        }
        else
            FlowHtmlWriter.WriteStyles(sb, styled: true);
        sb.Append("</style>\n</head>\n<body>\n");
        // Links point at document pages; every page is written, page index i as page number i + 1.
        Func<int, int> pageIds = page => page + 1;
        try
        {
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                var (width, height) = doc.PageSize(i);
                TextCollector collected = doc.CollectText(i, true, !positioned, cancellationToken);
                List<PageLink> pageLinks = links.Read(i);
                PdfTextPage text = TextLayout.Build(collected.Glyphs, i + 1, width, height, true, cancellationToken);
                if (positioned)
                {
                    RenderedImage image = renderer.RenderPage(i, null, cancellationToken);
                    HtmlPageWriter.WritePage(sb, i + 1, width, height, "page-" + (i + 1), "image/png", image.ToPng(),
                        image.Width, image.Height, text, pageLinks, pageIds);
                    continue;
                }
                // The bullet boxes are handed on as their centre, top, right and bottom.
                List<FlowBlock> blocks = PageStructure.Build(text, collected.Rules,
                    collected.Bullets.ConvertAll(b => ((b.X0 + b.X1) / 2, b.Y0, b.X1, b.Y1)), pageLinks, cancellationToken);
                // A tagged page is read by its tags where they cover its text, with the tables
                // the layout found put in.
                if (tree is not null && PageStructure.BuildTagged(tree, i, collected.Glyphs, width, height, pageLinks, cancellationToken) is { } tagged)
                    blocks = PageStructure.AddLayoutTables(tagged, blocks);
                foreach (PdfExtractedImage image in PdfImages.PageImages(doc, i, true, new PdfImagesOptions().MaxImages, cancellationToken))
                {
                    foreach (PdfImagePlacement at in image.Placements)
                    {
                        // The visible part is the drawn box cut by the clip.
                        var (left, top, right, bottom) = at.Clip is { } clip
                            ? (Math.Max(at.X, clip.Item1), Math.Max(at.Y, clip.Item2), Math.Min(at.X + at.Width, clip.Item3), Math.Min(at.Y + at.Height, clip.Item4))
                            : (at.X, at.Y, at.X + at.Width, at.Y + at.Height);
                        if (right > left && bottom > top)
                            FlowStyles.Place(blocks, new ImageBlock
                            {
                                X0 = left, Y0 = top, X1 = right, Y1 = bottom, Top = top, Left = left,
                                Drawn = (at.X, at.Y, at.X + at.Width, at.Y + at.Height),
                                MediaType = image.Format == PdfImageFormat.Jpeg ? "image/jpeg" : "image/png",
                                Data = image.Data,
                            });
                    }
                }
                FlowHtmlWriter.WritePage(sb, i + 1, blocks, pageIds,
                    new FlowStyles(i + 1, width, height, collected.Fills, collected.Rules, blocks));
            }
        }
        catch (Rendering.Parsing.PdfFormatException ex)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
        return sb.Append("</body>\n</html>\n").ToString();
    }
}
