namespace PdfPecker.Rendering.Html;

/// <summary>What a block of text is: a paragraph, a heading, or a bulleted or numbered list item.</summary>
internal enum TextKind
{
    Paragraph,
    Heading,
    Bullet,
    Numbered,
}
