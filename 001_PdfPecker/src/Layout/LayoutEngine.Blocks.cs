/*
 * Lays out block-level boxes by appending draw operations to the shared _ops list. LayoutBlockBox
 * is the entry point. It saves per-box state, calls LayoutTable or LayoutBlockBoxCore, and may
 * truncate the box's operations and lay it again from the next page when an avoid-break box
 * crosses a page. LayoutBlockBoxCore resolves margins, borders, padding and width, then adds a
 * GroupOp before any content so painting into it puts borders and backgrounds under the children.
 * It then lays replaced content or children, settles the used height, and records _lastBox* fields
 * that callers such as LayoutLegend read straight after the call. Values handed down through
 * _childPageBox and _childProbe are read and cleared by the core, so they must be set just before
 * it runs.
 */
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

/// <summary>
/// Turns a styled DOM into positioned draw operations.
/// </summary>
internal sealed partial class LayoutEngine
{
  /// <summary>
  /// Lays out one block-level box. A box that avoids breaking inside and would cross a page is laid
  /// again at the top of the next page when that can help.
  /// </summary>
  private float LayoutBlockBox(Element e, float x, float y, float availW, bool shrinkToFit)
  {
    // Checked on every box so a cancelled layout stops before more operations are added.
    Cancellation.ThrowIfCancellationRequested();
    CheckPageLimit(y);
    int turn = OrthogonalTurn(e);
    // A nonzero turn hands the whole box to LayoutOrthogonal, skipping the retry and edge logic
    // below and leaving _avoidDepth untouched.
    if (turn != 0) return LayoutOrthogonal(e, x, y, availW, turn);

    ComputedStyle s = e.Style;
    bool isTable = s.Display == Display.Table;
    // Index of the first operation this box adds; every Truncate(start, ...) below removes exactly
    // this box's output.
    int start = _ops.Count;
    ListMarker? marker = _marker;
    int listIndex = _currentListIndex;
    KeepProbe? probe = _childProbe;
    float lastContentBottom = _lastContentBottom;
    // NaN is a sentinel: if nothing inside the box sets it, the check near the end fills it in.
    _lastContentBottom = float.NaN;
    PageBox? pageBox = _childPageBox;
    // A table receives the page box as an argument, so the field is cleared to keep it from being
    // consumed by a nested core layout.
    if (isTable) _childPageBox = null;

    // && binds tighter than ||, so column break avoidance only counts inside a ColumnGrid.
    bool avoidInside = s.AvoidBreakInside || s.ScaleToFit || s.AvoidColumnBreakInside && _grid is ColumnGrid;
    // Read before the increment below: outside columns a retry is always allowed, inside columns
    // only while fewer than eight avoid boxes are nested.
    bool mayRetry = _avoidDepth < 8 || _grid is not ColumnGrid;
    if (avoidInside) _avoidDepth++;

    bool keepEdges = !isTable && _paginate && _grid is not ColumnGrid && KeepsEdgesWithContent(e);
    // An edge probe is only started by the outermost probing box, when probes are on, the box is
    // not avoid-inside, layout may be repeated, it is not at a page top and it probes its top
    // edge.
    KeepProbe? edgeProbe = !keepEdges || probe != null || _edgeProbesOff != 0 || avoidInside || !MayLayOutAgain || AtPageTop(y) || !ProbesTopEdge(e)
      ? null
      : new KeepProbe(start, PageOf(y)) { Edge = true };
    // Handed to LayoutBlockBoxCore, which takes it and resets _childProbe to null.
    if (edgeProbe != null) _childProbe = edgeProbe;

    float bottom = isTable ? LayoutTable(e, x, y, availW, pageBox) : LayoutBlockBoxCore(e, x, y, availW, shrinkToFit);
    // Inside an outer edge probe, this box's leading GroupOp is chained onto that probe; the type
    // check covers output that does not start with a group.
    if (probe != null && probe.Edge && start < _ops.Count && _ops[start] is GroupOp group)
      (probe.Chained ??= new()).Add(group);

    // A box that already starts at a page top gains nothing by moving, so only boxes starting
    // lower are retried.
    if (avoidInside && mayRetry && CrossesPage(y, bottom) && !AtPageTop(y))
    {
      float nextHeight = _grid.Height(PageOf(y) + 1);
      // For example, a box laid 300 high with a next page 700 high fits there.
      bool fitsNext = bottom - y <= nextHeight;
      var trial = new AvoidTrial(e, _grid, x, y, availW, nextHeight);
      // Failed attempts are only consulted for boxes too tall for the next page, so the same
      // hopeless trial is not relaid repeatedly.
      bool failedBefore = !fitsNext && _failedAvoidTrials != null && _failedAvoidTrials.Contains(trial);
      bool inColumns = _grid is ColumnGrid;
      // Boxes that fit the next page are always retried; taller ones only while nesting depth is
      // at most 6.
      if (!failedBefore && MayLayOutAgain && (fitsNext || _avoidDepth <= 6))
      {
        float origY = y, origX = x, origW = availW;
        int origPage = PageOf(y);
        Truncate(start, false);
        // The marker is restored so the relaid item emits it again.
        _marker = marker;
        float top = NextPage(y);
        if (pageBox != null)
        {
          (x, availW) = OnPage(pageBox, top);
          // The first core call cleared _childPageBox, so it is handed over again for the
          // relayout.
          if (!isTable) _childPageBox = pageBox;
        }
        y = top;
        bottom = isTable ? LayoutTable(e, x, top, availW, pageBox) : LayoutBlockBoxCore(e, x, top, availW, shrinkToFit);
        if (!CrossesPage(top, bottom))
        {
          // The box now fits, so column notes get a break on the original page; the amount is how
          // far the box's height, placed at its old y, would reach past that page's flow end.
          _columnNotes?.Break(origPage, origY, origY + (bottom - top) - FlowEnd(origPage), false);
        }
        else if (!fitsNext && inColumns)
        {
          // Moving did not help: remember the attempt and lay the box where it was.
          (_failedAvoidTrials ??= new()).Add(trial);
          Truncate(start, false);
          _marker = marker;
          availW = origW;
          x = origX;
          y = origY;
          _childPageBox = isTable ? null : pageBox;
          bottom = isTable ? LayoutTable(e, x, y, availW, pageBox) : LayoutBlockBoxCore(e, x, y, availW, shrinkToFit);
        }
      }
    }

    if (keepEdges && (probe == null || !probe.Done))
      bottom = KeepEdgesWithContent(e, ref x, ref y, ref availW, shrinkToFit, pageBox, start, marker, listIndex, edgeProbe, bottom);
    // Only boxes that ended on a single page are noted as unbreakable in columns.
    if (avoidInside && !CrossesPage(y, bottom)) _columnNotes?.Unbreakable(PageOf(y), bottom - y);
    // With no inner content bottom, a box taller than 0.01 uses its own bottom; an empty box
    // restores the value saved before it.
    if (float.IsNaN(_lastContentBottom)) _lastContentBottom = bottom - y > 0.01f ? bottom : lastContentBottom;
    // Clears any collapsed trailing margin so none propagates out of a table.
    if (isTable) _boxTrailing = default;
    if (s.Layered)
    {
      FinishLayered(e, start, availW);
      // Pulls the outer probe's scan start back to at least this box's first operation.
      if (probe != null) probe.ScanFrom = Math.Min(probe.ScanFrom, start);
    }
    // Balances the increment above; this must run on every return path after it.
    if (avoidInside) _avoidDepth--;
    return bottom;
  }

