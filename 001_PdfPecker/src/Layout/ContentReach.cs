using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

/// <summary>
/// An art document's lowest content, in its own document's coordinates. A marker is the span of
/// art below its baseline, so a layout's height is the same body of anything it decorates.
/// </summary>
internal static class ContentReach {
	public static float Of(List<DrawOp> ops) {
		float reach = float.NegativeInfinity;
		// Starting at negative infinity means content with no measured group reports negative
		// infinity; the scale is 1, the offset 0, and no limit applies.
		Scan(ops, 1, 0, float.PositiveInfinity, ref reach);
		return reach;
	}

	private static void Scan(List<DrawOp> ops, float a, float b, float limit, ref float reach) {
		foreach (DrawOp op in ops) {
			if (op is not GroupOp g) continue;
			/* A marker that content draws without (a clone's ::before) reports 0: its own outline is
			   no body, and drawn marker marks live as their own nested groups, reported just below. */
			if (!float.IsNaN(g.Reach)) reach = Math.Max(reach, Math.Min(a * g.Reach + b, limit));

			float ia = a, ib = b, inner = limit;
			// The clip is only applied under a positive scale; with a zero or negative scale a
			// mapped edge would not bound what lies past it.
			if (g is ClipOp { OfViewport: false, W: < 1e6f } c && a > 0) {
				/* A content-box clip (overflow), in the user's points, 1e6 holds every axis its writers
				   leave unclipped. Its right edge shields everything past it, left edges included. */
				inner = Math.Min(limit, a * (c.X + c.W) + b);
			} else if (g is LayerOp { Transform: { } t } layer) {
				/* A board's rotation: everything past the angle is drawn at an angle, where the bound
				   is worthless. Content up to the tilt is measured by its own clips, whose extents are
				   upright parent points; make-do content before the tilt reports no bound, and none
				   of the tricks contribute any. */
				ib = a * (layer.OriginX - t.A * layer.OriginX + t.E) + b;
				// Only the transform's A and E terms carry into the mapped coordinate, about the
				// layer's origin; the other terms are ignored here.
				ia = a * t.A;
			}
			Scan(g.Ops, ia, ib, inner, ref reach);
		}
	}
}
