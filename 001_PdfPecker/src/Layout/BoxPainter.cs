using System.Numerics;
using PdfPecker.Css;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

internal static class BoxPainter
{
    /// <summary>A background tile thinner than this (in points) is not painted at all.</summary>
    private const float MinTile = 0.05f;

    /// <summary>Slack on a division that is one in exact arithmetic — a round-trip length, a hundredth
    /// percent — whose rounding could otherwise count a space that does not fit.</summary>
    private const float SpaceCountSlack = 0.0001f;

    /// <summary>The nine parts of a border image, sliced as a 3×3 grid.</summary>
    private const int TopLeftPart = 0, TopRightPart = 1, BottomRightPart = 2, BottomLeftPart = 3,
        TopPart = 4, BottomPart = 5, LeftPart = 6, RightPart = 7, MiddlePart = 8;

    /// <summary>Caps on a border image's outsets and widths.</summary>
    private const float MaxOutset = 1000, MaxBorderImageWidth = 1e6f;

    /// <summary>Side indices, in <see cref="BorderSides"/> order.</summary>
    private const int SideTop = 0, SideRight = 1, SideBottom = 2, SideLeft = 3;

    /// <summary>The narrowest side drawn as two lines, and the narrowest drawn as two 3D halves.</summary>
    private const float MinDoubleWidth = 2.25f, MinGrooveWidth = 1.5f;

    /// <summary>With more dashes than this a side is not fitted to a dash pattern.</summary>
    private const float MaxBorderDashes = 10000;

    /// <summary>How far a 3D shade moves a colour's brightness, and the squared distances from black
    /// and from white within which the shading changes.</summary>
    private const float ShadeAmount = 0.33f;
    private const int TooDark = 3072, TooLight = 1200;

    /// <summary>The predefined border sides: top, right, bottom, left.</summary>
    public const int Top = 1;
    public const int Right = 2;
    public const int Bottom = 4;
    public const int Left = 8;
    public const int AllSides = Top | Right | Bottom | Left;
    /// <summary>One CSS pixel — 1/96 inch.</summary>
    private const float CssPixel = 0.75f;
    private const uint White = 0xFFFFFFFFu;

    /// <summary>A repeating canvas tile that starts this close to the clip edge starts on it.</summary>
    private const double TileSnap = 0.01;
    private const double TileCountSlack = 0.0001;

    /// <summary>The width and corner radius of an <c>outline-style: auto</c> focus ring.</summary>
    private const float FocusRingWidth = 1.5f, FocusRingRadius = 3f;
    /// <summary>A merged outline's rings stroke loops.</summary>
    internal const int MaxMergedOutlineFragments = 128;

    /// <summary>Box-shadow caps — a drawn blur past this could exhaust the interpreter's memory.</summary>
    private const float MaxBlur = 300, MaxSpread = 1000;
    /// <summary>Each blur band's width, in points.</summary>
    private const float BandPixel = 0.75f;
    private const int MinBands = 2, MaxBands = 24;

    private static (float Width, float Height, bool HasRatio, bool Natural) SvgSize(
        SvgImage svg, float areaW, float areaH)
    {
        // Both sizes are given, so the natural size and ratio are both known.
        if (svg.Width is { } w && svg.Height is { } h) return (w, h, true, true);
        if (svg.HasViewBox && svg.ViewBoxWidth > 0 && svg.ViewBoxHeight > 0 && areaW > 0 && areaH > 0)
        {
            var ratio = svg.ViewBoxHeight / svg.ViewBoxWidth;
            if (svg.Width is { } width) return (width, width * ratio, true, true);
            if (svg.Height is { } height) return (height / ratio, height, true, true);
            // A ratio alone still fits as `contain` would: the larger of the area's sizes that keeps
            // its proportions. Anything fancier than that needs a width too.
            return areaH / areaW > ratio
                ? (areaW, areaW * ratio, true, false)
                : (areaH / ratio, areaH, true, false);
        }
        // Without a ratio, each missing dimension falls back to the area's.
        return (svg.Width ?? areaW, svg.Height ?? areaH, false, false);
    }

    private static void PaintLayer(GroupOp group, ComputedStyle s, BackgroundImage layer, int i,
        float x, float y, float w, float h, ImageLoader? images, float basis, uint backdrop,
        CornerRadii? radii, ComputedStyle? box = null, (float X, float Y, float W, float H)? canvas = null,
        (float X, float Y, float W, float H)? fragment = null)
    {
        if (!LayerSource.TryLoad(layer, images, s.ImageOrientationNone, out var source)) return;

        // Tiles are positioned against the origin box, which may be a separate style for the
        // canvas, while the clip box always comes from this element.
        var (px, py, pw, ph) = BoxOf(box ?? s, LayerValue(s.BackgroundOrigins, i, BackgroundBox.PaddingBox),
            x, y, w, h, basis);
        float bx = canvas?.X ?? Within(BoxOf(s, LayerValue(s.BackgroundClips, i, BackgroundBox.BorderBox),
            x, y, w, h, basis), fragment).X;
        float by = canvas?.Y ?? Within(BoxOf(s, LayerValue(s.BackgroundClips, i, BackgroundBox.BorderBox),
            x, y, w, h, basis), fragment).Y;
        float bw = canvas?.W ?? Within(BoxOf(s, LayerValue(s.BackgroundClips, i, BackgroundBox.BorderBox),
            x, y, w, h, basis), fragment).W;
        float bh = canvas?.H ?? Within(BoxOf(s, LayerValue(s.BackgroundClips, i, BackgroundBox.BorderBox),
            x, y, w, h, basis), fragment).H;
        var (fx, fy, fw, fh) = fragment ?? (x, y, w, h);
        if (bw <= 0 || bh <= 0) return;
        // The clip's radii are the box's radii shrunk by how far the clip box sits inside the
        // border box or fragment. The canvas clips without radii.
        var inner = canvas is null ? InnerRadii(radii, bx - fx, by - fy, fx + fw - bx - bw, fy + fh - by - bh) : null;

        // A fixed layer is tiled against the paper size, which is known only when the page is
        // output. A gradient does not take this path and tiles against the box instead.
        if (LayerValue(s.BackgroundFixed, i, false) && !source.IsGradient)
        {
            // Tiled from the page origin, over the whole page — the fragment does not move it.
            var fixedSource = source;
            group.Ops.Add(new BackgroundOp
            {
                ClipX = bx, ClipY = by, ClipW = bw, ClipH = bh,
                Image = source.Image, Svg = source.Svg,
                ClipRadii = inner,
                OnPage = (paperW, paperH) => Tile(s, i, fixedSource, 0, 0, paperW, paperH),
            });
            return;
        }

        var tile = Tile(s, i, source, px, py, pw, ph);
        if (tile is not { } tileRect) return;
        var op = new BackgroundOp
        {
            ClipX = bx, ClipY = by, ClipW = bw, ClipH = bh,
            TileX = tileRect.X, TileY = tileRect.Y, TileW = tileRect.W, TileH = tileRect.H,
            StepX = tileRect.StepX, StepY = tileRect.StepY,
            RepeatX = tileRect.RepeatX, RepeatY = tileRect.RepeatY,
            Image = source.Image, Svg = source.Svg,
            Gradient = layer.Gradient?.Resolve(tileRect.W, tileRect.H, backdrop),
            ClipRadii = inner,
        };
        if (op.PaintsAnything()) group.Ops.Add(op);
    }

    /// <summary>The tile a background layer paints, or null when <c>background-size</c> leaves nothing
    /// to paint.</summary>
    private static BackgroundTile? Tile(ComputedStyle s, int i, LayerSource source,
        float ox, float oy, float ow, float oh)
    {
        if (source.Svg is not null && !source.SizeSvg(ow, oh)) return null;

        var size = LayerValue(s.BackgroundSizes, i, BackgroundSize.Auto);
        var (tw, th) = TileSize(size, source, ow, oh);

        var (reprX, reprY) = LayerValue(s.BackgroundRepeats, i, (BackgroundRepeat.Repeat, BackgroundRepeat.Repeat));
        bool ratio = size.Kind == BackgroundSizeKind.Size && (size.Width.IsAuto || size.Height.IsAuto)
            && source.HasRatio;
        // Under `round` the tile size changes. When one dimension is auto and the source has a
        // ratio, the other dimension scales with it, unless that axis is also `round`.
        if (reprX == BackgroundRepeat.Round && tw > 0 && ow > 0)   // `round` fits a whole number of tiles
        {
            float tuned = RoundedTile(ow, tw);
            if (ratio && reprY != BackgroundRepeat.Round) th *= tuned / tw;
            tw = tuned;
        }

        if (reprY == BackgroundRepeat.Round && th > 0 && oh > 0)
        {
            float tuned = RoundedTile(oh, th);
            if (ratio && reprX != BackgroundRepeat.Round) tw *= tuned / th;
            th = tuned;
        }

        // The negated comparisons also reject NaN, which would otherwise pass the minimum tile
        // check.
        if (!(tw >= MinTile) || !(th >= MinTile) || float.IsInfinity(tw) || float.IsInfinity(th)) return null;

        // The tile's own (maybe percentage) offset into the area.
        float x = ox + LayerValue(s.BackgroundPositionsX, i, BackgroundOffset.Start).Resolve(ow - tw);
        float y = oy + LayerValue(s.BackgroundPositionsY, i, BackgroundOffset.Start).Resolve(oh - th);
        float stepX = tw, stepY = th;
        bool repeatX = reprX != BackgroundRepeat.NoRepeat, repeatY = reprY != BackgroundRepeat.NoRepeat;

        if (reprX == BackgroundRepeat.Space) SpaceTiles(ox, ow, tw, ref x, ref stepX, ref repeatX);
        if (reprY == BackgroundRepeat.Space) SpaceTiles(oy, oh, th, ref y, ref stepY, ref repeatY);
        return new BackgroundTile(x, y, tw, th, stepX, stepY, repeatX, repeatY);
    }

    /// <summary>The intrinsic tile size the <c>background-size</c> keywords and lengths resolve to.</summary>
    private static (float Width, float Height) TileSize(BackgroundSize size,
        in LayerSource source, float ow, float oh)
    {
        float iw = source.Width, ih = source.Height;
        if (size.Kind != BackgroundSizeKind.Size)
        {
            // A gradient paints at the area's size. Everything else keeps its own proportions: `cover`
            // takes the larger of width-fit and height-fit, `contain` the smaller.
            if (source.IsGradient) return (ow, oh);
            // For example, a 200×100 image in a 100×100 area: `cover` uses a factor of 1 and gives
            // 200×100, while `contain` uses a factor of 0.5 and gives 100×50.
            float fit = size.Kind == BackgroundSizeKind.Cover
                ? MathF.Max(ow / iw, oh / ih) : MathF.Min(ow / iw, oh / ih);
            return (iw * fit, ih * fit);
        }

        bool autoW = size.Width.IsAuto, autoH = size.Height.IsAuto;
        float w = size.Width.Resolve(ow), hh = size.Height.Resolve(oh);
        if (autoW && autoH)
            // No specified size: the image as it is, while a gradient fills the area.
            return source.IsGradient ? (ow, oh) : (iw, ih);

        // With one auto dimension, the ratio decides it when there is one. An SVG without a ratio
        // keeps its own size, and anything else fills the area.
        if (autoW) w = source.HasRatio ? hh * iw / ih : source.Svg is not null ? iw : ow;
        else if (autoH) hh = source.HasRatio ? w * ih / iw : source.Svg is not null ? ih : oh;
        return (w, hh);
    }

    /// <summary><c>round</c> fits a whole, and at least one, number of tiles into the area's
    /// length.</summary>
    private static float RoundedTile(float area, float tile) =>
        area / MathF.Max(1f, MathF.Round(area / tile));

