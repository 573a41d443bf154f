// PdfSelect.cs
//
// Naming which pages of a PDF to take: ranges such as "1-3,5,8-" that read the way a person
// writes them. Used by PdfMerger's page lists.
using System.Globalization;
using System.Text;

namespace PdfPecker;

/// <summary>Which pages of a PDF to take, written the way people write them: "1-3,5,8-" is pages 1 to 3, page 5, and page 8 to the end.</summary>
public sealed class PdfPageRange
{
    /// <summary>
    /// Parsing rejects numbers below 1, so this marker can never be confused with a real page.
    /// </summary>
    private const int Last = -1;
    private readonly (int From, int To)[] _parts;

    private PdfPageRange((int From, int To)[] parts) => _parts = parts;

    /// <summary>Reads a range such as "1-3,5,8-": commas separate items, a hyphen joins the first and last page of a run, either side may be left out to open it to the corresponding end, and "last" stands for the document's last page.</summary>
    public static PdfPageRange Parse(string pages)
    {
        if (pages == null)
            throw new ArgumentNullException(nameof(pages));
        var parts = new List<(int From, int To)>();
        foreach (var item in pages.Split(','))
        {
            var text = item.Trim();
            if (text.Length == 0)
                throw new FormatException($"\"{pages}\" is not a page range: it has an empty item. Write ranges like \"1-3,5,8-\".");
            // The first hyphen splits the item; in "3-5-7" the part "5-7" is then rejected as a
            // page number.
            var dash = text.IndexOf('-');
            if (dash < 0)
            {
                var page = Number(text, pages);
                parts.Add((page, page));
            }
            else
            {
                var before = text[..dash].Trim();
                var after = text[(dash + 1)..].Trim();
                if (before.Length == 0 && after.Length == 0)
                    throw new FormatException($"\"{pages}\" is not a page range: \"-\" needs a page number on at least one side.");
                // An open start means page 1 and an open end means the last page: "8-" becomes (8,
                // last) and "-3" becomes (1, 3).
                parts.Add((before.Length == 0 ? 1 : Number(before, pages), after.Length == 0 ? Last : Number(after, pages)));
            }
        }
        // An empty string splits into one empty item and so is rejected above; a parsed range
        // always has at least one part.
        return new PdfPageRange(parts.ToArray());
    }

    /// <summary>Parses as <see cref="Parse"/> does, returning false and a null range where the text is not a range.</summary>
    public static bool TryParse(string pages, out PdfPageRange? range)
    {
        range = null;
        if (pages == null)
            return false;
        try
        {
            range = Parse(pages);
            return true;
        }
        catch (FormatException)
        {
            // Only format errors are turned into false; null was already handled above.
            return false;
        }
    }

    /// <summary>A range naming exactly these pages, in the order given.</summary>
    public static PdfPageRange FromPages(IEnumerable<int> pages)
    {
        if (pages == null)
            throw new ArgumentNullException(nameof(pages));
        var parts = new List<(int, int)>();
        foreach (var page in pages)
        {
            if (page < 1)
                throw new ArgumentOutOfRangeException(nameof(pages), page, "Page numbers start at 1.");
            parts.Add((page, page));
        }
        if (parts.Count == 0)
            throw new ArgumentException("Give at least one page.", nameof(pages));
        return new PdfPageRange(parts.ToArray());
    }

    /// <summary>A run from <paramref name="first"/> to <paramref name="last"/>; when the last page comes before the first, the run is taken backwards.</summary>
    public static PdfPageRange Span(int first, int last)
    {
        if (first < 1)
            throw new ArgumentOutOfRangeException(nameof(first), first, "Page numbers start at 1.");
        if (last < 1)
            throw new ArgumentOutOfRangeException(nameof(last), last, "Page numbers start at 1.");
        // A first page after the last is kept as given, so the run is taken backwards.
        return new PdfPageRange(new[] { (first, last) });
    }

    public static PdfPageRange All { get; } = new PdfPageRange(new[] { (1, Last) });

    /// <summary>The pages the range names, counted from 1, in the order named. A page named twice is taken twice.</summary>
    public IReadOnlyList<int> ToPageNumbers(int pageCount) =>
        Resolve(pageCount, "the PDF", int.MaxValue).Select(p => p + 1).ToList();

