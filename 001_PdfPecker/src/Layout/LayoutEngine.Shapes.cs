using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Svg;
using Matrix = PdfPecker.Svg.Matrix;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine {
	/// <summary>Форма обтекания <c>shape-outside</c>: прямоугольник, inset, окружность/эллипс, многоугольник, контур SVG
	/// или растр по альфе картинки либо градиента. Без формы — null.</summary>
	private FloatShape? FloatShapeOf(Element e, float x, float y, float w, float h, float cbW) {
		var s = e.Style;
		if (s.ShapeOutside is not { } so) return null;
		var mleft = Margin(s.MarginLeft, cbW);
		var mright = Margin(s.MarginRight, cbW);
		var mtop = Margin(s.MarginTop, cbW);
		var mbottom = Margin(s.MarginBottom, cbW);
		float pl = s.PaddingLeft.Resolve(cbW), pr = s.PaddingRight.Resolve(cbW), pt = s.PaddingTop.Resolve(cbW), pb = s.PaddingBottom.Resolve(cbW);
		var margin = Math.Max(0, s.ShapeMargin.Resolve(cbW));
		// An image shape is always taken from the content box, whatever box the style names.
		var box = so.Image is not null ? ShapeBox.ContentBox : so.Shape.Box; // форма по картинке строится от content-box
		var fx = x;
		var fy = y;
		var fw = w;
		var fh = h;
		// Each step inward peels one layer: margin, then border, then padding, giving the margin,
		// border, padding or content box.
		if (box != ShapeBox.MarginBox) { fx += mleft; fy += mtop; fw -= mleft + mright; fh -= mtop + mbottom; }
		if (box is ShapeBox.PaddingBox or ShapeBox.ContentBox) { fx += s.BorderLeft; fy += s.BorderTop; fw -= s.BorderLeft + s.BorderRight; fh -= s.BorderTop + s.BorderBottom; }
		if (box == ShapeBox.ContentBox) { fx += pl; fy += pt; fw -= pl + pr; fh -= pt + pb; }
		fw = Math.Max(0, fw);
		fh = Math.Max(0, fh);

		// растр — альфа картинки или градиента по рядам, кэшируется по элементу и размерам
		if (so.Image is { } image) {
			var key = (e, w, h, cbW);
			if (!_shapeRows.TryGetValue(key, out var mask)) {
				// Raster rows are in 0.75-pt units, that is CSS pixels; the margin top is negative
				// relative to the content box. Example: margins 15 pt → −20 rows.
				var marginTop = (int)Math.Round(-(mtop + s.BorderTop + pt) / 0.75f); // верх поля в рядах растра
				var marginWidth = (int)Math.Round(w / 0.75f);
				var marginHeight = (int)Math.Round(h / 0.75f);
				mask = ImageRows(e, image, fw, fh, marginTop, marginHeight, s.ShapeImageThreshold);
				// shape-margin growth is capped at the diagonal of the margin box in pixels, since
				// a wider spread cannot change the outline.
				if (mask is not null) mask = mask.WithMargin(Math.Min(MarginPixels(margin), (int)(Math.Max(marginWidth, marginHeight) * float.Sqrt(2f)))).Seal();
				_shapeRows[key] = mask;
			}
			return mask is null ? null : FloatShape.Raster(mask, fx, fy);
		}

		var shape = so.Shape;
		switch (shape.Kind) {
			case ClipShape.ShapeKind.Box: {
					var radii = BoxPainter.Radii(s, fw, fh);
					// A plain margin-box rectangle with no radii and no shape-margin wraps like no
					// shape at all, so null is returned.
					if (radii is null && margin == 0 && box == ShapeBox.MarginBox) return null;
					return FloatShape.Box(fx, fy, fw, fh, radii, margin);
				}
			case ClipShape.ShapeKind.Inset:
				var (insetLeft, insetTop, insetWidth, insetHeight, insetRadii) = shape.ResolveInset(fw, fh);
				return FloatShape.Box(fx + insetLeft, fy + insetTop, insetWidth, insetHeight, insetRadii, margin);
			case ClipShape.ShapeKind.Circle or ClipShape.ShapeKind.Ellipse:
				var (ecx, ecy, erx, ery) = shape.ResolveEllipse(fw, fh);
				return FloatShape.Ellipse(fx + ecx, fy + ecy, erx, ery, margin);
			case ClipShape.ShapeKind.Polygon:
				var pts = shape.ResolvePolygon(fw, fh);
				// Polygon points are interleaved x,y pairs relative to the reference box and are
				// shifted to page coordinates in place.
				for (var i = 0; i + 1 < pts.Length; i += 2) { pts[i] += fx; pts[i + 1] += fy; }
				return FloatShape.Polygon(pts, margin);
		}
		// Remaining shapes are SVG paths, rasterised once per element and size and cached
		// alongside image masks.
		var svgKey = (e, w, h, cbW);
		if (!_shapeRows.TryGetValue(svgKey, out var svgMask)) {
			svgMask = PathRows(shape.PathData, out var width);
			if (svgMask is not null) svgMask = svgMask.WithMargin(Math.Min(MarginPixels(margin), (int)(Math.Max(svgMask.Count, width) * float.Sqrt(2f))));
			_shapeRows[svgKey] = svgMask;
		}
		return svgMask is null ? null : FloatShape.Raster(svgMask, fx, fy);
	}

	/// <summary>Поле стороны; <c>auto</c> — 0.</summary>
	private static float Margin(Length l, float cbW) => l.IsAuto ? 0 : l.Resolve(cbW);

	/// <summary><c>shape-margin</c> в пикселях растра, не больше 1024.</summary>
	private static int MarginPixels(float margin) => (int)Math.Min(MaxShapeMarginPixels, Math.Ceiling(margin / 0.75f - 1e-3f));

	/// <summary>Растр контура SVG: в каждом ряду объединяются отрезки, которые пересекают рёбра контура.</summary>
	private static ShapeRows? PathRows(PathBuilder builder, out int width) {
		width = 0;
		var path = new PathData();
		var pi = 0;
		var pts = builder.Points;
		foreach (var v in builder.Verbs) {
			switch (v) {
				case SvgShape.MoveTo: path.Move(pts[pi++], pts[pi++]); break;
				case SvgShape.LineTo: path.Line(pts[pi++], pts[pi++]); break;
				case SvgShape.CurveTo:
					path.Cubic(pts[pi++], pts[pi++], pts[pi++], pts[pi++], pts[pi++], pts[pi++]);
					break;
				default: path.ClosePath(); break;
			}
		}
		var flat = new FlatPath();
		flat.Flatten(path, PdfPecker.Rendering.Graphics.Matrix.Identity, MinFitScale);
		// Null when the path is empty or lies wholly at non-positive x or y, since nothing would
		// fall inside the raster.
		if (flat.Count == 0 || flat.MaxX <= 0 || flat.MaxY <= 0) return null;
		width = (int)Math.Ceiling(flat.MaxX);
		var height = (int)Math.Ceiling(flat.MaxY);
		// Oversized rasters are rejected by row count and by total pixels; the long product cannot
		// overflow.
		if (height > MaxShapeRows || (long)width * height > MaxShapePixels) return null;
		var rows = new ShapeRows(0, height);
		for (var c = 0; c < flat.ContourCount; c++) {
			var s = flat.Starts[c];
			var n = flat.ContourEnd(c);
			// незакрытый контур замыкается неявно, как при заливке: последняя точка соединяется с первой
			for (var i = s; i < n; i++) {
				var j = i + 1 < n ? i + 1 : s;
				var (ax, ay) = (flat.Pts[i * 2], flat.Pts[i * 2 + 1]);
				var (bx, by) = (flat.Pts[j * 2], flat.Pts[j * 2 + 1]);
				ScanEdge(rows, ax, ay, bx, by, width);
			}
		}
		return rows.Seal();
	}

	/// <summary>Добавляет в каждый ряд, который пересекает ребро, диапазон иксов ребра в этом ряду.</summary>
	private static void ScanEdge(ShapeRows rows, float x0, float y0, float x1, float y1, int width) {
		var top = Math.Min(y0, y1);
		var bottom = Math.Max(y0, y1);
		// Row r covers y in [r, r+1); the range is clamped to the raster rows.
		for (var r = Math.Max(0, (int)float.Floor(top)); r <= Math.Min(rows.Count - 1, (int)float.Ceiling(bottom) - 1); r++) {
			var lo = Math.Max(top, r);
			var hi = Math.Min(bottom, r + 1);
			if (hi < lo) continue;
			// у горизонтального ребра в ряд попадает весь его диапазон иксов
			var va = y0 == y1 ? x0 : x0 + (lo - y0) * (x1 - x0) / (y1 - y0);
			var vb = y0 == y1 ? x1 : x0 + (hi - y0) * (x1 - x0) / (y1 - y0);
			var left = Math.Max(0, Math.Min(va, vb));
			var right = Math.Min(width, Math.Max(va, vb));
			if (right < left) continue;
			var from = (int)float.Floor(left);
			// Every crossed row gets at least one pixel, even for a vertical edge.
			var to = Math.Max(from + 1, (int)float.Ceiling(right));
			rows.Unite(r, from, Math.Min(width, to));
		}
	}

	/// <summary>Растр формы по альфе картинки (<c>url()</c>) или градиента: в каждом ряду — отрезок от первого до последнего пикселя
	/// с альфой выше порога. <paramref name="marginTop"/> — верх поля, <paramref name="marginHeight"/> — его высота в рядах.</summary>
	private ShapeRows? ImageRows(Element e, BackgroundImage image, float cw, float ch, int marginTop, int marginHeight, float threshold) {
		if (marginHeight <= 0 || marginHeight > MaxShapeRows) return null;
		PdfImage? bitmap = null;
		float ox = 0, oy = 0, w, h;
		if (image.Url is { } url) {
			bitmap = _images.Load(url, e.Style.ImageOrientationNone);
			if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0) return null;
			w = bitmap.Width * 0.75f;
			h = bitmap.Height * 0.75f;
			if (e.IsPicture) {
				// у картинки элемента видимый прямоугольник задаёт object-fit по выбранному источнику
				var surface = _images.Load(_images.SourceOf(e), e.Style.ImageOrientationNone);
				if (surface is { Width: > 0, Height: > 0 })
					(ox, oy, w, h) = ObjectFitRect(e.Style, surface, _images.DensityOf(e), cw, ch);
			}
		} else (w, h) = (cw, ch); // градиент заполняет всю область фигуры
		var left0 = (int)float.Round(ox / 0.75f);
		var top0 = (int)float.Round(oy / 0.75f);
		var right0 = (int)float.Round((ox + w) / 0.75f);
		var bottom0 = (int)float.Round((oy + h) / 0.75f);
		var width = right0 - left0;
		var height = bottom0 - top0;
		if (width <= 0 || height <= 0 || (long)width * height > MaxShapePixels) return null;
		var cut = (byte)(threshold * 255);
		// The 1e-3 guards against a height that is just below a whole pixel count because of float
		// error.
		var bodyBottom = (int)float.Floor(ch / 0.75f + 1e-3f); // только в пределах области фигуры
		var top = Math.Max(0, Math.Max(marginTop, top0));
		var bottom = Math.Min(bodyBottom, Math.Min(bottom0, marginTop + marginHeight));
		var rows = new ShapeRows(marginTop, marginHeight);
		if (bitmap is not null) {
			if (!bitmap.TryAlpha(out var alpha)) return null;
			for (var ry = top; ry < bottom; ry++) {
				// A bitmap with no alpha channel is fully opaque: each row is solid unless the
				// threshold is 1.0 (cut 255).
				if (alpha is null) { if (cut < 255) rows.Unite(ry, left0, left0 + width); continue; }
				// Nearest-neighbour sampling at pixel centres maps raster rows and columns back to
				// the bitmap's own size.
				var sy = Math.Min(bitmap.Height - 1, (int)((ry - top0 + 0.5f) * bitmap.Height / height));
				ScanRow(rows, ry, left0, width, cut, sx => alpha[sy * bitmap.Width + Math.Min(bitmap.Width - 1, (int)((sx + 0.5f) * bitmap.Width / width))]);
			}
		} else {
			// The gradient is resolved over the content box; its inverse transform maps raster
			// points into gradient space.
			var grad = image.Gradient.Resolve(cw, ch, uint.MaxValue);
			if (!grad.Transform.TryInvert(out var back)) return null;
			for (var ry = top; ry < bottom; ry++)
				ScanRow(rows, ry, left0, width, cut, sx => GradientAlpha(grad, back, (left0 + sx + 0.5f) * 0.75f, (ry + 0.5f) * 0.75f));
		}
		return rows.Seal();
	}

	/// <summary>Видимый прямоугольник картинки в поле по <c>object-fit</c> (<c>fill/contain/cover/none/scale-down</c>)
	/// и <c>object-position</c>; естественный размер картинки учитывает её плотность <paramref name="density"/>.</summary>
	private static (float X, float Y, float W, float H) ObjectFitRect(ComputedStyle s, PdfImage image, float density, float w, float h) {
		if (s.ObjectFit is ObjectFit.Fill || w <= 0 || h <= 0) return (0, 0, w, h);
		var natW = image.Width * 0.75f / density;
		var natH = image.Height * 0.75f / density;
		var containScale = Math.Min(w / natW, h / natH);
		var scale = s.ObjectFit switch {
			ObjectFit.Contain => containScale,
			ObjectFit.Cover => Math.Max(w / natW, h / natH),
			ObjectFit.ScaleDown => Math.Min(1, containScale),
			_ => 1, // none
		};
		var fw = natW * scale;
		var fh = natH * scale;
		// object-position places the free space: with width 100 and fitted width 60, 50% gives an
		// offset of 20.
		return (s.ObjectPositionX.Resolve(w - fw), s.ObjectPositionY.Resolve(h - fh), fw, fh);
	}

	/// <summary>Отрезок ряда по порогу: от первого до последнего пикселя с альфой выше <paramref name="cut"/>, просветы между ними закрываются.</summary>
	private static void ScanRow(ShapeRows rows, int y, int x0, int w, byte cut, Func<int, byte> alphaAt) {
		var left = -1;
		var right = -1;
		for (var sx = 0; sx < w; sx++) {
			// Only alpha strictly above the cut counts; transparent gaps between opaque pixels are
			// filled to one span.
			if (alphaAt(sx) <= cut) continue;
			if (left < 0) left = sx;
			right = sx;
		}
		if (left >= 0) rows.Unite(y, x0 + left, x0 + right + 1);
	}

	/// <summary>Альфа градиента в точке: точка переводится в пространство градиента (<paramref name="toGradient"/>),
	/// альфа интерполируется между соседними стопами.</summary>
	private static byte GradientAlpha(Gradient g, Matrix toGradient, float x, float y) {
		if (g.Alphas is not { } alphas) return 0xFF;
		toGradient.Apply(ref x, ref y);
		float t;
		switch (g.Kind) {
			case GradientKind.Radial: {
				var d = float.Sqrt((x - g.X1) * (x - g.X1) + (y - g.Y1) * (y - g.Y1));
				// Radial t runs from the start radius to the end radius; a degenerate pair makes
				// every point take the last stop.
				t = g.R1 > g.R0 ? (d - g.R0) / (g.R1 - g.R0) : 1;
				break;
			}
			case GradientKind.Conic: {
				// угол от оси, направленной вверх от центра, со сдвигом на начальный угол
				t = ((float.Atan2(x - g.X0, g.Y0 - y) * 180f / float.Pi - g.From) % 360f + 360f) % 360f / 360f;
				if (g.RepeatPeriod > 0) t = (t - g.RepeatStart) / g.RepeatPeriod;
				break;
			}
			default: {
				var (dx, dy) = (g.X1 - g.X0, g.Y1 - g.Y0);
				var len = dx * dx + dy * dy;
				t = len > 0 ? ((x - g.X0) * dx + (y - g.Y0) * dy) / len : 0;
				break;
			}
		}
		if (g.Spread == GradientSpread.Repeat || (g.Kind == GradientKind.Conic && g.RepeatPeriod > 0)) t -= float.Floor(t);
		var ts = g.Offsets;
		if (ts.Length == 0) return 0xFF; // градиент без стопов — сплошной
		// At or before the first stop, and for NaN t, the first stop's alpha is used.
		if (!(t > ts[0])) return (byte)alphas[0];
		for (var i = 1; i < ts.Length; i++) {
			if (t > ts[i]) continue;
			var k = ts[i] - ts[i - 1];
			// Coincident stops make a hard step: the later stop's alpha applies right at the
			// offset.
			var a = k > 0 ? (t - ts[i - 1]) / k : 1;
			return (byte)float.Round(alphas[i - 1] + (alphas[i] - alphas[i - 1]) * a);
		}
		return (byte)alphas[^1];
	}
}
