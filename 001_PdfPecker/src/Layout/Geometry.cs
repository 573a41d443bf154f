using System.Runtime.CompilerServices;

namespace PdfPecker.Layout;

/// <summary>
/// Page geometry and overlap arithmetic: a boundary runs across the content box at fixed
/// intervals and both the drawing and the lines clip against that boundaries, so a glyph's pixels
/// appear on a single sheet, and the upper sheet takes what the lower loses. Content can only
/// clip, it cannot move or reshape: the content geometry is the body.
/// </summary>
internal sealed class FloatShape {
	/// <summary>
	/// The raster's rows a float scans at, or where the art is given as a shape (a circle or an
	/// ellipse) it is the shape itself: clean analytic edges instead of a few hundred points'
	/// interpolated ones are what drives a line's corner into a straight run some lines shorter
	/// than its neighbours, parks text against a runaround by pixels rather than a full run. The
	/// raster a float is decided from (the same SVG's buffered rows; its alpha mask otherwise)
	/// downsampled to that grid.
	/// </summary>
	private const float Px = 0.75f;

	private enum ShapeKind : byte { Ellipse, Box, Polygon, Raster }
	private ShapeKind _kind;
	private float _margin;
	private float _cx, _cy, _rx, _ry;
	private float _x, _y, _w, _h;
	private float[]? _radii;
	private float[]? _points;
	private ShapeRows? _rows;

	/// <summary>The topmost and bottommost lines the shape depends on.</summary>
	public float Top { get; private set; }
	public float Bottom { get; private set; }

	/// <summary>An exact analytic ellipse, enlarged when the exclusion needs a clearance.</summary>
	public static FloatShape Ellipse(float cx, float cy, float rx, float ry, float margin) {
		// The margin grows both radii directly, so the clearance is exact only for a circle.
		rx += margin;
		ry += margin;
		return new FloatShape {
			_kind = ShapeKind.Ellipse, _margin = margin, _cx = cx, _cy = cy, _rx = rx, _ry = ry,
			Top = cy - ry, Bottom = cy + ry,
		};
	}

	/// <summary>An exact analytic rectangle with uniform CSS radii.</summary>
	public static FloatShape Box(float x, float y, float w, float h,
			CornerRadii? radii, float margin) {
		float[] r = radii is { } c
				? [c.TLx, c.TLy, c.TRx, c.TRy, c.BRx, c.BRy, c.BLx, c.BLy] : new float[8];
		if (margin > 0) {
			x -= margin;
			y -= margin;
			w += 2 * margin;
			h += 2 * margin;
			// The margin also grows square corners, so a margined box always has rounded corners.
			for (int i = 0; i < 8; i++) r[i] += margin;
		}
		return new FloatShape {
			_kind = ShapeKind.Box, _margin = margin, _x = x, _y = y, _w = w, _h = h, _radii = r,
			Top = y, Bottom = y + h,
		};
	}

	/// <summary>An exact polygon. Zero-winding and nonzero fill describe the same area here.</summary>
	public static FloatShape Polygon(float[] points, float margin) {
		float top = float.MaxValue;
		float bottom = float.MinValue;
		for (int i = 1; i < points.Length; i += 2) {
			top = Math.Min(top, points[i]);
			bottom = Math.Max(bottom, points[i]);
		}
		// Fewer than three points encloses no area; Top equals Bottom, which Excluded treats as
		// empty.
		if (points.Length < 6) top = bottom = 0;
		else {
			top -= margin;
			bottom += margin;
		}
		return new FloatShape { _kind = ShapeKind.Polygon, _margin = margin, _points = points,
			Top = top, Bottom = bottom };
	}

	public static FloatShape Raster(ShapeRows rows, float x, float y) {
		FloatShape shape = new() { _kind = ShapeKind.Raster, _x = x, _y = y, _rows = rows };
		if (rows.BoundsTop < rows.BoundsBottom) {
			shape.Top = y + rows.BoundsTop * Px;
			shape.Bottom = y + rows.BoundsBottom * Px;
		} else shape.Top = shape.Bottom = y;
		return shape;
	}

