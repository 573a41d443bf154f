/*
 * Linearizes a PDF. The public overloads check their arguments and pass the bytes to
 * LinearizeCore. LinearizeCore opens the document inside a render scope and refuses input that is
 * unreadable, has no catalog, is encrypted or is signed. It then hands the document to
 * PdfLinearWriter along with an MD5 hash of the input bytes. LinearizeOwn is the internal path: it
 * opens with a password, passes an encryptor to the writer, and begins its own render scope only
 * when none is already active.
 */
using PdfPecker.Pdf;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker;

/// <summary>
/// Rewriting a PDF as linearized "fast web view" (pdfcpu's <c>optimize</c>, 1.21), so a
/// viewer can display the first page before the whole file has arrived. Encrypted and
/// signed documents are refused.
/// </summary>
public static class PdfLinearizer
{
    private const string EncryptedMessage = "The PDF is encrypted: decrypt it with PdfProtector.Decrypt first, or set PdfOptions.Linearize with PdfOptions.Security when converting.";

    /// <summary>Linearizes <paramref name="pdf"/>.</summary>
    public static byte[] Linearize(byte[] pdf) => Linearize(pdf, CancellationToken.None);

    /// <summary>Linearizes <paramref name="pdf"/>.</summary>
    public static byte[] Linearize(byte[] pdf, CancellationToken cancellationToken)
    {
        if (pdf == null)
        {
            throw new ArgumentNullException(nameof(pdf));
        }
        // LinearizeCore returns a ByteBuffer; Span.ToArray copies just its used span into a new
        // array.
        return LinearizeCore(pdf, cancellationToken).Span.ToArray();
    }

    /// <summary>Linearizes the PDF read from <paramref name="input"/> into <paramref name="output"/>.</summary>
    public static void Linearize(Stream input, Stream output) => Linearize(input, output, CancellationToken.None);

    /// <summary>Linearizes the PDF read from <paramref name="input"/> into <paramref name="output"/>.</summary>
    public static void Linearize(Stream input, Stream output, CancellationToken cancellationToken)
    {
        if (input == null)
        {
            throw new ArgumentNullException(nameof(input));
        }
        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }
        if (!output.CanWrite)
        {
            throw new ArgumentException("The output stream is not writable.", nameof(output));
        }
        ByteBuffer linear = LinearizeCore(PdfMerger.ReadAll(input), cancellationToken);
        // Only the first Length bytes of the raw buffer are written, the same span the byte-array
        // overload copies.
        output.Write(linear.RawBuffer, 0, linear.Length);
    }

    private static ByteBuffer LinearizeCore(byte[] pdf, CancellationToken cancellationToken)
    {
        // Checked before the render scope opens, so an already cancelled call does no parsing.
        cancellationToken.ThrowIfCancellationRequested();
        using PdfFile.RenderScope budget = PdfFile.BeginRender(cancellationToken, 536_870_912L);
        PdfFile doc;
        try
        {
            doc = PdfFile.Open(pdf, null);
        }
        catch (PdfFormatException ex)
        {
            throw new InvalidDataException("The PDF is not readable: " + ex.Message, ex);
        }
        catch (Exception ex) when (ex is PdfPasswordException or NotSupportedException)
        {
            // Password or unsupported-feature errors from opening without a password become an
            // ArgumentException that points to decryption first.
            throw new ArgumentException(EncryptedMessage, nameof(pdf), ex);
        }
        if (doc.Catalog == null)
        {
            throw new InvalidDataException("The PDF is not readable: it has no catalog.");
        }
        // Opening can succeed while still leaving a decryptor set; such input gets the same
        // refusal.
        if (doc.Decryptor != null)
        {
            throw new ArgumentException(EncryptedMessage, nameof(pdf));
        }
        PdfProtector.CheckNotSigned(doc);
        // The third argument is an MD5 of the input bytes, so the same input always yields the
        // same hash here.
        return PdfLinearWriter.Write(doc, null, System.Security.Cryptography.MD5.HashData(pdf));
    }

    internal static byte[] LinearizeOwn(byte[] pdf, PdfEncryptor? crypt, string? password,
        CancellationToken cancellationToken)
    {
        // outside any render scope the linearization opens one of its own
        bool ownScope = !PdfFile.InRenderScope;
        PdfFile.RenderScope scope = ownScope
            ? PdfFile.BeginRender(cancellationToken, long.MaxValue)
            : default;
        try
        {
            // Nothing is caught here, so format and password errors reach the internal caller
            // unchanged.
            PdfFile doc = PdfFile.Open(pdf, password);
            byte[] ownerKey = System.Security.Cryptography.MD5.HashData(pdf);
            return PdfLinearWriter.Write(doc, crypt, ownerKey).Span.ToArray();
        }
        finally
        {
            // Only a scope this method began is disposed; an enclosing caller's scope stays open.
            if (ownScope)
            {
                scope.Dispose();
            }
        }
    }
}
