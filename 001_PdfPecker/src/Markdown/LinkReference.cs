namespace PdfPecker.Markdown;

// A link reference: where a reference and a reference-style image go to, and a title if they have one.
internal readonly record struct LinkReference(string Destination, string Title);