  /// <summary>Prepares the list marker of a list item, drawn once the item's first line is known.</summary>
  private void StartMarker(Element e, float cx, float contentW)
  {
    ComputedStyle s = e.Style;
    // Marker content on the element takes precedence over a list-style string.
    string? custom = e.MarkerContent ?? s.ListStyleString;
    var marker = new ListMarker
    {
      Custom = custom != null,
      Type = s.ListStyleType,
      Style = e.MarkerStyle ?? s,
      ContentX = cx,
      ContentRight = cx + contentW,
      Rtl = s.Rtl,
      Tag = Tags?.MarkerOf(e),
      Inside = s.ListStylePositionInside,
    };
    bool pictured = false;
    // Images and gradients are only used when the element has no marker content.
    if (e.MarkerContent == null)
    {
      if (s.ListStyleGradient is { } gradient)
      {
        marker.Gradient = gradient;
        // A gradient has no intrinsic size, so it gets a square default side from the marker
        // style.
        marker.ImageW = marker.ImageH = DefaultMarkerImageSide(marker.Style);
        pictured = true;
      }
      else if (s.ListStyleImage is { } imageUrl)
      {
        // When the image cannot be loaded, pictured stays false and the marker falls back to text.
        pictured = LoadMarkerImage(marker, imageUrl, s.ImageOrientationNone);
      }
    }
    if (!pictured) marker.Text = custom ?? s.ListCounterStyle?.MarkerText(_currentListIndex);
    // A marker is kept when there is something to draw, or when the list style type is not None
    // even without text.
    if (marker.Text != null || marker.Image != null || marker.Svg != null || marker.Gradient != null || s.ListStyleType != ListStyleType.None)
      _marker = marker;
  }

