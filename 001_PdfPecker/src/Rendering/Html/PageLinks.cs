using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Html;

/// <summary>
/// One link annotation, geometry in the page's displayed top-left space
/// (points, so a renderer can scale without re-reading the page). Exactly
/// one of <see cref="Uri"/> and <see cref="Page"/> identifies the target.
/// </summary>
internal readonly record struct PageLink(
	double X,
	double Y,
	double Width,
	double Height,
	string? Uri,
	int Page);

/// <summary>
/// Reads a page's link annotations and resolves each to a web address or
/// the page it points at; targets are document pages, not HTML ids, so the
/// caller can map them onto output document numbers. No /Annots or nothing
/// usable, no links.
/// </summary>
internal sealed class PageLinks
{
	public List<PageLink> Read(int index)
	{
		PdfFile file = doc.File;
		List<PageLink> links = [];
		PdfArray? annots = file.GetArray(doc.Pages[index].Dict, "Annots");
		if (annots is null)
			return links;
		Matrix display = doc.DisplayMatrix(index);
		foreach (PdfObject item in annots.Items)
		{
			// Processing stops at the cap, so later annotations on the page are ignored.
			if (links.Count >= MaxPerPage)
				break;
			if (file.Resolve(item) is not PdfDict annot || file.GetName(annot, "Subtype") != "Link"
				|| (file.GetInt(annot, "F", 0) & 2) != 0) // F Hidden
			{
				continue;
			}
			double[]? rect = file.GetNumbers(annot, "Rect");
			if (rect is null || rect.Length < 4)
				continue;
			string? uri = null;
			int page = -1;
			PdfDict? action = file.GetDict(annot, "A");
			if (action is not null)
			{
				// Remote GoToR targets stay out: resolving them means
				// fetching another file, which is not what reading does.
				switch (file.GetName(action, "S"))
				{
					case "URI":
						uri = WebAddress(file.GetBytes(action, "URI"));
						break;
					case "GoTo":
						page = Target(file.Resolve(action["D"]));
						break;
				}
			}
			else
				page = Target(file.Resolve(annot["Dest"]));
			if (uri is null && page < 0)
				continue;
			// Four corners through the displayed transform: rotation turns
			// the rectangle's box around, so only corners give the box.
			(double minX, double minY, double maxX, double maxY) = (double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
			foreach ((double x, double y) in new[] { (rect[0], rect[1]), (rect[2], rect[1]), (rect[0], rect[3]), (rect[2], rect[3]) })
			{
				(double dx, double dy) = display.Apply(x, y);
				minX = Math.Min(minX, dx);
				minY = Math.Min(minY, dy);
				maxX = Math.Max(maxX, dx);
				maxY = Math.Max(maxY, dy);
			}
			// Zero-area or non-finite boxes are skipped, since they could not be clicked or
			// positioned.
			if (maxX - minX > 0 && maxY - minY > 0 && double.IsFinite(maxX - minX) && double.IsFinite(maxY - minY))
				links.Add(new PageLink(minX, minY, maxX - minX, maxY - minY, uri, page));
		}
		return links;
	}

	int Target(PdfObject? dest)
	{
		// A named destination resolves to the one it names.
		if (dest is PdfString or PdfName)
			dest = named.Value.Find(dest);
		// A destination array's first element is the page dictionary, matched by reference against
		// the document's pages.
		if (dest is not PdfArray { Count: > 0 } arr || doc.File.Resolve(arr[0]) is not PdfDict page
			|| !pages.TryGetValue(page, out int index))
		{
			return -1;
		}
		return index;
	}

	static readonly string[] Schemes = ["http", "https", "mailto", "tel"];

	/// <summary>
	/// A link target reduced to the addresses a renderer may offer: only
	/// web, mail and phone schemes pass, as an absolute URI.
	/// </summary>
	internal static string? WebAddress(byte[]? bytes)
	{
		// Empty addresses and those over 8192 bytes are rejected before decoding.
		if (bytes is not { Length: > 0 and <= 8192 })
			return null;
		string s = System.Text.Encoding.UTF8.GetString(bytes).Trim();
		int colon = s.IndexOf(':');
		// The scheme is checked before parsing so relative paths or unknown schemes never reach
		// Uri.TryCreate.
		if (colon <= 0 || Array.FindIndex(Schemes, scheme => s.AsSpan(0, colon).Equals(scheme, StringComparison.OrdinalIgnoreCase)) < 0)
			return null;
		// The parsed scheme is checked again, case-sensitively, since Uri reports it in lower case
		// and it must be one of the allowed ones.
		if (!Uri.TryCreate(s, UriKind.Absolute, out Uri? uri) || Array.IndexOf(Schemes, uri.Scheme) < 0)
			return null;
		return uri.AbsoluteUri; // normalizes scheme and host case
	}

	public const int MaxPerPage = 10000; // crafted files can carry thousands

	readonly RenderDocument doc;
	readonly Dictionary<PdfDict, int> pages = new(ReferenceEqualityComparer.Instance);
	readonly Lazy<NamedDestinations> named;

	public PageLinks(RenderDocument doc)
	{
		this.doc = doc;
		for (int i = 0; i < doc.Pages.Count; i++)
			pages.TryAdd(doc.Pages[i].Dict, i);
		named = new(() => new NamedDestinations(doc.File));
	}
}