	/// <summary>
	/// The form's parametric edges over <c>[y1,y2)</c>. A line probes down to the next one's
	/// left edge (100% for cost): however much each probe reports is what the line takes on from
	/// each side of the area.
	/// </summary>
	public bool Excluded(float y1, float y2, out float left, out float right) {
		left = right = 0;
		// The extra clause lets a zero-height probe at exactly Top still be measured, even though
		// it overlaps nothing.
		if (!(Bottom > Top) || (!(y1 < Bottom) || !(y2 > Top))
				&& (y2 != y1 || y1 != Top)) return false;
		return _kind switch {
			ShapeKind.Ellipse => EllipseInterval(y1, y2, out left, out right),
			ShapeKind.Box => BoxInterval(y1, y2, out left, out right),
			ShapeKind.Polygon => PolygonInterval(y1, y2, out left, out right),
			_ => RasterInterval(y1, y2, out left, out right),
		};
	}

	private bool EllipseInterval(float y1, float y2, out float left, out float right) {
		left = right = 0;
		if (_rx <= 0 || _ry <= 0 || y2 < _cy - _ry || y1 >= _cy + _ry) return false;
		float a = _rx;
		// A band that contains the centre row uses the full radius; otherwise the width is taken
		// at the band edge nearest the centre, the widest row the band reaches.
		if (y1 > _cy || y2 < _cy) {
			float dy = y1 > _cy ? y1 - _cy : y2 - _cy;
			a = _rx * MathF.Sqrt(Math.Max(0, 1 - dy * dy / (_ry * _ry)));
		}
		left = _cx - a;
		right = _cx + a;
		return true;
	}

	private bool BoxInterval(float y1, float y2, out float left, out float right) {
		float[] r = _radii;
		float l = _x;
		float rr = _x + _w;
		float t = _y;
		float b = _y + _h;
		left = l;
		right = rr;
		if (_w <= 0 || _h <= 0) return false;
		bool rounded = false;
		foreach (float value in r) rounded |= value > 0;
		if (!rounded) return true;

		// A rectangle is only narrow if one edge is wholly inside and opposite
		// corners shrink differently. Otherwise sampling every row is wasted work.
		float topArcBottom = t + r[1];
		float rightArcTop = t + r[3];
		float rightArcBottom = b - r[5];
		float bottomArcTop = b - r[7];
		float flatMin = Math.Max(topArcBottom, rightArcTop);
		float flatMax = Math.Min(bottomArcTop, rightArcBottom);
		// A band covering the whole straight-sided run meets the box at its full width.
		if (flatMin <= flatMax && y1 <= flatMin && y2 >= flatMax) return true;

		// The largest rectangle inside a convex rounded rectangle is the inner
		// rectangle or one of its vertical edge segments. Measure only those
		// candidates instead of testing every scanline through the shape.
		float candidateLeft = rr;
		float candidateRight = l;
		if (y1 <= topArcBottom && y2 >= bottomArcTop) candidateLeft = l;
		if (y1 <= rightArcTop && y2 >= rightArcBottom) candidateRight = rr;
		Span<float> edges = [y1, y2];
		foreach (float y in edges) {
			if (y < t || y > b) continue;
			candidateLeft = Math.Min(candidateLeft, BoxLeftAt(y));
			candidateRight = Math.Max(candidateRight, BoxRightAt(y));
		}

		left = candidateLeft;
		right = Math.Max(candidateLeft, candidateRight);
		return true;
	}

	private float BoxLeftAt(float y) {
		float[] r = _radii;
		float t = _y;
		float b = _y + _h;
		if (r[0] > 0 && r[1] > 0 && y >= t && y < t + r[1])
			return _x + r[0] - CornerIntercept(t + r[1] - y, r[0], r[1]);
		if (r[6] > 0 && r[7] > 0 && y >= b - r[7] && y <= b)
			return _x + r[6] - CornerIntercept(y - (b - r[7]), r[6], r[7]);
		return _x;
	}

	private float BoxRightAt(float y) {
		float[] r = _radii;
		float t = _y;
		float b = _y + _h;
		float rr = _x + _w;
		if (r[2] > 0 && r[3] > 0 && y >= t && y <= t + r[3])
			return rr - r[2] + CornerIntercept(t + r[3] - y, r[2], r[3]);
		if (r[4] > 0 && r[5] > 0 && y >= b - r[5] && y <= b)
			return rr - r[4] + CornerIntercept(y - (b - r[5]), r[4], r[5]);
		return rr;
	}

	private static float CornerIntercept(float dy, float rx, float ry) =>
			rx * MathF.Sqrt(Math.Max(0, 1 - dy * dy / (ry * ry)));