  /// <summary>Draws a replaced element's image or SVG inside its border and padding.</summary>
  private void DrawReplaced(Element e, PdfImage? image, SvgImage? svg, float cx, float cy, float imgW, float imgH, float left, float top, float right, float bottom)
  {
    ComputedStyle s = e.Style;
    // An svg element with no raster image is drawn directly, without the corner-radius clip used
    // below.
    if (image == null && e.Name == "svg")
    {
      AddSvgDrawing(_ops, svg, cx, cy, imgW, imgH, Tags?.Of(e));
      return;
    }
    // Outer radii come from the border-box size and are then inset by the frame to fit the content
    // edge.
    CornerRadii? radii = BoxPainter.InnerRadii(BoxPainter.Radii(s, imgW + left + right, imgH + top + bottom), left, top, right, bottom);
    // An image and an SVG are each drawn when present, so both may appear.
    if (image != null) AddImage(s, image, _images.DensityOf(e), cx, cy, imgW, imgH, radii, Tags?.Of(e));
    if (svg != null) AddSvgImage(_ops, s, svg, cx, cy, imgW, imgH, radii, Tags?.Of(e));
  }

  private float LayoutBlockBoxCore(Element e, float x, float y, float availW, bool shrinkToFit)
  {
    _boxLayouts++;
    // Both handed-down values are taken and cleared so nested boxes do not inherit them.
    PageBox? pageBox = _childPageBox;
    _childPageBox = null;
    KeepProbe? probe = _childProbe;
    _childProbe = null;
    ComputedStyle s = e.Style;
    if (e.Id != null) SetAnchor(e.Id, y);
    if (e.Name == "a" && e.GetAttribute("name") is { } anchorName) SetAnchor(anchorName, y);

    // Every percentage padding, vertical ones included, resolves against the available width, as
    // in CSS.
    float ml = s.MarginLeft.Resolve(availW, 0f);
    float mr = s.MarginRight.Resolve(availW, 0f);
    float borderL = s.BorderLeft;
    float borderR = s.BorderRight;
    float borderT = s.BorderTop;
    float borderB = s.BorderBottom;
    float padL = s.PaddingLeft.Resolve(availW, 0f);
    float padR = s.PaddingRight.Resolve(availW, 0f);
    float padT = s.PaddingTop.Resolve(availW, 0f);
    float padB = s.PaddingBottom.Resolve(availW, 0f);
    float frame = borderL + borderR + padL + padR;
    float frameV = borderT + borderB + padT + padB;
    NoteCbKind(y);
    float? cbH = HeightBasis(e);
    bool widthSet = _widthOverride.TryGetValue(e, out float overrideW);
    bool heightSet = _heightOverride.TryGetValue(e, out float overrideH);
    bool isPicture = e.IsPicture;
    bool isSvg = e.Name == "svg";
    bool replaced = isPicture || isSvg;
    float imgW = 0f;
    float imgH = 0f;
    PdfImage? image = null;
    SvgImage? svg = null;
    float contentW;
    float excess = 0f;

    if (replaced)
    {
      // Width left for the replaced content: the override minus the frame, or the available width
      // minus margins and frame.
      float fitW = widthSet ? overrideW - frame : availW - ml - mr - frame;
      if (isPicture) image = ImageSize(e, fitW, out imgW, out imgH, out svg, availW);
      else svg = SvgSize(e, fitW, out imgW, out imgH, availW);
      // Excess only applies without an override and widens the group's Reach.
      excess = widthSet ? 0f : _replacedExcess;
      if (widthSet && imgW > 0f && Math.Abs(fitW - imgW) > 0.01f)
      {
        // The height scales with the width when it is auto or an unresolved percentage; 200x100
        // fitted to 300 becomes 300x150.
        if (s.Height.IsAuto || s.Height.IsPercent && !cbH.HasValue) imgH *= Math.Max(0f, fitW) / imgW;
        imgW = Math.Max(0f, fitW);
      }
      if (heightSet)
      {
        float sizing = s.BorderBox ? frameV : 0f;
        // The override is a border-box height, so 120 with frameV 20 leaves 100; max and min
        // subtract the frame only under border-box sizing.
        imgH = overrideH - frameV;
        if (HeightOf(s.MaxHeight, cbH) is float maxH) imgH = Math.Min(imgH, maxH - sizing);
        if (MinHeightOf(s, cbH) is float minH) imgH = Math.Max(imgH, minH - sizing);
        imgH = Math.Max(0f, imgH);
      }
      contentW = imgW;
    }
    else if (widthSet)
    {
      contentW = overrideW - frame;
    }
    else
    {
      contentW = FlowContentWidth(e, availW, ml, mr, frame, frameV, shrinkToFit, cbH);
    }
    // Oversized frames or overrides can make the width negative, so it is floored at 0.
    if (contentW < 0f) contentW = 0f;

    float boxW = contentW + frame;
    // The sized flag tells UsedMarginLeft that the width is definite, so an RTL parent does not
    // push the box right.
    ml = UsedMarginLeft(e, availW, boxW, ml, mr, shrinkToFit || widthSet || s.WidthKeyword != SizeKeyword.None);
    float left = x + ml;
    int groupAt = _ops.Count;
    var group = new GroupOp { Reach = left + boxW + excess };
    _ops.Add(group);

    CbFrame? cbFrame = null;
    bool transformed = s.Transform != null || s.Perspective.HasValue || s.Filters != null;
    // Positioned or transformed boxes open a frame that collects absolute descendants; they are
    // laid out once this box's size is known.
    if (s.Positioned || transformed)
    {
      cbFrame = new CbFrame { Transformed = transformed };
      _frames.Add(cbFrame);
    }

    bool ownContext = shrinkToFit || widthSet || heightSet || s.Floated || s.OutOfFlow || s.FormattingRoot || s.IsFlex || s.IsGrid || s.IsMultiColumn
      || s.Display is Display.TableCell or Display.TableCaption
      || e.Name == "fieldset"
      || e.Parent?.Style is { } parentStyle && (parentStyle.IsFlex || parentStyle.IsGrid);
    // Page geometry is only tracked when it actually varies from page to page.
    PageBox? pages = pageBox != null && FollowsPages(e, shrinkToFit, widthSet || heightSet || isPicture || isSvg, ownContext) ? PageGeometry(e, pageBox) : null;
    if (pages != null && !pages.Varies) pages = null;

    float cx = left + borderL + padL;
    float cy = y + borderT + padT;
    Element? legend = e.Name == "fieldset" && !replaced ? RenderedLegend(e) : null;
    (float, float, float, float)? legendGap = null;
    float legendOutset = 0f;
    float legendExtra = 0f;
    if (legend != null)
    {
      float legendBottom = LayoutLegend(legend, cx, y, contentW, borderT, out var gap, out legendOutset);
      legendGap = gap;
      // Content starts below the legend; the extra height is counted into frameV so height
      // arithmetic treats it as frame.
      cy = y + legendBottom + padT;
      legendExtra = legendBottom - borderT;
      frameV += legendExtra;
    }
    // Under content-box sizing, only the legend's extra height is taken off specified heights.
    float sizingV = s.BorderBox ? frameV : legendExtra;

    if (s.Display == Display.ListItem
        && (s.ListStyleType != ListStyleType.None || e.MarkerContent != null || s.ListStyleImage != null || s.ListStyleGradient != null))
      StartMarker(e, cx, contentW);

    Collapsed trailing = default;
    CbHeights? childCb = null;
    float contentBottom;
    if (replaced)
    {
      if (_paginate)
      {
        // A replaced box cannot split, so FitOnPage may move it down and the content top is
        // recomputed.
        float fitted = FitOnPage(y, imgH + borderT + borderB + padT + padB);
        if (fitted != y)
        {
          y = fitted;
          cy = y + borderT + padT;
        }
      }
      if (s.Visible && (image != null || svg != null))
        DrawReplaced(e, image, svg, cx, cy, imgW, imgH, borderL + padL, borderT + padT, borderR + padR, borderB + padB);
      contentBottom = cy + imgH;
      if (_paginate) _lastContentBottom = contentBottom;
    }
    else if (e.Name == "hr")
    {
      // An hr lays no content; an explicit height may still apply below.
      contentBottom = cy;
    }
    else
    {
      float? fixedH = null;
      if (heightSet) fixedH = Math.Max(0f, overrideH - frameV);
      else if (ClampedHeight(s, cbH) is float clamped) fixedH = Math.Max(0f, clamped - sizingV);
      float minH = MinHeightOf(s, cbH) is float min ? Math.Max(0f, min - sizingV) : 0f;
      float? ratioH = RatioHeight(s, contentW, frame, frameV, heightSet, cbH);
      // A ratio-derived height raises the minimum, capped by the max content height.
      if (ratioH is float ratio) minH = Math.Max(minH, Math.Min(ratio, MaxContentHeight(s, sizingV, cbH)));

      bool inFlow = !shrinkToFit && !widthSet && !heightSet;
      _absorbTop = inFlow && FirstBlockChild(e) != null;
      FloatContext? context = ownContext ? EnterFormattingContext() : null;
      _pageBox = pages;
      _flowProbe = probe;
      CbHeights? outerCb = _cbHeight;
      float? ratioMin = ratioH.HasValue ? minH : null;
      // An override height listed as indefinite leaves children with no height basis for
      // percentages.
      _cbHeight = heightSet && _indefiniteOverride is { Count: > 0 } indefinite && indefinite.Contains(e)
        ? null
        : ChildHeights(e, heightSet, fixedH, ratioMin, frameV);
      childCb = _cbHeight;
      // The legend is flagged Detached during content layout so RenderedLegend skips it; finally
      // clears the flag even if layout throws.
      if (legend != null) legend.Detached = true;
      _flowTrailing = default;
      try
      {
        contentBottom = s.ScaleToFit && FitHeight(e, fixedH, MaxContentHeight(s, sizingV, cbH)) is float scaledH
          ? LayoutScaledToFit(e, cx, cy, contentW, fixedH, minH, scaledH)
          : LayoutContent(e, cx, cy, contentW, fixedH, minH);
      }
      finally
      {
        if (legend != null) legend.Detached = false;
      }
      _cbHeight = outerCb;
      _pageBox = null;

      bool collapseBottom = inFlow && CollapsesBottom(e) && !s.IsFlex && !s.IsGrid;
      // Skipped when the margin collapses out of the box, and for flex, grid, multicolumn and
      // scale-to-fit content.
      if (!collapseBottom && _paginate && _flowTrailing.Value > 0f && !s.IsFlex && !s.IsGrid && !s.IsMultiColumn && !s.ScaleToFit)
      {
        // A trailing margin that ran onto the next page ends the box at that page's start.
        int page = PageOf(contentBottom - _flowTrailing.Value);
        // For example, with contentBottom 1010 and trailing 20, if 990 lies on page 1 and 1009.5
        // on page 2, the box ends at page 2's flow start.
        if (PageOf(contentBottom - 0.5f) > page) contentBottom = FlowStart(page + 1);
      }
      if (context != null) contentBottom = LeaveFormattingContext(context, contentBottom);
      _absorbTop = false;
      if (collapseBottom)
      {
        trailing = _flowTrailing;
        // The collapsed margin is taken off this box and handed to the parent through
        // _boxTrailing.
        contentBottom -= trailing.Value;
      }
    }

    // Only the box owning the marker emits it, matched by style identity; the baseline is ascent
    // times text size below the content top.
    if (_marker != null && ReferenceEquals(_marker.Style, s)) EmitMarker(cy + s.Font.Ascent * s.TextSize, cy);

    bool contained = HasSizeContainment(s) && !replaced;
    // Height priority: size containment, override, specified height, multiline rows, then aspect
    // ratio; the max cap comes next and the min last, so min wins.
    float contentH = contained && s.ContainerType == ContainerType.Size ? 0f : contentBottom - cy;
    if (heightSet && !replaced) contentH = Math.Max(0f, overrideH - frameV);
    else if (!replaced && HeightOf(s.Height, cbH) is float height) contentH = Math.Max(0f, height - sizingV);
    else if (e.Control is { Multiline: true } multiline) contentH = multiline.Rows * s.LineHeight;
    if (!replaced && RatioHeight(s, contentW, frame, frameV, heightSet, cbH) is float ratioHeight && (contentH < ratioHeight || s.IsFlex))
      contentH = ratioHeight;
    if (!replaced && !heightSet) contentH = Math.Min(contentH, MaxContentHeight(s, sizingV, cbH));
    if (MinHeightOf(s, cbH) is float minHeight && contentH < minHeight - sizingV) contentH = minHeight - sizingV;
    // The container size is recorded only on real layout, not while measuring.
    if (contained && !_measuring)
    {
      e.ContainerWidth = contentW;
      e.ContainerHeight = contentH;
    }

    float bottom = cy + contentH + padB + borderB;
    // During a split row, a box whose height exceeds its content is bounded by the room past the
    // split.
    if (_splitRow.HasValue && contentH > contentBottom - cy + 0.01f) bottom = PastSplitRowRoom(y, bottom);
    // The legend outset moves the painted border down to the legend's middle.
    float paintTop = y + legendOutset;
    if (pages != null && !SameOnPages(pages, y, bottom))
      PaintOnPages(group, s, pages, paintTop, bottom, 15, false, legendGap);
    else
      BoxPainter.Paint(group, s, left, paintTop, boxW, bottom - paintTop, _images, availW, 15, false, null, legendGap);
    // Clipping to text starts at the first content operation after the group.
    if (BoxPainter.ClipsToText(s)) this.ClipBackgroundToText(group, groupAt + 1);
    if (e.Control is { } control) FinishControl(e, control, groupAt + 1, left, y, boxW, bottom - y, contentBottom - cy, contentH);
    if (ReferenceEquals(e, CanvasRoot)) CanvasRootBox = (left, y, boxW, bottom - y);
    if (s.IsFlex) NoteFlexStaticArea(e, contentW, contentH);
    if (cbFrame != null)
    {
      _frames.Remove(cbFrame);
      // Absolute children are laid inside the padding box, the border box minus its borders.
      LayoutAbsolutes(cbFrame, left + borderL, y + borderT, boxW - borderL - borderR, bottom - y - borderT - borderB);
    }
    // A clip is only added when the box produced content operations.
    if ((s.ClipsX || s.ClipsY) && !replaced && _ops.Count > groupAt + 1) WrapClip(groupAt + 1, s, left, y, boxW, bottom - y);

    // Callers read these right after the call; LayoutLegend uses _lastBoxX and _lastBoxW.
    _lastBoxRight = left + boxW;
    _lastBoxX = left;
    _lastBoxTop = y;
    _lastBoxW = boxW;
    _lastBoxH = bottom - y;
    _lastBoxContentH = contentH;
    _lastBoxFrameV = frameV;
    _lastBoxChildCb = childCb;

    // A link area covers the whole border box.
    if (e.Name == "a" && e.GetAttribute("href") is { Length: > 0 } href)
      _ops.Add(new LinkOp(left, y, boxW, bottom - y, href) { Link = Tags?.ElementOf(e) });
    else if (e.ContentsHref != null)
      _ops.Add(new LinkOp(left, y, boxW, bottom - y, e.ContentsHref));

    if (Headings != null)
    {
      // A bookmark level overrides the heading tag's level; headings are skipped during finished
      // probes and grid-row probing.
      int level = s.BookmarkLevel ?? HeadingLevel(e.Name);
      if (level > 0 && (probe == null || !probe.Done) && !_probingGridRow) RecordHeading(e, level, y, groupAt);
    }
    if (e.LayoutKey != null) SetAnchor(e.LayoutKey, ContentTop(y, groupAt));
    _boxTrailing = trailing;
    return bottom;
  }