    /// <summary>
    /// <c>space</c>: the whole tiles, and the even gaps between them, from one edge to the other. A side
    /// too small for two tiles paints a single tile at its position.
    /// </summary>
    private static void SpaceTiles(float areaStart, float area, float tile,
        ref float position, ref float step, ref bool repeat)
    {
        // Counts the whole tiles that fit, with a small slack so that an area holding exactly n
        // tiles still counts n after float rounding. For example, an area of 30 and a tile of 10
        // give 3 tiles, not 2.
        int count = (int)MathF.Floor(area / tile + SpaceCountSlack);
        if (count >= 2)
        {
            position = areaStart;
            // The leftover length is split evenly among the count − 1 gaps, so the first tile sits
            // on one edge and the last on the other. For example, an area of 100 with tiles of 30
            // gives 3 tiles and a step of 30 + 10/2 = 35.
            step = tile + (area - count * tile) / (count - 1);
        }
        else repeat = false;
    }

    /// <summary>Border-image source and parameters come from the computed style: a URL of a decodable
    /// image, or a gradient, sliced by pixels, stretched or tiled around the border box.</summary>
    private static bool PaintBorderImage(GroupOp group, ComputedStyle s, float x, float y, float w,
        float h, ImageLoader? images)
    {
        var layer = s.BorderImageSource;
        PdfImage? image = null;
        SvgImage? svg = null;
        if (layer.Url is not null)
        {
            image = images?.Load(layer.Url, s.ImageOrientationNone);
            // A decoded image with no pixels is treated as not loaded, so the URL is tried as an
            // SVG next.
            if (image is not null && (image.Width <= 0 || image.Height <= 0)) image = null;
            svg = image is null ? images?.LoadSvg(layer.Url) : null;
            // The method returns false only when no source could be loaded, so the caller paints
            // the ordinary border instead. From here on it returns true even when nothing is
            // drawn.
            if (image is null && svg is null) return false;
        }
        else if (layer.Gradient is null) return false;
        if (w <= 0 || h <= 0) return true;

        var border = new[] { s.BorderTop, s.BorderRight, s.BorderBottom, s.BorderLeft };
        var outsets = s.BorderImageOutsets;
        var over = new float[4];
        for (int k = 0; k < 4; k++)
            over[k] = outsets is null ? 0f
                : Math.Clamp(outsets[k].IsNumber ? outsets[k].Number * border[k] : outsets[k].Length.Resolve(0, 0),
                    0, MaxOutset);
        // The outsets are indexed top, right, bottom, left, so over[3] is the left outset.
        float ax = x - over[3], ay = y - over[0];
        float aw = w + over[1] + over[3], ah = h + over[0] + over[2];
        if (aw <= 0 || ah <= 0 || !float.IsFinite(aw) || !float.IsFinite(ah)) return true;
        bool natural = true;  // the source's own proportions are known
        float imageWidth, imageHeight;
        if (image is not null)
        {
            imageWidth = image.Width * CssPixel;
            imageHeight = image.Height * CssPixel;
        }
        else if (svg is not null)
        {
            var sized = SvgSize(svg, aw, ah);
            imageWidth = sized.Width;
            imageHeight = sized.Height;
            natural = sized.Natural;
        }
        else
        {
            imageWidth = aw;
            imageHeight = ah;
            natural = false;  // a gradient — unknown, so `auto` widths consult the border
        }
        if (imageWidth <= 0 || imageHeight <= 0 || !float.IsFinite(imageWidth) || !float.IsFinite(imageHeight))
            return true;

        var sl = s.BorderImageSlice;
        float t = Slice(sl, 0, imageHeight), r = Slice(sl, 1, imageWidth);
        float b = Slice(sl, 2, imageHeight), l = Slice(sl, 3, imageWidth);
        var widths = s.BorderImageWidths;
        float top = EdgeWidth(widths, border, natural, 0, t, ah);
        float right = EdgeWidth(widths, border, natural, 1, r, aw);
        float bottom = EdgeWidth(widths, border, natural, 2, b, ah);
        float left = EdgeWidth(widths, border, natural, 3, l, aw);

        // When two opposite widths overlap, scale all four down.
        float shrink = 1;
        // For example, with left + right = 150 in an area 100 wide, all four widths scale by 2/3,
        // so the corners keep their proportions.
        if (left + right > aw) shrink = Math.Min(shrink, aw / (left + right));
        if (top + bottom > ah) shrink = Math.Min(shrink, ah / (top + bottom));
        if (shrink < 1) { top *= shrink; right *= shrink; bottom *= shrink; left *= shrink; }

        float middleW = aw - left - right, middleH = ah - top - bottom;
        float sliceMiddleW = imageWidth - l - r, sliceMiddleH = imageHeight - t - b;
        float innerX = ax + left, innerY = ay + top;

        // A decoded image is cut into its slices; the middle only when `fill` paints it.
        BorderImageRepeat repeatX = s.BorderImageRepeatX, repeatY = s.BorderImageRepeatY;
        PdfImage?[]? cuts = null;
        // Slices are cut only when a loader exists. If a cut comes back null, that part is not
        // painted at all.
        if (image is not null && images is not null)
            cuts = images.Slices(image, [
                PixelRect(0f, 0f, l, t), PixelRect(imageWidth - r, 0f, r, t),
                PixelRect(imageWidth - r, imageHeight - b, r, b), PixelRect(0f, imageHeight - b, l, b),
                PixelRect(l, 0f, sliceMiddleW, t), PixelRect(l, imageHeight - b, sliceMiddleW, b),
                PixelRect(0f, t, l, sliceMiddleH), PixelRect(imageWidth - r, t, r, sliceMiddleH),
                s.BorderImageFill ? PixelRect(l, t, sliceMiddleW, sliceMiddleH) : (0, 0, 0, 0)]);

        var parts = new BorderImageParts(group, layer, image, svg, cuts, imageWidth, imageHeight, Backdrop(s));
        parts.Paint(TopLeftPart, 0, 0, l, t, ax, ay, left, top, left, top,
            BorderImageRepeat.Stretch, BorderImageRepeat.Stretch);
        parts.Paint(TopRightPart, imageWidth - r, 0, r, t, ax + aw - right, ay, right, top, right, top,
            BorderImageRepeat.Stretch, BorderImageRepeat.Stretch);
        parts.Paint(BottomRightPart, imageWidth - r, imageHeight - b, r, b,
            ax + aw - right, ay + ah - bottom, right, bottom, right, bottom,
            BorderImageRepeat.Stretch, BorderImageRepeat.Stretch);
        parts.Paint(BottomLeftPart, 0, imageHeight - b, l, b, ax, ay + ah - bottom, left, bottom, left, bottom,
            BorderImageRepeat.Stretch, BorderImageRepeat.Stretch);

        // A top or bottom edge tile is scaled by that row's width over its slice height, so its
        // aspect matches the adjacent corner. A zero slice gives scale 0, and the part is then
        // skipped.
        float scaleX = t > 0 ? top / t : 0, scaleY = b > 0 ? bottom / b : 0;
        float sideX = l > 0 ? left / l : 0, sideY = r > 0 ? right / r : 0;
        parts.Paint(TopPart, l, 0, sliceMiddleW, t, innerX, ay, middleW, top,
            sliceMiddleW * scaleX, top, repeatX, BorderImageRepeat.Stretch);
        parts.Paint(BottomPart, l, imageHeight - b, sliceMiddleW, b, innerX, ay + ah - bottom,
            middleW, bottom, sliceMiddleW * scaleY, bottom, repeatX, BorderImageRepeat.Stretch);
        parts.Paint(LeftPart, 0, t, l, sliceMiddleH, ax, innerY, left, middleH,
            left, sliceMiddleH * sideX, BorderImageRepeat.Stretch, repeatY);
        parts.Paint(RightPart, imageWidth - r, t, r, sliceMiddleH, ax + aw - right, innerY, right, middleH,
            right, sliceMiddleH * sideY, BorderImageRepeat.Stretch, repeatY);
        if (s.BorderImageFill)
        {
            // The middle scales across like the top or bottom edge, and down like the left or right edge.
            float tileW = scaleX > 0 ? scaleX : scaleY > 0 ? scaleY : 1;
            float tileH = sideX > 0 ? sideX : sideY > 0 ? sideY : 1;
            parts.Paint(MiddlePart, l, t, sliceMiddleW, sliceMiddleH, innerX, innerY, middleW, middleH,
                sliceMiddleW * tileW, sliceMiddleH * tileH, repeatX, repeatY);
        }
        return true;
    }

    /// <summary>A slice coordinate: a number is in image pixels, a percentage of the whole axis, clamped
    /// to the axis.</summary>
    private static float Slice(BorderImageValue[]? slices, int side, float size)
    {
        if (slices is null) return size;
        var v = slices[side];
        // A number slice counts image pixels, converted to points at 0.75 points per pixel.
        return Math.Clamp(v.IsNumber ? v.Number * CssPixel : v.Length.Resolve(size), 0f, size);
    }

    /// <summary>One side's border-image width: a number scales the element's border width, a length
    /// resolves against the area's size on that axis, and <c>auto</c> takes the slice when the source
    /// has natural proportions, else the border width.</summary>
    private static float EdgeWidth(BorderImageValue[]? widths, float[] border, bool natural,
        int side, float slice, float basis)
    {
        if (widths is null) return border[side];
        var v = widths[side];
        float w = v.IsNumber ? v.Number * border[side]
            : v.IsAuto ? (natural ? slice : border[side])
            : v.Length.Resolve(basis);
        // A NaN or non-positive width becomes 0. The cap keeps huge multipliers finite.
        return !(w > 0) ? 0 : Math.Min(w, MaxBorderImageWidth);
    }

    /// <summary>The slice's pixel rectangle rounded to whole pixels — the cut's own unit — so the same
    /// boundary always rounds the same way.</summary>
    private static (int X, int Y, int W, int H) PixelRect(float sx, float sy, float sw, float sh)
    {
        // The rectangle's ends are rounded, not its size, so neighbouring slices share a rounded
        // edge. For example, pixel edges 10.4 and 20.6 give x 10 and width 11.
        int x = (int)MathF.Round(sx / CssPixel), y = (int)MathF.Round(sy / CssPixel);
        return (x, y, (int)MathF.Round((sx + sw) / CssPixel) - x, (int)MathF.Round((sy + sh) / CssPixel) - y);
    }

    /// <summary>One axis of a border-image part, tiled by its keyword: where the first tile starts, its
    /// size, the step to the next, and whether it repeats. <c>stretch</c> paints the run as-is;
    /// <c>round</c> stretches whole tiles to fit exactly, <c>space</c> spaces whole tiles out evenly with
    /// gaps, <c>repeat</c> centers tiles that clip at the ends. A tile too small to paint yields
    /// none.</summary>
    private static (float Start, float Tile, float Step, bool IsRepeat)? Axis(float start, float length,
        float size, BorderImageRepeat repeat)
    {
        switch (repeat)
        {
            case BorderImageRepeat.Stretch:
                return (start, length, length, false);
            case BorderImageRepeat.Round:
                // Fits n whole tiles, at least one, and stretches each one to length / n. For
                // example, a length of 100 with a tile of 30 rounds to 3 tiles of 33.33 each.
                float n = Math.Max(1, MathF.Round(length / size)), scale = length / n;
                return scale < MinTile ? null : (start, scale, scale, n > 1);
            case BorderImageRepeat.Space:
                if (size < MinTile) return null;
                float fits = MathF.Floor(length / size + SpaceCountSlack);
                if (fits < 1) return null;
                // Under `space` the gaps go before, between and after the tiles, so there are fits
                // + 1 of them. This differs from the background `space`, whose tiles touch both
                // ends.
                float gap = Math.Max(0, (length - fits * size) / (fits + 1));
                return (start + gap, size, size + gap, fits > 1);
            default:  // repeat
                if (size < MinTile) return null;
                // Under `repeat` one tile is centred in the run, and the repetition reaches out
                // both ways from it, so both ends clip equally.
                return (start + (length - size) / 2, size, size, size < length);
        }
    }

    // ---- borders: one trapezoid per side, corners split on the diagonals ----