	private bool PolygonInterval(float y1, float y2, out float left, out float right) {
		float[] s = _points;
		left = float.NaN;
		right = float.NaN;
		float margin = _margin;
		// The closing edge wraps from the last point back to the first.
		for (int count = s.Length / 2, i = 0; i < count; i++) {
			float x1 = s[i * 2];
			float py1 = s[i * 2 + 1];
			int j = i + 1 < count ? i + 1 : 0;
			float x2 = s[j * 2];
			float py2 = s[j * 2 + 1];
			// Horizontal edges are skipped: the edges next to them already cover their end x
			// values.
			if (py1 == py2 || Math.Max(py1, py2) < y1 - margin ||
					Math.Min(py1, py2) > y2 + margin) continue;
			if (margin == 0) {
				ClippedEdge(x1, py1, x2, py2, y1, y2, ref left, ref right);
				continue;
			}
			float dx = x2 - x1;
			float dy = py2 - py1;
			float ux, uy;
			if (dx == 0) {
				ux = dy > 0 ? 1 : -1;
				uy = 0;
			} else {
				float len = MathF.Sqrt(dx * dx + dy * dy);
				// (ux, uy) is the edge's unit normal; the edge is pushed out on both sides of it,
				// and circles at the end points round the joins.
				ux = dy / len;
				uy = -dx / len;
			}
			ClippedEdge(x1 + ux * margin, py1 + uy * margin, x2 + ux * margin, py2 + uy * margin,
					y1, y2, ref left, ref right);
			ClippedEdge(x1 - ux * margin, py1 - uy * margin, x2 - ux * margin, py2 - uy * margin,
					y1, y2, ref left, ref right);
			ClippedCircle(x1, py1, margin, y1, y2, ref left, ref right);
			ClippedCircle(x2, py2, margin, y1, y2, ref left, ref right);
		}
		// No edge in range leaves both values NaN, so this comparison returns false.
		return left < right;
	}

	private static void Unite(float a, float b, ref float left, ref float right) {
		if (float.IsNaN(left)) {
			left = a;
			right = b;
		} else {
			left = Math.Min(left, a);
			right = Math.Max(right, b);
		}
	}

	/// <summary>
	/// An exact shape edge. The exclusion spreads its probes down the line's
	/// whole height, and a line left of the edge all along has no words where it takes its
	/// reserve: the ragged right edge a circle run away from is the left edge of what lines
	/// claimed in the regions they took none.
	/// </summary>
	private static void ClippedEdge(float ax, float ay, float bx, float by,
			float y1, float y2, ref float left, ref float right) {
		float a = Math.Min(ay, by), b = Math.Max(ay, by);
		// An edge that only touches the band at one end point does not count.
		if (y2 < a || y1 > b || y1 == b && a <= y1 || y2 == a && b >= y2) return;
		if (y1 <= a && y2 >= b) {
			Unite(Math.Min(ax, bx), Math.Max(ax, bx), ref left, ref right);
			return;
		}
		float top = ay < by ? ax : bx, bottom = ay < by ? bx : ax;
		float x1 = a < y1 ? XAt(ax, ay, bx, by, y1) : top;
		float x2 = b > y2 ? XAt(ax, ay, bx, by, y2) : bottom;
		Unite(Math.Min(x1, x2), Math.Max(x1, x2), ref left, ref right);
	}

	private static float XAt(float ax, float ay, float bx, float by, float y) =>
			ax == bx ? ax : ax + (y - ay) * (bx - ax) / (by - ay);

	private static void ClippedCircle(float cx, float cy, float r,
			float y1, float y2, ref float left, ref float right) {
		if (y1 >= cy + r || y2 <= cy - r) return;
		if (cy >= y1 && cy <= y2) {
			Unite(cx - r, cx + r, ref left, ref right);
			return;
		}
		float dy = (y2 < cy ? y2 : y1) - cy;
		float dx = r * MathF.Sqrt(Math.Max(0, 1 - dy * dy / (r * r)));
		Unite(cx - dx, cx + dx, ref left, ref right);
	}

