namespace PdfPecker.Layout;

using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;

internal sealed partial class LayoutEngine
{
    private ref partial struct LineBreaker
    {
        // Puts as many characters of a word as fit in the room onto the line (at least
        // one when the line is still empty) and returns the rest of the word.
        private Item BreakWord(Item g, float room)
        {
            TextFont font = g.Style.Font;
            float size = g.Style.TextSize;
            float ls = g.Style.LetterSpacing;
            string text = g.Source;
            int start = g.Start;
            int n = g.Length;
            int take = 0;
            float w = 0;
            while (take < n)
            {
                float cw = CharAdvance(font, text[start + take], size, ls);
                // The small tolerance keeps float rounding from rejecting a character that fits
                // exactly.
                if (w + cw > room + 0.01f) break;
                w += cw;
                take++;
            }
            // An empty line must take at least one character even if it overflows, or a word wider
            // than the line would never be placed.
            if (take == 0 && !_hasContent) { take = 1; w = CharAdvance(font, text[start], size, ls); }
            // Nothing fits and the line already has content, so the whole word goes to the next
            // line unchanged.
            if (take == 0) return g;

            var head = g.Slice(0, take, w);
            // The head ends mid-word, so no break opportunity follows it.
            head.BreakAfter = BreakAfter.None;
            Add(head);

            // The rest's width comes by subtraction from the full untrimmed width, which avoids
            // re-measuring long tails. For example, a word 120 wide with 40 taken leaves 80.
            float restW = g.Width + g.TrimStart + g.TrimEnd - w;
            int restN = n - take;
            // Once the rest could fit on a single line, it is measured exactly, so rounding left
            // by the subtraction cannot push it over or under the available width.
            if (restW <= _availW + 0.01f)
                restW = TextWidth(font, text, start + take, restN, size, ls);
            return g.Slice(take, restN, restW);
        }
    }

    // Horizontal fit of a finished line: where its first advance goes, how much of
    // that is extra space between words, how wide its own leader is, and how much
    // every glyph gained.
    private readonly record struct LineFit(
        float Start,
        float SpaceExtra,
        float LeaderWidth,
        float CharExtra = 0);

    // Collects the horizontal gaps that glyph ink cuts into a decoration band.
    private struct GapCutter : IGlyphVisitor
    {
        public ComputedStyle Style;
        public List<(float, float)> Gaps;
        public float Size;
        public float Dilation;
        public float BandLow;
        public float BandHigh;

        public readonly void Glyph(FontProgram program, int gid, string text, int start, float x, float dy, float skew)
        {
            // Band edges are in font units relative to the baseline, so a glyph shifted by dy
            // moves the band by dy over the text size before intercepting.
            if (SkipsInk(Style, text, start)
                && GlyphInk.Intercept(program, gid, BandLow - dy / Size, BandHigh - dy / Size, skew, out float lo, out float hi))
                Gaps.Add((x + lo * Size - Dilation, x + hi * Size + Dilation));
        }

        public readonly void Glyph(StandardFont font, char c, string text, int start, float x)
        {
            if (SkipsInk(Style, text, start)
                && GlyphInk.Intercept(font, c, BandLow, BandHigh, 0f, out float lo, out float hi))
                Gaps.Add((x + lo * Size - Dilation, x + hi * Size + Dilation));
        }
    }

    // A punctuation mark hugging the inline edge of a line, and how far in that edge it is.
    private readonly record struct PunctuationTrim(int Item, int Offset, bool Start, float Amount);

    // How text inside an inline is shaped: whether spaces collapse, whether newlines
    // are kept, and whether the text may wrap.
    private readonly record struct WhiteSpaceRules(bool Collapse, bool KeepNewlines, bool Breakable)
    {
        public static WhiteSpaceRules For(WhiteSpace ws) => new(
            ws is WhiteSpace.Normal or WhiteSpace.Nowrap or WhiteSpace.PreLine or WhiteSpace.PreLineNoWrap,
            ws is WhiteSpace.PreLine or WhiteSpace.PreLineNoWrap or WhiteSpace.Pre or WhiteSpace.PreWrap or WhiteSpace.BreakSpaces,
            ws is WhiteSpace.Normal or WhiteSpace.PreWrap or WhiteSpace.PreLine or WhiteSpace.BreakSpaces);
    }

    // A single item marker. Custom is the author's own content-property glyph.
    private sealed class ListMarker
    {
        public string Text = null!;
        public bool Custom;
        public ListStyleType Type;
        public PdfImage? Image;
        public SvgImage? Svg;
        public CssGradient? Gradient;
        public float ImageW, ImageH;
        public ComputedStyle Style = null!;
        public float ContentX, ContentRight;
        public bool Rtl, Inside;
        public ContentSlot? Tag;
    }

