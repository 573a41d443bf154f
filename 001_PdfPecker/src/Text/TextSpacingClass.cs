namespace PdfPecker.Text;

/// <summary>
/// The classes of punctuation that text spacing adds or removes space around.
/// </summary>
internal enum TextSpacingClass
{
    Other,
    Open,
    Close,
    OpenNarrow,
    CloseNarrow,
    OpenQuote,
    CloseQuote,
    AmbiguousOpenOrClose,
    Middle,
    Dot,
    Colon,
    Semicolon,
}
