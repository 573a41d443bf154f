namespace PdfPecker.Layout;

using System.Text;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Text;

sealed partial class LayoutEngine
{
    int _edgeDepth;

    const int MaxEdgeNesting = 4;

    // Pulling a block down off the top of the page (to keep it whole) relays it from the new top at most this many
    // times over, so a forced break cannot turn one pull into an open-ended sequence.
    const int MaxTopMoveNesting = 2;

    // Incremented around probes whose output is thrown away, so their disabled progress counter measures (and changes)
    // nothing. It is state on the engine, like _edgeDepth, because the probes' layouts call back into block layout
    // through places no parameter reaches.
    int _edgeProbesOff;

    // The relayouts a grid column peeks with - a block probed on its own - get this far.
    const int MaxBalancedNesting = 2;

    // Above MaxBalancedNesting, the rebalancing peeks of a content-sized grid column (one whose track is fr and no more,
    // so its width - and its text's wrap - cannot depend on its height) reuse an identical peek's relayout instead of
    // replaying it. A peek changes neither the ops nor the handles, so the memo is sound.
    const int MaxBalancePasses = 24;
    const long MaxBalanceLayouts = 200_000;

    // A split is refused, and the bottom pushed down, when a for-kept element's content would need more pages than this.
    const int MaxSplitFragments = 4096;

    // The thinnest a column is drawn at, so a content-sized break cannot split a column into slivers too narrow to print in.
    const float MinColumnWidth = 0.75f;

    // The farthest content may sit from the page's edge and still lay out: the PDF spec's bound on the initial
    // coordinate system, 14 400 units in each direction. Input past it clamps to it, which also keeps the
    // page-count estimate below from casting a non-finite or out-of-int-range float (a normal fixed-layout slide
    // is far under this bound, and a clamped page holds its content pinned to the corner).
    const float MaxPageExtent = 72.0f * 200f;

    // A "stop" region's reading order surfaces at this far-off height, past every page any layout reaches - the
    // tag tree sorts its roots bottom-up, so the document's own content still reads first, and outlines emptied by
    // artifacting do not sort to some arbitrary page of their own.
    const float UnboundedColumn = 100_000f;

    int _columnDepth;

    ColumnNotes _columnNotes;

    /// <summary>The nodes whose subtree a flowed `page-flow` area selects, inclusive; `null` only while laying a page margin box.</summary>
    (int First, int Last)? _flowRange;

    List<FlowResume> _flowMarks;
    FlowResume? _flowResume;

    const int MaxColumns = 100;

    /// <summary>Elements indexed by their id attribute, so <see cref="TopFor"/>'s anchor jump is a lookup rather than a
    /// rescan of the whole document for every anchor on every page - otherwise O(pages x elements). Built once per layout.</summary>
    Dictionary<string, Element> _idIndex;

    // How far edge blur's curve reaches past the ink it shades: the measure every spot that bounds an element by
    // its ink - ::marker glyphs, shape outlines - pads by, so those only grow when an edge actually blurs rather
    // than on every edge-to-edge image.
    const float BlurReach = 3f;

    // Overflow a `box-shadow` run paints: one pass per blur level plus one per spread level, each a fully cloned
    // and filtered image, so this caps the cost of a stack or a large `blur-filter`. Beyond it the effect keeps
    // its strongest passes by area - footprint per pass, not an even spread of distance, or one far level beside
    // many near ones would drop the stronger middle of the run. Sixteen levels cover a blur of ~30 pixels;
    // stronger blurs show the shared-softness bands of fewer levels.
    const int MaxFiltersPerImage = 16;

    const int MaxWrappedColumnDepth = 4;

    /// <summary>The recursion guard the page-context wrap shares with <see cref="TryTablesInColumns"/> - the freshly laid
    /// box is laid out again unwrapped, so a floor or table inside it may not wrap a second time.</summary>
    int _wrappedColumnDepth;

    const long MaxShapePixels = 4_000_000;
    const int MaxShapeRows = 20_000;
    const int MaxShapeMarginPixels = 1024;
    const float Px = 0.75f;

    float _rootWidth;

    Element _footnoteArea;
    bool _deferFootnoteCalls;
    List<(string Area, float Y)> _deferredFootnoteCalls;

    const int MaxForeignObjectDepth = 4;
    int _foreignObjectDepth;

    const uint Accent = 0xFF0075FF;
    const uint DisabledAccent = 0xFFBDBDBD;

    /// <summary>Set while probing grid row tracks: each item is laid on its own, as a block rather than in its
    /// cell's index context, so the sizing pass's internal breaks must not record cuts against this context.</summary>
    bool _probingGridRow;

    /// <summary>Above this every grid re-measures from its element (the cached measurements cost more to index than to
    /// rebuild there, and a subgrid-heavy chain at depth 32+ is not the satisfiable case the cache serves).</summary>
    const int MaxSubgridDepth = 32;

    /// <summary>Text decorations' nesting cap: each element re-contributes its own inline-space
    /// shifts - one item per enclosing decoration - so a chain of nested undecorated inline elements
    /// over a decorated text (a fragment path resolving bare ancestors) grows without bound, and the
    /// fragment construction under a relayout loop with it. Real documents nest tens at most.</summary>
    internal const int MaxInlineDecoDepth = 16;

