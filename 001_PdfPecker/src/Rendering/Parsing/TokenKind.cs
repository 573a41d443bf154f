namespace PdfPecker.Rendering.Parsing;

/// <summary>The kind of token <see cref="PdfLexer.Next"/> reads.</summary>
internal enum TokenKind
{
    Eof,
    End = Eof,
    Integer,
    Real,
    String,
    HexString,
    Name,
    Keyword,
    ArrayStart,
    ArrayEnd,
    DictStart,
    DictEnd,
    BraceOpen,
    BraceClose,
}
