using PdfPecker.Pdf;
using PdfPecker.Rendering.Parsing;
using System.IO;

namespace PdfPecker;

/// <summary>
/// Page-selection and reordering conveniences on top of <see cref="PdfMerger" />: pull pages out of a PDF, take
/// pages away, turn pages, cut a document into parts. Inputs are in-memory PDFs, streams or files.
/// </summary>
public static class PdfPages
{
	/// <summary>How many pages an in-memory PDF contains.</summary>
	public static int Count(byte[] pdf, string? password = null) => PdfToImage.GetPageCount(pdf, password);

	/// <summary>How many pages a PDF contains.</summary>
	public static int Count(Stream pdf, string? password = null) => PdfToImage.GetPageCount(pdf, password);

	/// <summary>Extract the pages a range expression names - <c>"1-5,9,12-"</c> - as one PDF, in the order written.</summary>
	public static byte[] Extract(byte[] pdf, string pages, PdfPagesOptions? options = null, CancellationToken cancellationToken = default) =>
		Extract(pdf, PdfPageRange.Parse(pages ?? throw new ArgumentNullException(nameof(pages))), options, cancellationToken);

	/// <summary>Extract the given pages (1-based, in the order given - cover first, appendix third) as one PDF.</summary>
	public static byte[] Extract(byte[] pdf, IEnumerable<int> pages, PdfPagesOptions? options = null, CancellationToken cancellationToken = default) =>
		Extract(pdf, PdfPageRange.FromPages(pages), options, cancellationToken);

	/// <summary>Extract the pages a <see cref="PdfPageRange" /> names, in the range's order, as one PDF.</summary>
	public static byte[] Extract(byte[] pdf, PdfPageRange pages, PdfPagesOptions? options = null, CancellationToken cancellationToken = default)
	{
		// The null check sits here as well as in the string and list overloads because callers can
		// pass a PdfPageRange directly.
		if (pages == null)
		{
			throw new ArgumentNullException(nameof(pages));
		}
		// Without Invert, the spec keeps only the named pages, in the order the range gives them.
		return Run(pdf, new PdfMergeWriter.PageSpec { Pages = pages }, options, cancellationToken);
	}

	/// <summary>Extract pages from a streamed PDF, writing the result to <paramref name="output" />.</summary>
	public static void Extract(Stream input, Stream output, PdfPageRange pages, PdfPagesOptions? options = null, CancellationToken cancellationToken = default)
	{
		if (pages == null)
		{
			throw new ArgumentNullException(nameof(pages));
		}
		RunStream(input, output, new PdfMergeWriter.PageSpec { Pages = pages }, options, cancellationToken);
	}

	/// <summary>Write the pages a range expression names out to a file.</summary>
	public static void ExtractFile(string inputPath, string outputPath, string pages,
		PdfPagesOptions? options = null, CancellationToken cancellationToken = default)
	{
		if (inputPath == null)
		{
			throw new ArgumentNullException(nameof(inputPath));
		}
		// The range is parsed before the input is read, so a bad expression fails without touching
		// either file.
		var range = PdfPageRange.Parse(pages ?? throw new ArgumentNullException(nameof(pages)));
		var pdf = File.ReadAllBytes(inputPath);
		// The output goes through AtomicFile, so a failed extract is not left behind as a
		// half-written file at outputPath.
		AtomicFile.Write(outputPath, output => Extract(new MemoryStream(pdf, writable: false), output, range, options, cancellationToken));
	}

	/// <summary>Remove the pages a range expression names.</summary>
	public static byte[] Remove(byte[] pdf, string pages, PdfPagesOptions? options = null, CancellationToken cancellationToken = default) =>
		Remove(pdf, PdfPageRange.Parse(pages ?? throw new ArgumentNullException(nameof(pages))), options, cancellationToken);

	/// <summary>Remove the given pages (1-based, in document order) - a blank scan, a draft cover, a confidential appendix.</summary>
	public static byte[] Remove(byte[] pdf, PdfPageRange pages, PdfPagesOptions? options = null, CancellationToken cancellationToken = default)
	{
		if (pages == null)
		{
			throw new ArgumentNullException(nameof(pages));
		}
		// Invert turns the range into the pages to drop, so the kept pages stay in document order.
		return Run(pdf, new PdfMergeWriter.PageSpec { Pages = pages, Invert = true }, options, cancellationToken);
	}

	/// <summary>Stream twin of <see cref="Remove(byte[],PdfPageRange,PdfPagesOptions,CancellationToken)" />.</summary>
	public static void Remove(Stream input, Stream output, PdfPageRange pages, PdfPagesOptions? options = null, CancellationToken cancellationToken = default)
	{
		if (pages == null)
		{
			throw new ArgumentNullException(nameof(pages));
		}
		RunStream(input, output, new PdfMergeWriter.PageSpec { Pages = pages, Invert = true }, options, cancellationToken);
	}

