/*
 * Holds the bookkeeping types the layout engine uses for page geometry, pending positioned
 * elements and table layout. CbFrame gathers (element, x, y) entries one per element, and InlineCb
 * and CellModel each carry a frame of their own. EdgeWinner settles one collapsed border edge as
 * candidate styles are offered to it in turn. CellModel, RowModel and CellGrid make up the
 * TableModel, which lets a cell be found by grid position. The remaining records carry break,
 * split-row and column results between layout steps.
 */
using PdfPecker.Html;
using PdfPecker.Css;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    private sealed partial record BoxSource;

    /// <summary>
    /// Groups a BoxSource-keyed map by each key's El, so lookups for one element need not scan the
    /// whole map.
    /// </summary>
    private sealed class KnownByElement
    {
        /// <summary>
        /// Records the source map's size when this object is built; later changes to that map are
        /// not reflected here or in Lists.
        /// </summary>
        public readonly int Count;
        public readonly Dictionary<Element, List<KeyValuePair<BoxSource, Captured>>> Lists = [];

        public KnownByElement(Dictionary<BoxSource, Captured> known)
        {
            Count = known.Count;
            foreach (var kv in known)
            {
                // The first pair seen for an element creates its list, and pairs keep the
                // dictionary's enumeration order within each list.
                if (!Lists.TryGetValue(kv.Key.El, out var list))
                {
                    Lists[kv.Key.El] = list = [];
                }

                list.Add(kv);
            }
        }
    }

    // X[0]/W[0] hold the default page;
    // X[1]/W[1] odd pages, X[2]/W[2] even ones
    private sealed class PageBox
    {
        public readonly float[] X = new float[3];
        public readonly float[] W = new float[3];
        public readonly float[] BX = new float[3];
        public readonly float[] BW = new float[3];
        public readonly float[] AW = new float[3];

        /// <summary>
        /// Page numbers of zero or below use the default slot 0, odd pages use slot 1 and even
        /// pages slot 2; for example, page 3 gives 1, page 4 gives 2 and page 0 gives 0.
        /// </summary>
        public static int Kind(int page) => page <= 0 ? 0 : (page & 1) == 1 ? 1 : 2;

        // whether either sheet's margin box differs from the default's
        public bool Varies => X[0] != X[1] || X[0] != X[2] || W[0] != W[1] || W[0] != W[2];

        /// <summary>
        /// Two pages match when they fall in the same slot, or when their slots agree on X, W, BX
        /// and BW; AW is not compared. Pages 1 and 3 both map to slot 1, so no arrays are read.
        /// </summary>
        public bool Same(int a, int b)
        {
            var (ka, kb) = (Kind(a), Kind(b));
            return ka == kb || (X[ka] == X[kb] && W[ka] == W[kb]
                && BX[ka] == BX[kb] && BW[ka] == BW[kb]);
        }
    }

    private sealed class CbFrame
    {
        /// <summary>
        /// Shared empty list handed out by Pending when nothing was added, so reading Pending
        /// allocates nothing; callers must not add to it, since every frame returns this same
        /// instance.
        /// </summary>
        private static readonly List<(Element El, float X, float Y)> None = [];
        private List<(Element El, float X, float Y)>? _pending;
        public List<(Element El, float X, float Y)> Pending => _pending ?? None;
        public bool Transformed;
        public bool Boundary;
        private Dictionary<Element, int>? _index;

        /// <summary>
        /// Clears both the list and the index, so the next Add starts a fresh list; if nothing was
        /// added since the last take, this returns null.
        /// </summary>
        public List<(Element El, float X, float Y)> TakePending()
        {
            var taken = _pending;
            _pending = null;
            _index = null;
            return taken!;
        }

        // one entry per element, a later add overriding the earlier one
        // but kept in its earliest position
        public void Add(Element e, float x, float y)
        {
            _pending ??= [];
            // Uses the index once it exists, otherwise a linear scan; the object cast makes the
            // scan compare references rather than any overloaded equality.
            var at = _index != null ? _index.GetValueOrDefault(e, -1)
                : _pending.FindIndex(p => (object)p.El == e);
            if (at >= 0)
            {
                _pending[at] = (e, x, y);
                return;
            }

            _pending.Add((e, x, y));
            if (_index != null)
            {
                _index[e] = _pending.Count - 1;
            }
            else if (_pending.Count > 16)
            {
                _index = new(ReferenceEqualityComparer.Instance);
                for (var i = 0; i < _pending.Count; i++)
                {
                    _index[_pending[i].El] = i;
                }
            }
        }
    }

    private sealed class InlineCb
    {
        public required Element Element;
        public readonly CbFrame Frame = new();
        public bool Placed;
        public float FirstBaseline;
        public float LastBaseline;
        public float FirstLeft;
        public float FirstRight;
        public float Top;
        public float LastLeft;
        public float LastRight;
        public float Bottom;
    }

    // an edge's current winner, or `hidden`, which leaves nothing to paint
    /// <summary>Origins of a collapsed edge's winning border beyond the ranks ResolveEdge offers
    /// (table 0, row group 1, row 2, cell 3): a column group's edge, which ranks below them all.</summary>
    private static class EdgeOrigin
    {
        public const int ColGroup = -1;
    }

    /// <summary>
    /// A struct whose state builds up across Offer calls, so it must be offered to through a
    /// variable or field, because offers made to a copy are lost.
    /// </summary>
    private struct EdgeWinner
    {
        public ComputedStyle? Style;
        public int Side;
        private float _width;
        public int Origin;
        public bool Self;
        public bool Hidden;

        public void Offer(ComputedStyle? s, int side, int origin,
            bool self = false)
        {
            // Null styles are ignored, and once the edge is hidden every later offer is ignored as
            // well.
            if (s == null || Hidden)
            {
                return;
            }

            if (LayoutEngine.IsHidden(s, side))
            {
                // `hidden` beats every width rule per property, so one that
                // arrives later must not resurrect the side
                Hidden = true;
                Style = null;
                Self = false;
                return;
            }

            // While no style has won, the first visible offer takes the edge without a comparison;
            // after that, Beats decides whether the newcomer replaces the current winner.
            var w = LayoutEngine.BorderWidth(s, side);
            if (Style != null && !LayoutEngine.Beats(s, side, w, origin,
                Style, Side, _width, Origin))
            {
                return;
            }

            Style = s;
            Side = side;
            _width = w;
            Origin = origin;
            Self = self;
        }

        /// <summary>
        /// Reads 0 when nothing won, which includes a hidden edge, because hiding clears Style.
        /// </summary>
        public readonly float Width => Style != null ? _width : 0f;
    }

    private sealed class EarlierBorders(float left, float right, float bottom)
    {
        public readonly float Left = left;
        public readonly float Right = right;
        public readonly float Bottom = bottom;
        public readonly List<(int Col, int Span, float W)> Tops = [];
    }

    private sealed class CellModel
    {
        public Element Td = null!;
        public int Row;
        public int Col;
        public int ColSpan = 1;
        public int RowSpan = 1;
        public float Min;
        public float Max;
        /// <summary>
        /// Both start at -1, a value distinct from any zero width.
        /// </summary>
        public float FixedWidth = -1f;
        public float PercentWidth = -1f;
        public int SelfSides;
        public int ForeignSides;
        public float CollapsedT, CollapsedB, CollapsedL, CollapsedR;
        public float Top;
        public float NeededH;
        public float ContentH;
        public int OpsStart;
        public int OpsEnd;
        public GroupOp? Group;
        public float X;
        public float W;
        public CbFrame Frame = null!;
    }

    // one entry per grid position, so the table answers cell(r, c)
    // without a scan over all cells
    private sealed class CellGrid
    {
        // giant `colspan`/`rowspan` values overflow the array size; such
        // grids fall back to sparse storage
        private const int MaxDenseCells = 1_048_576;
        /// <summary>
        /// Exactly one of these two stores is non-null, chosen once in the constructor.
        /// </summary>
        private readonly CellModel?[]? _dense;
        private readonly Dictionary<long, CellModel>? _sparse;
        private readonly int _cols;

        public CellGrid(int rows, int cols)
        {
            _cols = cols;
            // The product is taken as a long so huge spans cannot overflow int before the test;
            // 1000 by 1000 gives 1,000,000 cells and stays dense, while 2000 by 1000 goes sparse.
            if ((long)rows * cols <= MaxDenseCells)
            {
                _dense = new CellModel?[rows * cols];
            }
            else
            {
                _sparse = [];
            }
        }

        /// <summary>
        /// Positions are row-major at r * _cols + c, and neither r nor c is range-checked here.
        /// </summary>
        public CellModel? this[int r, int c]
        {
            get
            {
                if (_dense != null)
                {
                    return _dense[r * _cols + c];
                }

                // A position with no cell yields null, just as an empty dense slot does.
                return _sparse!.GetValueOrDefault((long)r * _cols + c);
            }
            set
            {
                if (_dense != null)
                {
                    _dense[r * _cols + c] = value;
                    return;
                }

                var key = (long)r * _cols + c;
                if (value != null)
                {
                    _sparse![key] = value;
                }
                else
                {
                    // Assigning null removes the key, so the sparse map only holds occupied
                    // positions.
                    _sparse!.Remove(key);
                }
            }
        }
    }

    private sealed class RowModel
    {
        public Element Tr = null!;
        public Element? Group;
        public readonly List<CellModel> Cells = [];
        public readonly List<CellModel> Ending = [];
    }

    private sealed class TableModel
    {
        public readonly List<Element> Captions = [];
        public int ColCount;
        public readonly List<RowModel> Rows = [];
        public int HeadCount;
        public int FootCount;
        public float FootReserve;
        public float[] ColMin = [];
        public float[] ColMax = [];
        public float[] ColFixed = [];
        public float[] ColPct = [];
        public float[] ColSpecFixed = [];
        public float[] ColSpecPct = [];
        public bool MayMoveTable;
        public float? TableMove;
        public bool Rtl;
        public uint[]? ColBackground;
        public uint[]? ColGroupBackground;
        public float[]? RowExtra;
        public bool DefiniteHeight;
        public ComputedStyle? TableStyle;
        /// <summary>
        /// A 0 by 0 placeholder backed by an empty dense array, so reading any cell throws until a
        /// sized grid is assigned.
        /// </summary>
        public CellGrid Grid = new(0, 0);
        public readonly List<TableBreak> Breaks = [];
        public int WholeTableSides;
    }

    private readonly record struct TableBreak(float BodyEnd, float End, float EdgeHalf,
        bool Footer, float PageTop, float Resume);

    private readonly record struct SplitRowRoom(int FirstPage, float Head, float Foot);

    // column origins and widths
    private sealed record class TableColumns(float[] ColX, float[] Widths);
}