    // An outer block edge's contribution to a collapsed margin, split by sign. Adjacent
    // margins use the maximum positive and the minimum (most negative) negative
    // contribution; the collapsed margin is their sum.
    private readonly record struct Collapsed(float Pos, float Neg)
    {
        /// <summary>
        /// Zero counts as positive, so it never lowers a negative contribution.
        /// </summary>
        public static Collapsed Of(float margin) => margin >= 0 ? new(margin, 0) : new(0, margin);
        /// <summary>
        /// For example, margins 20, 10 and -5 give Pos 20 and Neg -5, so Value is 15.
        /// </summary>
        public Collapsed With(Collapsed other) => new(Math.Max(Pos, other.Pos), Math.Min(Neg, other.Neg));
        public Collapsed With(float margin) => With(Of(margin));
        public float Value => Pos + Neg;
    }

    // What keep-with-floats needs to know about a candidate boundary: where its ops
    // start, the page it keeps to, how far it has scanned, and whether it has stopped
    // or been answered.
    private sealed class KeepProbe
    {
        public readonly int OpsStart, KeepPage;
        public int ScanFrom;
        public bool Stopped, StopsOnceAnswered, Answered, Edge;
        public HashSet<DrawOp>? Chained;
        public KeepProbe(int opsStart, int keepPage) { OpsStart = opsStart; KeepPage = keepPage; ScanFrom = opsStart; }
        /// <summary>
        /// A probe that has stopped or has been answered needs no further scanning.
        /// </summary>
        public bool Done => Stopped || Answered;
    }

    // The containing block's height: first and fallback, what odd pages show,
    // what even pages show.
    private readonly struct CbHeights
    {
        public readonly float First, Odd, Even;
        public CbHeights(float first, float odd, float even) { First = first; Odd = odd; Even = even; }
        public CbHeights(float h) : this(h, h, h) { }
        public bool Uniform => First == Odd && Odd == Even;
        // Encoding: first (0), odd (1), even (2).
        public float On(int kind) => kind == 1 ? Odd : kind == 0 ? First : Even;
    }

    // A no-advance trial: a block subtree replayed at the same spot on a given width.
    // Contents define equality.
    private readonly record struct AvoidTrial(
        Element El, PageGrid Grid, float X, float Y, float W, float NextHeight);

    // A subtree laid out awaiting an offset. Its ops are built when first read, so a
    // subtree that is never read is never built at all.
    private sealed class Captured
    {
        private System.Collections.Generic.List<DrawOp>? _ops;
        public System.Func<Captured>? Lay;
        public System.Collections.Generic.List<DrawOp> Ops
        {
            get
            {
                // The thunk is cleared before its result is read again, so the subtree is laid out
                // at most once. Its anchor ids and absolutes replace any already set.
                if (Lay is { } thunk) { var c = thunk(); Lay = null; (_ops, AnchorIds, Absolutes) = (c.Ops, c.AnchorIds, c.Absolutes); }
                // Ops is null only if neither a thunk nor a setter supplied it.
                return _ops!;
            }
            set => _ops = value;
        }
        public float PlacedX, PlacedY;
        /// <summary>
        /// NaN marks a capture with no baseline, which differs from a baseline at zero.
        /// </summary>
        public float Baseline = float.NaN;
        public Dictionary<BoxSource, Captured>? Known;
        public int ListIndexBefore, ListIndexAfter;
        public CbHeights? Cb;
        public int CbKind;
        public bool RepeatsOnPages, DependsOnRepeats;
        public ColumnNotes NotedIn;
        public int NotedForced;
        public bool DependsOnDepth;
        public List<string>? AnchorIds;
        public List<float>? AnchorYs;
        public float Width, Height;
        public bool ForcedBreaks;

        // An outer-level capture's own record, so a subtree found already computed at
        // its site can skip its re-lay.
        public BoxSource Source = null!;
        public float BoxX, BoxY, BoxW, BoxH, ContentH, FrameV;
        public CbHeights? ChildCb;
        public List<(Element El, float X, float Y)>? Absolutes;
    }

    // An outer-level capture's identity: the element and the width numbers that
    // determine its layout. Value-typed so a recomputed key matches the earlier one.
    private sealed partial record BoxSource(Element El, float OuterW, bool ShrinkToFit, float? BorderW, float? BorderH);
}