	/// <summary>
	/// The rasterized shape over [y1,y2). It must scan down to the line's bottom edge quantized at
	/// the art's own fractional scale before lines give up understating it.
	/// </summary>
	private bool RasterInterval(float y1, float y2, out float left, out float right) {
		ShapeRows rows = _rows!;
		// The cast truncates toward zero, so for y above the raster the negative index rounds up
		// toward 0.
		int first = (int)((y1 - _y) / Px);
		int last = (int)MathF.Ceiling((y2 - _y) / Px);
		left = right = 0;
		if (last < rows.BoundsTop || first >= rows.BoundsBottom) return false;
		first = Math.Max(first, rows.BoundsTop);
		last = Math.Min(last, rows.BoundsBottom);
		int min = int.MaxValue;
		int max = int.MinValue;
		// Always scans at least the first row, so a band thinner than one raster row still samples
		// one.
		for (int y = first; y < last || y == first; y++) {
			(int a, int b) = rows.Row(y);
			if (a <= b) {
				min = Math.Min(min, a);
				max = Math.Max(max, b);
			}
		}
		// Rows in bounds but all empty give right below left, an empty span, while still reporting
		// that the band was reached.
		if (min > max) {
			min = -1;
			max = -2;
		}
		left = _x + min * Px;
		right = _x + max * Px;
		return true;
	}
}

/// <summary>
/// Scan-line spans over a pixel rectangle the art's alpha mask sits in: the art's own outline, a
/// rounded shape's corners included, taken from the decoder's edge. Start turns a box's copy
/// of this into the float's exclusions, symmetrical about the box, so one line masks both
/// floated siblings.
/// </summary>
internal sealed class ShapeRows {
	private readonly int[] _x1, _x2;
	public int BoundsTop { get; private set; }
	public int BoundsBottom { get; private set; }

	public readonly int First;

	/// <param name="first">The first row's index inside the rectangle.</param>
	public ShapeRows(int first, int count) {
		First = first;
		_x1 = new int[count];
		_x2 = new int[count];
		Array.Fill(_x1, int.MaxValue);
		Array.Fill(_x2, int.MinValue);
	}

	public int Count => _x1.Length;
	public (int X1, int X2) Row(int y) {
		int i = y - First;
		// Out-of-range rows read as empty, with x1 above x2.
		return i < 0 || i >= _x1.Length ? (int.MaxValue, int.MinValue) : (_x1[i], _x2[i]);
	}

	public void Unite(int y, int x1, int x2) {
		int i = y - First;
		// Empty spans and rows outside the range are ignored.
		if (i < 0 || i >= _x1.Length || x1 > x2) return;
		if (x1 < _x1[i]) _x1[i] = x1;
		if (x2 > _x2[i]) _x2[i] = x2;
	}

	/// <summary>
	/// Records the bounds of this raster's used rows and returns it.
	/// </summary>
	public ShapeRows Seal() {
		int first = 0;
		int last = 0;
		bool seen = false;
		for (int i = 0; i < _x1.Length; i++) {
			if (_x1[i] > _x2[i]) continue;
			// BoundsBottom is exclusive; with no used rows both bounds are 0 and stay equal, which
			// means empty.
			if (!seen) first = i + First;
			last = i + First + 1;
			seen = true;
		}
		BoundsTop = first;
		BoundsBottom = last;
		return this;
	}

	/// <summary>
	/// This shape grown by a rounded Minkowski sum: the clear band a CSS wrap leaves
	/// around what it floats around.
	/// </summary>
	public ShapeRows WithMargin(int margin) {
		if (margin <= 0) return this;
		ShapeRows grown = new(First, Count);
		int[] chord = new int[margin + 1];
		for (int dy = 0; dy <= margin; dy++)
			chord[dy] = (int)Math.Sqrt((double)margin * margin - (double)dy * dy);
		int last = First + Count;
		for (int y = BoundsTop; y < BoundsBottom; y++) {
			(int x1, int x2) = Row(y);
			if (x1 > x2) continue;
			int lo = Math.Max(First, y - margin), hi = Math.Min(last, y + margin + 1);
			for (int py = y - 1; py >= lo; py--) {
				(int a1, int a2) = Row(py);
				// Spreading stops at a neighbour row that already covers this span, since its own
				// pass grows at least as far.
				if (py > BoundsTop && a1 <= x1 && a2 >= x2) break;
				int w = chord[y - py];
				grown.Unite(py, x1 - w, x2 + w);
			}
			// Only this row is widened by the full margin.
			grown.Unite(y, x1 - margin, x2 + margin);
			for (int py = y + 1; py < hi; py++) {
				(int a1, int a2) = Row(py);
				if (py < BoundsBottom && a1 <= x1 && a2 >= x2) break;
				int w = chord[py - y];
				grown.Unite(py, x1 - w, x2 + w);
			}
		}
		return grown.Seal();
	}
}