    /// <summary>Laid inline fragments one layout may emit - past it new box events stop recording. The loop with
    /// <see cref="MaxInlineDecoDepth"/> outside it still paints every glyph; the cap bounds what each relayout's
    /// fragment construction and every later pass over the list can cost when one element repeatedly breaks
    /// the same long word (an inline-block chain under `overflow-wrap: break-word`).</summary>
    internal const int MaxInlineFragments = 50_000;

    /// <summary>The decorate pass's own work bound: compose-link contributions multiply per pass - each
    /// enclosing decoration re-walks every item, and that fold itself contributes - so the fragment cap
    /// alone does not bound it.</summary>
    internal const long MaxInlinePaintWork = 100_000;
    private List<InlineFragment> _inlineFragments;
    private int _inlineFragmentCount;
    private long _inlinePaintWork;

    const float UnboundedMeasure = 50_000f;
    const int MaxRebreaks = 8;

    const float DecorationThicknessRatio = 0.055f;
    const float MinDecorationThickness = 0.5f;
    const float MinSetThickness = 0.1f;
    const float UnderlineOffsetRatio = 0.1f;
    const float LineThroughRaiseRatio = 0.3f;
    const float StyledThicknessRatio = 0.1f;
    const float Pixel = 72f / 96;
    const float WavyTopBelowBaseline = 1.4f;
    const float WavyHeightPerThickness = Pixel * 2;
    const float WavyHeightExtra = 1.05f;
    const float WavyLengthPerThickness = 4f;
    const float WavyLengthExtra = Pixel * 3;
    const int SegmentsPerWave = 8;
    const int MaxWavySegments = 4000;

    /// <summary>Dash points a single rule may emit - a hairline on a full page would otherwise enumerate millions.</summary>
    const int MaxDashes = 4000;

    const float SharpBlurLimit = Pixel / 2;

    const float MaxTextShadowBlur = 150f;

    /// <summary>Gaussian falloff reach, in blur sigmas - past it the kernel is numerically zero (e^-4.5 &lt;0.0002).</summary>
    const float ShadowReachSigmas = 3f;

    /// <summary>Canvas `shadowBlur` units per gaussian sigma.</summary>
    const float PixelsPerSigma = 3f;

    /// <summary>Raster bookkeeping: the offscreen is sized for this surface density (single density unless a layer
    /// below needs it finer).</summary>
    const float MinRasterDensity = 1f;

    const float MaxRasterDensity = 2f;

    const string Ellipsis = "…";

    private int _itemPoolUsed;

    int _inlineDepth;
    ContentSlot _textTag;

    const byte JustifyBefore = 1;
    const byte JustifyAfter = 2;
    const byte JustifyLetters = 4;

    const int ObjectReplacement = 0xFFFC;

    bool _justifySplit;

    const float JustifyTolerance = 0.001f;
    const float CssPixel = 0.75f;
    const float MiddleRaiseRatio = 0.25f;
    const float LeaderGapRatio = 0.25f;

    /// <summary>Leader pattern width below which the line cannot print.</summary>
    const float MinLeaderPattern = 0.01f;

    /// <summary>Float-rounding slack the line's end clamp tolerates.</summary>
    const float LeaderSlack = 0.001f;
    const float MaxLeaderLength = 72f * 200;

    /// <summary>Backstop over pattern narrowing's own copy budget - a rebreak widens the writing edge again, but never hits this.</summary>
    const int MaxLeaderCopies = 65536;

    /// <summary>One aligned subtree's per-line justification ratios paired with each line's inline-start indent, keyed by its
    /// root's style.</summary>
    Dictionary<ComputedStyle, (float Ratio, float Left)> _alignedSubtrees;

    const int MaxAlignedDepth = 32;
    const int MaxBreakPlans = 8;

    const float InkBandInset = 0.375f;
    const float MaxInkDilation = 9.75f;

    /// <summary>A <c>FontStyle::Italic</c> trial skews upright glyphs about their own baselines: advances (the wrap
    /// widths computed on the upright face) change not at all, and an italic's sidebearings always fit the upright box
    /// (its outline is the upright outline slanted). <c>canvas.transform(1, 0, TAN, 1, 0, 0)</c> - shear of exactly 0.2.</summary>
    const float SyntheticItalicSkew = 0.2f;

    // Score: Smith-Siegel gap penalty (slack^2 x 10000) plus LaTeX badness (100 x (slack/stretch)^3) per line;
    // a line whose slack exceeds the width is a last resort at MaxWidth. An orphan - a one-word last line that
    // fits the space the line above had but was not chosen - adds the next-widest gap's penalty, so a ragged edge
    // costs what a lengthened line would; the last line instead quadruples both shares of its cost, since its
    // edge ragged is the paragraph's own, and widening material for it past the penalty's pivot would pay to
    // shorten the rest.
    const int MaxBalancedLines = 6;
    const int MaxPrettyLines = 4;
    const int ShortLastLineDenominator = 3;
    const float OverfullScore = 1e12f;
    const float OrphanPenalty = 10000;
    const float LastLinePenaltyMultiplier = 4;