    /// <summary>
    /// One band of a collapsed table border: the width, style and colour of side <paramref name="from"/>,
    /// painted as side <paramref name="at"/>.
    /// </summary>
    public static void PaintCollapsedBand(GroupOp group, ComputedStyle s, int from, int at,
        float x, float y, float w, float h)
    {
        var (width, style, color) = new BorderSides(s)[SideIndex(from)];
        Side(group, Collapsed(style, true), width, color, x, y, w, h,
            horizontal: at is Top or Bottom, SideIndex(at));
    }

    /// <summary>The <see cref="BorderSides"/> index of a border-side flag.</summary>
    private static int SideIndex(int side) => side switch { Top => 0, Right => 1, Bottom => 2, _ => 3 };

    /// <summary>
    /// The border, drawn on the border box for the sides in <paramref name="sides"/> — all of them,
    /// unless a broken box shows some sides here and the rest on another page. With radii the border
    /// is painted rounded.
    /// </summary>
    private static void PaintBorders(GroupOp group, ComputedStyle s, float x, float y, float w, float h,
        int sides, bool collapsedCell, CornerRadii? radii)
    {
        bool painted = w > 0 && h > 0;
        // Any radius takes the rounded path, which also handles every style.
        if (radii is { } round && painted)
        {
            PaintRoundedBorder(group, new BorderSides(s), x, y, w, h, round);
            return;
        }

        // The special whole-border paths need all four sides and a box that is not a collapsed
        // table cell.
        bool entire = sides == AllSides && !collapsedCell;
        if (entire && painted && (Is3D(s.BorderTopStyle) || Is3D(s.BorderRightStyle)
            || Is3D(s.BorderBottomStyle) || Is3D(s.BorderLeftStyle)))
        {
            // Square corners: the rounded painter splits the sides on the mitre diagonals and shades
            // each side's halves.
            PaintRoundedBorder(group, new BorderSides(s), x, y, w, h, default);
            return;
        }

        if (entire && painted && SolidSidesDiffer(s))
        {
            // A mix of solid sides with different colours: each side is clipped to its own mitred
            // trapezoid.
            PaintRoundedBorder(group, new BorderSides(s), x, y, w, h, default);
            return;
        }

        if (entire && painted && IsUniformSolid(s, w, h))
        {
            // One border everywhere: a single stroked rectangle is exact and tiny in the file.
            group.Ops.Add(new BorderRectOp(x, y, w, h, s.BorderTop, s.BorderTopColor ?? s.Color));
            return;
        }

        float top = s.BorderTop, right = s.BorderRight, bottom = s.BorderBottom, left = s.BorderLeft;
        // The check looks only at the style, so the corner trimming is the same whichever path
        // draws the sides.
        bool shareCorners = entire && SharesTranslucentCorners(new BorderSides(s));
        if ((sides & Top) != 0)
            Side(group, Collapsed(s.BorderTopStyle, collapsedCell), top, s.BorderTopColor ?? s.Color,
                x, y, w, top, horizontal: true, SideTop);
        if ((sides & Bottom) != 0)
            Side(group, Collapsed(s.BorderBottomStyle, collapsedCell), bottom, s.BorderBottomColor ?? s.Color,
                x, y + h - bottom, w, bottom, horizontal: true, SideBottom);
        if ((sides & Left) != 0)
            Side(group, Collapsed(s.BorderLeftStyle, collapsedCell), left, s.BorderLeftColor ?? s.Color,
                x, y, left, h, horizontal: false, SideLeft, trimCorners: shareCorners);
        if ((sides & Right) != 0)
            Side(group, Collapsed(s.BorderRightStyle, collapsedCell), right, s.BorderRightColor ?? s.Color,
                x + w - right, y, right, h, horizontal: false, SideRight, trimCorners: shareCorners);
    }

    /// <summary>
    /// Four equal, showing, dashed or dotted sides in a translucent colour: the vertical sides keep off
    /// the corners the horizontal sides already paint, so no corner is painted twice.
    /// </summary>
    private static bool SharesTranslucentCorners(in BorderSides sides) =>
        sides.Top is { Shows: true, IsDashedOrDotted: true } first && first.Color >> 24 != 255
        && sides.Right == first && sides.Bottom == first && sides.Left == first;

    /// <summary>Every side shows, all solid, with at least one difference of color.</summary>
    private static bool SolidSidesDiffer(ComputedStyle s)
    {
        var sides = new BorderSides(s);
        bool differ = false;
        for (int k = 0; k < 4; k++)
        {
            var side = sides[k];
            if (!side.Shows) continue;
            if (side.Style != BorderStyle.Solid) return false;
            var next = sides[(k + 1) % 4];
            if (next.Shows && next.Color != side.Color) differ = true;
        }
        return differ;
    }

    /// <summary>All four borders the same, solid, visible width and colour.</summary>
    private static bool IsUniformSolid(ComputedStyle s, float w, float h)
    {
        float t = s.BorderTop;
        uint col = s.BorderTopColor ?? s.Color;
        return t > 0 && t == s.BorderRight && t == s.BorderBottom && t == s.BorderLeft
            && 2 * t < w && 2 * t < h
            && s.BorderTopStyle == BorderStyle.Solid && s.BorderRightStyle == BorderStyle.Solid
            && s.BorderBottomStyle == BorderStyle.Solid && s.BorderLeftStyle == BorderStyle.Solid
            && CssColor.IsVisible(col)
            && (s.BorderRightColor ?? s.Color) == col && (s.BorderBottomColor ?? s.Color) == col
            && (s.BorderLeftColor ?? s.Color) == col;
    }

    /// <summary>Whether a style is one of the 3D styles: groove, ridge, inset or outset.</summary>
    public static bool Is3D(BorderStyle style) =>
        style is BorderStyle.Groove or BorderStyle.Ridge or BorderStyle.Inset or BorderStyle.Outset;

    /// <summary>In a collapsed table <c>inset</c> draws as <c>ridge</c> and <c>outset</c> as
    /// <c>groove</c>.</summary>
    private static BorderStyle Collapsed(BorderStyle style, bool collapsed) => collapsed
        ? style switch { BorderStyle.Inset => BorderStyle.Ridge, BorderStyle.Outset => BorderStyle.Groove, _ => style }
        : style;

    /// <summary>
    /// The colour a 3D style paints one side in: <c>inset</c> darkens the top and left and lightens the
    /// bottom and right, <c>outset</c> the other way round; <c>groove</c> shades its outer half as
    /// <c>inset</c> and its inner half as <c>outset</c>, <c>ridge</c> the reverse.
    /// </summary>
    /// <param name="innerHalf">The inner half of a <c>groove</c> or <c>ridge</c> side.</param>
    public static uint Shade3D(BorderStyle style, int side, uint color, bool innerHalf = false)
    {
        if (style is BorderStyle.Groove or BorderStyle.Ridge)
            style = (style == BorderStyle.Groove) != innerHalf ? BorderStyle.Inset : BorderStyle.Outset;
        if (style is not (BorderStyle.Inset or BorderStyle.Outset)) return color;
        bool darken = (side is SideTop or SideLeft) == (style == BorderStyle.Inset);

        uint Scale(uint f, bool lighten)
        {
            float red = ((f >> 16) & 0xFF) / 255f, green = ((f >> 8) & 0xFF) / 255f, blue = (f & 0xFF) / 255f;
            float max = MathF.Max(red, MathF.Max(green, blue));
            // Pure black has no hue to scale. Lightening gives it a fixed grey while keeping its
            // alpha, and darkening leaves it as it is.
            if (max == 0) return lighten ? (f & 0xFF000000u) | 0x545454u : f;
            // Scale by value so the hue survives: a lighter colour gains brightness, a darker one
            // loses the same amount.
            float k = lighten ? (MathF.Min(1f, max + ShadeAmount)) / max : MathF.Max(0f, max - ShadeAmount) / max;
            return (f & 0xFF000000u)
                | (Channel(red * k) << 16) | (Channel(green * k) << 8) | Channel(blue * k);
        }
        uint Channel(float v) => (uint)Math.Clamp(v * 255.999f, 0, 255);

        // A colour near black has nothing to darken, one near white nothing to lighten; nearness is
        // the squared distance from either pole.
        int r = (int)(color >> 16) & 0xFF, g = (int)(color >> 8) & 0xFF, b = (int)color & 0xFF;
        // The sum r²+g²+b² is at most 3072 here, for example when every channel is 32 or less.
        // Darkening such a colour would barely show, so both tones are lifted instead.
        if (r * r + g * g + b * b <= TooDark)
        {
            // Near black: lift the colour, and lift the lighter sides once more.
            color = Scale(color, lighten: true);
            // The dark sides get one lift and the light sides get two, so the two sides still
            // differ.
            return darken ? color : Scale(color, lighten: true);
        }

        // A colour this close to white cannot be lightened visibly, so the light side keeps the
        // colour and only the dark side changes.
        if (!darken && (255 - r) * (255 - r) + (255 - g) * (255 - g) + (255 - b) * (255 - b) < TooLight)
            return color;

        return Scale(color, !darken);
    }

    /// <summary>
    /// A border box with radii: corners stroke as arcs, edges run between them, and
    /// <c>border-style</c> decides the stroke pattern. One solid colour fills one rounded ring with the
    /// padding box as its hole; otherwise each side paints its own ring, clipped to its trapezoid on the
    /// mitre diagonals.
    /// </summary>
    private static void PaintRoundedBorder(GroupOp group, in BorderSides sides,
        float x, float y, float w, float h, CornerRadii r)
    {
        float top = sides.Top.Width, right = sides.Right.Width, bottom = sides.Bottom.Width, left = sides.Left.Width;
        float ix = x + left, iy = y + top;
        float iw = Math.Max(0f, w - left - right), ih = Math.Max(0f, h - top - bottom);
        var inner = r.Inset(top, right, bottom, left);

        int shown = sides.ShownCount;
        // If no side shows there is no ring to paint.
        if (shown == 0) return;
        bool uniform = true, solid = true, entire = shown == 4, double_ = false;
        uint ring = 0;
        int count = 0;
        for (int k = 0; k < 4; k++)
        {
            var side = sides[k];
            if (!side.Shows) { if (side.Width > 0) uniform = false; continue; }
            // The colour of the first side that shows becomes the reference. A side that does not
            // show breaks uniformity only when it has a width, since one ring would cover its band.
            if (count++ == 0) ring = side.Color;
            else if (side.Color != ring) uniform = false;
            if (side.Style is not (BorderStyle.Solid or BorderStyle.Double)) solid = false;
            if (side.Width != sides.Top.Width || side.Style != sides.Top.Style
                || side.Color != sides.Top.Color) entire = false;
            if (side.IsDoubled) double_ = true;
        }

        // A single stroke needs every side equal, and twice the width must fit within the box.
        // Otherwise each side is stroked on its own.
        if (entire && sides.Top.IsDashedOrDotted && 2 * top < w && 2 * top < h)
        {
            // One ring stroked round its middle with the given pattern.
            group.Ops.Add(new RoundRectOp(x, y, w, h, r, ring)
            {
                StrokeWidth = top, Style = sides.Top.Style,
            });
            return;
        }

        // One solid colour, with no doubled side, is a single filled ring.
        if (uniform && solid && !double_)
        {
            group.Ops.Add(new RoundRectOp(x, y, w, h, r, ring).WithHole(ix, iy, iw, ih, inner));
            return;
        }

        // A double border's lines are each a third of their side.
        float ta = top / 3, ra = right / 3, ba = bottom / 3, la = left / 3;
        // Two lines are painted, each a third of the side wide, with the middle third left empty.
        if (entire && double_)
        {
            group.Ops.Add(DoubleRing(ring, null));
            group.Ops.Add(InnerDoubleRing(ring, null));
            return;
        }

        var corners = new MitreCorners(x, y, w, h, top, right, bottom, left);
        for (int k = 0; k < 4; k++)
        {
            var side = sides[k];
            if (!side.Shows) continue;
            // The dash stroke runs round the whole ring but is clipped to this side's trapezoid,
            // so the pattern flows through the corners.
            if (side.IsDashedOrDotted && 2 * side.Width < w && 2 * side.Width < h)
                group.Ops.Add(new RoundRectOp(x, y, w, h, r, side.Color)
                {
                    StrokeWidth = side.Width, Style = side.Style,
                    Clip = corners.SidePolygon(k),
                });
            else if (side.Style is BorderStyle.Groove or BorderStyle.Ridge && side.Width >= MinGrooveWidth)
            {
                // Two halves shaded opposite ways: the outer toward the border edge, the inner toward
                // the padding edge.
                float ti = top / 2, ri = right / 2, bi = bottom / 2, li = left / 2;
                group.Ops.Add(new RoundRectOp(x, y, w, h, r, Shade3D(side.Style, k, side.Color))
                {
                    Clip = corners.SidePolygon(k),
                }.WithHole(x + li, y + ti, Math.Max(0f, w - li - ri), Math.Max(0f, h - ti - bi),
                    r.Inset(ti, ri, bi, li)));
                group.Ops.Add(new RoundRectOp(x + li, y + ti, Math.Max(0f, w - li - ri), Math.Max(0f, h - ti - bi),
                    r.Inset(ti, ri, bi, li) ?? default,
                    Shade3D(side.Style, k, side.Color, innerHalf: true))
                {
                    Clip = corners.SidePolygon(k),
                }.WithHole(ix, iy, iw, ih, inner));
            }
            else if (side.Style is BorderStyle.Inset or BorderStyle.Outset)
                group.Ops.Add(new RoundRectOp(x, y, w, h, r, Shade3D(side.Style, k, side.Color))
                {
                    Clip = corners.SidePolygon(k),
                }.WithHole(ix, iy, iw, ih, inner));
            else if (side.IsDoubled)
            {
                group.Ops.Add(DoubleRing(side.Color, corners.SidePolygon(k)));
                group.Ops.Add(InnerDoubleRing(side.Color, corners.SidePolygon(k)));
            }
            else
                group.Ops.Add(new RoundRectOp(x, y, w, h, r, side.Color)
                {
                    Clip = corners.SidePolygon(k),
                }.WithHole(ix, iy, iw, ih, inner));
        }

        // The outer line: the border box with a hole a third of each side in.
        RoundRectOp DoubleRing(uint color, float[]? clip) =>
            new RoundRectOp(x, y, w, h, r, color) { Clip = clip }
                .WithHole(x + la, y + ta, Math.Max(0f, w - la - ra), Math.Max(0f, h - ta - ba),
                    r.Inset(ta, ra, ba, la));
        // The inner line: from two thirds of each side in down to the padding box.
        RoundRectOp InnerDoubleRing(uint color, float[]? clip) =>
            new RoundRectOp(x + 2 * la, y + 2 * ta, Math.Max(0f, w - 2 * la - 2 * ra), Math.Max(0f, h - 2 * ta - 2 * ba),
                r.Inset(2 * ta, 2 * ra, 2 * ba, 2 * la) ?? default, color)
            {
                Clip = clip,
            }.WithHole(ix, iy, iw, ih, inner);
    }

