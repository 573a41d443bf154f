/*
 * Opens a PDF and flattens its page tree once, at construction, into PageInfo records that carry
 * each page's inherited resources, boxes and rotation. Size, transform, text, image and raster
 * requests then address pages by their position in that list. Each request builds a PageRenderer
 * over its own sink (TextCollector, ImageCollector or Canvas) and this document's shared cache. It
 * runs the page inside a BeginRender scope, using a transform from PageMatrix.
 */
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering;

/// <summary>A PDF opened for rendering: page list with inherited attributes, and a per-document image cache.</summary>
internal sealed class RenderDocument
{
	public readonly PdfFile File;
	public readonly List<PageInfo> Pages = new();
	/// <summary>
	/// Shared by every renderer this instance creates, so cached images outlive a single request.
	/// </summary>
	private readonly RenderCache _cache = new();

	public RenderDocument(byte[] data, string? password)
	{
		File = PdfFile.Open(data, password);
		var root = File.GetDict(File.Catalog, "Pages");
		if (root != null)
			Collect(root, null, null, null, 0, new(ReferenceEqualityComparer.Instance), 0);
	}

	/// <summary>
	/// Depth-first walk: res, media, crop and rotate carry what ancestors set, and a node's own
	/// entries replace them. The reference-equality set visits a repeated or cyclic node once, and
	/// depth over 64 stops the walk.
	/// </summary>
	private void Collect(PdfDict node, PdfDict? res, double[]? media, double[]? crop, int rotate, HashSet<PdfDict> seen, int depth)
	{
		if (depth > 64 || !seen.Add(node)) return;
		res = File.GetDict(node, "Resources") ?? res;
		media = Box(File.GetNumbers(node, "MediaBox")) ?? media;
		crop = Box(File.GetNumbers(node, "CropBox")) ?? crop;
		if (node["Rotate"] != null) rotate = File.GetInt(node, "Rotate");
		var kids = File.GetArray(node, "Kids");
		// A node with Kids counts as an intermediate node unless its Type is Page; any node
		// without Kids becomes a page.
		if (kids != null && File.GetName(node, "Type") != "Page")
		{
			foreach (var k in kids.Items)
				if (File.Resolve(k) is PdfDict kid)
					Collect(kid, res, media, crop, rotate, seen, depth + 1);
		}
		else
		{
			// Falls back to a 612 by 792 box when no node on the path gave a MediaBox.
			var mb = media ?? new double[] { 0, 0, 612, 792 };
			double bx0 = mb[0], by0 = mb[1], bx1 = mb[2], by1 = mb[3];
			if (crop != null)
			{
				double x0 = Math.Max(bx0, crop[0]), y0 = Math.Max(by0, crop[1]);
				double x1 = Math.Min(bx1, crop[2]), y1 = Math.Min(by1, crop[3]);
				// The crop box is intersected with the media box, for example media 0,0,612,792
				// and crop 100,100,700,700 give 100,100,612,700. An empty intersection keeps the
				// media box.
				if (x1 > x0 && y1 > y0) { bx0 = x0; by0 = y0; bx1 = x1; by1 = y1; }
			}
			// Forces each side to at least one unit, so sizes and scales derived from the box are
			// never zero.
			if (bx1 - bx0 < 1) bx1 = bx0 + 1;
			if (by1 - by0 < 1) by1 = by0 + 1;
			// Normalises to 0, 90, 180 or 270 by rounding down: -90 becomes 270, and 100 or 450
			// become 90.
			rotate %= 360;
			if (rotate < 0) rotate += 360;
			rotate = rotate / 90 * 90;
			double uu = File.GetNumber(node, "UserUnit", 1);
			Pages.Add(new PageInfo { Dict = node, Resources = res, X0 = bx0, Y0 = by0, X1 = bx1, Y1 = by1, Rotate = rotate, UserUnit = uu > 0 ? uu : 1 });
		}
	}

	/// <summary>
	/// Orders each pair of corners min-first; fewer than four numbers give null, so the inherited
	/// box is kept.
	/// </summary>
	private static double[]? Box(double[]? b) => b is { Length: >= 4 }
		? new[] { Math.Min(b[0], b[2]), Math.Min(b[1], b[3]), Math.Max(b[0], b[2]), Math.Max(b[1], b[3]) }
		: null;

