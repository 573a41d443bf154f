namespace PdfPecker;

/// <summary>
/// Raised when a document exceeds one of the configured limits, such as the number of
/// pages or images read.
/// </summary>
public sealed class PdfLimitException(string message) : PdfPeckerException(message)
{
}
