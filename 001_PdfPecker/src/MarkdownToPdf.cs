using System.Text;
using PdfPecker.Markdown;

namespace PdfPecker;

/// <summary>
/// Renders a Markdown document (CommonMark with tables, task lists, strikethrough, definition lists and
/// footnotes) to PDF: the Markdown becomes HTML, and <see cref="HtmlToPdf"/> lays that out. Footnotes are
/// set at the foot of the page that refers to them.
/// </summary>
public static class MarkdownToPdf
{
    /// <summary>Converts Markdown to the bytes of a PDF document.</summary>
    public static byte[] Convert(string markdown, PdfOptions? options = null)
        => HtmlToPdf.Convert(ToHtml(markdown ?? throw new ArgumentNullException(nameof(markdown))), options);

    /// <summary>Converts Markdown to the bytes of a PDF document, with cancellation.</summary>
    public static byte[] Convert(string markdown, PdfOptions? options, CancellationToken cancellationToken)
        => HtmlToPdf.Convert(ToHtml(markdown ?? throw new ArgumentNullException(nameof(markdown))), options,
                             cancellationToken);

    /// <summary>Converts a Markdown file and writes the PDF to a file.</summary>
    public static void ConvertFile(string markdownPath, string pdfPath, PdfOptions? options = null)
        => ConvertFile(markdownPath, pdfPath, options, CancellationToken.None);

    /// <summary>
    /// Converts a Markdown file and writes the PDF to a file, with cancellation. Relative images and links
    /// resolve against the folder that holds the Markdown file, unless the options name another base.
    /// </summary>
    public static void ConvertFile(string markdownPath, string pdfPath, PdfOptions? options,
                                   CancellationToken cancellationToken)
    {
        string html = ToHtml(File.ReadAllText(markdownPath));
        options ??= new PdfOptions();
        string? baseDirectory = options.BaseDirectory ?? Path.GetDirectoryName(Path.GetFullPath(markdownPath));
        AtomicFile.WriteAllBytes(pdfPath, HtmlToPdf.Render(html, options, baseDirectory, cancellationToken));
    }

    /// <summary>The HTML document of the Markdown, its front matter title as the title.</summary>
    internal static string ToHtml(string markdown)
    {
        BlockParser parser = new(gfm: true);
        MdNode document = parser.Parse(markdown);
        StringBuilder sb = new(markdown.Length * 2 + 128);
        sb.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\" />\n");
        if (parser.FrontMatterTitle != null)
        {
            sb.Append("<title>");
            MdUtil.EscapeHtml(sb, parser.FrontMatterTitle);
            sb.Append("</title>\n");
        }

        sb.Append("</head>\n<body>\n");
        new HtmlRenderer(sb, headingIds: true, allowRawHtml: true, parser.Footnotes, pagedFootnotes: true).Render(document);
        return sb.Append("</body>\n</html>\n").ToString();
    }
}