    // The widths exposed at a break candidate for the squared-slack cost - a scratch buffer rather than a fresh
    // array at every candidate (the wider the candidate set of a long line, the more calls the waterfall makes).
    const int MaxWrapBreaks = 512;

    // A word that cannot fill this fraction of the measure earns a retry: the greedy split avoided its break,
    // and a line of a short word alone signals the first choice is far from minimal raggedness.
    const float BalanceSearchFloor = 0.8f;

    // Per item: how BreakPlans chose it; the build phase re-walks, ignoring overflow, against them.
    const byte PlanGreedy = 0, PlanBreak = 1, PlanKeep = 2;

    // font-variant's small caps: lowercase bodies shrink to this share of the capital height.
    const float SmallCapsScale = 0.7f;

    const char SoftHyphen = '\u00AD';
    const char ZeroWidthSpace = '\u200B';
    const char Hyphen = '‐';
    const char EnDash = '–';
    const char EmDash = '—';

    PageGrid _grid;
    readonly ImageLoader _images;

    ListMarker _marker;
    int _currentListIndex;

    float _lastBoxRight;
    float _lastBoxX, _lastBoxTop, _lastBoxW, _lastBoxH, _lastBoxContentH, _lastBoxFrameV;

    CbHeights? _lastBoxChildCb;
    const float Eps = 0.01f;

    KeepProbe _childProbe;

    KeepProbe _flowProbe;

    int _joinDepth;

    CbHeights? _cbHeight;

    int _cbKind;

    /// <summary>Whether the current box was absorbed before its own content: its margin, border and padding are gone, so
    /// its boxes start at the outer edge it was laid to rather than the inner one, and the whole area transfers to the
    /// child it was merged with (the no-op wrap's descent). False anywhere a real box preceded the absorbed chain.</summary>
    bool _absorbTop;

    /// <summary>The trailing margin carried by an out-of-flow absorbed chain through the keep probe (positioned,
    /// floated) - the drawn box places from its own edge, so only the page that would take `cb_height` measures
    /// it. <see cref="_boxTrailing"/>'s sibling for a box the probe has already walked.</summary>
    Collapsed _flowTrailing, _boxTrailing;

    HashSet<AvoidTrial> _failedAvoidTrials;

    long _boxLayouts;
    const int CharactersPerLayout = 32;
    public const long BaseRelayouts = 250_000;
    const int RelayoutsPerElement = 64;
    int _avoidDepth;

    /// <summary>Re-layouts per keep scope, caching its last bottom. Reset by every forced break, so the cap
    /// binds only within one scope and adds nothing to layouts that publish bottoms soon after.</summary>
    const int MaxKeptWholeNesting = 8;

    /// <summary>The soft-bottom CSS table and its repeat path share one recursion guard; its cap is shared
    /// across both rather than doubled by nesting.</summary>
    const int MaxTriedInColumnsNesting = 6;

    float _replacedExcess;

    /// <summary>`QFileCreated`-style target-counter names in flow order, collected while a probe captures and folded
    /// into an enclosing existing-target capture once the probe keeps (a failed probe's labels drop with its items).</summary>
    List<string> _captureAnchors;

    /// <summary>Set only while <see cref="MeasureTrial"/> extends <see cref="_captureAnchors"/> to the whole-table
    /// box: only then do the box paths' per-cell anchor scans run (they are dead work otherwise - no target labels).</summary>
    bool _capturing;

    int _forcedBreaks;

    HashSet<Element> _indefiniteOverride;

    /// <summary>Every heading box (<see cref="HeadingLevel"/> > 0), in document order, shift-corrected (forced breaks
    /// and outline edges) after pagination - PdfGenerator fills each one's destination from <see cref="HeadingKeys"/>.</summary>
    public List<OutlineHeading> Headings;

    /// <summary>Element -> the node tag id its element's heading box destination is keyed on.</summary>
    Dictionary<Element, string> _headingKeys;

    long _depthDependentLayouts;

    const int KnownScanLimit = 16;
    Dictionary<BoxSource, Captured> _captureLog;

    bool _logItems;
    Dictionary<BoxSource, Captured> _knownBoxes;

    int _placingOnPages;

    /// <summary>Times a subtree containing known runtime boxes is re-laid to new width or strut - past this
    /// the second pass's boxes are given up (see LayOutAgain).</summary>
    const int MaxRepeatedOnPages = 2;

    long _repeatDependentLayouts;

    const int MaxPlacedOnPagesInColumns = 8;

    int _captureDepth;
    const int LazyOffsetDepth = 32;

    /// <summary>When non-null, layout keeps absolutely-positioned items in this box (the root layout's
    /// position:fixed box) instead of the containing block's.</summary>
    PageBox _pageBox;

    /// <summary>The layer target (see <see cref="_pageBox"/>) nested laid content - flex and grid boxes, which
    /// keep their targets' children rather than moving them - composes onto; below that layer's own layer, and
    /// enclosing targets past it.</summary>
    PageBox _childPageBox;

    /// <summary>The layer target inline-block content composes onto; it repeats the displayed layer rather than
    /// taking the identity (the layered root kept positioned children of atomic inlines in their anchor's layer).</summary>
    PageBox _inlinePageBox;
    bool _hasLayers;