    /// <summary>
    /// One side of a border as a band: dashed and dotted as a dash pattern along its middle,
    /// <c>double</c> as two lines of a third of the width, <c>groove</c> and <c>ridge</c> as two
    /// shaded halves and <c>inset</c> and <c>outset</c> as one shaded band when the side index
    /// <paramref name="which"/> is known; everything else as a solid band.
    /// <paramref name="trimCorners"/> keeps a dashed or dotted side off the corners the horizontal
    /// sides already paint.
    /// </summary>
    public static void Side(GroupOp group, BorderStyle style, float width, uint color,
        float x, float y, float w, float h, bool horizontal, int which = -1, bool trimCorners = false)
    {
        if (width <= 0 || style == BorderStyle.None || !CssColor.IsVisible(color)) return;
        switch (style)
        {
            // Below 1.5 points a groove or ridge falls through to a solid band, and the same
            // happens without a side index.
            case BorderStyle.Groove or BorderStyle.Ridge when which >= 0 && width >= MinGrooveWidth:
                PaintGroove(group, style, which, color, x, y, w, h, horizontal);
                break;
            case BorderStyle.Inset or BorderStyle.Outset when which >= 0:
                group.Ops.Add(new RectOp(x, y, w, h, Shade3D(style, which, color)));
                break;
            case BorderStyle.Dashed or BorderStyle.Dotted:
                var line = horizontal
                    ? new LineOp(x, y + h / 2, x + w, y + h / 2, h, color, style == BorderStyle.Dotted)
                    : new LineOp(x + w / 2, y, x + w / 2, y + h, w, color, style == BorderStyle.Dotted);
                FitDashes(line, width, horizontal ? w : h, trimCorners);
                group.Ops.Add(line);
                break;
            // Below 2.25 points a double border falls through to a solid band.
            case BorderStyle.Double when width >= MinDoubleWidth:
                PaintDouble(group, color, x, y, w, h, horizontal);
                break;
            default:
                group.Ops.Add(new RectOp(x, y, w, h, color));
                break;
        }
    }

    /// <summary>
    /// Fits the dash pattern to the length: a dash three times the width (twice, from 2.25 points on)
    /// and a gap of two widths (one), dots a width across and a width apart; the gap is then adjusted
    /// so whole dashes meet both ends. <c>trimCorners</c> starts and ends the pattern clear of the
    /// corners.
    /// </summary>
    private static void FitDashes(LineOp line, float width, float length, bool trimCorners)
    {
        void Shorten(LineOp l, bool vertical, float start, float end)
        {
            if (vertical) { l.Y1 += start; l.Y2 -= end; }
            else { l.X1 += start; l.X2 -= end; }
        }

        bool dotted = line.Dotted;
        float dash = dotted ? width : width * (width >= 2.25f ? 2 : 3);
        float gap = dotted ? width : width * (width >= 2.25f ? 1 : 2);
        if (!(length > 0) || length / (dash + gap) > MaxBorderDashes) return;
        float repeats = MathF.Floor((length + gap) / (dash + gap));
        if (repeats >= 2)
        {
            // There are two candidate gaps. `exact` puts whole dashes at both ends. `inclusive`
            // fits one more dash and one fewer gap per dash. The one nearer the nominal gap is
            // kept, as long as it is positive.
            float exact = (length - repeats * dash) / (repeats - 1);
            float inclusive = (length - (repeats + 1) * dash) / repeats;
            gap = inclusive > 0 && MathF.Abs(exact - gap) >= MathF.Abs(inclusive - gap) ? inclusive : exact;
        }
        else gap = Math.Max(gap, length);

        bool vertical = line.X1 == line.X2;
        if (dotted)
        {
            // A dot's geometry is its period — and the adjusted gap makes that period fit the length
            // exactly.
            float period = dash + gap;
            // Half a width is trimmed at each end so the first and last dot centres sit inside the
            // band. With trimCorners, a further whole period is trimmed at each end, but only when
            // at least three dots remain.
            float end = width / 2 + (trimCorners && repeats >= 3 ? period : 0);
            Shorten(line, vertical, end, end);
            // The period is shrunk slightly so float rounding cannot push the last dot past the
            // end of the line.
            line.DashGap = period * 0.9999f;
        }
        else
        {
            line.DashLength = dash;
            line.DashGap = gap;
            // The side is shortened by one width at each end. The phase shifts the pattern so it
            // still lines up with the dashes of the horizontal sides.
            if (trimCorners) { Shorten(line, vertical, width, width); line.DashPhase = width; }
        }
    }

    /// <summary>
    /// <c>groove</c> and <c>ridge</c>: the side's band split into two strips, each a solid at its own
    /// <see cref="Shade3D"/> tone — the outer half toward the border edge, the inner half toward the
    /// padding edge. Precondition: <c>width ≥ 1.5</c>, so neither strip rounds to nothing.
    /// </summary>
    private static void PaintGroove(GroupOp group, BorderStyle style, int which,
        uint color, float x, float y, float w, float h, bool horizontal)
    {
        uint outer = Shade3D(style, which, color), inner = Shade3D(style, which, color, innerHalf: true);
        (uint first, uint second) = which is SideTop or SideLeft
            ? (outer, inner) : (inner, outer);
        if (horizontal)
        {
            group.Ops.Add(new RectOp(x, y, w, h / 2, first));
            group.Ops.Add(new RectOp(x, y + h / 2, w, h / 2, second));
        }
        else
        {
            group.Ops.Add(new RectOp(x, y, w / 2, h, first));
            group.Ops.Add(new RectOp(x + w / 2, y, w / 2, h, second));
        }
    }

    /// <summary>Two lines of a third of the width each, at the band's outer and inner edges, with a
    /// gap between them.</summary>
    private static void PaintDouble(GroupOp group, uint color, float x, float y, float w, float h, bool horizontal)
    {
        if (horizontal)
        {
            float t = h / 3;
            group.Ops.Add(new RectOp(x, y, w, t, color));
            group.Ops.Add(new RectOp(x, y + h - t, w, t, color));
        }
        else
        {
            float t = w / 3;
            group.Ops.Add(new RectOp(x, y, t, h, color));
            group.Ops.Add(new RectOp(x + w - t, y, t, h, color));
        }
    }

    /// <summary>
    /// Paints one element: outer shadows, the background, inset shadows, then the border and the
    /// outline. <paramref name="sides"/> limits the border to some sides (a broken box), and
    /// <paramref name="collapsedCell"/> marks a cell of a <c>border-collapse</c> table.
    /// <paramref name="backgroundArea"/> limits the background to that rectangle, and
    /// <paramref name="borderGap"/> is a rectangle the border leaves unpainted.
    /// </summary>
    public static void Paint(GroupOp group, ComputedStyle s, float x, float y, float w, float h,
        ImageLoader? images = null, float basis = 0, int sides = AllSides, bool collapsedCell = false,
        (float X, float Y, float W, float H)? backgroundArea = null,
        (float X, float Y, float W, float H)? borderGap = null)
    {
        if (!s.Visible) return;

        // `border-radius` resolves against the border box's rectangle; a broken box or collapsed
        // cell has no closed border or background shape to round.
        CornerRadii? radii = sides == AllSides && !collapsedCell ? Radii(s, w, h) : null;
        bool hasBox = w > 0 && h > 0;

        // Painting order: outer shadows, then background, then background image, then inset shadows.
        if (s.BoxShadows is not null && hasBox) PaintShadows(group, s, x, y, w, h, radii);
        if (hasBox && !s.CanvasBackground) PaintBackground(group, s, x, y, w, h, images, basis, radii, backgroundArea);
        if (s.BoxShadows is not null && hasBox && !s.CanvasBackground) PaintInsetShadows(group, s, x, y, w, h, radii);

        var paint = group;
        if (borderGap is not null && (s.HasBorder || s.BorderImageSource is not null))
        {
            // The border paints through a clip with the gap cut out of it.
            paint = new ClipOp(-1e6f, -1e6f, 2e6f, 2e6f, null) { Hole = borderGap };
            group.Ops.Add(paint);
        }

        bool imaged = s.BorderImageSource is not null && !collapsedCell
            && PaintBorderImage(paint, s, x, y, w, h, images);
        if (s.HasBorder && !imaged) PaintBorders(paint, s, x, y, w, h, sides, collapsedCell, radii);
        // The empty clip is removed again, leaving no stray group behind.
        if (!ReferenceEquals(paint, group) && paint.Ops.Count == 0) group.Ops.Remove(paint);

        if (s.OutlineStyle != BorderStyle.None && !collapsedCell)
            PaintOutline(group, s, x, y, w, h, radii);
    }

    /// <summary>One page's slice of a broken element: its background over the slice, tiled against the
    /// element's border box.</summary>
    public static void PaintFragment(GroupOp group, ComputedStyle s, float x, float y, float w, float h,
        (float X, float Y, float W, float H) fragment, CornerRadii? radii, ImageLoader? images, float fade)
    {
        if (!s.Visible || fragment.W <= 0 || fragment.H <= 0) return;
        // Faded image layers fade together as one group, so they do not show through each other.
        if (fade < 1 && s.BackgroundImages is not null)
        {
            var faded = new LayerOp { Opacity = fade };
            group.Ops.Add(faded);
            group = faded;
            // Inside the faded layer, the layers paint at full opacity so the fade is not applied
            // twice.
            fade = 1;
        }

        PaintBackground(group, s, x, y, w, h, images, 0, radii, fragment, fade);
    }