  /// <summary>The fieldset's first in-flow legend, which is drawn over its top border.</summary>
  private static Element? RenderedLegend(Element fieldset)
  {
    // Returns the first direct legend child that is not detached, hidden, floated or out of flow.
    foreach (Node child in fieldset.Children)
    {
      if (child is Element { Name: "legend", Detached: false } legend
          && legend.Style is { } style && style.Display != Display.None && !style.Floated && !style.OutOfFlow)
        return legend;
    }
    return null;
  }

  /// <summary>
  /// Lays out a fieldset's legend across its top border and returns the height the top border
  /// area then takes; <paramref name="gap"/> is the part of the border the legend interrupts.
  /// </summary>
  private float LayoutLegend(Element legend, float x, float y, float w, float bt, out (float, float, float, float) gap, out float outset)
  {
    ComputedStyle s = legend.Style;
    int start = _ops.Count;
    // Laid out shrink-to-fit so its width follows its content.
    float bottom = LayoutBlockBox(legend, x, y, w, true);
    float laidX = _lastBoxX;
    float legendW = _lastBoxW;
    float legendH = bottom - y;
    float placedX = laidX;
    // With an auto margin, the placement from LayoutBlockBox stands; otherwise text-align decides.
    if (!s.MarginLeft.IsAuto && !s.MarginRight.IsAuto)
    {
      placedX = ComputedStyle.Resolve(s.TextAlign, s.Rtl) switch
      {
        TextAlign.Right => x + w - legendW - s.MarginRight.Resolve(w, 0f),
        TextAlign.Center => x + (w - legendW) / 2f,
        _ => x + s.MarginLeft.Resolve(w, 0f),
      };
    }
    // Centres a legend shorter than the border on it: border 10 and legend 4 give a shift of 3.
    float shift = Math.Max(0f, (bt - legendH) / 2f);
    if (placedX != laidX || shift > 0f)
    {
      for (int i = start; i < _ops.Count; i++) _ops[i].Offset(placedX - laidX, shift);
    }
    gap = (placedX, y, legendW, Math.Max(legendH, bt));
    // A legend taller than the border pushes the painted border down: legend 20 over border 4
    // gives 8.
    outset = Math.Max(0f, (legendH - bt) / 2f);
    // With border 4, legend 20, shift 0 and no bottom margin, the top border area takes 20.
    return Math.Max(bt, shift + legendH + s.MarginBottom.Resolve(w, 0f));
  }

