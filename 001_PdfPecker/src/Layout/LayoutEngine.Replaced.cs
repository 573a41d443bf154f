using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>Heights to lay a grid/flex item's contents out against: one
    /// height for every kind (the definite height, else the ratio height),
    /// unless no override is given and the current basis differs per kind
    /// while the element's own heights resolve against it; null with
    /// neither height.</summary>
    private CbHeights? ChildHeights(Element e, bool hasHOverride, float? definiteH, float? ratioH, float frameV)
    {
        if (definiteH is null)
        {
            if (ratioH is { } r) return new CbHeights(r);
            return null;
        }
        var h = definiteH.Value;
        // The heights can differ per kind only when the basis itself differs per kind and the
        // element's heights depend on it; otherwise one value serves every kind.
        if (hasHOverride || _cbHeight is not { } cb || cb.Uniform || HeightBasis(e) is null)
            return new CbHeights(h); // one height for every kind
        var s = e.Style;
        // Border-box heights lose the vertical frame, floored at zero; when the height basis can't
        // resolve the height, the content height is 0.
        float ContentOn(int kind) => Math.Max(0, ClampedHeight(s, cb.On(kind)).GetValueOrDefault() - (s.BorderBox ? frameV : 0));
        return new CbHeights(ContentOn(0), ContentOn(1), ContentOn(2));
    }

    /// <summary>Lay the element's own contents out by its display: flex,
    /// grid, multi-column, or flow.</summary>
    private float LayoutContent(Element e, float x, float y, float w, float? definiteH, float minH)
    {
        var s = e.Style;
        if (s.IsFlex) return LayoutFlex(e, x, y, w, definiteH, minH);
        if (s.IsGrid) return LayoutGrid(e, x, y, w, definiteH, minH);
        if (s.IsMultiColumn) return LayoutColumns(e, x, y, w, definiteH);
        return LayoutFlow(e, x, y, w);
    }

    /// <summary>Load a ::marker list image (raster or SVG) and size it; false
    /// when it cannot be used.</summary>
    private bool LoadMarkerImage(ListMarker m, string src, bool asStored)
    {
        var image = _images.Load(src, asStored);
        SvgImage svg = image == null ? _images.LoadSvg(src) : null;
        if (image == null && svg == null) return false;
        if (image != null)
        {
            if (image.Width <= 0 || image.Height <= 0) return false;
            m.Image = image;
            // Raster pixels convert at 0.75 pt per px; for example a 16 px wide image gives a 12
            // pt wide marker.
            m.ImageW = image.Width * 0.75f;
            m.ImageH = image.Height * 0.75f;
            return true;
        }
        else
        {
            // both declared dimensions win; a single one scales by the
            // viewBox ratio; otherwise the default side
            float side = DefaultMarkerImageSide(m.Style);
            float? vbRatio = svg.HasViewBox && svg.ViewBoxWidth > 0 && svg.ViewBoxHeight > 0
                ? svg.ViewBoxHeight / svg.ViewBoxWidth : null;
            if (svg.Width is { } sw && svg.Height is { } sh) { m.ImageW = sw; m.ImageH = sh; }
            else if (svg.Width is { } sw1 && vbRatio is { } r1) (m.ImageW, m.ImageH) = (sw1, sw1 * r1);
            else if (svg.Height is { } sh1 && vbRatio is { } r2) (m.ImageW, m.ImageH) = (sh1 / r2, sh1);
            else if (vbRatio is { } r) (m.ImageW, m.ImageH) = (side, side * r);
            else (m.ImageW, m.ImageH) = (side, side);
        }
        // An SVG whose declared size or viewBox yields zero or a negative side is rejected, as a
        // raster one is above.
        if (m.ImageW <= 0 || m.ImageH <= 0) return false;
        m.Svg = svg;
        return true;
    }

    /// <summary>Side of a marker image with no natural size: half the font's
    /// ascent, rounded to whole px, in pt.</summary>
    private static float DefaultMarkerImageSide(ComputedStyle s)
    {
        s.Font.LineMetrics(s.TextSize, out var ascent, out _);
        // Ascent is converted to px, rounded, halved and converted back; for example an ascent of
        // 9 pt is 12 px, giving a side of 6 px, which is 4.5 pt.
        return MathF.Round(ascent / 0.75f) / 2f * 0.75f;
    }

    private void EmitMarker(float baseline, float lineTop)
    {
        var m = _marker;
        // The marker is consumed before the visibility check, so a hidden marker is also never
        // drawn on a later line.
        _marker = null;
        var s = m.Style;
        if (!s.Visible) return;
        var size = s.TextSize;
        if (m.Type is ListStyleType.DisclosureOpen or ListStyleType.DisclosureClosed
            && m.Text == null && m.Image == null && m.Svg == null && m.Gradient == null)
        {
            // A disclosure triangle, 0.66 of the font size in whole px.
            int ppx = (int)(size / 0.75f * 0.66f + 0.001f);
            float side = ppx * 0.75f;
            float mx = m.Inside
                ? (m.Rtl ? m.ContentRight + InsideMarkerWidth(m) - side : m.ContentX - InsideMarkerWidth(m))
                : (m.Rtl ? m.ContentRight + 6f : m.ContentX - (ppx + 8) * 0.75f);
            _ops.Add(new SvgOp(mx, baseline - side, side, side,
                DisclosureTriangle(m.Type == ListStyleType.DisclosureOpen, m.Rtl, s.Color)));
            return;
        }
        if (m.Image != null || m.Svg != null || m.Gradient != null)
        {
            float rx = m.Rtl ? m.ContentRight + 5.25f : m.ContentX - 5.25f - m.ImageW;
            float ry = baseline - m.ImageH;
            if (m.Image != null) _ops.Add(new ImageOp(rx, ry, m.ImageW, m.ImageH, m.Image));
            else if (m.Svg != null) _ops.Add(new SvgOp(rx, ry, m.ImageW, m.ImageH, m.Svg));
            else
            {
                // a gradient marker, painted as a background
                var group = new GroupOp();
                var gs = new ComputedStyle
                {
                    BackgroundImages = new[] { new BackgroundImage { Gradient = m.Gradient } }
                };
                // The gradient is painted into a throwaway group through the background painter
                // and its ops are spliced in, so the marker gets the same gradient rendering as
                // backgrounds.
                BoxPainter.Paint(group, gs, rx, ry, m.ImageW, m.ImageH, null, 0, 15, false);
                _ops.AddRange(group.Ops);
            }
            return;
        }
        if (m.Text != null)
        {
            // trailing spaces of a generated marker become a gap before the content
            var font = s.Font;
            string text = m.Text;
            float trailing = 0;
            if (!m.Custom)
            {
                int end = text.Length;
                while (end > 0 && text[end - 1] == ' ') end--;
                // The stripped spaces keep their width as an offset, so the marker still ends the
                // same distance from the content.
                trailing = (text.Length - end) * font.CharWidth(' ', size);
                text = text[..end];
                // A generated marker that was only spaces draws nothing.
                if (text.Length == 0) return;
            }
            float tw = font.Measure(text, size) + s.LetterSpacing * text.Length;
            if (m.Rtl)
                _ops.Add(new TextOp(m.ContentRight + trailing, baseline, lineTop, font, size, s.Color, VisualMarkerText(text), 0, 0) { Tag = m.Tag });
            else
                _ops.Add(new TextOp(m.ContentX - trailing - tw, baseline, lineTop, font, size, s.Color, text, 0, 0) { Tag = m.Tag });
            return;
        }
        s.Font.LineMetrics(size, out float ascent, out _);
        int px = (int)MathF.Round(ascent / 0.75f);
        int bullet = px * 2 / 3;
        // Integer halving rounds the bullet's px size up to whole px before the conversion to pt;
        // for example bullet = 8 gives (9/2) = 4, so r = 4*0.75/2 = 1.5 pt.
        float r = (bullet + 1) / 2 * 0.75f / 2f;
        float cx = m.Inside
            ? (m.Rtl ? m.ContentRight + InsideMarkerWidth(m) - r : m.ContentX - InsideMarkerWidth(m) + r)
            : (m.Rtl ? m.ContentRight + (bullet + 8 - 1) * 0.75f - r : m.ContentX - (bullet + 8 - 1) * 0.75f + r);
        // The bullet is centred in the ascent band by the rounding of the px arithmetic; for
        // example px = 12 gives bullet = 8, and 12 - 3*4/2 = 6 px from the baseline to the bullet
        // top.
        float cy = baseline - (px - 3 * (px - bullet) / 2) * 0.75f + r;
        switch (m.Type)
        {
            case ListStyleType.Disc:
                _ops.Add(new CircleOp(cx, cy, r, s.Color, filled: true));
                break;
            case ListStyleType.Circle:
                _ops.Add(new CircleOp(cx, cy, r, s.Color, filled: false));
                break;
            case ListStyleType.Square: _ops.Add(new RectOp(cx - r, cy - r, 2 * r, 2 * r, s.Color)); break;
        }
    }

    /// <summary>Inline advance an inside-positioned marker takes before the
    /// first line's content.</summary>
    private static float InsideMarkerWidth(ListMarker m)
    {
        var s = m.Style;
        float size = s.FontSize;
        if (m.Type is ListStyleType.DisclosureOpen or ListStyleType.DisclosureClosed
            && m.Text == null && m.Image == null && m.Svg == null && m.Gradient == null)
            return size * 0.78125f + s.Font.CharWidth(' ', size);
        if (m.Image != null || m.Svg != null || m.Gradient != null)
            return m.ImageW + 5.25f;
        if (m.Text != null)
        {
            string text = m.Text;
            float trailing = 0;
            if (!m.Custom)
            {
                int end = text.Length;
                while (end > 0 && text[end - 1] == ' ') end--;
                trailing = (text.Length - end) * s.Font.CharWidth(' ', size);
                text = text[..end];
            }
            // Unlike EmitMarker, this check applies to custom text too, so an empty custom marker
            // takes no advance.
            if (text.Length == 0) return 0;
            return s.Font.Measure(text, size) + s.LetterSpacing * text.Length + trailing;
        }
        if (m.Type is not (ListStyleType.Disc or ListStyleType.Circle or ListStyleType.Square))
            return 0;
        s.Font.LineMetrics(size, out float ascent, out _);
        int px = (int)MathF.Round(ascent / 0.75f);
        int bpx = px * 2 / 3;
        // This must match EmitMarker's bullet sizing: for example px = 12 gives bpx = 8 and
        // ((9/2)+1)*0.75 = 3.75 pt, plus one font size of spacing.
        return ((bpx + 1) / 2 + 1) * 0.75f + size;
    }

    /// <summary>The disclosure triangle in a unit viewBox: open points down,
    /// closed points toward the inline end.</summary>
    private static SvgImage DisclosureTriangle(bool open, bool rtl, uint color) => new()
    {
        HasViewBox = true, ViewBoxWidth = 1f, ViewBoxHeight = 1f,
        Shapes =
        {
            new()
            {
                Verbs = new byte[] { 0, 1, 1, 3 },
                Points = open
                    ? new float[] { 0f, 0.07f, 1f, 0.07f, 0.5f, 0.93f }
                    : rtl
                        ? new float[] { 1f, 0f, 0.14f, 0.5f, 1f, 1f }
                        : new float[] { 0f, 0f, 0.86f, 0.5f, 0f, 1f },
                Fill = color,
                MinX = 0f, MinY = 0f, MaxX = 1f, MaxY = 1f
            }
        }
    };

    /// <summary>Used size of a replaced image element.</summary>
    /// <param name="e">The image element.</param>
    /// <param name="availW">The available sizing width.</param>
    /// <param name="w">Receives the replaced width.</param>
    /// <param name="h">Receives the replaced height.</param>
    /// <returns>The raster image, or null.</returns>
    private PdfImage ImageSize(Element e, float availW, out float w, out float h)
    {
        return ImageSize(e, availW, out w, out h, out _);
    }

    private PdfImage ImageSize(Element e, float availW, out float w, out float h, out SvgImage svg,
        float percentW = float.NaN)
    {
        string src = _images.SourceOf(e);
        var image = _images.Load(src, e.Style.ImageOrientationNone);
        svg = image == null ? _images.LoadSvg(src) : null;
        float density = _images.DensityOf(e);
        float natW = image != null ? image.Width * 0.75f / density : 0;
        float natH = image != null ? image.Height * 0.75f / density : 0;
        if (svg != null)
        {
            var (sw, sh) = SvgNaturalSize(svg, availW);
            natW = sw; natH = sh;
            natW /= density; natH /= density;
        }
        ReplacedSize(e, natW, natH, availW, out w, out h, percentW);
        return image;
    }

    /// <summary>Used width of a replaced image or svg element.</summary>
    private float ReplacedWidth(Element e, float availW)
    {
        float w;
        if (e.IsPicture) ImageSize(e, availW, out w, out _);
        else SvgSize(e, availW, out w, out _);
        return w;
    }

    /// <summary>Used size of a replaced &lt;svg&gt; element, its image built
    /// once and cached.</summary>
    private SvgImage SvgSize(Element e, float availW, out float w, out float h, float percentW = float.NaN)
    {
        if (!_images.Svgs.TryGetValue(e, out var svg))
            _images.Svgs[e] = svg = SvgImage.Build(e, _images.SvgBudget, _images.LoadAny);
        var (natW, natH) = SvgNaturalSize(svg, availW);
        ReplacedSize(e, natW, natH, availW, out w, out h, percentW);
        return svg;
    }

    /// <summary>The natural size of an svg: its declared width and height,
    /// else the viewBox ratio applied to one declared side or to the available
    /// width, else the 225x112.5 default.</summary>
    private (float w, float h) SvgNaturalSize(SvgImage svg, float availW)
    {
        if (svg.Width is { } w && svg.Height is { } h) return (w, h);
        if (svg.HasViewBox && svg.ViewBoxWidth > 0 && svg.ViewBoxHeight > 0)
        {
            float ratio = svg.ViewBoxHeight / svg.ViewBoxWidth;
            if (svg.Width is { } vbw) return (vbw, vbw * ratio);
            if (svg.Height is { } vbh) return (vbh / ratio, vbh);
            // During measurement, or with no usable available width, the fallback of 225 keeps
            // intrinsic sizes independent of the box they are measured in.
            float fall = _measuring || availW <= 0 || availW > UnboundedMeasure ? 225f : availW;
            return (fall, fall * ratio);
        }
        // Without a usable viewBox, a missing side takes the 225 or 112.5 default independently,
        // so no ratio is preserved.
        return (svg.Width ?? 225f, svg.Height ?? 112.5f);
    }

    /// <summary>Whether a concrete 'aspect-ratio' constrains the used
    /// border box rather than only the automatic content size.</summary>
    private static bool RatioOnBorderBox(ComputedStyle s) => s.BorderBox && !s.AspectRatioAuto;

    /// <summary>Resolve one authored height value against the height basis in
    /// effect for the current item, if the value can be resolved.</summary>
    private static float? HeightOf(Length l, float? cbH) =>
        l.IsAuto ? null
        : l.IsPercent ? (cbH is { } ch ? Math.Max(0, l.Resolve(ch)) : null)
        : l.Value;

    /// <summary>'min-height' resolved against the height basis, or null when
    /// it cannot be resolved.</summary>
    private static float? MinHeightOf(ComputedStyle s, float? cbH) => HeightOf(s.MinHeight, cbH);

    /// <summary>'height' with 'max-height' and then 'min-height' applied, or
    /// null when 'height' is auto or cannot be resolved.</summary>
    internal static float? ClampedHeight(ComputedStyle s, float? cbH = null)
    {
        float? h = HeightOf(s.Height, cbH);
        if (h is not { } resolved)
            return null;
        // Max-height is applied before min-height so that min-height wins when they conflict.
        if (HeightOf(s.MaxHeight, cbH) is { } maxH)
            resolved = Math.Min(resolved, maxH);
        if (HeightOf(s.MinHeight, cbH) is { } minH)
            resolved = Math.Max(resolved, minH);
        return resolved;
    }

    /// <summary>The ceiling 'max-height' puts on a content height, less
    /// <paramref name="sizing"/>; infinite when no max-height can bind (a
    /// percent max-height resolves only against a definite basis).</summary>
    private static float MaxContentHeight(ComputedStyle s, float sizing, float? cbH) =>
        HeightOf(s.MaxHeight, cbH) is { } h ? Math.Max(0, h - sizing) : float.PositiveInfinity;

    /// <summary>'width' of an 'aspect-ratio' element from a height: the ratio
    /// applies to the border box when it constrains the border box, otherwise
    /// to the content box.</summary>
    internal static float RatioWidth(ComputedStyle s, float height, float frame, float frameV)
    {
        float hb = height + (s.BorderBox ? 0 : frameV);
        // In border-box sizing frameV is already inside the height; for a content-box ratio it is
        // added and then removed, so the content height times the ratio is used.
        return Math.Max(0, RatioOnBorderBox(s) ? hb * s.AspectRatio - frame : (hb - frameV) * s.AspectRatio);
    }

    /// <summary>Width interval an auto-height 'aspect-ratio' element takes
    /// from its 'min-height' and 'max-height'; the maximum is never below the
    /// minimum.</summary>
    internal static (float Min, float Max) TransferredWidthLimits(ComputedStyle s, float frame, float frameV,
        float? cbH = null)
    {
        float min = 0, max = float.PositiveInfinity;
        // An explicit height, or a height that resolves against the basis, means the ratio can
        // transfer no width limits.
        if (s.AspectRatio <= 0 || HeightOf(s.Height, cbH) is not null)
            return (min, max);
        if (MinHeightOf(s, cbH) is { } mh && mh > 0)
            min = RatioWidth(s, mh, frame, frameV);
        if (HeightOf(s.MaxHeight, cbH) is { } maxH)
            max = RatioWidth(s, maxH, frame, frameV);
        // A max-height below the min-height would give an empty interval, so the maximum is raised
        // to the minimum, as min-height wins over max-height.
        return (min, Math.Max(min, max));
    }

    /// <summary>Height an 'aspect-ratio' element takes from its content width
    /// when 'height' is auto and not overridden, or null; the ratio applies to
    /// the border box when it constrains the border box, otherwise to the
    /// content box.</summary>
    private static float? RatioHeight(ComputedStyle s, float contentW, float frame, float frameV,
        bool hasHOverride, float? cbH)
    {
        if (s.AspectRatio <= 0 || hasHOverride || HeightOf(s.Height, cbH) is not null) return null;
        float h = RatioOnBorderBox(s)
            ? (contentW + frame) / s.AspectRatio - frameV : contentW / s.AspectRatio;
        return Math.Max(0, h);
    }

    /// <summary>Paint an image at its 'object-fit' inside the (x, y, w, h)
    /// box: 'fill' stretches, 'contain' fits inside, 'cover' fills and
    /// crops, 'scale-down' is the smaller of none and contain, 'none' keeps
    /// the natural size; 'object-position' offsets within the box. The image
    /// is clipped to the box when it overflows it or radii are given.</summary>
    private void AddImage(ComputedStyle s, PdfImage image, float density, float x, float y, float w, float h,
        CornerRadii? radii, ContentSlot tag)
    {
        if (s.ObjectFit == ObjectFit.Fill || image.Width <= 0 || image.Height <= 0 || w <= 0 || h <= 0)
        {
            _ops.Add(new ImageOp(x, y, w, h, image) { Radii = radii, Tag = tag });
            return;
        }
        float natW = image.Width * 0.75f / density, natH = image.Height * 0.75f / density;
        // "Contain" uses the smaller scale so that both sides fit; for example a 200x100 pt image
        // in a 100x100 box gives 0.5, drawn at 100x50.
        float scale = MathF.Min(w / natW, h / natH);
        float k = s.ObjectFit switch
        {
            ObjectFit.Contain => scale,
            ObjectFit.Cover => MathF.Max(w / natW, h / natH),
            ObjectFit.ScaleDown => MathF.Min(1, scale),
            _ => 1f,
        };
        float dw = natW * k, dh = natH * k;
        float dx = x + s.ObjectPositionX.Resolve(w - dw), dy = y + s.ObjectPositionY.Resolve(h - dh);
        var op = new ImageOp(dx, dy, dw, dh, image) { Tag = tag };
        // The 0.01 tolerance stops float error from adding a clip to an image that exactly fills
        // its box.
        if (radii == null && dx >= x - 0.01f && dy >= y - 0.01f && dx + dw <= x + w + 0.01f && dy + dh <= y + h + 0.01f)
            _ops.Add(op);
        else
        {
            var clip = new ClipOp(x, y, w, h, radii);
            clip.Ops.Add(op);
            _ops.Add(clip);              // 'cover' crops to the box like overflow:hidden
        }
    }

    private static void AddSvgImage(List<DrawOp> ops, ComputedStyle s, SvgImage svg,
        float x, float y, float w, float h, CornerRadii? radii, ContentSlot tag)
    {
        var (sw, sh) = ConcreteObjectSize(s.ObjectFit, svg, w, h);
        float dx = x + s.ObjectPositionX.Resolve(w - sw), dy = y + s.ObjectPositionY.Resolve(h - sh);
        var op = new SvgOp(dx, dy, sw, sh, svg)
        {
            Tag = tag,
            // An svg without a viewBox stretches its user space to the box.
            StretchUserSpace = !svg.HasViewBox,
        };
        if (radii == null && dx >= x - 0.01f && dy >= y - 0.01f && dx + sw <= x + w + 0.01f && dy + sh <= y + h + 0.01f)
            ops.Add(op);
        else
        {
            var clip = new ClipOp(x, y, w, h, radii);
            clip.Ops.Add(op);
            ops.Add(clip);              // 'cover' crops to the box like overflow:hidden
        }
    }

    /// <summary>'object-fit' over a box, mirroring AddImage's switch.</summary>
    private static (float w, float h) ConcreteObjectSize(ObjectFit fit, SvgImage svg, float w, float h)
    {
        float? nw = svg.Width is > 0 and var nwv ? nwv : null;
        float? nh = svg.Height is > 0 and var nhv ? nhv : null;
        float ratio = nw is { } aw && nh is { } ah ? aw / ah
            : svg.HasViewBox && svg.ViewBoxWidth > 0 && svg.ViewBoxHeight > 0
                ? svg.ViewBoxWidth / svg.ViewBoxHeight
                : 0;
        return fit switch
        {
            ObjectFit.Contain => Concrete(false),
            ObjectFit.Cover => Concrete(true),
            ObjectFit.None => Natural(),
            ObjectFit.ScaleDown => Natural() is var n && Concrete(false) is var c && n.w <= c.w && n.h <= c.h ? n : c,
            _ => (w, h),
        };
        (float w, float h) Natural() => (nw ?? 300, nh ?? 150);
        (float w, float h) Concrete(bool cover)
        {
            if (nw is { } aw && nh is { } ah)
            {
                float k = cover ? MathF.Max(w / aw, h / ah) : MathF.Min(w / aw, h / ah);
                return (aw * k, ah * k);
            }
            if (ratio > 0)
            {
                // a ratio-only object scales to the box
                bool wider = w / h >= ratio;
                return cover
                    ? (wider ? w : h * ratio, wider ? w / ratio : h)
                    : (wider ? h * ratio : w, wider ? h : w / ratio);
            }
            return (w, h);
        }
    }

    /// <summary>Content size of a replaced element from its natural size:
    /// 'width'/'height' with 'aspect-ratio' or the natural ratio, clamped by
    /// 'max-width'/'max-height', the content width and, when paginating, the
    /// page height. <paramref name="percentW"/>, when given, is the basis for
    /// percentages instead of <paramref name="availW"/>.</summary>
    private void ReplacedSize(Element e, float iw, float ih, float availW, out float w, out float h,
        float percentW = float.NaN)
    {
        var s = e.Style;
        float pw = float.IsNaN(percentW) ? availW : percentW;
        var cbH = HeightBasis(e);
        var ch = HeightOf(s.Height, cbH);
        var maxH = HeightOf(s.MaxHeight, cbH);
        // While measuring, a percent width has no basis yet and is treated as auto.
        bool hasW = !s.Width.IsAuto && !(_measuring && s.Width.IsPercent);
        bool hasH = ch.HasValue;
        w = hasW ? s.Width.Resolve(Math.Max(pw, 0)) : 0;
        h = ch ?? 0;
        if (s.BorderBox)
        {
            if (hasW) w -= s.PaddingLeft.Resolve(pw) + s.PaddingRight.Resolve(pw) + s.BorderLeft + s.BorderRight;
            if (hasH) h -= s.PaddingTop.Resolve(pw) + s.PaddingBottom.Resolve(pw) + s.BorderTop + s.BorderBottom;
        }
        // A ratio of "auto <ratio>" yields to the natural ratio whenever both natural sides are
        // positive; any other concrete ratio replaces it, so the natural ratio becomes
        // aspect-ratio:1.
        bool concreteRatio = s.AspectRatio > 0 && (!s.AspectRatioAuto || !(iw > 0 && ih > 0));
        float aw = concreteRatio ? s.AspectRatio : iw;
        float ah = concreteRatio ? 1 : ih;
        if (!hasW && !hasH)
        {
            w = iw;
            h = concreteRatio ? iw / s.AspectRatio : ih;
        }
        else if (!hasW)
            w = ah > 0 ? h * aw / ah : 0;
        else if (!hasH)
            h = aw > 0 ? w * ah / aw : 0;
        if (!s.MaxWidth.IsAuto)
        {
            float maxW = s.MaxWidth.Resolve(pw);
            // The width and height clamps scale both sides to keep the ratio; with max-height as
            // well, the height clamp runs second and can shrink the width further.
            if (w > maxW && w > 0) { h *= maxW / w; w = maxW; }   // preserve aspect
        }
        if (maxH is { } mh && h > mh && h > 0) { w *= mh / h; h = mh; }

        // A replaced element wider than the content width (or the available
        // width) scales down to it; when paginating, one taller than the
        // smallest page area scales down to that height.
        var setup = _grid.SetupOf(_cbKind);
        float limit = setup.ContentWidth > 0 ? setup.ContentWidth : availW;
        _replacedExcess = 0;   // what the width clamp took off
        if (limit > 0 && w > limit)
        {
            // The width taken off is kept so that callers can account for the clamp; it is reset
            // on every call so a stale value never carries over.
            _replacedExcess = w - limit;
            h *= limit / w; w = limit;
        }
        // Capping at the smallest page area keeps the element on a single page whichever page it
        // lands on. An inline one stands on the baseline of a line that keeps its strut's descent
        // below it, so that descent is left free as well.
        float pageH = _grid.MinHeight - (IsInlineLevel(e) && s.ParentStyle is { } line ? Math.Max(0f, StrutOf(line).Descent) : 0f);
        if (_paginate && h > pageH)
        { w *= pageH / h; h = pageH; }
        if (w < 0) w = 0;
        if (h < 0) h = 0;
    }

    /// <summary>Heading level of an <c>h1</c>–<c>h6</c> tag name, or 0 for
    /// anything else.</summary>
    private static int HeadingLevel(string name)
        => name.Length == 2 && name[0] == 'h' && name[1] is >= '1' and <= '6' ? name[1] - '0' : 0;

    /// <summary>Record a heading for the outline (once per element) and point
    /// its destination key at the heading's content top.</summary>
    private void RecordHeading(Element e, int level, float top, int opsStart)
    {
        _headingKeys ??= new Dictionary<Element, string>();
        if (!_headingKeys.TryGetValue(e, out string key))
        {
            string title = CollapseWhitespace(e.BookmarkLabel ?? e.InnerText());
            if (title.Length == 0)
            {
                // An empty heading gets no outline entry or destination.
                _headingKeys[e] = "";
                return;
            }
            // \x01 cannot start a real fragment target, so heading
            // destinations never collide with id fragments.
            key = "\x01h" + Headings.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _headingKeys[e] = key;
            Headings.Add(new OutlineHeading(title, level, key, e, e.Style.BookmarkClosed));
        }
        if (key.Length > 0) SetAnchor(key, ContentTop(top, opsStart));
    }

    /// <summary>Top of the destination at a box starting at <paramref name="top"/>:
    /// when paginating and the first content drawn after <paramref name="opsStart"/>
    /// lands on a later page, that content's top.</summary>
    private float ContentTop(float top, int opsStart)
    {
        float result = top;
        if (_paginate)
            for (int i = opsStart; i < _ops.Count; i++)
                if (FirstContentY(_ops[i]) is { } y)
                {
                    // Only the first drawn content counts: if it is on the box's own page or an
                    // earlier one, the box top stays the destination.
                    if (PageOf(y) <= PageOf(top)) break;
                    result = y;
                    break;
                }
        return result;
    }

    /// <summary>Whitespace-normalise a heading's text for the outline:
    /// runs become single spaces and the ends are trimmed, as a browser does
    /// for text extraction.</summary>
    internal static string CollapseWhitespace(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        bool pendingSpace = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
                pendingSpace = sb.Length > 0;
            else
            {
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    private void SetAnchor(string id, float y)
    {
        Anchors[id] = y;
        // A capture records every destination created while it is active.
        if (_capturing) (_captureAnchors ??= new()).Add(id);
        // A footnote call's anchor places its note at once when paginating,
        // outside the collection of per-column notes.
        if (Footnotes != null && _paginate && _columnNotes == null && id.Length > 2 && id[0] == '\x01' && id[1] == 'c')
            PlaceFootnoteCallAt(id, y);
    }

    /// <summary>A fragment target registered more than once (a layout pass replaying a fragment) keeps
    /// its first registration as the document's bookmark order — a replay must not reorder them.</summary>
    private static List<string> Once(List<string> ids)
    {
        if (ids == null || ids.Count <= 1) return ids;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // FindAll keeps an id only when HashSet.Add returns true, so the first occurrence of each
        // id survives and later repeats drop; the original list is returned untouched when nothing
        // repeated.
        var kept = ids.FindAll(seen.Add);
        return kept.Count == ids.Count ? ids : kept;
    }
}
