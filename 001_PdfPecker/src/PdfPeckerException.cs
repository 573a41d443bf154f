namespace PdfPecker;

/// <summary>
/// The base type of the library's own exceptions. Callers can catch this to handle any of them, or catch a
/// derived type separately.
/// </summary>
public class PdfPeckerException : Exception
{
	/// <summary>
	/// These three constructors match the standard exception constructor set.
	/// </summary>
	public PdfPeckerException() {}
	public PdfPeckerException(string message) : base(message) {}
	public PdfPeckerException(string message, Exception innerException) : base(message, innerException) {}
}

/// <summary>Thrown when a document requires a password that was not supplied or is wrong.</summary>
public sealed class PdfPasswordException : PdfPeckerException
{
	public PdfPasswordException(string message) : base(message) {}
}