  /// <summary>The content width of a box in normal flow, clamped by its minimum and maximum width.</summary>
  private float FlowContentWidth(Element e, float availW, float ml, float mr, float frame, float frameV, bool shrinkToFit, float? cbH)
  {
    ComputedStyle s = e.Style;
    float w;
    if (!s.Width.IsAuto)
    {
      w = s.Width.Resolve(availW, 0f);
      // A border-box width includes the frame, so the frame is taken off.
      if (s.BorderBox) w -= frame;
    }
    else if (s.WidthKeyword != SizeKeyword.None)
    {
      (float minContent, float maxContent) = Intrinsic(e);
      // fit-content clamps the available width between the intrinsic sizes: min 50, max 300 and
      // room 200 give 200.
      float keywordW = s.WidthKeyword switch
      {
        SizeKeyword.MinContent => minContent,
        SizeKeyword.MaxContent => maxContent,
        _ => Math.Max(minContent, Math.Min(maxContent, availW - ml - mr)),
      };
      w = keywordW - frame;
    }
    else if (s.AspectRatio > 0f && ClampedHeight(s, cbH) is float h)
    {
      // The width is derived from a definite height through the aspect ratio and floored at
      // min-content unless it clips horizontally.
      w = RatioWidth(s, h, frame, frameV);
      if (s.MinWidth.IsAuto && !s.ClipsX)
      {
        (float minContent, _) = Intrinsic(e);
        w = Math.Max(w, minContent - frame);
      }
    }
    else
    {
      w = availW - ml - mr - frame;
      if (shrinkToFit)
      {
        (float minContent, float maxContent) = Intrinsic(e);
        // Shrink-to-fit takes at least min-content and at most max-content: room 500, min 40 and
        // max 120 give 120 with no frame.
        w = Math.Min(Math.Max(w, minContent - frame), maxContent - frame);
      }
      if (s.AspectRatio > 0f)
      {
        (float lowest, float highest) = TransferredWidthLimits(s, frame, frameV, cbH);
        // Ratio limits transferred from the height bounds also clamp a filled width.
        w = Math.Max(Math.Min(w, highest), lowest);
      }
    }
    if (!s.MaxWidth.IsAuto)
    {
      float maxW = s.MaxWidth.Resolve(availW, 0f) - (s.BorderBox ? frame : 0f);
      if (w > maxW) w = maxW;
    }
    if (!s.MinWidth.IsAuto)
    {
      float minW = s.MinWidth.Resolve(availW, 0f) - (s.BorderBox ? frame : 0f);
      // Min width applies after max width, so it wins when they conflict.
      if (w < minW) w = minW;
    }
    return w;
  }

