// PdfMerger.cs
//
// Combines PDF documents into one, either in memory or written through to an output stream,
// optionally taking only some pages of each input. Merging starts no background work.
using PdfPecker.Pdf;

namespace PdfPecker;

/// <summary>Combines PDF documents into one.</summary>
public static class PdfMerger
{
    /// <summary>Combines <paramref name="pdfs"/> into one PDF, in the order given.</summary>
    public static byte[] Merge(params byte[][] pdfs) => Merge(pdfs, null);

    /// <summary>Combines <paramref name="pdfs"/> into one PDF, in the order given.</summary>
    public static byte[] Merge(IEnumerable<byte[]> pdfs, PdfMergeOptions options, CancellationToken cancellationToken = default)
    {
        // All three arguments are checked before any PdfMergeWriter is created, so a bad argument
        // throws before any merging starts.
        if (pdfs == null)
            throw new ArgumentNullException(nameof(pdfs));
        // ToList enumerates the sequence once, so the count check, the null checks and the writer
        // all see the same items even when pdfs is a lazy sequence.
        var list = pdfs.ToList();
        if (list.Count == 0)
            throw new ArgumentException("Give at least one PDF to merge.", nameof(pdfs));
        // Inputs are numbered from 1 in the message, so a null third entry gives "PDF 3 is null."
        for (var i = 0; i < list.Count; i++)
            if (list[i] == null)
                throw new ArgumentException($"PDF {i + 1} is null.", nameof(pdfs));
        // Null options become defaults, and the whole list goes to writer.Merge in one call rather
        // than through Add and Finish.
        options ??= new PdfMergeOptions();
        var writer = new PdfMergeWriter(options, cancellationToken);
        return writer.Merge(list);
    }

    /// <summary>Combines the listed pages of each PDF, in the order given; a null range means every page.</summary>
    public static byte[] Merge(IEnumerable<PdfMergeInput> inputs, PdfMergeOptions? options = null, CancellationToken cancellationToken = default)
    {
        if (inputs == null)
            throw new ArgumentNullException(nameof(inputs));
        var list = inputs.ToList();
        if (list.Count == 0)
            throw new ArgumentException("Give at least one PDF to merge.", nameof(inputs));
        for (var i = 0; i < list.Count; i++)
            if (list[i] == null)
                throw new ArgumentException($"PDF {i + 1} is null.", nameof(inputs));
        // Each input is added in list order; Finish has to run before ToArray so that the returned
        // bytes are the completed document.
        var writer = new PdfMergeWriter(options ?? new PdfMergeOptions(), cancellationToken);
        foreach (var input in list)
            writer.Add(input.Pdf, Spec(input.Pages));
        writer.Finish();
        return writer.ToArray();
    }

    /// <summary>
    /// A null range stays a null spec, which is how an input asks for every page; any other range
    /// is wrapped unchanged.
    /// </summary>
    internal static PdfMergeWriter.PageSpec? Spec(PdfPageRange? pages) =>
        pages == null ? null : new PdfMergeWriter.PageSpec { Pages = pages };

    /// <summary>Writes the merged PDF to <paramref name="output"/> instead of returning it as a byte array; the inputs are read one after another.</summary>
    public static void Merge(IEnumerable<Stream> inputs, Stream output, PdfMergeOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Unlike MergeAsync, this writer is given the output at construction as well as in Flush.
        CheckArguments(inputs, output);
        var writer = new PdfMergeWriter(options ?? new PdfMergeOptions(), cancellationToken, output);
        // The inputs are enumerated lazily, so a null stream is found only when reached, after
        // earlier inputs were added; its number in the message is the writer's InputCount plus
        // one.
        foreach (var input in inputs)
        {
            if (input == null)
                throw new ArgumentException($"PDF {writer.InputCount + 1} is null.", nameof(inputs));
            // Each stream is read into a byte array before Add; with MergeFiles, the generator
            // closes that file once enumeration moves on.
            writer.Add(ReadAll(input), null);
        }
        // An empty sequence can only be known once it has been enumerated, so this check comes
        // after the loop and after the writer exists.
        if (writer.InputCount == 0)
            throw new ArgumentException("Give at least one PDF to merge.", nameof(inputs));
        // Order matters: Finish completes the document, Flush writes it to output, then the stream
        // itself is flushed.
        writer.Finish();
        writer.Flush(output);
        output.Flush();
    }