    /// <summary>The pages the range names, 0-based, in the order named; stops as soon as there are more than <paramref name="max"/> of them.</summary>
    internal List<int> Resolve(int pageCount, string what, int max)
    {
        var pages = new List<int>();
        var step = 0;
        foreach (var (from, to) in Bounds(pageCount, what))
        {
            // The direction follows each run, so (5, 3) yields pages 5, 4 and 3.
            step = to >= from ? 1 : -1;
            // The loop ends on reaching the last page rather than by comparing sizes, so one loop
            // serves both directions and single-page runs.
            for (var page = from; ; page += step)
            {
                pages.Add(page - 1);
                // Stopping at max + 1 pages lets the caller see that the limit was exceeded
                // without resolving the rest.
                if (pages.Count > max)
                    return pages;
                if (page == to)
                    break;
            }
        }
        return pages;
    }

    /// <summary>The pages the range names, marked; cheap even for a book of ten thousand pages.</summary>
    internal bool[] Mark(int pageCount, string what)
    {
        // An accumulating difference array marks every page of every run with one counter update
        // per run edge instead of walking the run page by page, so marking stays linear in
        // pageCount + number of runs regardless of how long the runs are.
        var delta = new int[pageCount + 1];
        foreach (var (from, to) in Bounds(pageCount, what))
        {
            // Each run adds 1 at its lower edge and subtracts 1 just past its upper edge; for (2,
            // 4) on 5 pages, the running sum is positive for indexes 1 to 3. Backward runs mark
            // the same pages, and a page named twice is marked once.
            delta[Math.Min(from, to) - 1]++;
            delta[Math.Max(from, to)]--;
        }

        var taken = new bool[pageCount];
        for (int page = 0, running = 0; page < pageCount; page++)
            taken[page] = (running += delta[page]) > 0;
        return taken;
    }

    private (int From, int To)[] Bounds(int pageCount, string what)
    {
        // The description is capitalised for the message, so it must have at least one character.
        if (pageCount < 1)
            throw new ArgumentOutOfRangeException("pages", $"{char.ToUpperInvariant(what[0])}{what[1..]} has no pages.");

        var bounds = new (int, int)[_parts.Length];
        for (var i = 0; i < _parts.Length; i++)
        {
            var (fromPart, toPart) = _parts[i];
            // "last" is resolved per document, so it stands for that document's page count.
            var from = fromPart == Last ? pageCount : fromPart;
            var to = toPart == Last ? pageCount : toPart;
            var lowest = Math.Max(from, to);
            // Only the larger end can go past the page count, since parsing keeps every page at 1
            // or more.
            if (lowest > pageCount)
                throw new ArgumentOutOfRangeException("pages", $"Page {lowest.ToString(CultureInfo.InvariantCulture)} is out of range: {what} has {pageCount} page{(pageCount == 1 ? "" : "s")}.");
            bounds[i] = (from, to);
        }
        return bounds;
    }

    private static int Number(string s, string whole)
    {
        if (s.Equals("last", StringComparison.OrdinalIgnoreCase))
            return Last;
        // NumberStyles.None rejects signs, spaces and thousands separators.
        if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            throw new FormatException($"\"{whole}\" is not a page range: \"{s}\" is not a page number. Write ranges like \"1-3,5,8-\".");
        if (n < 1)
            throw new FormatException($"\"{whole}\" is not a page range: page numbers start at 1.");
        return n;
    }

    /// <summary>Writes the range back in the same notation, with open ends written out: "8-" comes back as "8-last" and "-3" as "1-3".</summary>
    public override string ToString()
    {
        static string Text(int n) => n == Last ? "last" : n.ToString(CultureInfo.InvariantCulture);
        var text = new StringBuilder();
        foreach (var (from, to) in _parts)
        {
            if (text.Length > 0)
                text.Append(',');
            text.Append(Text(from));
            // A single page is written alone, so "5-5" comes back as "5".
            if (to != from)
                text.Append('-').Append(Text(to));
        }
        return text.ToString();
    }
}

/// <summary>One PDF for a merge and, if wanted, which of its pages to take.</summary>
public sealed class PdfMergeInput
{
    public PdfMergeInput(byte[] pdf, PdfPageRange? pages = null)
    {
        Pdf = pdf ?? throw new ArgumentNullException(nameof(pdf));
        Pages = pages;
    }

    /// <summary>The pages to take, in the notation <see cref="PdfPageRange.Parse"/> reads — for example "1-3,5,8-".</summary>
    public PdfMergeInput(byte[] pdf, string pages) : this(pdf, PdfPageRange.Parse(pages)) { }

    public byte[] Pdf { get; }

    /// <summary>Which pages to take; a null range (the default) takes every page.</summary>
    public PdfPageRange? Pages { get; }
}
