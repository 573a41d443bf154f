using System.Runtime.CompilerServices;
using PdfPecker.Css;
using PdfPecker.Pdf;

namespace PdfPecker.Layout;

/// <summary>
/// Rounded-corner geometry and the art kinds a grid item floats through. The corner curve is
/// circle-near-the-corner, quadratic-beside-the-edge - the one every CSS radius resolved to.
/// </summary>
internal readonly struct CornerRadii {
	public readonly float TLx, TLy, TRx, TRy, BRx, BRy, BLx, BLy;

	public CornerRadii(float topLeftX, float topLeftY, float topRightX, float topRightY,
			float bottomRightX, float bottomRightY, float bottomLeftX, float bottomLeftY) {
		(TLx, TLy) = Corner(topLeftX, topLeftY);
		(TRx, TRy) = Corner(topRightX, topRightY);
		(BRx, BRy) = Corner(bottomRightX, bottomRightY);
		(BLx, BLy) = Corner(bottomLeftX, bottomLeftY);
	}

	/// <summary>Negatives are zero, tangents are vertical, and a corner with a zero axis is square.</summary>
	private static (float, float) Corner(float x, float y) {
		x = Math.Max(0, x); y = Math.Max(0, y);
		// A corner with either axis at zero becomes (0, 0) on both axes, so IsZero only needs to
		// test the x radii.
		return x == 0 || y == 0 ? (0, 0) : (x, y);
	}

	/// <summary>Whether every corner is vertical and none reaches anything the scaling could not keep.</summary>
	public bool IsZero => TLx == 0 && TRx == 0 && BRx == 0 && BLx == 0;

	/// <summary>
	/// The CSS 5.5 correction every referent applies: corners neighbouring an overlapping side
	/// shrink in proportion until they fit the border box, the greatest factor wins, and a box with
	/// no extent has no corner to correct. Null is none at all - the square rectangle.
	/// </summary>
	public static CornerRadii? Fit(float topLeftX, float topLeftY, float topRightX, float topRightY,
			float bottomRightX, float bottomRightY, float bottomLeftX, float bottomLeftY,
			float w, float h) {
		CornerRadii r = new(topLeftX, topLeftY, topRightX, topRightY,
				bottomRightX, bottomRightY, bottomLeftX, bottomLeftY);
		// Returns null both when every corner is square and when the box has no area, so callers
		// draw a plain rectangle.
		if (r.IsZero || w <= 0 || h <= 0) return null;

		float f = 1;
		// The smallest ratio wins; for example, a width of 100 with top radii of 80 and 60 gives f
		// = 100 / 140, about 0.71, and every radius scales by that.
		if (r.TLx + r.TRx > 0) f = Math.Min(f, w / (r.TLx + r.TRx));
		if (r.BLx + r.BRx > 0) f = Math.Min(f, w / (r.BLx + r.BRx));
		if (r.TLy + r.BLy > 0) f = Math.Min(f, h / (r.TLy + r.BLy));
		if (r.TRy + r.BRy > 0) f = Math.Min(f, h / (r.TRy + r.BRy));
		// When everything already fits, the same radii are returned unscaled.
		return f < 1 ? r.Scale(f) : r;
	}

	public CornerRadii Scale(float f) => new(TLx * f, TLy * f, TRx * f, TRy * f,
			BRx * f, BRy * f, BLx * f, BLy * f);

	/// <summary>The radii of the same sides moved in by the given amounts, null when none are left.</summary>
	public CornerRadii? Inset(float top, float right, float bottom, float left) {
		// Each axis shrinks by the adjacent side's inset; a corner that reaches zero on either
		// axis becomes square through Corner.
		CornerRadii r = new(TLx - left, TLy - top, TRx - right, TRy - top,
				BRx - right, BRy - bottom, BLx - left, BLy - bottom);
		return r.IsZero ? null : r;
	}

	/// <summary>The same sides moved outward by d: a ring between a border box and the margin box around it.</summary>
	public CornerRadii Outset(float d) {
		// A square corner stays square when grown; a rounded one grows by d but never drops below
		// 0.
		static float Grown(float r, float a) => r <= 0 ? 0 : Math.Max(0, r + a);
		return new CornerRadii(Grown(TLx, d), Grown(TLy, d), Grown(TRx, d), Grown(TRy, d),
				Grown(BRx, d), Grown(BRy, d), Grown(BLx, d), Grown(BLy, d));
	}
}