    /// <summary>A fragment's border, drawn for the whole element's box, faded, and clipped to the
    /// fragment when <paramref name="clip"/> is set.</summary>
    public static void PaintFragmentBorders(GroupOp group, ComputedStyle s, float x, float y,
        float w, float h, (float X, float Y, float W, float H) fragment, bool clip, float fade)
    {
        if (!s.Visible || !s.HasBorder || w <= 0 || h <= 0 || fragment.W <= 0) return;
        if (fade < 1)
        {
            var faded = new LayerOp { Opacity = fade };
            group.Ops.Add(faded);
            group = faded;
        }
        if (clip)
        {
            var confined = new ClipOp(fragment.X, fragment.Y, fragment.W, fragment.H, null);
            group.Ops.Add(confined);
            group = confined;
        }
        PaintBorders(group, s, x, y, w, h, AllSides, collapsedCell: false, Radii(s, w, h));
    }

    private static void PaintBackground(GroupOp group, ComputedStyle s, float x, float y, float w, float h,
        ImageLoader? images, float basis, CornerRadii? radii,
        (float X, float Y, float W, float H)? fragment = null, float fade = 1)
    {
        // Painting area the background paints: the whole border box, or a fragment's slice of it.
        float boxX, boxY, boxW, boxH;
        (boxX, boxY, boxW, boxH) = fragment ?? (x, y, w, h);

        var image = s.BackgroundImages;
        // A clipped element draws its background stack inside the glyphs.
        if (ClipsToText(s) && (image is not null || CssColor.IsVisible(s.BackgroundColor)))
        {
            var text = new LayerOp { TextClip = true };
            group.Ops.Add(text);
            group = text;
        }

        // Per-layer compositing: some layer blends with what lies beneath it, so the stack becomes an
        // isolated group whose own backdrop is transparent — a blend layer blends with the stack
        // beneath it, not with the page beneath the element.
        if (image is not null && s.BackgroundBlendModes is not null)
        {
            var isolation = new LayerOp { Isolated = true };
            group.Ops.Add(isolation);
            group = isolation;
        }

        if (CssColor.IsVisible(s.BackgroundColor))
        {
            // The background colour uses the clip of the bottom layer, the last one listed.
            var color = LayerValue(s.BackgroundClips, image is null ? 0 : image.Length - 1, BackgroundBox.BorderBox);
            var (bx, by, bw, bh) = Within(BoxOf(s, color, x, y, w, h, basis), fragment);
            if (bw > 0 && bh > 0)
            {
                uint fill = CssColor.Fade(s.BackgroundColor, fade);
                if (InnerRadii(radii, bx - boxX, by - boxY, boxX + boxW - bx - bw,
                        boxY + boxH - by - bh) is { } tip)
                    group.Ops.Add(new RoundRectOp(bx, by, bw, bh, tip, fill));
                else
                    group.Ops.Add(new RectOp(bx, by, bw, bh, fill));
            }
        }

        if (image is null) return;
        uint backdrop = Backdrop(s);
        // Layers paint bottom-up, the last listed on top.
        for (int i = image.Length - 1; i >= 0; i--)
        {
            var layer = image[i];
            if (layer is null) continue;
            int mark = group.Ops.Count;  // where this layer's operations start
            PaintLayer(group, s, layer, i, x, y, w, h, images, basis, backdrop, radii, fragment: fragment);
            var blends = s.BackgroundBlendModes;
            if (blends is { Length: > 0 } && group.Ops.Count > mark
                && group.Ops[^1] is BackgroundOp last)
                last.BlendMode = blends[i % blends.Length];
        }
    }

    /// <summary>The canvas background: its colour over the clip rectangle, and its image layers tiled
    /// against the given box — origins taken from <paramref name="box"/> — clipped to the clip
    /// rectangle.</summary>
    public static void PaintCanvas(GroupOp group, ComputedStyle s, ComputedStyle box,
        float x, float y, float w, float h, float clipX, float clipY, float clipW, float clipH,
        ImageLoader? images, float basis)
    {
        if (!s.Visible || clipW <= 0 || clipH <= 0) return;

        if (CssColor.IsVisible(s.BackgroundColor))
            group.Ops.Add(new RectOp(clipX, clipY, clipW, clipH, s.BackgroundColor));

        if (s.BackgroundImages is not { } image || w <= 0 || h <= 0) return;
        uint backdrop = Backdrop(s);
        int first = group.Ops.Count;
        for (int i = image.Length - 1; i >= 0; i--)
            if (image[i] is { } layer)
                PaintLayer(group, s, layer, i, x, y, w, h, images, basis, backdrop,
                    radii: null, box, canvas: (clipX, clipY, clipW, clipH));

        // A repeating tile restarts at the last tile position before the clip edge, snapped onto the
        // edge when within rounding of it.
        for (int k = first; k < group.Ops.Count; k++)
        {
            if (group.Ops[k] is not BackgroundOp tile) continue;
            if (tile.RepeatX && tile.StepX > 0) tile.TileX = NearTile(tile.TileX, tile.StepX, clipX);
            if (tile.RepeatY && tile.StepY > 0) tile.TileY = NearTile(tile.TileY, tile.StepY, clipY);
        }
    }

    private static float NearTile(float start, float step, float edge)
    {
        // The tile steps back to the last start at or before the clip edge. The double type and
        // the slack keep an exact multiple from landing one step short.
        double fitted = start + Math.Floor(((double)edge - start) / step + TileCountSlack) * step;
        return Math.Abs(fitted - edge) < TileSnap ? edge : (float)fitted;
    }

    /// <summary>The opaque colour gradients are resolved over: the background colour flattened on
    /// white, or white when there is none.</summary>
    private static uint Backdrop(ComputedStyle s) =>
        CssColor.IsVisible(s.BackgroundColor) ? CssColor.FlattenOnWhite(s.BackgroundColor) : White;

    /// <summary>The box's border radii resolved against its size and fitted to it, or null when it has
    /// none.</summary>
    public static CornerRadii? Radii(ComputedStyle s, float w, float h)
    {
        var raw = s.BorderRadii;
        return raw is null ? null
            : CornerRadii.Fit(raw[0].Resolve(w), raw[1].Resolve(h), raw[2].Resolve(w), raw[3].Resolve(h),
                raw[4].Resolve(w), raw[5].Resolve(h), raw[6].Resolve(w), raw[7].Resolve(h), w, h);
    }

    /// <summary>The radii inset by the given distance on each side: the border edge's arcs shrunk to
    /// an inner edge, on both axes.</summary>
    public static CornerRadii? InnerRadii(CornerRadii? radii, float left, float top, float right, float bottom) =>
        radii?.Inset(top, right, bottom, left);

    public static bool ClipsToText(ComputedStyle s) =>
        s.BackgroundClips is { } clips && Array.IndexOf(clips, BackgroundBox.Text) >= 0;

    private static T LayerValue<T>(T[]? list, int i, T initial)
    {
        if (list is null || list.Length == 0) return initial;
        // Lists shorter than the number of layers repeat cyclically. For example, 2 values over 5
        // layers give the pattern 0,1,0,1,0.
        return list[i % list.Length];
    }

    /// <summary>What remains of a background area once a fragment cuts it to its slice.</summary>
    private static (float X, float Y, float W, float H) Within(
        (float X, float Y, float W, float H) r, (float X, float Y, float W, float H)? fragment)
    {
        if (fragment is not { } f) return r;
        float left = Math.Max(r.X, f.X), top = Math.Max(r.Y, f.Y);
        // The result can have a negative size when the area and the fragment do not meet. Callers
        // check for positive sizes.
        return (left, top, Math.Min(r.X + r.W, f.X + f.W) - left, Math.Min(r.Y + r.H, f.Y + f.H) - top);
    }

    /// <summary>Which of a fragment's corners round: its radii are the element's, but only at the ends
    /// it holds — a broken box's middle corners are square.</summary>
    public static CornerRadii? FragmentRadii(ComputedStyle s, float boxW, float boxH, float w, float h,
        bool left, bool right)
    {
        var radii = Radii(s, boxW, boxH);
        if (radii is not { } r) return null;
        // The left ends round only on the fragment that holds the start, and the right ends only
        // on the one that holds the end. The radii are fitted again to the fragment's size.
        return CornerRadii.Fit(left ? r.TLx : 0, left ? r.TLy : 0, right ? r.TRx : 0, right ? r.TRy : 0,
            right ? r.BRx : 0, right ? r.BRy : 0, left ? r.BLx : 0, left ? r.BLy : 0, w, h);
    }

    /// <summary>The element's border, padding or content box.</summary>
    private static (float X, float Y, float W, float H) BoxOf(ComputedStyle s, BackgroundBox box,
        float x, float y, float w, float h, float basis)
    {
        if (box is BackgroundBox.BorderBox or BackgroundBox.Text) return (x, y, w, h);
        float l = s.BorderLeft, t = s.BorderTop, r = s.BorderRight, b = s.BorderBottom;
        if (box == BackgroundBox.ContentBox)
        {
            l += s.PaddingLeft.Resolve(basis);
            t += s.PaddingTop.Resolve(basis);
            r += s.PaddingRight.Resolve(basis);
            b += s.PaddingBottom.Resolve(basis);
        }
        return (x + l, y + t, Math.Max(0, w - l - r), Math.Max(0, h - t - b));
    }

    /// <summary>The mask layers of a box, one set of operations per layer with its compositing and
    /// whether it masks by luminance; null when no layer paints. An image layer paints like a background
    /// layer; a <c>#id</c> reference asks <paramref name="svgMask"/> for an SVG mask and whether that
    /// mask is an alpha mask.</summary>
    public static MaskLayerOps[]? PaintMask(ComputedStyle s, float x, float y, float w, float h,
        ImageLoader? images, float basis, Func<string, (SvgImage Svg, bool AlphaMask)?>? svgMask)
    {
        var layers = s.MaskImages;
        if (layers is null || w <= 0 || h <= 0) return null;

        // The mask layers paint as the background layers of a copy of the style.
        var asBackground = s.Clone();
        asBackground.BackgroundImages = layers;
        asBackground.BackgroundRepeats = s.MaskRepeats;
        asBackground.BackgroundPositionsX = s.MaskPositionsX;
        asBackground.BackgroundPositionsY = s.MaskPositionsY;
        asBackground.BackgroundSizes = s.MaskSizes;
        asBackground.BackgroundOrigins = s.MaskOrigins ?? BorderBoxOnly;
        asBackground.BackgroundClips = s.MaskClips;
        var radii = Radii(s, w, h);
        var result = new MaskLayerOps[layers.Length];
        bool any = false;
        for (int i = 0; i < layers.Length; i++)
        {
            var mode = LayerValue(s.MaskModes, i, MaskMode.MatchSource);
            var ops = result[i] = new MaskLayerOps
            {
                Composite = LayerValue(s.MaskComposites, i, MaskComposite.Add),
                Luminance = mode == MaskMode.Luminance,
            };
            var layer = layers[i];
            if (layer is null) continue;
            if (layer.Url is { } url && url.StartsWith('#'))
            {
                if (svgMask?.Invoke(url) is { } found)
                {
                    var (svg, alphaMask) = found;
                    any = true;
                    var (cx, cy, cw, ch) = BoxOf(s, LayerValue(s.MaskClips, i, BackgroundBox.BorderBox),
                        x, y, w, h, basis);
                    // A `match-source` SVG mask uses luminance unless the mask is an alpha mask.
                    ops.Luminance = mode == MaskMode.Luminance || mode == MaskMode.MatchSource && !alphaMask;
                    var op = new BackgroundOp
                    {
                        ClipX = cx, ClipY = cy, ClipW = cw, ClipH = ch,
                        TileX = x, TileY = y, TileW = w, TileH = h,
                        StepX = w, StepY = h,
                        Svg = svg,
                        ClipRadii = InnerRadii(radii, cx - x, cy - y, x + w - cx - cw, y + h - cy - ch),
                    };
                    if (op.PaintsAnything()) ops.Ops.Add(op);
                }
            }
            else if (LayerSource.TryLoad(layer, images, s.ImageOrientationNone, out _))
            {
                any = true;
                var painted = new GroupOp();
                // A mask layer is painted over a white backdrop.
                PaintLayer(painted, asBackground, layer, i, x, y, w, h, images, basis, White, radii);
                ops.Ops.AddRange(painted.Ops);
            }
        }
        return any ? result : null;
    }