  /// <summary>The used left margin, resolving auto margins and right-to-left placement.</summary>
  private static float UsedMarginLeft(Element e, float availW, float used, float ml, float mr, bool sized = false)
  {
    ComputedStyle s = e.Style;
    ComputedStyle? parent = e.Parent?.Style;
    // An atomic inline in normal flow keeps its margin; alignment is left to the line.
    if (s.IsAtomicInline && !s.Floated && !s.OutOfFlow && (parent == null || !parent.IsFlex && !parent.IsGrid)) return ml;
    // With both margins auto the box is centred: 500 available and 300 used give 100.
    if (s.MarginLeft.IsAuto && s.MarginRight.IsAuto) return Math.Max(0f, (availW - used) / 2f);
    if (s.MarginLeft.IsAuto) return Math.Max(0f, availW - used - mr);
    // A box without a definite width in an RTL parent is pushed against the right edge.
    if (!sized && !s.Floated && !s.OutOfFlow && parent != null && parent.Rtl) return Math.Max(0f, availW - used - mr);
    if (!s.Floated && !s.OutOfFlow) ml += LegacyBlockShift(e, availW - used - ml - mr);
    return ml;
  }

  /// <summary>How far the parent's legacy block alignment moves a box in the free space beside it.</summary>
  private static float LegacyBlockShift(Element e, float free)
  {
    if (free > 0f && e.Parent?.Style?.BlockAlign is TextAlign align)
    {
      // With 100 of free space, center shifts 50 and right shifts 100.
      return align switch
      {
        TextAlign.Right => free,
        TextAlign.Center => free / 2f,
        _ => 0f,
      };
    }
    return 0f;
  }