    /// <summary>Writes the merged PDF to <paramref name="output"/> instead of returning it as a byte array; the inputs are read one after another and written through after each.</summary>
    public static async Task MergeAsync(IEnumerable<Stream> inputs, Stream output, PdfMergeOptions? options = null, CancellationToken cancellationToken = default)
    {
        CheckArguments(inputs, output);
        // This writer gets no output at construction; the output is handed to each FlushAsync call
        // instead.
        var writer = new PdfMergeWriter(options ?? new PdfMergeOptions(), cancellationToken);
        foreach (var input in inputs)
        {
            if (input == null)
                throw new ArgumentException($"PDF {writer.InputCount + 1} is null.", nameof(inputs));
            writer.Add(await ReadAllAsync(input, cancellationToken).ConfigureAwait(false), null);
            // Flushing after every input writes the output through as the merge goes rather than
            // only at the end.
            await writer.FlushAsync(output, cancellationToken).ConfigureAwait(false);
        }
        if (writer.InputCount == 0)
            throw new ArgumentException("Give at least one PDF to merge.", nameof(inputs));
        writer.Finish();
        // The last flush writes what Finish produced; the stream's own FlushAsync follows it.
        await writer.FlushAsync(output, cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes the merged PDF to <paramref name="output"/> and returns how many pages it has. Each input from <paramref name="pdfs"/> is added to the merge as soon as it arrives.</summary>
    public static async Task<int> MergeAsync(IAsyncEnumerable<byte[]> pdfs, Stream output, PdfMergeOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Output is not checked here; the StreamingPdfMerger constructor throws for a null or
        // unwritable output.
        if (pdfs == null)
            throw new ArgumentNullException(nameof(pdfs));
        var merger = new StreamingPdfMerger(output, options);
        // WithCancellation passes the token to the async enumerator, and each array is handed to
        // AddAsync as it arrives.
        await foreach (var pdf in pdfs.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (pdf == null)
                throw new ArgumentException($"PDF {merger.InputCount + 1} is null.", nameof(pdfs));
            await merger.AddAsync(pdf, cancellationToken).ConfigureAwait(false);
        }
        if (merger.InputCount == 0)
            throw new ArgumentException("Give at least one PDF to merge.", nameof(pdfs));
        await merger.CompleteAsync(cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        return merger.PageCount;
    }

    /// <summary>Merges the listed files — in the order given — into <paramref name="outputPath"/>, opening each input only while it is read.</summary>
    public static void MergeFiles(string outputPath, IEnumerable<string> inputPaths, PdfMergeOptions? options = null, CancellationToken cancellationToken = default)
    {
        if (outputPath == null)
            throw new ArgumentNullException(nameof(outputPath));
        if (inputPaths == null)
            throw new ArgumentNullException(nameof(inputPaths));
        // OpenFiles is lazy, so no input file is opened until Merge reads it, and the merge runs
        // inside the callback with the stream AtomicFile.Write supplies.
        AtomicFile.Write(outputPath, output => Merge(OpenFiles(inputPaths), output, options, cancellationToken));
    }

    // A generator, so each stream is open only from the moment the merge reads it until it has
    // been used — never all of the inputs at once.
    private static IEnumerable<Stream> OpenFiles(IEnumerable<string> paths)
    {
        // The using closes each stream when iteration resumes for the next path or when the
        // enumerator is disposed, which foreach also does when the merge throws; a null path
        // throws only when reached.
        foreach (var path in paths)
            using (var stream = File.OpenRead(path ?? throw new ArgumentException("An input path is null.", nameof(paths))))
                yield return stream;
    }

    /// <summary>
    /// Shared by both stream overloads so a read-only output is rejected before any input is read.
    /// </summary>
    private static void CheckArguments(IEnumerable<Stream> inputs, Stream output)
    {
        if (inputs == null)
            throw new ArgumentNullException(nameof(inputs));
        if (output == null)
            throw new ArgumentNullException(nameof(output));
        if (!output.CanWrite)
            throw new ArgumentException("The output stream is not writable.", nameof(output));
    }

    /// <summary>
    /// A seekable stream is read only from its current position to its end: Length 1000 at Position
    /// 100 gives a 900-byte array. Any other stream is copied through a MemoryStream.
    /// </summary>
    internal static byte[] ReadAll(Stream input)
    {
        if (input.CanSeek)
        {
            var data = new byte[CheckedLength(input.Length - input.Position)];
            input.ReadExactly(data);
            return data;
        }
        using var copy = new MemoryStream();
        input.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Same two paths as ReadAll, with the token passed to the read or the copy.
    /// </summary>
    internal static async Task<byte[]> ReadAllAsync(Stream input, CancellationToken cancellationToken)
    {
        if (input.CanSeek)
        {
            var data = new byte[CheckedLength(input.Length - input.Position)];
            await input.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false);
            return data;
        }
        using var copy = new MemoryStream();
        await input.CopyToAsync(copy, cancellationToken).ConfigureAwait(false);
        return copy.ToArray();
    }

    /// <summary>
    /// A length above Array.MaxLength throws; a negative length, from a position past the end,
    /// becomes 0: Length 10 at Position 15 gives -5, so an empty array.
    /// </summary>
    private static int CheckedLength(long length)
    {
        if (length > Array.MaxLength)
            throw new InvalidDataException("An input is larger than 2 GB.");
        return (int)Math.Max(0, length);
    }
}

/// <summary>
/// Wraps one PdfMergeWriter and one output: call Add or AddAsync for each input, then Complete or
/// CompleteAsync once; after any step throws, every later call throws InvalidOperationException.
/// </summary>
public sealed class StreamingPdfMerger
{
    private readonly Stream _output;
    private readonly PdfMergeWriter _writer;
    /// <summary>
    /// Set at the start of Finish, so a completion that throws still blocks further calls.
    /// </summary>
    private bool _completed;
    private bool _failed;

    public StreamingPdfMerger(Stream output, PdfMergeOptions? options = null)
    {
        _output = output ?? throw new ArgumentNullException(nameof(output));
        if (!output.CanWrite)
            throw new ArgumentException("The output stream is not writable.", nameof(output));
        // The writer starts with no token; each Add or Complete sets its own token on the writer
        // before doing work.
        _writer = new PdfMergeWriter(options ?? new PdfMergeOptions(), CancellationToken.None);
    }

    public int InputCount => _writer.InputCount;

    public int PageCount => _writer.PageCount;

    public void Add(byte[] pdf, CancellationToken cancellationToken = default)
    {
        if (pdf == null)
            throw new ArgumentNullException(nameof(pdf));
        // The flush runs inside Run, so a failed write to output also marks the merger as failed.
        Run(() =>
        {
            Write(pdf, null, cancellationToken);
            _writer.Flush(_output);
        });
    }

    public Task AddAsync(byte[] pdf, CancellationToken cancellationToken = default)
    {
        if (pdf == null)
            throw new ArgumentNullException(nameof(pdf));
        // Because RunAsync is async, state and merge errors from the synchronous step come back in
        // the returned task rather than being thrown directly.
        return RunAsync(() => Write(pdf, null, cancellationToken), cancellationToken);
    }

    public void Add(byte[] pdf, PdfPageRange? pages, CancellationToken cancellationToken = default)
    {
        if (pdf == null)
            throw new ArgumentNullException(nameof(pdf));
        Run(() =>
        {
            Write(pdf, pages, cancellationToken);
            _writer.Flush(_output);
        });
    }

    public Task AddAsync(byte[] pdf, PdfPageRange? pages, CancellationToken cancellationToken = default)
    {
        if (pdf == null)
            throw new ArgumentNullException(nameof(pdf));
        return RunAsync(() => Write(pdf, pages, cancellationToken), cancellationToken);
    }

    public void Complete(CancellationToken cancellationToken = default) => Run(() =>
    {
        Finish(cancellationToken);
        _writer.Flush(_output);
    });

    public Task CompleteAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() => Finish(cancellationToken), cancellationToken);

    private void Write(byte[] pdf, PdfPageRange? pages, CancellationToken cancellationToken)
    {
        // Setting the token before every Add keeps a token from an earlier call from governing
        // later work.
        _writer.Cancellation = cancellationToken;
        _writer.Add(pdf, PdfMerger.Spec(pages));
    }

    private void Finish(CancellationToken cancellationToken)
    {
        // Set before Finish, so if Finish throws both flags are set, and CheckState reports the
        // failure first.
        _completed = true;
        _writer.Cancellation = cancellationToken;
        _writer.Finish();
    }

    /// <summary>
    /// Any exception from the step, cancellation included, marks the merger failed before it is
    /// rethrown.
    /// </summary>
    private void Run(Action step)
    {
        CheckState();
        try
        {
            step();
        }
        catch
        {
            _failed = true;
            throw;
        }
    }

    /// <summary>
    /// The merge step runs synchronously through Run; only the write to output is awaited.
    /// </summary>
    private async Task RunAsync(Action step, CancellationToken cancellationToken)
    {
        Run(step);
        try
        {
            // ConfigureAwait(false) keeps continuation independent of a caller-provided
            // synchronization context.
            await _writer.FlushAsync(_output, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _failed = true;
            throw;
        }
    }

    private void CheckState()
    {
        if (_failed)
            throw new InvalidOperationException("An earlier PDF could not be merged, so the output cannot be used.");
        if (_completed)
            throw new InvalidOperationException("The merge is already complete.");
    }
}
