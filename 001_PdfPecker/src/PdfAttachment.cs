using PdfPecker.Pdf;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker;

/// <summary>
/// A file embedded in a PDF: listed in the document's attachments and, for PDF/A-3 and PDF/A-4f, an
/// associated file of the document.
/// </summary>
public sealed class PdfAttachment
{
    /// <summary>Initializes a new instance of the <see cref="PdfAttachment"/> class.</summary>
    /// <param name="fileName">The file name shown in the viewer's attachments panel.</param>
    /// <param name="data">The file's contents.</param>
    /// <exception cref="ArgumentNullException"><paramref name="fileName"/> or <paramref name="data"/> is <see langword="null"/>.</exception>
    public PdfAttachment(string fileName, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(data);
        FileName = fileName;
        Data = data;
    }

    /// <summary>The file name shown in the viewer's attachments panel.</summary>
    public string FileName { get; }

    /// <summary>The file's contents.</summary>
    public byte[] Data { get; }

    /// <summary>The MIME type (<c>/Subtype</c>); <see langword="null"/> to guess it from <see cref="FileName"/>.</summary>
    public string? MimeType { get; set; }

    /// <summary>The description shown in the viewer; the file name when <see langword="null"/> or empty.</summary>
    public string? Description { get; set; }

    /// <summary>How the file relates to the document (<c>/AFRelationship</c>).</summary>
    public PdfAttachmentRelationship Relationship { get; set; }

    /// <summary>When the file was created; <see langword="null"/> writes no date.</summary>
    public DateTimeOffset? CreationDate { get; set; }

    /// <summary>When the file was last changed; <see langword="null"/> writes the time the PDF is written.</summary>
    public DateTimeOffset? ModDate { get; set; }

    /// <summary>Leaves the MD5 <c>/CheckSum</c> of the contents out.</summary>
    internal bool OmitChecksum { get; set; }

    /// <summary><see cref="MimeType"/>, or the type guessed from <see cref="FileName"/>.</summary>
    internal string MimeTypeOrGuess => string.IsNullOrEmpty(MimeType) ? EmbeddedFiles.GuessMimeType(FileName) : MimeType;
}

/// <summary>Reads the files embedded in a PDF.</summary>
public static class PdfAttachments
{
    /// <summary>The files embedded in a PDF: its <c>EmbeddedFiles</c> name tree, then its associated files.</summary>
    /// <param name="pdf">The PDF document.</param>
    /// <param name="password">Document password when the PDF is encrypted.</param>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF.</exception>
    public static IReadOnlyList<PdfAttachment> Extract(byte[] pdf, string? password = null)
    {
        var file = Open(pdf, password);
        return EmbeddedFiles.Read(file).Select(f => f.ToAttachment(file)).ToList();
    }

    /// <summary>Adds files to a PDF in one incremental update; the existing bytes stay as they are.</summary>
    /// <param name="pdf">The PDF document.</param>
    /// <param name="attachments">The files to add.</param>
    /// <param name="password">Document password when the PDF is encrypted.</param>
    /// <exception cref="ArgumentException">A name is already taken, or the PDF is PDF/A-1, PDF/A-2 or PDF/A-4 (not 4f).</exception>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF.</exception>
    public static byte[] Add(byte[] pdf, IEnumerable<PdfAttachment> attachments, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(attachments);
        return EmbeddedFiles.Append(Open(pdf, password), pdf, attachments.ToList());
    }

    /// <summary>Opens a document to read its attachments.</summary>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF.</exception>
    internal static PdfFile Open(byte[] pdf, string? password)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        return Signing.LtvWriter.Open(pdf, password);
    }
}