    /// <summary>Document-order indices and root for the tree-order comparison the painting sort uses.</summary>
    Dictionary<Element, int> _treeOrder;
    Element _treeRoot;

    /// <summary>The static area of each out-of-flow child of a flex container, `[width, height, row, col]`: the
    /// container's content size and the alignment fractions along each axis, so an absolute box without offsets
    /// aligns its margin box within that area.</summary>
    Dictionary<Element, (float W, float H, float Row, float Col)> _staticAreas;

    /// <summary>Each grid container's items' grid areas, `[x, right, top, bottom]` (NaN where an edge falls back to
    /// the containing block's): its `static_position_rect` for a statically placed item, which stays in its
    /// track's span rather than the whole container's.</summary>
    Dictionary<Element, (float X, float W, float Y, float H)> _gridAreas;

    /// <summary>An inline block's padding-relative containing block, `[x, y, availW, innerH]` for `[left, bottom,
    /// right, top]`; the height is <see cref="float.NaN"/> while the block is still laying, and `NaN` for the left
    /// and availW marks the block whose edges were not computed (a state that merely registered its inline root and
    /// is re-laid before any cell of it draws).</summary>
    List<InlineCb> _inlineCbs;

    Dictionary<Element, InlineCb> _inlineCbIndex;
    const int MaxScaledNesting = 2;
    const int MaxFitLayouts = 8;

    /// <summary>Below this scale a fit is underflow rather than readable shrinking; wider content
    /// overflows the page instead of being squeezed past it (thousand-column grid stress nodes).</summary>
    const float MinFitScale = 0.05f;

    // Which model begins a positioned context: a table or a group, whose boxes are laid first in the stream, or
    // a row or a cell, which lays after them - so the corner that follows the last laid box precedes one that
    // follows a cell, while the style containing block still ranks before both.
    const int TableOrigin = 0;
    const int GroupOrigin = 1;
    const int RowOrigin = 2;
    const int CellOrigin = 3;
    // Nonzero while sizing one cell's contents, so a table nested inside the cell keeps its own intrinsic pass
    // instead of reusing this one's partly measured rows (and the cell suppresses its break-only keep probe).
    int _measuringRows;
    int _tableDepth;

    // A guard, not a policy: the number of intrinsic measurements a table crosses.
    const int MaxMeasuredTableNesting = 16;

    const float MaxColumnsWidth = 1_000_000f;

    // Layout machinery: each reentrant piece of block layout (table rows, table boxes and groups, blocks and lines, the flex and
    // grid items chained onto a line) has its own protocol shape, so its reentrancy lives in that object's depth counter and
    // re-check - the flow-level state that surrounds them (float channel, keep trial, flex/grid packet, pagination) stays here.
    KeepProbe _rowProbe;

    /// <summary>A table's `thead` while placing its body under a split, restored across each chained part so the foot
    /// stays drawn close behind it; cleared whenever a part moves the head down off its own top.</summary>
    TableModel _repeatingFoot;

    /// <summary>A body row's foot while finding its page up, and the foot's room above its content then - read by
    /// <c>KeepRowTogether</c> as a split row's foot, found already fitted against the cell.</summary>
    SplitRowRoom? _splitRow;
    int _rowAboveFoot;

    bool _measuring;
    const int MaxTurnedNesting = 8;
    bool _transposed;

    /// <summary>The control characters that open and close an element's <c>unicode-bidi</c> scope.</summary>
    static (string Open, string Close) BidiControls(ComputedStyle s) => s.UnicodeBidi switch
    {
        UnicodeBidi.Embed => (s.Rtl ? "\u202B" : "\u202A", "\u202C"),
        UnicodeBidi.Isolate => (s.Rtl ? "\u2067" : "\u2066", "\u2069"),
        UnicodeBidi.BidiOverride => (s.Rtl ? "\u202E" : "\u202D", "\u202C"),
        UnicodeBidi.IsolateOverride => (s.Rtl ? "\u2067\u202E" : "\u2066\u202D", "\u202C\u2069"),
        UnicodeBidi.Plaintext => ("\u2068", "\u2069"),
        _ => (null, null),
    };

    void AddBidiControl(CollectState st, ComputedStyle s, string controls)
    {
        var item = Rent(ItemKind.Bidi, s);
        item.Source = controls;
        item.Length = controls.Length;
        st.Items.Add(item);
    }