  /// <summary>Wraps the operations from <paramref name="start"/> on in a clip to the box's padding area.</summary>
  private void WrapClip(int start, ComputedStyle s, float x, float y, float w, float h)
  {
    float bl = s.BorderLeft;
    float bt = s.BorderTop;
    float br = s.BorderRight;
    float bb = s.BorderBottom;
    float clipX = x + bl;
    float clipY = y + bt;
    float clipW = Math.Max(0f, w - bl - br);
    float clipH = Math.Max(0f, h - bt - bb);
    // Rounded corners clip only when both axes clip.
    CornerRadii? radii = s.ClipsX && s.ClipsY ? BoxPainter.InnerRadii(BoxPainter.Radii(s, w, h), bl, bt, br, bb) : null;
    if (!s.ClipsX)
    {
      // An axis that does not clip is widened by MaxColumnsWidth on each side, so only the other
      // axis cuts.
      clipX -= MaxColumnsWidth;
      clipW += 2 * MaxColumnsWidth;
    }
    if (!s.ClipsY)
    {
      clipY -= MaxColumnsWidth;
      clipH += 2 * MaxColumnsWidth;
    }
    var clip = new ClipOp(clipX, clipY, clipW, clipH, radii) { OfViewport = IsViewportOverflow(s) };
    // The box's operations move into the clip, are truncated from the list and replaced by it, and
    // floats recorded from start are folded.
    for (int i = start; i < _ops.Count; i++) clip.Ops.Add(_ops[i]);
    Truncate(start, true);
    _ops.Add(clip);
    _floats.Fold(start);
  }

  /// <summary>Whether the style's overflow applies to the viewport: the root's, or the body's when the root's is visible.</summary>
  private bool IsViewportOverflow(ComputedStyle s)
  {
    Element? root = CanvasRoot;
    if (root == null) return false;
    if (ReferenceEquals(s, root.Style)) return true;
    // The body's overflow counts only when the root clips neither axis.
    if (root.Style.ClipsX || root.Style.ClipsY) return false;
    return ReferenceEquals(root.Children.OfType<Element>().FirstOrDefault(c => c.Name == "body")?.Style, s);
  }
}