    /// <summary>
    /// The outline around the border box, pushed out by <c>outline-offset</c>: <c>auto</c> draws a
    /// rounded focus ring, the other styles draw like a border of four equal sides.
    /// </summary>
    public static void PaintOutline(GroupOp group, ComputedStyle s, float x, float y, float w, float h,
        CornerRadii? radii)
    {
        uint color = s.OutlineColor ?? s.Color;
        float width = s.OutlineAuto ? FocusRingWidth : s.OutlineWidth;
        float offset = s.OutlineOffset;
        if (width <= 0 || !CssColor.IsVisible(color) || w <= 0 || h <= 0) return;

        // A focus ring sits half its width outside the offset; a styled outline wholly outside it.
        float grow = s.OutlineAuto ? offset + width / 2 : offset + width;
        float ox = x - grow, oy = y - grow, ow = w + 2 * grow, oh = h + 2 * grow;
        if (ow <= 0 || oh <= 0) return;
        var style = s.OutlineStyle;
        bool fits = 2 * width < ow && 2 * width < oh;

        if (s.OutlineAuto)
        {
            // A focus ring follows the box's radii grown outward, or else uses a default 3-point
            // radius.
            var ring = radii is { } r ? r.Outset(grow)
                : new CornerRadii(FocusRingRadius, FocusRingRadius, FocusRingRadius, FocusRingRadius,
                    FocusRingRadius, FocusRingRadius, FocusRingRadius, FocusRingRadius);
            ring = CornerRadii.Fit(ring.TLx, ring.TLy, ring.TRx, ring.TRy, ring.BRx, ring.BRy,
                ring.BLx, ring.BLy, ow, oh) ?? default;
            group.Ops.Add(new RoundRectOp(ox, oy, ow, oh, ring, color).WithHole(ox + width, oy + width,
                Math.Max(0f, ow - 2 * width), Math.Max(0f, oh - 2 * width), ring.Inset(width, width, width, width)));
            return;
        }

        var sides = new BorderSides(new BorderSide(width, style, color));
        if (radii is { } round)
        {
            PaintRoundedBorder(group, sides, ox, oy, ow, oh, round.Outset(grow));
            return;
        }

        if (fits && (Is3D(style) || sides.Top.IsDoubled))
        {
            PaintRoundedBorder(group, sides, ox, oy, ow, oh, default);
            return;
        }

        if (style == BorderStyle.Solid && fits)
        {
            group.Ops.Add(new BorderRectOp(ox, oy, ow, oh, width, color));
            return;
        }

        bool shareCorners = fits && SharesTranslucentCorners(sides);
        Side(group, style, width, color, ox, oy, ow, width, horizontal: true, SideTop);
        Side(group, style, width, color, ox, oy + oh - width, ow, width, horizontal: true, SideBottom);
        Side(group, style, width, color, ox, oy, width, oh, horizontal: false, SideLeft, shareCorners);
        Side(group, style, width, color, ox + ow - width, oy, width, oh, horizontal: false, SideRight, shareCorners);
    }

    /// <summary>One outline around the union of several rectangles — the fragments of an inline
    /// element — stroked along each loop of the union's edge.</summary>
    public static void PaintMergedOutline(GroupOp group, ComputedStyle s,
        ReadOnlySpan<(float X, float Y, float W, float H)> rects, CornerRadii? radii)
    {
        uint color = s.OutlineColor ?? s.Color;
        float width = s.OutlineAuto ? FocusRingWidth : s.OutlineWidth;
        float offset = s.OutlineOffset;
        if (width <= 0 || !CssColor.IsVisible(color)) return;

        float grow = s.OutlineAuto ? offset + width / 2 : offset + width;
        // A merged outline uses only the top-left radius for every corner.
        float radius = radii is { } r ? r.TLx + grow : s.OutlineAuto ? FocusRingRadius : 0;
        var style = s.OutlineAuto ? BorderStyle.Solid : s.OutlineStyle;
        foreach (var loop in UnionLoops(rects, grow))
            PaintOutlineLoop(group, loop, style, width, color, radius > 0 ? Math.Max(0f, radius - width / 2) : 0);
    }

    /// <summary>An outline stroked inside one loop of corner points: <c>double</c> as two thin loops,
    /// dashed and dotted on square corners side by side, the 3D styles edge by edge in their side's
    /// shade, and everything else as one stroked loop.</summary>
    private static void PaintOutlineLoop(GroupOp group, float[] edge, BorderStyle style, float width,
        uint color, float radius)
    {
        int n = edge.Length / 2;
        var middle = Inset(edge, width / 2);
        switch (style)
        {
            case BorderStyle.None:
                return;
            case BorderStyle.Double when width >= MinDoubleWidth:
                // The two lines each take a third of the width, centred at 1/6 and 5/6 of it.
                // Their radii move with them.
                StrokeLoop(group, Inset(edge, width / 6), LoopRadii(edge, radius, width / 3), color, width / 3, style, null);
                StrokeLoop(group, Inset(edge, 5 * width / 6), LoopRadii(edge, radius, -width / 3), color, width / 3, style, null);
                return;
            case BorderStyle.Dashed or BorderStyle.Dotted when radius <= 0:
            {
                bool translucent = color >> 24 != 255;
                for (int i = 0; i < n; i++)
                {
                    int next = (i + 1) % n;
                    float x0 = middle[2 * i], y0 = middle[2 * i + 1];
                    float x1 = middle[2 * next], y1 = middle[2 * next + 1];
                    // The edge is classed horizontal or vertical by its larger extent. Edges are
                    // extended by half a width so they meet at the corners.
                    if (Math.Abs(y0 - y1) < Math.Abs(x0 - x1))
                        Side(group, style, width, color, Math.Min(x0, x1) - width / 2, y0 - width / 2,
                            Math.Abs(x1 - x0) + width, width, horizontal: true);
                    else
                        Side(group, style, width, color, x0 - width / 2, Math.Min(y0, y1) - width / 2,
                            width, Math.Abs(y1 - y0) + width, horizontal: false, -1, translucent);
                }
                return;
            }
            case BorderStyle.Groove or BorderStyle.Ridge or BorderStyle.Inset or BorderStyle.Outset:
            {
                bool split = style is BorderStyle.Groove or BorderStyle.Ridge && width >= MinGrooveWidth;
                var outer = split ? Inset(edge, width / 4) : middle;
                var inner = split ? Inset(edge, 3 * width / 4) : null;
                for (int i = 0; i < n; i++)
                {
                    int next = (i + 1) % n;
                    float dx = middle[2 * next] - middle[2 * i], dy = middle[2 * next + 1] - middle[2 * i + 1];
                    // Edges run clockwise: rightward along the top, downward along the right.
                    int side = Math.Abs(dx) >= Math.Abs(dy) ? dx > 0 ? SideTop : SideBottom
                        : dy > 0 ? SideRight : SideLeft;
                    // Each edge's stroke is clipped to a wedge on the corner bisectors, so
                    // neighbouring shades meet on the diagonals.
                    var clip = Wedge(middle, i, width + radius);
                    StrokeEdge(group, outer, LoopRadii(edge, radius, split ? width / 4 : 0), i,
                        Shade3D(style, side, color), split ? width / 2 : width, clip);
                    if (inner is not null)
                        StrokeEdge(group, inner, LoopRadii(edge, radius, -width / 4), i,
                            Shade3D(style, side, color, innerHalf: true), width / 2, clip);
                }
                return;
            }
        }

        StrokeLoop(group, middle, LoopRadii(edge, radius, 0), color, width,
            style is BorderStyle.Dashed or BorderStyle.Dotted ? style : BorderStyle.Solid, null);

        // The edge from corner i to the next as an open path through its neighbouring corners; only its
        // own two corners round.
        static void StrokeEdge(GroupOp group, float[] loop, float[]? radii, int i, uint color, float width,
            float[] clip)
        {
            int count = loop.Length / 2;
            var points = new float[8];
            var corners = radii is null ? null : new float[4];
            for (int k = 0; k < 4; k++)
            {
                // The path spans the previous, own, next and following corners. Only the middle
                // two get radii, so the stroke ends straight inside the wedge.
                int at = (i + count - 1 + k) % count;
                points[2 * k] = loop[2 * at];
                points[2 * k + 1] = loop[2 * at + 1];
                if (corners is not null && k is 1 or 2) corners[k] = radii![at];
            }
            group.Ops.Add(new PathOp(new[] { points }, corners is null ? null : new[] { corners }, color)
            {
                StrokeWidth = width, Open = true, Clip = (float[])clip.Clone(),
            });
        }

        static void StrokeLoop(GroupOp group, float[] loop, float[]? radii, uint color, float width,
            BorderStyle style, float[]? clip) =>
            group.Ops.Add(new PathOp(new[] { (float[])loop.Clone() }, radii is null ? null : new[] { radii }, color)
            {
                StrokeWidth = width, Style = style, Clip = (float[]?)clip?.Clone(),
            });
    }

    /// <summary>Each corner's radius moved by <paramref name="outward"/> — grown on convex corners,
    /// shrunk on concave ones — or null for square corners.</summary>
    private static float[]? LoopRadii(float[] edge, float radius, float outward)
    {
        if (radius <= 0) return null;
        int n = edge.Length / 2;
        var radii = new float[n];
        for (int i = 0; i < n; i++)
            radii[i] = Math.Max(0f, radius + (Turn(edge, i) > 0 ? outward : -outward));
        return radii;
    }

    /// <summary>The cross product of the edges into and out of corner i: positive on a clockwise
    /// (convex) turn.</summary>
    private static float Turn(float[] loop, int i)
    {
        int n = loop.Length / 2;
        int prev = (i + n - 1) % n, next = (i + 1) % n;
        float inX = loop[2 * i] - loop[2 * prev], inY = loop[2 * i + 1] - loop[2 * prev + 1];
        float outX = loop[2 * next] - loop[2 * i], outY = loop[2 * next + 1] - loop[2 * i + 1];
        return inX * outY - inY * outX;
    }

    /// <summary>The unit vector from corner i to corner j, or zero when they coincide.</summary>
    private static (float X, float Y) Direction(float[] loop, int i, int j)
    {
        float dx = loop[2 * j] - loop[2 * i], dy = loop[2 * j + 1] - loop[2 * i + 1];
        float length = MathF.Sqrt(dx * dx + dy * dy);
        return length > 0 ? (dx / length, dy / length) : (0f, 0f);
    }

    /// <summary>The loop with every corner moved inward along its bisector by the distance.</summary>
    private static float[] Inset(float[] loop, float distance)
    {
        int n = loop.Length / 2;
        var moved = new float[loop.Length];
        for (int i = 0; i < n; i++)
        {
            var (bx, by) = Bisector(loop, i);
            moved[2 * i] = loop[2 * i] + distance * bx;
            moved[2 * i + 1] = loop[2 * i + 1] + distance * by;
        }
        return moved;
    }

    /// <summary>The inward step at corner i that moves both of its edges in by one unit, for the
    /// right-angled corners of a clockwise loop.</summary>
    private static (float X, float Y) Bisector(float[] loop, int i)
    {
        int n = loop.Length / 2;
        var (inX, inY) = Direction(loop, (i + n - 1) % n, i);
        var (outX, outY) = Direction(loop, i, (i + 1) % n);
        // For right-angled corners, the sum of the two inward normals moves both edges in by one.
        // For other angles it does not.
        return (-inY - outY, inX + outX);
    }