internal abstract class DrawOp {
	public ContentSlot Tag;
	public abstract void Offset(float dx, float dy);

	/// <summary>
	/// A copy with its own containers: Offset rewrites dimensions in place, and a grid that measures
	/// an item against several track sizes must not let one pass move another's geometry. Content
	/// stays shared - a child's drawings are immutable once their grid lays it out - so a deep clone
	/// of a float would copy pages of text at every width pass.
	/// </summary>
	public DrawOp Copy() {
		// MemberwiseClone is a shallow copy; a subclass that Offset mutates through arrays must
		// replace them in OwnArrays.
		DrawOp c = (DrawOp)MemberwiseClone();
		c.OwnArrays();
		return c;
	}

	protected virtual void OwnArrays() { }
}
internal sealed class RectOp(float x, float y, float w, float h, uint color) : DrawOp {
	public float X = x, Y = y, W = w, H = h;
	public uint Color = color;

	/// <summary>An outline marker's span (a list item's disc): art the channels hold and a height leaves out.</summary>
	public bool IsDecoration;
	public override void Offset(float dx, float dy) { X += dx; Y += dy; }
}

/// <summary>
/// A box's border as four plain rectangles, kept together so the pass that carves dots out of
/// raster art (rounded-type styles) can treat each one as its own area and cut a crossing dot in
/// two - a curved band for corner strips, which want interior cuts rounder still.
/// </summary>
internal sealed class BorderRectOp(float x, float y, float w, float h, float width, uint color) : DrawOp {
	public float X = x, Y = y, W = w, H = h;
	public float Width = width;
	public uint Color = color;
	public override void Offset(float dx, float dy) { X += dx; Y += dy; }

	/// <summary>The four sides in order: top, bottom, left, right.</summary>
	public RectOp[] Sides() => [
		new RectOp(X, Y, W, Width, Color), new RectOp(X, Y + H - Width, W, Width, Color),
		new RectOp(X, Y, Width, H, Color), new RectOp(X + W - Width, Y, Width, H, Color),
	];
}
internal sealed class LineOp(float x1, float y1, float x2, float y2, float width, uint color,
		bool dotted) : DrawOp {
	public float X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Width = width;
	public uint Color = color;

	/// <summary>The border style says how: round-capped dots, or dashes at the style's own scale.</summary>
	public bool Dotted = dotted;
	/// <summary>A dotted stroke the model capped only at the segment's ends: no caps at the
	/// corners a wrap or a turn cut.</summary>
	public bool Solid;

	/// <summary>Dash pieces and the spaces between them, 0 where none is recorded.</summary>
	public float DashLength, DashGap, DashPhase;
	public override void Offset(float dx, float dy) { X1 += dx; X2 += dx; Y1 += dy; Y2 += dy; }
}

internal sealed class TextOp(float x, float baseline, float lineTop, Fonts.TextFont font,
		float size, uint color, string text, float wordSpacing, float charSpacing) : DrawOp {
	public float X = x, Baseline = baseline, LineTop = lineTop;
	public Fonts.TextFont Font = font;
	public float Size = size;
	public uint Color = color;
	public string Text = text;

	public float WordSpacing = wordSpacing, CharSpacing = charSpacing;
	public bool Rtl;

	/// <summary>Paint order must follow the style order between fill and stroke.</summary>
	public float StrokeWidth;
	public uint StrokeColor;
	public bool StrokeFirst;

	/// <summary>Hanging against the reader's scene: the glyph paints rotated 180 degrees about its
	/// own baseline point (rotate, now translate), which reads the text bottom-up from the side
	/// the view's rotation put down.</summary>
	public bool UpsideDown;

	public TextOp WithStroke(ComputedStyle style) {
		// The negated test also treats a NaN width as having no stroke.
		if (!(style.TextStrokeWidth > 0)) return this;
		StrokeWidth = style.TextStrokeWidth;
		StrokeColor = CssColor.Fade(style.TextStrokeColor ?? style.Color, style.InlineFade);
		StrokeFirst = style.PaintStrokeFirst;
		return this;
	}

	public override void Offset(float dx, float dy) {
		X += dx;
		Baseline += dy;
		LineTop += dy;
	}
}
internal sealed class ImageOp(float x, float y, float w, float h,
		Images.PdfImage image) : DrawOp {
	public float X = x, Y = y, W = w, H = h;
	public Images.PdfImage Image = image;
	public CornerRadii? Radii;
	public override void Offset(float dx, float dy) { X += dx; Y += dy; }
}
internal sealed class SvgOp(float x, float y, float w, float h,
		Svg.SvgImage image) : DrawOp {
	public float X = x, Y = y, W = w, H = h;
	public Svg.SvgImage Image = image;

	/// <summary>
	/// A marker's scene draws as its own content: the user's points already <em>are</em> the
	/// target, and the x-height fit the art was authored against must not apply twice.
	/// </summary>
	public bool StretchUserSpace;
	public override void Offset(float dx, float dy) { X += dx; Y += dy; }
}
internal sealed class LinkOp(float x, float y, float w, float h, string target) : DrawOp {
	public float X = x, Y = y, W = w, H = h;