	/// <summary>Turn the pages a range expression names - every page when <paramref name="pages" /> is null - by <paramref name="degrees" />.</summary>
	public static byte[] Rotate(byte[] pdf, int degrees, string? pages = null, PdfPagesOptions? options = null, CancellationToken cancellationToken = default) =>
		Run(pdf, RotateSpec(degrees, pages), options, cancellationToken);

	/// <summary>Stream twin of <see cref="Rotate(byte[],int,string,PdfPagesOptions,CancellationToken)" />.</summary>
	public static void Rotate(Stream input, Stream output, int degrees, string? pages = null, PdfPagesOptions? options = null, CancellationToken cancellationToken = default) =>
		RunStream(input, output, RotateSpec(degrees, pages), options, cancellationToken);

	/// <summary>
	/// Cut a PDF into PDFs of <paramref name="pagesPerFile" /> pages each, in document order; the last is shorter
	/// when the count does not divide evenly.
	/// </summary>
	public static byte[][] Split(byte[] pdf, int pagesPerFile, PdfPagesOptions? options = null, CancellationToken cancellationToken = default)
	{
		if (pdf == null)
		{
			throw new ArgumentNullException(nameof(pdf));
		}
		// A zero or negative part size would never advance the chunking loop, so it is rejected
		// first.
		if (pagesPerFile < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(pagesPerFile), pagesPerFile, "Each part needs at least one page.");
		}
		// The source is decoded once here, and every part reads from this one opened file.
		var file = Open(pdf, options, cancellationToken);
		return SplitOpened(file, Chunks(file, pagesPerFile), options, cancellationToken);
	}

	/// <summary>Stream twin of <see cref="Split(byte[],int,PdfPagesOptions,CancellationToken)" /> - the part PDFs are results, so they come back as byte arrays.</summary>
	public static byte[][] Split(Stream pdf, int pagesPerFile, PdfPagesOptions? options = null, CancellationToken cancellationToken = default) =>
		Split(ReadInput(pdf), pagesPerFile, options, cancellationToken);

	/// <summary>Cut a PDF into one part per range expression, each part's pages in the order its range lists them.</summary>
	public static byte[][] Split(byte[] pdf, params string[] ranges) =>
		Split(pdf, (ranges ?? throw new ArgumentNullException(nameof(ranges))).Select(r => PdfPageRange.Parse(r ?? throw new ArgumentException("A range is null.", nameof(ranges)))));

	/// <summary>Cut a PDF into one part per range - <c>1-10</c> and <c>11-</c> are the covered/rest cut.</summary>
	public static byte[][] Split(byte[] pdf, IEnumerable<PdfPageRange> ranges, PdfPagesOptions? options = null, CancellationToken cancellationToken = default)
	{
		if (pdf == null)
		{
			throw new ArgumentNullException(nameof(pdf));
		}
		if (ranges == null)
		{
			throw new ArgumentNullException(nameof(ranges));
		}
		// The ranges are materialised once, so a lazy sequence is enumerated a single time for the
		// count check, the null check and the split.
		var parts = ranges.ToList();
		if (parts.Count == 0)
		{
			throw new ArgumentException("Give at least one range.", nameof(ranges));
		}
		if (parts.Any(r => r == null))
		{
			throw new ArgumentException("A range is null.", nameof(ranges));
		}
		return SplitOpened(Open(pdf, options, cancellationToken), parts, options, cancellationToken);
	}

	/// <summary>Stream twin of <see cref="Split(byte[],IEnumerable{PdfPageRange},PdfPagesOptions,CancellationToken)" />.</summary>
	public static byte[][] Split(Stream pdf, IEnumerable<PdfPageRange> ranges, PdfPagesOptions? options = null, CancellationToken cancellationToken = default) =>
		Split(ReadInput(pdf), ranges, options, cancellationToken);

	/// <summary>
	/// Cut a PDF file into per-part files, one part written at a time. The file is read once and decoded once;
	/// each part gets a fresh <see cref="PdfMergeWriter" />. <paramref name="outputPath" /> names the file for a
	/// 1-based part number. Returns how many parts were written.
	/// </summary>
	public static int SplitFile(string inputPath, int pagesPerFile, Func<int, string> outputPath,
		PdfPagesOptions? options = null, CancellationToken cancellationToken = default)
	{
		if (inputPath == null)
		{
			throw new ArgumentNullException(nameof(inputPath));
		}
		if (outputPath == null)
		{
			throw new ArgumentNullException(nameof(outputPath));
		}
		if (pagesPerFile < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(pagesPerFile), pagesPerFile, "Each part needs at least one page.");
		}
		var pdf = File.ReadAllBytes(inputPath);
		var file = Open(pdf, options, cancellationToken);
		var parts = Chunks(file, pagesPerFile);
		// Parts are written one at a time, so only the part being written is held by a writer, not
		// every part at once.
		for (var p = 0; p < parts.Count; p++)
		{
			// A null path from the callback fails that part, and parts before it are already on
			// disk.
			AtomicFile.Write(outputPath(p + 1) ?? throw new ArgumentException($"No output path for part {p + 1}.", nameof(outputPath)),
				output =>
				{
					var writer = Writer(options, cancellationToken, output);
					writer.Add(file, new PdfMergeWriter.PageSpec { Pages = parts[p] });
					writer.Finish();
					writer.Flush(output);
				});
		}
		return parts.Count;
	}

	/// <summary>
	/// Null options fall back to a fresh PdfPagesOptions, so every writer gets merge options.
	/// </summary>
	private static PdfMergeWriter Writer(PdfPagesOptions? options, CancellationToken cancellationToken, Stream? sink = null) =>
		new((options ?? new PdfPagesOptions()).ToMergeOptions(), cancellationToken, sink);

	/// <summary>
	/// The page spec for a turn: every page when <paramref name="pages" /> is null, only the named ones otherwise.
	/// <paramref name="degrees" /> must be a multiple of 90.
	/// </summary>
	private static PdfMergeWriter.PageSpec RotateSpec(int degrees, string? pages)
	{
		// Negative multiples pass this check, since C# remainder keeps the sign: -90 % 90 is 0.
		if (degrees % 90 != 0)
		{
			throw new ArgumentException($"Pages turn by multiples of 90 degrees, not {degrees}.", nameof(degrees));
		}
		// Turns are reduced modulo 360, so 450 becomes 90 and -270 stays -270.
		return new PdfMergeWriter.PageSpec { Rotate = degrees % 360, RotatePages = pages == null ? null : PdfPageRange.Parse(pages) };
	}

	private static byte[] ReadInput(Stream pdf) =>
		PdfMerger.ReadAll(pdf ?? throw new ArgumentNullException(nameof(pdf)));

	private static void RunStream(Stream input, Stream output, PdfMergeWriter.PageSpec spec,
		PdfPagesOptions? options, CancellationToken cancellationToken)
	{
		if (input == null)
		{
			throw new ArgumentNullException(nameof(input));
		}
		if (output == null)
		{
			throw new ArgumentNullException(nameof(output));
		}
		// Writability is checked before any work, so a read-only sink fails before the input is
		// read.
		if (!output.CanWrite)
		{
			throw new ArgumentException("The output stream is not writable.", nameof(output));
		}
		var writer = Writer(options, cancellationToken, output);
		writer.Add(PdfMerger.ReadAll(input), spec);
		writer.Finish();
		writer.Flush(output);
		// The underlying stream is flushed as well, since the writer only pushes its bytes into
		// it.
		output.Flush();
	}

	private static byte[] Run(byte[] pdf, PdfMergeWriter.PageSpec spec, PdfPagesOptions? options, CancellationToken cancellationToken)
	{
		if (pdf == null)
		{
			throw new ArgumentNullException(nameof(pdf));
		}
		var writer = Writer(options, cancellationToken);
		writer.Add(pdf, spec);
		writer.Finish();
		return writer.ToArray();
	}

	private static PdfFile Open(byte[] pdf, PdfPagesOptions? options, CancellationToken cancellationToken)
	{
		// The render scope ties the cancellation token to the parse, and it ends when Open
		// returns.
		using var scope = PdfFile.BeginRender(cancellationToken);
		return PdfMergeWriter.Open(pdf, options?.Password);
	}

	/// <summary>
	/// Consecutive <paramref name="pagesPerFile" />-page ranges covering every page, in order - only the last
	/// range may be shorter.
	/// </summary>
	private static List<PdfPageRange> Chunks(PdfFile file, int pagesPerFile)
	{
		var count = PdfMergeWriter.CountPages(file);
		// An empty document would yield zero parts, so it is reported as invalid data instead.
		if (count == 0)
		{
			throw new InvalidDataException("The PDF has no pages.");
		}
		var parts = new List<PdfPageRange>();
		// The loop counter is a long, so first + pagesPerFile cannot overflow int when
		// pagesPerFile is large. For example, 10 pages in parts of 4 gives 1-4, 5-8 and 9-10.
		for (long first = 1; first <= count; first += pagesPerFile)
		{
			parts.Add(PdfPageRange.Span((int)first, (int)Math.Min(count, first + pagesPerFile - 1)));
		}
		return parts;
	}

	/// <summary>One writer per part, all reading the one opened source.</summary>
	private static byte[][] SplitOpened(PdfFile file, List<PdfPageRange> parts, PdfPagesOptions? options, CancellationToken cancellationToken)
	{
		var output = new byte[parts.Count][];
		for (var p = 0; p < parts.Count; p++)
		{
			var writer = Writer(options, cancellationToken);
			writer.Add(file, new PdfMergeWriter.PageSpec { Pages = parts[p] });
			writer.Finish();
			output[p] = writer.ToArray();
		}
		return output;
	}
}