    /// <summary>The clip for one edge's stroke: a quadrilateral from the edge's two corners along their
    /// bisectors, each way by up to <paramref name="reach"/> and at most half a neighbouring
    /// edge.</summary>
    private static float[] Wedge(float[] loop, int i, float reach)
    {
        static float Length(float[] points, int from, int to)
        {
            float dx = points[2 * to] - points[2 * from], dy = points[2 * to + 1] - points[2 * from + 1];
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        int n = loop.Length / 2;
        int next = (i + 1) % n;
        float edge = Length(loop, i, next);
        // The reach at each end is capped at half of the shorter adjoining edge, so the wedges of
        // neighbouring edges do not cross.
        float startReach = Math.Min(reach, Math.Min(edge, Length(loop, (i + n - 1) % n, i)) / 2);
        float endReach = Math.Min(reach, Math.Min(edge, Length(loop, next, (next + 1) % n)) / 2);
        var (sx, sy) = Bisector(loop, i);
        var (ex, ey) = Bisector(loop, next);
        float x0 = loop[2 * i], y0 = loop[2 * i + 1];
        float x1 = loop[2 * next], y1 = loop[2 * next + 1];
        return
        [
            x0 - startReach * sx, y0 - startReach * sy,
            x1 - endReach * ex, y1 - endReach * ey,
            x1 + endReach * ex, y1 + endReach * ey,
            x0 + startReach * sx, y0 + startReach * sy,
        ];
    }

    /// <summary>The outer edges of the union of the rectangles, each grown by
    /// <paramref name="grow"/>, as clockwise loops of corner points.</summary>
    private static List<float[]> UnionLoops(ReadOnlySpan<(float X, float Y, float W, float H)> rects, float grow)
    {
        var xs = new List<float>(2 * rects.Length);
        var ys = new List<float>(2 * rects.Length);
        foreach (var rect in rects)
        {
            // Rectangles that shrink to nothing under a negative grow are skipped.
            if (rect.W + 2 * grow > 0 && rect.H + 2 * grow > 0)
            {
                xs.Add(rect.X - grow);
                xs.Add(rect.X + rect.W + grow);
                ys.Add(rect.Y - grow);
                ys.Add(rect.Y + rect.H + grow);
            }
        }
        var loops = new List<float[]>();
        if (xs.Count == 0) return loops;

        // A grid on every distinct edge coordinate; each cell is covered by some rectangle or not.
        Distinct(xs);
        Distinct(ys);
        int columns = xs.Count, rows = ys.Count;
        int cellsX = columns - 1, cellsY = rows - 1;
        var covered = new bool[cellsX * cellsY];
        foreach (var rect in rects)
        {
            if (!(rect.W + 2 * grow > 0 && rect.H + 2 * grow > 0)) continue;
            // Edges snap to the nearest merged coordinate, because Distinct drops values within
            // 0.01 of each other.
            int left = Nearest(xs, rect.X - grow), right = Nearest(xs, rect.X + rect.W + grow);
            int top = Nearest(ys, rect.Y - grow), bottom = Nearest(ys, rect.Y + rect.H + grow);
            for (int row = top; row < bottom; row++)
                for (int col = left; col < right; col++)
                    covered[row * cellsX + col] = true;
        }

        // Each grid point holds the boundary edges that start there, clockwise round the covered cells:
        // 1 rightward, 2 downward, 4 leftward, 8 upward.
        var starts = new byte[columns * rows];
        for (int row = 0; row < cellsY; row++)
        {
            for (int col = 0; col < cellsX; col++)
            {
                if (!covered[row * cellsX + col]) continue;
                // A boundary edge is kept only where a covered cell meets an uncovered one or the
                // grid's border. The edge is stored at its starting corner, so traversal goes
                // clockwise.
                if (row == 0 || !covered[(row - 1) * cellsX + col]) starts[row * columns + col] |= 1;
                if (col == cellsX - 1 || !covered[row * cellsX + col + 1]) starts[row * columns + col + 1] |= 2;
                if (row == cellsY - 1 || !covered[(row + 1) * cellsX + col]) starts[(row + 1) * columns + col + 1] |= 4;
                if (col == 0 || !covered[row * cellsX + col - 1]) starts[(row + 1) * columns + col] |= 8;
            }
        }

        var corners = new List<float>();
        var directions = new List<int>();
        var points = new List<int>();
        for (int first = 0; first < starts.Length; first++)
        {
            while (starts[first] != 0)
            {
                points.Clear();
                directions.Clear();
                int at = first;
                int dir = BitOperations.TrailingZeroCount((int)starts[first]);
                while (true)
                {
                    points.Add(at);
                    directions.Add(dir);
                    starts[at] &= (byte)~(1 << dir);
                    at += dir switch { 0 => 1, 1 => columns, 2 => -1, _ => -columns };
                    if (at == first) break;
                    // Prefer a right turn, then straight on, then a left turn.
                    int nextDir = -1;
                    // A right turn is tried first, which keeps two rectangles that touch only at a
                    // corner as separate loops.
                    foreach (int turn in new[] { 1, 0, 3 })
                    {
                        if ((starts[at] & (1 << ((dir + turn) & 3))) != 0)
                        {
                            nextDir = (dir + turn) & 3;
                            break;
                        }
                    }
                    // If there is no outgoing edge, the walk stops early and the partial path is
                    // still used.
                    if (nextDir < 0) break;
                    dir = nextDir;
                }

                // Only the points where the direction changes are corners.
                corners.Clear();
                for (int k = 0; k < points.Count; k++)
                {
                    if (directions[k] != directions[(k + points.Count - 1) % points.Count])
                    {
                        corners.Add(xs[points[k] % columns]);
                        corners.Add(ys[points[k] / columns]);
                    }
                }
                // A loop needs at least four corners, which is eight coordinates.
                if (corners.Count >= 8) loops.Add(corners.ToArray());
            }
        }
        return loops;

        static void Distinct(List<float> values)
        {
            values.Sort();
            int kept = 0;
            for (int k = 0; k < values.Count; k++)
                if (kept == 0 || values[k] - values[kept - 1] > 0.01f) values[kept++] = values[k];
            values.RemoveRange(kept, values.Count - kept);
        }

        static int Nearest(List<float> values, float value)
        {
            int at = values.BinarySearch(value);
            if (at >= 0) return at;
            at = ~at;
            // A value missing from the list takes the closer of its two neighbours.
            if (at == values.Count || at > 0 && value - values[at - 1] < values[at] - value) at--;
            return at;
        }
    }

    /// <summary>How many bands a blur is drawn in: none without a blur, else about one per band width
    /// across the blur's two sides, within <see cref="MinBands"/> and <see cref="MaxBands"/>.</summary>
    private static int BlurBands(float blur) =>
        blur <= 0 ? 0 : Math.Clamp((int)MathF.Ceiling(2 * blur / BandPixel), MinBands, MaxBands);

    /// <summary>How much of a Gaussian-blurred edge covers a point at this distance outside it.</summary>
    private static float EdgeCoverage(float distance, float sigma) =>
        0.5f * Erfc(distance / (sigma * MathF.Sqrt(2f)));

    private static uint CoveredAlpha(uint alpha, float cover) =>
        (uint)Math.Clamp(MathF.Round(alpha * cover), 0f, 255f);

    /// <summary>
    /// The outer box shadows, last listed first, outside the border box. A blurred shadow paints as
    /// bands of falling coverage into a mask filled with the shadow's colour.
    /// </summary>
    public static void PaintShadows(GroupOp group, ComputedStyle s, float x, float y, float w, float h,
        CornerRadii? radii = null)
    {
        var shadows = s.BoxShadows;
        if (shadows is null || w <= 0 || h <= 0) return;
        var parent = group;
        group = new GroupOp { Ink = true };
        parent.Ops.Add(group);
        for (int i = shadows.Length - 1; i >= 0; i--)
        {
            var shadow = shadows[i];
            if (shadow.Inset) continue;
            uint color = shadow.Color ?? s.Color;
            uint alpha = color >> 24;
            if (alpha == 0) continue;
            float blur = Math.Min(shadow.Blur, MaxBlur);
            float spread = Math.Clamp(shadow.Spread, -MaxSpread, MaxSpread);
            int bands = Math.Max(1, BlurBands(blur));
            float sigma = blur / 2;
            var target = group;
            if (bands > 1)
            {
                // The layer's mask fill is always opaque, because each band's coverage already
                // carries the shadow's alpha.
                target = new LayerOp { MaskFill = 0xFF000000u | color };
                group.Ops.Add(target);
            }

            for (int band = 0; band < bands; band++)
            {
                float grow, cover;
                if (bands == 1)
                {
                    grow = spread;
                    cover = 1;
                }
                else
                {
                    // The bands run from spread + blur outward, band 0, down to spread − blur
                    // inward, each 2·blur/bands wide. For example, a blur of 6 with 16 bands gives
                    // bands 0.75 wide.
                    grow = spread + blur - 2 * blur * band / bands;
                    float middle = grow - blur / bands;
                    // Each band takes the Gaussian coverage at its midpoint measured from the
                    // spread edge, so the coverage is about 0.5 at the unblurred shadow edge.
                    cover = EdgeCoverage(middle - spread, sigma);
                }
                float sx = x + shadow.X - grow, sy = y + shadow.Y - grow;
                float sw = w + 2 * grow, sh = h + 2 * grow;
                if (sw <= 0 || sh <= 0) continue;
                uint covered = CoveredAlpha(alpha, cover);
                if (covered == 0) continue;
                // A single band draws directly in the colour flattened on white. With several
                // bands, grey levels carry the coverage into a luminance mask, and the shadow
                // colour fills that mask.
                uint fill = bands == 1
                    ? CssColor.FlattenOnWhite((covered << 24) | (color & 0xFFFFFFu))
                    : 0xFF000000u | (covered << 16) | (covered << 8) | covered;
                if (radii is { } r)
                    target.Ops.Add(new RoundRectOp(sx, sy, sw, sh, r.Outset(grow), fill).WithHole(x, y, w, h, r));
                else
                    PaintOutside(target, sx, sy, sw, sh, x, y, w, h, fill);
            }
            // A mask layer whose bands all had no area or no coverage is dropped. It is always the
            // last op added to the group.
            if (!ReferenceEquals(target, group) && target.Ops.Count == 0) group.Ops.RemoveAt(group.Ops.Count - 1);
        }
        // The ink group added at the start is removed when no shadow painted into it.
        if (group.Ops.Count == 0) parent.Ops.RemoveAt(parent.Ops.Count - 1);
    }

    /// <summary>The inset box shadows, last listed first, clipped to the padding box.</summary>
    public static void PaintInsetShadows(GroupOp group, ComputedStyle s, float x, float y, float w, float h,
        CornerRadii? radii)
    {
        var shadows = s.BoxShadows;
        if (shadows is null) return;
        float left = s.BorderLeft, top = s.BorderTop, right = s.BorderRight, bottom = s.BorderBottom;
        float px = x + left, py = y + top, pw = w - left - right, ph = h - top - bottom;
        if (pw <= 0 || ph <= 0) return;
        var paddingRadii = InnerRadii(radii, left, top, right, bottom);
        ClipOp? clip = null;
        for (int i = shadows.Length - 1; i >= 0; i--)
        {
            var shadow = shadows[i];
            if (!shadow.Inset) continue;
            uint color = shadow.Color ?? s.Color;
            if (color >> 24 == 0) continue;
            clip ??= new ClipOp(px, py, pw, ph, paddingRadii);
            PaintInsetShadow(clip, shadow, color, px, py, pw, ph, paddingRadii);
        }
        if (clip is not null) group.Ops.Add(clip);
    }

    /// <summary>One inset shadow: a frame around the moved padding box, its hole shrunk by the spread,
    /// and for a blur rings of falling coverage toward the middle.</summary>
    private static void PaintInsetShadow(ClipOp clip, BoxShadow sh, uint color, float px, float py,
        float pw, float ph, CornerRadii? padR)
    {
        uint alpha = color >> 24;
        float blur = Math.Min(sh.Blur, MaxBlur);
        float spread = Math.Clamp(sh.Spread, -MaxSpread, MaxSpread);
        // A frame wide enough to cover the padding box however far the shadow moves.
        float reach = Math.Abs(sh.X) + Math.Abs(sh.Y) + blur + Math.Abs(spread) + 2;
        float fx = px - reach, fy = py - reach, fw = pw + 2 * reach, fh = ph + 2 * reach;
        int bands = BlurBands(blur);
        float sigma = blur / 2;

        // Without a blur, the hole is the moved padding box shrunk by the spread. With a blur, the
        // frame ends where the outermost band begins.
        var hole = Hole(bands == 0 ? spread : BandInset(bands));
        var frame = new RoundRectOp(fx, fy, fw, fh, default, color);
        if (hole.W > 0 && hole.H > 0) frame.WithHole(hole.X, hole.Y, hole.W, hole.H, hole.Radii);
        clip.Ops.Add(frame);

        for (int k = 0; k < bands; k++)
        {
            var outer = Hole(BandInset(k + 1));
            if (outer.W <= 0 || outer.H <= 0) continue;
            // The band's midpoint, measured inward from the padding edge. Coverage falls with
            // distance past the spread.
            float middle = BandInset(k) - blur / bands;
            uint fill = (CoveredAlpha(alpha, EdgeCoverage(middle - spread, sigma)) << 24) | (color & 0xFFFFFFu);
            if (fill >> 24 == 0) continue;
            var ring = new RoundRectOp(outer.X, outer.Y, outer.W, outer.H, outer.Radii, fill);
            var inner = Hole(BandInset(k));
            if (inner.W > 0 && inner.H > 0) ring.WithHole(inner.X, inner.Y, inner.W, inner.H, inner.Radii);
            clip.Ops.Add(ring);
        }

        // The moved padding box, inset by the given distance.
        (float X, float Y, float W, float H, CornerRadii Radii) Hole(float inset) =>
            (px + sh.X + inset, py + sh.Y + inset, Math.Max(0f, pw - 2 * inset), Math.Max(0f, ph - 2 * inset),
                padR is { } r ? r.Outset(-inset) : default);

        // How far inside the padding box the edge of band <paramref name="band"/> lies.
        float BandInset(int band) => spread + blur - 2 * blur * band / bands;
    }

    /// <summary>Fills the shadow rectangle except where the box covers it, as up to four
    /// rectangles.</summary>
    private static void PaintOutside(GroupOp group, float sx, float sy, float sw, float sh,
        float x, float y, float w, float h, uint color)
    {
        float shadowRight = sx + sw, shadowBottom = sy + sh;
        float right = x + w, bottom = y + h;
        if (x >= shadowRight || right <= sx || y >= shadowBottom || bottom <= sy)
        {
            group.Ops.Add(new RectOp(sx, sy, sw, sh, color));
            return;
        }

        if (y > sy) group.Ops.Add(new RectOp(sx, sy, sw, y - sy, color));
        if (shadowBottom > bottom) group.Ops.Add(new RectOp(sx, bottom, sw, shadowBottom - bottom, color));
        float bandTop = Math.Max(sy, y), bandBottom = Math.Min(shadowBottom, bottom);
        if (bandBottom > bandTop)
        {
            if (x > sx) group.Ops.Add(new RectOp(sx, bandTop, x - sx, bandBottom - bandTop, color));
            if (shadowRight > right)
                group.Ops.Add(new RectOp(right, bandTop, shadowRight - right, bandBottom - bandTop, color));
        }
    }

    /// <summary>The complementary error function, by a polynomial approximation.</summary>
    private static float Erfc(float z)
    {
        float t = 1f / (1f + 0.3275911f * MathF.Abs(z));
        float tail = t * (0.2548296f + t * (-0.28449672f + t * (1.4214138f + t * (-1.4531521f + t * 1.0614054f))))
            * MathF.Exp(-z * z);
        // The approximation holds for z ≥ 0, and negative z uses erfc(−z) = 2 − erfc(z).
        return z >= 0 ? tail : 2f - tail;
    }

    private static readonly BackgroundBox[] BorderBoxOnly = [BackgroundBox.BorderBox];

    /// <summary>A background layer's source: a decoded image, an SVG, or neither for a gradient, with
    /// its size in points.</summary>
    private struct LayerSource
    {
        public PdfImage? Image;
        public SvgImage? Svg;
        public float Width;
        public float Height;
        public bool HasRatio;

        public readonly bool IsGradient => Image is null && Svg is null;

        public static bool TryLoad(BackgroundImage layer, ImageLoader? images, bool asStored, out LayerSource source)
        {
            source = default;
            if (layer.Url is null) return layer.Gradient is not null;
            source.Image = images?.Load(layer.Url, asStored);
            if (source.Image is { } image)
            {
                if (image.Width <= 0 || image.Height <= 0) return false;
                source.Width = image.Width * CssPixel;
                source.Height = image.Height * CssPixel;
                source.HasRatio = true;
                return true;
            }
            source.Svg = images?.LoadSvg(layer.Url);
            return source.Svg is not null;
        }

        /// <summary>Sizes an SVG source against the area; false when it has no size.</summary>
        public bool SizeSvg(float areaW, float areaH)
        {
            (Width, Height, HasRatio, _) = SvgSize(Svg!, areaW, areaH);
            return Width > 0 && Height > 0;
        }
    }

    /// <summary>Paints the parts of one border image.</summary>
    private readonly struct BorderImageParts
    {
        private readonly GroupOp _group;
        private readonly BackgroundImage _source;
        private readonly PdfImage? _image;
        private readonly SvgImage? _svg;
        private readonly PdfImage?[]? _cuts;
        private readonly float _imageWidth;
        private readonly float _imageHeight;
        private readonly uint _backdrop;

        public BorderImageParts(GroupOp group, BackgroundImage source, PdfImage? image, SvgImage? svg,
            PdfImage?[]? cuts, float imageWidth, float imageHeight, uint backdrop)
        {
            _group = group;
            _source = source;
            _image = image;
            _svg = svg;
            _cuts = cuts;
            _imageWidth = imageWidth;
            _imageHeight = imageHeight;
            _backdrop = backdrop;
        }

        /// <summary>Paints part <paramref name="k"/>: the source slice (sx, sy, sw, sh) into the area
        /// (dx, dy, dw, dh) as tiles of tw × th, laid out by the repeat keywords.</summary>
        public void Paint(int k, float sx, float sy, float sw, float sh, float dx, float dy, float dw, float dh,
            float tw, float th, BorderImageRepeat repeatX, BorderImageRepeat repeatY)
        {
            if (!(sw > 0) || !(sh > 0) || !(dw > 0) || !(dh > 0) || !(tw > 0) || !(th > 0)) return;
            var cut = _cuts?[k];
            // When cuts exist, a null cut means that slice could not be made, so the part is
            // skipped rather than drawn from the whole image.
            if (_cuts is not null && cut is null) return;
            if (Axis(dx, dw, tw, repeatX) is not { } across || Axis(dy, dh, th, repeatY) is not { } down) return;

            float scaleX = across.Tile / sw, scaleY = down.Tile / sh;
            // The whole source, scaled so the slice fills one tile and moved so the slice starts at the
            // tile's corner.
            var whole = (X: -sx * scaleX, Y: -sy * scaleY, W: _imageWidth * scaleX, H: _imageHeight * scaleY);
            var gradient = _source.Gradient?.Resolve(_imageWidth, _imageHeight, _backdrop);
            if (gradient is not null)
                gradient.Transform = gradient.Transform.Then(Matrix.Scale(scaleX, scaleY))
                    .Then(Matrix.Translate(whole.X, whole.Y));

            var op = new BackgroundOp
            {
                ClipX = dx, ClipY = dy, ClipW = dw, ClipH = dh,
                TileX = across.Start, TileY = down.Start, TileW = across.Tile, TileH = down.Tile,
                StepX = across.Step, StepY = down.Step,
                RepeatX = across.IsRepeat, RepeatY = down.IsRepeat,
                Image = cut ?? _image, Svg = _svg, Gradient = gradient,
                Inner = cut is null ? whole : null,
            };
            if (op.PaintsAnything()) _group.Ops.Add(op);
        }
    }

    /// <summary>One side of a border: its width, style and colour.</summary>
    private readonly record struct BorderSide(float Width, BorderStyle Style, uint Color)
    {
        public bool Shows => Width > 0 && Style != BorderStyle.None && CssColor.IsVisible(Color);
        public bool IsDoubled => Style == BorderStyle.Double && Width >= MinDoubleWidth;
        public bool IsDashedOrDotted => Style is BorderStyle.Dashed or BorderStyle.Dotted;
    }

    /// <summary>The four sides of a border, top, right, bottom, left.</summary>
    private readonly struct BorderSides
    {
        public readonly BorderSide Top;
        public readonly BorderSide Right;
        public readonly BorderSide Bottom;
        public readonly BorderSide Left;

        public BorderSides(ComputedStyle s)
        {
            Top = new BorderSide(s.BorderTop, s.BorderTopStyle, s.BorderTopColor ?? s.Color);
            Right = new BorderSide(s.BorderRight, s.BorderRightStyle, s.BorderRightColor ?? s.Color);
            Bottom = new BorderSide(s.BorderBottom, s.BorderBottomStyle, s.BorderBottomColor ?? s.Color);
            Left = new BorderSide(s.BorderLeft, s.BorderLeftStyle, s.BorderLeftColor ?? s.Color);
        }

        public BorderSides(BorderSide all)
        {
            Top = Right = Bottom = Left = all;
        }

        public BorderSide this[int side] => side switch
        {
            SideTop => Top,
            SideRight => Right,
            SideBottom => Bottom,
            _ => Left,
        };

        public int ShownCount => (Top.Shows ? 1 : 0) + (Right.Shows ? 1 : 0) + (Bottom.Shows ? 1 : 0) + (Left.Shows ? 1 : 0);
    }

    /// <summary>The border box split on its corner diagonals into one trapezoid per side.</summary>
    private readonly struct MitreCorners
    {
        private readonly float _x0;
        private readonly float _y0;
        private readonly float _x1;
        private readonly float _y1;
        private readonly (float X, float Y) _topLeft;
        private readonly (float X, float Y) _topRight;
        private readonly (float X, float Y) _bottomRight;
        private readonly (float X, float Y) _bottomLeft;

        public MitreCorners(float x, float y, float w, float h, float top, float right, float bottom, float left)
        {
            _x0 = x;
            _y0 = y;
            _x1 = x + w;
            _y1 = y + h;
            float reach = Math.Min(w, h) / 2;
            _topLeft = Corner(_x0, _y0, left, top);
            _topRight = Corner(_x1, _y0, right, top);
            _bottomRight = Corner(_x1, _y1, right, bottom);
            _bottomLeft = Corner(_x0, _y1, left, bottom);

            // The point the corner's diagonal runs to: in along the two border widths, stretched to
            // reach at least half the box's smaller side.
            (float X, float Y) Corner(float cx, float cy, float dx, float dy)
            {
                // The corner's diagonal point is pushed in to at least half the box's smaller
                // side, so the side trapezoids cover the whole box. A width of 0 is floored at
                // 0.01 to avoid dividing by zero.
                float stretch = Math.Max(reach / Math.Max(Math.Max(dx, dy), 0.01f), 1f);
                // Each coordinate moves toward the box centre.
                return (cx + Math.Sign(x + w / 2 - cx) * dx * stretch, cy + Math.Sign(y + h / 2 - cy) * dy * stretch);
            }
        }

        /// <summary>The trapezoid of one side, by side index.</summary>
        public float[] SidePolygon(int side) => side switch
        {
            SideTop => [_x0, _y0, _x1, _y0, _topRight.X, _topRight.Y, _topLeft.X, _topLeft.Y],
            SideRight => [_x1, _y0, _x1, _y1, _bottomRight.X, _bottomRight.Y, _topRight.X, _topRight.Y],
            SideBottom => [_x1, _y1, _x0, _y1, _bottomLeft.X, _bottomLeft.Y, _bottomRight.X, _bottomRight.Y],
            _ => [_x0, _y1, _x0, _y0, _topLeft.X, _topLeft.Y, _bottomLeft.X, _bottomLeft.Y],
        };
    }
}
