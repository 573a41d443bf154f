namespace PdfPecker.Markdown;

// The kinds of node in the document tree: blocks first, then inlines.
internal enum MdNodeType
{
    Document,
    BlockQuote,
    List,
    Item,
    Paragraph,
    Heading,
    ThematicBreak,
    CodeBlock,
    HtmlBlock,
    Table,
    TableRow,
    TableCell,
    DefinitionList,
    DefinitionTerm,
    DefinitionDetails,
    FootnoteDefinition,
    Text,
    SoftBreak,
    LineBreak,
    Code,
    HtmlInline,
    Emph,
    Strong,
    Strikethrough,
    Link,
    Image,
    FootnoteReference,
}

// How a table column is aligned, from the colons of its delimiter row.
internal enum TableAlign
{
    None,
    Left,
    Center,
    Right,
}