    /// <summary>Resolves the embedding levels of a block's items and splits text items where their level changes.</summary>
    void ResolveBidi(List<Item> items, ComputedStyle block)
    {
        // The resolver runs only when something can reorder: an RTL or plaintext block, an
        // explicit bidi control, or a character at U+0590 or above that the table flags. A pure
        // left-to-right block skips all of this.
        bool needed = block.Rtl || block.UnicodeBidi == UnicodeBidi.Plaintext;
        for (int i = 0; i < items.Count && !needed; i++)
        {
            var item = items[i];
            if (item.Kind == ItemKind.Bidi)
            {
                needed = true;
            }
            else if (item.Kind == ItemKind.Text)
            {
                for (int j = item.Start, end = item.Start + item.Length; j < end; j++)
                {
                    if (item.Source[j] >= 0x590 && UnicodeTables.NeedsBidi(item.Source[j]))
                    {
                        needed = true;
                        break;
                    }
                }
            }
        }
        if (!needed)
            return;

        // The three lists are reused scratch and are cleared before each use, so this method must
        // not run reentrantly.
        var types = _bidiTypes;
        var cps = _bidiCps;
        var itemStart = _bidiItemStart;
        types.Clear();
        cps.Clear();
        itemStart.Clear();
        foreach (var item in items)
        {
            itemStart.Add(types.Count);
            switch (item.Kind)
            {
                case ItemKind.Text:
                case ItemKind.Bidi:
                    for (int j = item.Start, end = item.Start + item.Length; j < end; j++)
                    {
                        int cp = item.Source[j];
                        // A surrogate pair takes two slots so the class and code-point lists stay
                        // index-aligned with the UTF-16 source; the second slot repeats the class
                        // and carries code point 0.
                        if (char.IsHighSurrogate(item.Source[j]) && j + 1 < end && char.IsLowSurrogate(item.Source[j + 1]))
                        {
                            cp = char.ConvertToUtf32(item.Source[j], item.Source[j + 1]);
                            var type = UnicodeTables.Bidi(cp);
                            types.Add(type);
                            cps.Add(cp);
                            types.Add(type);
                            cps.Add(0);
                            j++;
                        }
                        else
                        {
                            types.Add(UnicodeTables.Bidi(cp));
                            cps.Add(cp);
                        }
                    }
                    break;
                case ItemKind.Space:
                    types.Add(BidiClass.WS);
                    cps.Add(' ');
                    break;
                case ItemKind.Break:
                    types.Add(BidiClass.B);
                    cps.Add('\n');
                    break;
                case ItemKind.Image:
                case ItemKind.Box:
                case ItemKind.Spacer:
                    // Images, boxes and spacers resolve as neutral object-replacement characters,
                    // so they take their direction from the text around them.
                    types.Add(BidiClass.ON);
                    cps.Add(ObjectReplacement);
                    break;
                // Other items count as boundary-neutral and have no effect on the resolved levels.
                default:
                    types.Add(BidiClass.BN);
                    cps.Add(0);
                    break;
            }
        }
        // A sentinel entry, so itemStart[i + 1] gives every item its end slot, including the last
        // item.
        itemStart.Add(types.Count);

        var levels = new byte[types.Count];
        var paraLevels = new byte[types.Count];
        var classes = types.ToArray();
        int paraStart = 0;
        // The loop runs one past the end so the last paragraph, which has no separator after it,
        // is still resolved.
        for (int i = 0; i <= classes.Length; i++)
        {
            if (i < classes.Length && classes[i] != BidiClass.B)
                continue;
            int length = i - paraStart;
            int paraLevel = block.Rtl ? 1 : 0;
            if (length > 0)
            {
                var para = classes.AsSpan(paraStart, length).ToArray();
                // With plaintext, the base direction comes from the paragraph's first strong
                // character; a paragraph with none keeps the block's own direction.
                if (block.UnicodeBidi == UnicodeBidi.Plaintext && HasStrong(para))
                    paraLevel = Bidi.FirstStrongLevel(para, 0, -1);
                Bidi.ResolveLevels(para, cps.GetRange(paraStart, length).ToArray(), paraLevel).CopyTo(levels, paraStart);
            }
            // Every slot of the paragraph, including its terminating separator, records the
            // paragraph's base level; Math.Min keeps the final pass (i == classes.Length) inside
            // the array.
            for (int j = paraStart; j < Math.Min(i + 1, levels.Length); j++)
                paraLevels[j] = (byte)paraLevel;
            // The paragraph separator itself sits at the paragraph level, so it never joins an
            // embedded run.
            if (i < levels.Length)
                levels[i] = (byte)paraLevel;
            paraStart = i + 1;
        }

        var result = new List<Item>(items.Count + 4);
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            int start = itemStart[i];
            int end = itemStart[i + 1];
            // The Math.Min clamp lets an item that contributes no slots at the very end (start ==
            // count) still read the last paragraph's level.
            item.Para = paraLevels[Math.Min(start, paraLevels.Length - 1)];
            // Items with no bidi slots take the paragraph level so the line reorder treats them as
            // neutral at the base.
            if (end <= start)
            {
                item.Level = item.Para;
                result.Add(item);
                continue;
            }

            item.Level = levels[start];
            int firstChange = -1;
            if (item.Kind == ItemKind.Text)
            {
                for (int j = start + 1; j < end; j++)
                {
                    if (levels[j] != levels[start])
                    {
                        firstChange = j;
                        break;
                    }
                }
            }
            if (firstChange < 0)
            {
                result.Add(item);
                continue;
            }

            TextFont font = item.Style.Font;
            float size = item.Style.TextSize;
            float letterSpacing = item.Style.LetterSpacing;
            for (int runStart = start, runEnd; runStart < end; runStart = runEnd)
            {
                runEnd = runStart + 1;
                while (runEnd < end && levels[runEnd] == levels[runStart])
                    runEnd++;
                int offset = runStart - start;
                int length = runEnd - runStart;
                // Each slice is re-measured on its own: font units scale by size / 1000, plus
                // letter spacing for each UTF-16 unit in the slice.
                float width = font.MeasureUnits(item.Source, item.Start + offset, length) * size / 1000f + letterSpacing * length;
                var slice = item.Slice(offset, length, width);
                slice.Level = levels[runStart];
                // Only the last slice keeps the item's original break opportunity; breaking inside
                // a level change would split a word.
                if (runEnd < end)
                    slice.BreakAfter = BreakAfter.None;
                result.Add(slice);
            }
        }
        // Items are replaced in place because callers hold the list reference.
        items.Clear();
        items.AddRange(result);
    }

    /// <summary>A marker's text in visual order, laid out right to left with mirrored glyphs.</summary>
    static string VisualMarkerText(string text)
    {
        var types = new BidiClass[text.Length];
        var cps = new int[text.Length];
        // A marker is resolved as one right-to-left paragraph at base level 1.
        for (int i = 0; i < text.Length; i++)
        {
            cps[i] = text[i];
            types[i] = UnicodeTables.Bidi(text[i]);
        }
        byte[] levels = Bidi.ResolveLevels(types, cps, 1);
        // Trailing whitespace drops to the base level so it stays at the line end visually.
        Bidi.ResetWhitespace(types, levels, 1);
        var sb = new StringBuilder(text.Length);
        foreach (int index in Bidi.VisualOrder(levels))
        {
            char c = text[index];
            if ((levels[index] & 1) != 0)
            {
                int mirrored = UnicodeTables.Mirror(text[index]);
                // Mirrors beyond the BMP cannot fit in one char, so those glyphs stay unmirrored.
                if (mirrored < 0x10000)
                    c = (char)mirrored;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    static bool HasStrong(BidiClass[] types)
    {
        foreach (var type in types)
        {
            if (type is BidiClass.L or BidiClass.R or BidiClass.AL)
                return true;
        }
        return false;
    }

    /// <summary>Puts a line's items into visual order; returns whether the paragraph runs right to left.</summary>
    static bool ReorderLine(List<Item> items, ref byte[] buffer)
    {
        bool leveled = false;
        foreach (var item in items)
        {
            if (item.Level != 0 || item.Para != 0)
            {
                leveled = true;
                break;
            }
        }
        // A line with every level and paragraph level at zero is already in visual order.
        if (!leveled || items.Count == 0)
            return false;

        int paraLevel = items[0].Para;
        // Trailing whitespace and non-visual items take the paragraph level, so they collect at
        // the line's logical end and are not reordered into the middle.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var item = items[i];
            if (item.Kind is not (ItemKind.Space or ItemKind.Break or ItemKind.Anchor or ItemKind.Float or ItemKind.Absolute or ItemKind.Bidi))
                break;
            item.Level = (byte)paraLevel;
        }

        // The buffer grows to twice the needed size to cut reallocation on later, longer lines; it
        // is passed by ref so the caller keeps the larger one.
        if (buffer.Length < items.Count)
            buffer = new byte[items.Count * 2];
        for (int i = 0; i < items.Count; i++)
            buffer[i] = items[i].Level;
        int[] order = Bidi.VisualOrder(buffer.AsSpan(0, items.Count));
        // A snapshot is needed because items is overwritten while the order still indexes the
        // original positions.
        var logical = items.ToArray();
        for (int i = 0; i < order.Length; i++)
            items[i] = logical[order[i]];
        return (paraLevel & 1) != 0;
    }

    float EdgeReserve(int page)
    {
        // Column grids never reserve edge room; the reserve applies only to page flow.
        if (_edgeReserve.Count <= 0 || _grid is ColumnGrid || !_edgeReserve.TryGetValue(page, out float reserve))
            return 0f;
        return reserve;
    }

    bool KeepsEdgesWithContent(Element e)
    {
        var s = e.Style;
        bool blockLevel = s.Display is Display.Block or Display.ListItem or Display.Flex or Display.Grid;
        // Only plain in-flow blocks qualify: floats, out-of-flow and multi-column boxes, form
        // controls, replaced elements and rules lay out elsewhere or cannot be relaid this way.
        bool keeps = blockLevel && !s.Floated && !s.OutOfFlow && !s.IsMultiColumn && e.Control == null && !e.IsReplaced && e.Name != "hr";
        if (keeps)
        {
            var parent = e.Parent?.Style;
            // Flex and grid items are sized by their container, so relaying one alone would break
            // the container's layout.
            keeps = !(parent != null && (parent.IsFlex || parent.IsGrid));
        }
        // An element with a forced width or height override is left as placed, since relaying it
        // could disagree with the override.
        return keeps && !_widthOverride.ContainsKey(e) && !_heightOverride.ContainsKey(e);
    }

    static bool ProbesTopEdge(Element e)
    {
        var s = e.Style;
        // A box whose top collapses into its parent has no edge of its own to keep, unless it
        // paints something that would show there.
        return !s.IsFlex && !s.IsGrid && (!CollapsesTop(e) || PaintsBox(s));
    }

    static bool PaintsBox(ComputedStyle s)
    {
        if (!s.Visible)
            return false;
        if (CssColor.IsVisible(s.BackgroundColor) && !s.CanvasBackground)
            return true;
        if (s.BackgroundImages != null && !s.CanvasBackground)
            return true;
        return s.HasBorder || s.BorderImageSource != null || s.BoxShadows != null || s.OutlineStyle != BorderStyle.None;
    }

    /// <summary>Re-lays a block so its top edge does not stay alone at a page's foot and its bottom edge
    /// does not fall alone onto the next page.</summary>
    float KeepEdgesWithContent(Element e, ref float x, ref float y, ref float availW, bool shrinkToFit, PageBox pages, int opsStart, ListMarker marker, int listIndex, KeepProbe probe, float bottom)
    {
        // A stopped probe means the trial ran out. If nothing of the block drew on its first page,
        // it moves down whole; otherwise it is relaid where it stands with probe counting switched
        // off.
        if (probe != null && probe.Stopped)
        {
            if (!DrawsOnFirstPage(y, opsStart, probe.Chained))
            {
                MoveToNextPage(ref x, ref y, ref availW, pages);
                bottom = LayOutAgain(e, x, y, availW, shrinkToFit, pages, opsStart, marker, listIndex);
            }
            else
            {
                // The probe counter is disabled so this relayout's output neither measures nor
                // changes it; the finally block restores the counter even if layout throws.
                _edgeProbesOff++;
                try
                {
                    bottom = LayOutAgain(e, x, y, availW, shrinkToFit, pages, opsStart, marker, listIndex);
                }
                finally
                {
                    _edgeProbesOff--;
                }
            }
            return KeepBottomEdge(e, x, y, availW, shrinkToFit, pages, opsStart, marker, listIndex, bottom, out _);
        }

        bottom = KeepBottomEdge(e, x, y, availW, shrinkToFit, pages, opsStart, marker, listIndex, bottom, out bool kept);
        // A top-edge move happens only when it can help: the block is not already at a page top,
        // the nesting cap has not been reached, and the first page would hold nothing but the top
        // edge.
        if (probe != null && !kept || AtPageTop(y) || _edgeDepth >= MaxTopMoveNesting || !MayLayOutAgain
            || !LeavesOnlyTop(e, y, availW, bottom, opsStart))
            return bottom;

        MoveToNextPage(ref x, ref y, ref availW, pages);
        // The depth counter caps repeated pulls, so a forced break on the new page cannot keep
        // pushing the block down.
        _edgeDepth++;
        try
        {
            bottom = LayOutAgain(e, x, y, availW, shrinkToFit, pages, opsStart, marker, listIndex);
        }
        finally
        {
            _edgeDepth--;
        }
        // After a move the bottom edge is checked again, because the new position can strand it on
        // a different page.
        return KeepBottomEdge(e, x, y, availW, shrinkToFit, pages, opsStart, marker, listIndex, bottom, out _);
    }

    void MoveToNextPage(ref float x, ref float y, ref float availW, PageBox pages)
    {
        y = NextPage(y);
        if (pages != null)
            (x, availW) = OnPage(pages, y);
    }

    /// <summary>Whether the block's first page holds nothing of it but its top edge, everything else having gone on.</summary>
    bool LeavesOnlyTop(Element e, float y, float availW, float bottom, int opsStart)
    {
        var s = e.Style;
        int page = PageOf(y);
        if (s.IsGrid)
        {
            float bottomEdge = s.BorderBottom + s.PaddingBottom.Resolve(availW, 0f);
            // For grids, only the bottom edge (border plus padding) spills, within one page step,
            // and the whole box fits on the next page.
            return bottomEdge > Eps && PageOf(bottom - bottomEdge - 0.5f) == page && bottom > FlowEnd(page) + Eps
                && bottom - y <= _grid.Height(page + 1);
        }
        // A collapsed top with nothing drawn in its group has no lone edge to move.
        if (CollapsesTop(e) && NothingDrawn(((GroupOp)_ops[opsStart]).Ops))
            return false;

        bool later = false;
        for (int i = opsStart + 1; i < _ops.Count; i++)
        {
            int drawn = DrawnPage(_ops[i], page, null);
            // Any op drawn on the first page means real content is there, so the top is not alone.
            if (drawn == 0)
                return false;
            if (drawn > 0)
                later = true;
        }
        return later;
    }

    bool DrawsOnFirstPage(float y, int opsStart, HashSet<DrawOp> along)
    {
        int page = PageOf(y);
        for (int i = opsStart + 1; i < _ops.Count; i++)
        {
            if (DrawnPage(_ops[i], page, along) == 0)
                return true;
        }
        return false;
    }

    /// <summary>0 when the op draws on <paramref name="page"/>, 1 when only on a later page, -1 when it draws nothing placed.</summary>
    int DrawnPage(DrawOp op, int page, HashSet<DrawOp> along)
    {
        if (op is GroupOp group)
        {
            // Groups on the "along" path count as undrawn, so chained content the probe already
            // carried is skipped.
            if (along != null && along.Contains(group))
                return -1;
            int result = -1;
            // A layer of order 0.25 skips its first child op when deciding where it draws.
            int first = op is LayerOp { Order: LayerOp.FloatOrder } ? 1 : 0;
            for (int i = first; i < group.Ops.Count; i++)
            {
                int drawn = DrawnPage(group.Ops[i], page, along);
                if (drawn == 0)
                    return 0;
                result = Math.Max(result, drawn);
            }
            return result;
        }

        float? top = op switch
        {
            TextOp t => t.LineTop,
            ImageOp image => image.Y,
            SvgOp svg => svg.Y,
            RectOp rect => rect.Y,
            BorderRectOp border => border.Y,
            RoundRectOp round => round.Y,
            PathOp path => path.Y0,
            BackgroundOp background => background.ClipY,
            LineOp line => Math.Min(line.Y1, line.Y2),
            CircleOp circle => circle.Cy - circle.R,
            _ => null,
        };
        if (top == null)
            return -1;
        // An op counts as on the page where its top starts; ops without a position return -1 and
        // do not decide.
        return PageOf(top.Value) > page ? 1 : 0;
    }

    /// <summary>Re-lays a block whose bottom edge alone spilled onto the next page, reserving room so some content goes with it.</summary>
    float KeepBottomEdge(Element e, float x, float y, float availW, bool shrinkToFit, PageBox pages, int opsStart, ListMarker marker, int listIndex, float bottom, out bool kept)
    {
        kept = false;
        var s = e.Style;
        float contentBottom = _lastContentBottom;
        // The keep applies only to auto-height, non-grid blocks (row flex allowed) that have a
        // laid content bottom below their top and a visible bottom edge thicker than Eps.
        if (_edgeDepth >= MaxEdgeNesting || !MayLayOutAgain || s.IsGrid || s.IsFlex && !s.IsRow
            || !s.Height.IsAuto || float.IsNaN(contentBottom) || contentBottom <= y
            || s.BorderBottom + s.PaddingBottom.Resolve(availW, 0f) <= Eps)
            return bottom;

        // The 0.5 offset moves a bottom lying exactly on a page boundary back onto the page it
        // closes.
        int page = PageOf(contentBottom - 0.5f);
        // The method acts only when the edge spills exactly one page past the content. Pages
        // already holding a reserve, and content bottoms that failed before, are skipped so this
        // does not loop.
        if (bottom <= FlowEnd(page) + Eps || PageOf(bottom - 0.5f) > page + 1 || _edgeReserve.ContainsKey(page)
            || _stuckContentBottoms.Contains(contentBottom))
            return bottom;

        // The reserve equals the bottom edge's height. For example, content ending at 700 with the
        // box bottom at 712 reserves 12, so the relay ends content early enough for the edge to
        // follow it.
        _edgeReserve[page] = bottom - contentBottom;
        _edgeDepth++;
        float reserved;
        try
        {
            reserved = LayOutAgain(e, x, y, availW, shrinkToFit, pages, opsStart, marker, listIndex);
        }
        finally
        {
            _edgeDepth--;
            // The reserve is removed in finally so it lives only for this relayout.
            _edgeReserve.Remove(page);
        }

        // The reserve is kept when it moved content onto the next page, unless that would leave
        // the block's first page empty at a page top.
        if (PageOf(_lastContentBottom - 0.5f) > page && (!AtPageTop(y) || DrawsOnFirstPage(y, opsStart, null)))
        {
            kept = true;
            return reserved;
        }
        // A failed reserve is remembered by its content bottom and the block is relaid without it,
        // restoring the unreserved result.
        _stuckContentBottoms.Add(contentBottom);
        return LayOutAgain(e, x, y, availW, shrinkToFit, pages, opsStart, marker, listIndex);
    }

    float LayOutAgain(Element e, float x, float y, float availW, bool shrinkToFit, PageBox pages, int opsStart, ListMarker marker, int listIndex)
    {
        // Ops from the previous attempt are dropped, and list, page box and content-bottom state
        // is restored, so the relayout starts exactly as the first layout did.
        Truncate(opsStart, false);
        _marker = marker;
        _currentListIndex = listIndex;
        _childPageBox = pages;
        _lastContentBottom = float.NaN;
        return LayoutBlockBoxCore(e, x, y, availW, shrinkToFit);
    }

    /// <summary>
    /// Flow can resume only when no float reaches below y and the current frame holds nothing
    /// pending.
    /// </summary>
    bool CanResumeAt(float y) => !FloatsBelow(y) && _frames[^1].Pending.Count == 0;

    static int ColumnCountFor(ComputedStyle s, float w, float gap)
    {
        int count = s.ColumnCount;
        if (!s.ColumnWidth.IsAuto)
        {
            // A column width under one unit is raised to one so the division stays finite and
            // cannot produce an enormous count.
            float width = Math.Max(1f, s.ColumnWidth.Value);
            // Columns that fit the width, each needing its width plus one gap except the last,
            // hence (w + gap) / (width + gap). For example w = 500, gap = 20, width = 150 gives
            // floor(520 / 170) = 3. The result is clamped to 1..MaxColumns before the int cast.
            int fit = (int)Math.Clamp(Math.Floor((double)((w + gap) / (width + gap))), 1d, MaxColumns);
            // A positive column-count is a ceiling on what fits; with an auto count (zero or less)
            // the fit alone decides.
            count = count > 0 ? Math.Min(count, fit) : fit;
        }
        // Always at least one column and at most MaxColumns, even when neither count nor width is
        // given.
        return Math.Clamp(count, 1, MaxColumns);
    }
}
