namespace PdfPecker;

using System.Threading;
using System.Threading.Tasks;
using PdfPecker.Pdf;
using PdfPecker.Signing;

#region exceptions

/// <summary>A PDF could not be signed or stamped as asked.</summary>
public sealed class PdfSignatureException : PdfPeckerException
{
    /// <summary>Initializes a <see cref="PdfSignatureException"/>.</summary>
    public PdfSignatureException(string message) : base(message) { }

    /// <summary>Initializes a <see cref="PdfSignatureException"/>.</summary>
    public PdfSignatureException(string message, Exception inner) : base(message, inner) { }
}
#endregion

/// <summary>Adds a digital signature to a PDF, or adds validation data for one already there.</summary>
public static class PdfSigner
{
    /// <summary>
    /// Adds a digital signature to a PDF. The file's existing signatures and everything else
    /// are left unchanged; new content goes in a further revision of the file.
    /// </summary>
    public static byte[] Sign(byte[] pdf, PdfSignatureOptions options, string? password = null)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        if (options == null) throw new ArgumentNullException(nameof(options));
        return SignatureWriter.Sign(pdf, options, password, CancellationToken.None);
    }

    /// <inheritdoc cref="Sign(byte[], PdfSignatureOptions, string?)"/>
    public static byte[] Sign(byte[] pdf, PdfSignatureOptions options, string? password, CancellationToken cancellationToken)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        if (options == null) throw new ArgumentNullException(nameof(options));
        return SignatureWriter.Sign(pdf, options, password, cancellationToken);
    }

    /// <summary>
    /// Adds a digital signature to a PDF without blocking the caller's thread.
    /// </summary>
    public static Task<byte[]> SignAsync(
        byte[] pdf, PdfSignatureOptions options, string? password = null,
        CancellationToken cancellationToken = default)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        if (options == null) throw new ArgumentNullException(nameof(options));
        // The true argument is passed only on the async path; the synchronous overloads call Sign
        // instead of blocking on this task.
        return SignatureWriter.SignAsync(pdf, options, password, true, cancellationToken).AsTask();
    }

    /// <summary>
    /// Adds validation data to an already-signed PDF. Signing complete does not mean the
    /// signature is verifiable later: revocation information is fetched now and saved.
    /// </summary>
    public static byte[] AddValidationData(byte[] pdf, PdfLtvOptions? options = null, string? password = null)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        // A null options means the defaults, so callers may omit them entirely.
        return LtvWriter.AddValidationData(pdf, options ?? new(), password, CancellationToken.None);
    }

    /// <inheritdoc cref="AddValidationData(byte[], PdfLtvOptions?, string?)"/>
    public static byte[] AddValidationData(byte[] pdf, PdfLtvOptions? options, string? password, CancellationToken cancellationToken)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        return LtvWriter.AddValidationData(pdf, options ?? new(), password, cancellationToken);
    }

    /// <summary>
    /// Adds validation data to an already-signed PDF without blocking the caller's thread.
    /// </summary>
    public static Task<byte[]> AddValidationDataAsync(
        byte[] pdf, PdfLtvOptions? options = null, string? password = null,
        CancellationToken cancellationToken = default)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        return LtvWriter.AddValidationDataAsync(pdf, options ?? new PdfLtvOptions(), password, true, cancellationToken).AsTask();
    }

    /// <summary>Signs a PDF file and writes the result to another file.</summary>
    public static void SignFile(string inputPath, string outputPath, PdfSignatureOptions options, string? password = null)
    {
        // The input is read whole before anything is written, and the output goes through
        // AtomicFile, so the same path may serve as both input and output.
        AtomicFile.WriteAllBytes(outputPath, Sign(File.ReadAllBytes(inputPath), options, password));
    }

    /// <inheritdoc cref="SignFile(string, string, PdfSignatureOptions, string?)"/>
    public static void SignFile(string inputPath, string outputPath, PdfSignatureOptions options, string? password, CancellationToken cancellationToken)
    {
        AtomicFile.WriteAllBytes(outputPath, Sign(File.ReadAllBytes(inputPath), options, password, cancellationToken));
    }

    /// <summary>
    /// Signs a stream. The whole PDF is buffered, because a byte range signature has to read
    /// it all back to hash it.
    /// </summary>
    public static void Sign(
        Stream input, Stream output, PdfSignatureOptions options, string? password = null,
        CancellationToken cancellationToken = default)
    {
        CheckStreams(input, output);
        // Null options are left for Sign to reject; only the streams are checked here.
        byte[] signed = Sign(PdfMerger.ReadAll(input), options, password, cancellationToken);
        // The output stream is written but neither flushed nor closed; that stays with the caller.
        output.Write(signed, 0, signed.Length);
    }

    /// <summary>Signs a stream without blocking a thread to do it.</summary>
    public static async Task SignAsync(
        Stream input, Stream output, PdfSignatureOptions options, string? password = null,
        CancellationToken cancellationToken = default)
    {
        CheckStreams(input, output);
        // Options are checked before the input is read, so a null argument fails without consuming
        // the stream.
        if (options == null) throw new ArgumentNullException(nameof(options));
        byte[] signed = await SignAsync(await PdfMerger.ReadAllAsync(input, cancellationToken).ConfigureAwait(false),
            options, password, cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(signed, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Adds validation data to a stream. See <see cref="Sign(Stream, Stream, PdfSignatureOptions, string?, CancellationToken)"/>.</summary>
    public static void AddValidationData(
        Stream input, Stream output, PdfLtvOptions? options = null, string? password = null,
        CancellationToken cancellationToken = default)
    {
        CheckStreams(input, output);
        byte[] result = AddValidationData(PdfMerger.ReadAll(input), options, password, cancellationToken);
        output.Write(result, 0, result.Length);
    }

    /// <summary>Adds validation data to a stream without blocking a thread to do it.</summary>
    public static async Task AddValidationDataAsync(
        Stream input, Stream output, PdfLtvOptions? options = null, string? password = null,
        CancellationToken cancellationToken = default)
    {
        CheckStreams(input, output);
        byte[] result = await AddValidationDataAsync(
            await PdfMerger.ReadAllAsync(input, cancellationToken).ConfigureAwait(false),
            options, password, cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Input readability is not checked here; reading it reports any failure.
    /// </summary>
    private static void CheckStreams(Stream input, Stream output)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (output == null) throw new ArgumentNullException(nameof(output));
        // An unwritable output is rejected before the input is read or any signing work is done.
        if (!output.CanWrite) throw new ArgumentException("The output stream is not writable.", nameof(output));
    }
}
