using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering;

/// <summary>A horizontal or vertical line segment in device space, recorded when the page is drawn with
/// rules (table mode). <see cref="Width"/> is the stroke's width in device pixels (0 = unknown) and
/// <see cref="Dashed"/> marks a dash/dot pattern.</summary>
internal readonly record struct PageRule(bool Horizontal, double Position, double Start, double End,
	bool Edge = false, uint Color = 0, double Width = 0, bool Dashed = false);

/// <summary>A filled device-space rectangle (such as a cell shading), with the colour that was painted and
/// an optional corner radius. Record struct for value equality, as <see cref="PageRule"/>.</summary>
internal readonly record struct PageFill(double X0, double Y0, double X1, double Y1, uint Color, double Radius = 0);

/// <summary>Collects text glyphs always, and table rules, bullet boxes and fills when <see cref="Rules"/> is on.</summary>
internal sealed class TextCollector
{
	/// <summary>Cap on recorded page rules, fills and bullets, against pathological pages.</summary>
	public const int MaxRules = 10_000;
	/// <summary>Cap on a recorded rule's thickness, in device pixels.</summary>
	public const double MaxRuleThickness = 3;
	/// <summary>The page's recorded stroked rules, in draw order, for "table" mode.</summary>
	public readonly List<PageRule> Rules;
	/// <summary>The page's list/bullet glyph boxes (device space), for "table" mode.</summary>
	public readonly List<(double X0, double Y0, double X1, double Y1)> Bullets;
	/// <summary>Size limit for bullet marks.</summary>
	public const double MaxBullet = 7;
	/// <summary>The page's rectangular axis-aligned fills, for "table" mode.</summary>
	public readonly List<PageFill> Fills;

	public TextCollector(bool rules = false)
	{
		// Without rules mode the three lists stay null, and the Add methods for them then record
		// nothing.
		if (rules) { Rules = new List<PageRule>(); Bullets = new List<(double, double, double, double)>(); Fills = new List<PageFill>(); }
	}

	/// <summary>Records a fill (cap-checked); callers pass only rectangular axis-aligned regions.</summary>
	public void AddFill(in PageFill fill)
	{
		// Records nothing when Fills is null, which is when rules mode is off, or once MaxRules
		// fills are stored.
		if (Fills is { Count: < MaxRules })
			Fills.Add(fill);
	}

	/// <summary>Records a glyph's bullet mark (device space).</summary>
	public void AddBullet(double x0, double y0, double x1, double y1)
	{
		// Records nothing when rules mode is off or once MaxRules bullets are stored.
		if (Bullets is { Count: < MaxRules })
			Bullets.Add((x0, y0, x1, y1));
	}
	public readonly List<TextGlyph> Glyphs = new();
	/// <summary>Cap on recorded text glyphs per page, against pathological content.</summary>
	public const int MaxGlyphs = 2_000_000;

	/// <summary>Records a glyph, respecting <see cref="MaxGlyphs"/>.</summary>
	public void Add(in TextGlyph glyph)
	{
		// Glyphs past MaxGlyphs are dropped without notice, so later text on the page is not
		// recorded.
		if (Glyphs.Count < MaxGlyphs)
			Glyphs.Add(glyph);
	}

	/// <summary>Records a page line (cap-checked).</summary>
	public void AddRule(in PageRule rule)
	{
		// Drops the rule when rules mode is off or once MaxRules rules are stored.
		if (Rules is { Count: < MaxRules })
			Rules.Add(rule);
	}

	/// <summary>Moves the end point of the last recorded glyph.</summary>
	public void ExtendLast(double endX, double endY)
	{
		// Does nothing when no glyph has been recorded yet.
		if (Glyphs.Count == 0) return;
		var glyph = Glyphs[^1];
		glyph.EndX = endX;
		glyph.EndY = endY;
		// The list holds copies, so the changed value must be written back into the list.
		Glyphs[^1] = glyph;
	}
}