	/// <summary>Display size in default-user-space units (after UserUnit scaling and rotation).</summary>
	public (double w, double h) PageSize(int index)
	{
		var p = Pages[index];
		double w = (p.X1 - p.X0) * p.UserUnit, h = (p.Y1 - p.Y0) * p.UserUnit;
		// A 90 or 270 rotation swaps width and height.
		return p.Rotate % 180 == 0 ? (w, h) : (h, w);
	}

	/// <summary>
	/// Maps page space to display space with y pointing down; in the unrotated case x is shifted by
	/// X0 and y is flipped about Y1.
	/// </summary>
	private static Matrix PageMatrix(PageInfo p, double sx, double sy) => p.Rotate switch
	{
		90 => new Matrix(0, sy, sx, 0, -p.Y0 * sx, -p.X0 * sy),
		180 => new Matrix(-sx, 0, 0, sy, p.X1 * sx, -p.Y0 * sy),
		270 => new Matrix(0, -sy, -sx, 0, p.Y1 * sx, p.X1 * sy),
		_ => new Matrix(sx, 0, 0, -sy, -p.X0 * sx, p.Y1 * sy),
	};

	/// <summary>Page-to-display transform at unit scale, honouring rotation.</summary>
	public Matrix DisplayMatrix(int index)
	{
		var p = Pages[index];
		// Unit scale here still includes UserUnit, consistent with PageSize.
		return PageMatrix(p, p.UserUnit, p.UserUnit);
	}

	/// <summary>Extracts the page's text glyphs in content-stream order.</summary>
	public List<TextGlyph> CollectText(int index, bool annotations, CancellationToken cancel)
		=> CollectText(index, annotations, false, cancel).Glyphs;

	/// <summary>Extracts the page's text glyphs and, when <paramref name="rules"/>, its table lines and cell fills.</summary>
	public TextCollector CollectText(int index, bool annotations, bool rules, CancellationToken cancel)
	{
		var p = Pages[index];
		var collector = new TextCollector(rules);
		var renderer = new PageRenderer(File, _cache, collector, cancel);
		using (var scope = PdfFile.BeginRender(cancel))
		{
			var m = PageMatrix(p, p.UserUnit, p.UserUnit);
			renderer.RenderPage(p.Dict, p.Resources, in m, annotations);
		}
		return collector;
	}

	/// <summary>Extracts each image XObject's placement matrix (page coordinates), in content order.</summary>
	public List<ImageDraw> CollectImages(int index, bool annotations, CancellationToken cancel, bool clips = false)
	{
		var p = Pages[index];
		var collector = new ImageCollector(clips);
		var renderer = new PageRenderer(File, _cache, collector, cancel);
		using (var scope = PdfFile.BeginRender(cancel))
		{
			var m = PageMatrix(p, p.UserUnit, p.UserUnit);
			renderer.RenderPage(p.Dict, p.Resources, in m, annotations);
		}
		return collector.Draws;
	}

	/// <summary>Renders a page at the given display scale into a new canvas.</summary>
	public Canvas Render(int index, double scaleX, double scaleY, int width, int height, uint background, bool annotations, CancellationToken cancel)
	{
		var p = Pages[index];
		var canvas = new Canvas(width, height);
		// UserUnit is folded into the scale: scaleX 2 with UserUnit 1.5 gives 3 device pixels per
		// page unit.
		double sx = scaleX * p.UserUnit, sy = scaleY * p.UserUnit;
		var m = PageMatrix(p, sx, sy);
		var renderer = new PageRenderer(File, _cache, canvas, cancel);
		using (var scope = PdfFile.BeginRender(cancel))
			renderer.RenderPage(p.Dict, p.Resources, in m, annotations);
		// A zero background leaves the canvas as rendered. Otherwise pixels equal to 0 take the
		// background, and other values below 0xFF000000 are composited over it with Canvas.Over.
		if (background != 0)
		{
			var px = canvas.Pixels;
			for (int i = 0; i < px.Length; i++)
			{
				uint a = px[i];
				if (a == 0) px[i] = background;
				else if (a < 0xFF000000u) px[i] = Canvas.Over(a, background);
			}
		}
		return canvas;
	}

	/// <summary>A page: its media box (after crop box clipping) and effective display attributes.</summary>
	internal sealed class PageInfo
	{
		public PdfDict Dict = null!;
		public PdfDict? Resources;
		/// <summary>
		/// Page box with X0 &lt; X1 and Y0 &lt; Y1, each side at least one unit.
		/// </summary>
		public double X0, Y0, X1, Y1;
		public int Rotate;
		public double UserUnit = 1;
	}
}