	/// <summary>The renderer's URI to follow: a URI/URL binding's, or the fragment's '#' prefix.</summary>
	public string Target = target;

	public StructElem? Link;
	public override void Offset(float dx, float dy) { X += dx; Y += dy; }
}

internal sealed class CircleOp(float cx, float cy, float r, uint color, bool filled) : DrawOp {
	public float Cx = cx, Cy = cy, R = r;
	public uint Color = color;
	public bool Filled = filled;
	public override void Offset(float dx, float dy) { Cx += dx; Cy += dy; }
}

/// <summary>
/// A fixed layer's slot in its controlling layer: how a background's fill and tile cycle carry it.
/// Never drawn by the content streams; only inline's column reflow looks through it.
/// </summary>
internal sealed class FixedSlotOp(LayerOp fixedLayer) : DrawOp {
	public readonly LayerOp Fixed = fixedLayer;
	public override void Offset(float dx, float dy) { }
}

internal sealed class PathOp : DrawOp {
	/// <summary>The loops' points, flat x,y pairs in drawing order.</summary>
	public float[][] Loops;

	/// <summary>One radius per point, zero where the corner is square, or null for sharp loops.</summary>
	public float[][] Radii;
	public uint Color;
	public float StrokeWidth;

	/// <summary>The style's stroke pattern over this widened outline.</summary>
	public BorderStyle Style = BorderStyle.Solid;

	/// <summary>An open path strokes its outline but does not shade its chord: the arc of a rounded dash end.</summary>
	public bool Open;

	/// <summary>The parent clip the outline may not escape; null unbounded. One polygon as flat x,y pairs.</summary>
	public float[] Clip;

	/// <summary>The loops' combined extents.</summary>
	public float X0, Y0, X1, Y1;

	public PathOp(float[][] loops, float[][] radii, uint color) {
		Loops = loops;
		Radii = radii;
		Color = color;
		// Loops with no points leave inverted extents, MaxValue over MinValue, which read as
		// empty.
		X0 = Y0 = float.MaxValue;
		X1 = Y1 = float.MinValue;
		foreach (float[] s in loops)
			for (int i = 0; i + 1 < s.Length; i += 2) {
				X0 = Math.Min(X0, s[i]); X1 = Math.Max(X1, s[i]);
				Y0 = Math.Min(Y0, s[i + 1]); Y1 = Math.Max(Y1, s[i + 1]);
			}
	}

	protected override void OwnArrays() {
		float[][] copy = new float[Loops.Length][];
		// Each loop is cloned because Offset shifts the points in place; Radii are not cloned,
		// since Offset never touches them.
		for (int i = 0; i < copy.Length; i++) copy[i] = (float[])Loops[i].Clone();
		Loops = copy;
		Clip = (float[])Clip?.Clone();
	}

	public override void Offset(float dx, float dy) {
		X0 += dx; X1 += dx; Y0 += dy; Y1 += dy;
		foreach (float[] s in Loops)
			for (int i = 0; i + 1 < s.Length; i += 2) {
				s[i] += dx;
				s[i + 1] += dy;
			}

		if (Clip == null) return;
		for (int i = 0; i + 1 < Clip.Length; i += 2) {
			Clip[i] += dx;
			Clip[i + 1] += dy;
		}
	}
}
