using PdfPecker.Pdf;

namespace PdfPecker.Layout;

/// <summary>
/// A column formula redefined from <paramref name="firstPage"/>'s start: per-row heights, and a
/// page number past the computed rows falls in an aligned continuation of the last. The first
/// row is aligned with that page because the boxes that start the row - the tallest one - do too.
/// </summary>
internal sealed class ColumnGrid : PageGrid {
	public readonly PageGrid Outer;
	public readonly int FirstPage;
	public readonly float Top;
	public readonly int Columns;
	private readonly float[] _rowH;
	private readonly double[] _rowStart;
	private readonly bool _lastOverflows;
	private readonly float[] _tallestFrom;

	// Fragments Layout has not yet computed rows for report the outer grid's height: keeping that
	// tail away from PageOf stops it polluting the bisection for the fragments before it.
	public int Hidden = int.MaxValue;

	public int GivenRows => _rowH.Length;

	public ColumnGrid(PageGrid outer, int firstPage, float top, int columns, float[] rows,
			bool lastOverflows) : base(outer.SetupOf(0), false) {
		Outer = outer;
		FirstPage = firstPage;
		Top = top;
		Columns = columns;
		_rowH = rows;
		_lastOverflows = lastOverflows;
		int n = rows.Length;
		_rowStart = new double[n + 1];
		// Each row adds Columns times its height, so with 3 columns and rows of 100 and 80 the row
		// starts are 0, 300 and 540; a negative row height counts as 0.
		for (int i = 0; i < n; i++) _rowStart[i + 1] = _rowStart[i] + columns * Math.Max(0, rows[i]);
		_tallestFrom = new float[n + 1];
		// The sentinel past the last row is 0 when the last row overflows, since no row follows
		// it, and otherwise the outer grid's tallest page, which a tail past the rows can reach.
		_tallestFrom[n] = lastOverflows ? 0 : outer.MaxHeight;
		// Suffix maximum: each entry is the tallest row from that row onward, so Height stays
		// non-increasing as pages advance.
		for (int i = n - 1; i >= 0; i--) _tallestFrom[i] = Math.Max(rows[i], _tallestFrom[i + 1]);
	}

	/// <summary>
	/// The height of a fragment that may fall past the computed rows. Past them it is the outer
	/// page's, which is what Start draws it over: back/fore over their band, fixed and cover over
	/// the page it continues.
	/// </summary>
	public static float FragmentHeight(PageGrid grid, int p) =>
			grid is ColumnGrid f ? f.OwnHeight(p) : grid.Height(p);

	/// <summary>
	/// Caps the row index so that row * Columns stays below a quarter of int.MaxValue, leaving room
	/// for the additions in the doubling search without overflow.
	/// </summary>
	private int MaxRow => (int.MaxValue >> 2) / Columns;

	/// <summary>
	/// The row a fragment sits in. Within the nominal number of rows Start's bands are exact, so
	/// the bisection's estimate is too; past them the last overflow is stacked in rows again.
	/// </summary>
	public int RowOf(int k) {
		if (k <= 0) return 0;
		int r = k / Columns;
		// With an overflowing last row every later fragment stays in that row instead of moving on
		// to new rows.
		return _lastOverflows ? Math.Min(r, _rowH.Length - 1) : r;
	}

	/// <summary>
	/// The product is taken in long so that a large row times Columns cannot overflow.
	/// </summary>
	public long ColumnOf(int k) => k - (long)RowOf(k) * Columns;
	public int FirstFragmentOf(int row) => (int)Math.Min(int.MaxValue, (long)row * Columns);
	public bool IsLastRow(int row) => _lastOverflows && row >= _rowH.Length - 1;

	public float RowHeight(int row) =>
			row < _rowH.Length ? _rowH[row] : FragmentHeight(Outer, FirstPage + row);

	public float RowTop(int row) => row == 0 ? Top : Outer.Start(FirstPage + row);
	private double RowStart(int row) {
		int n = _rowH.Length;
		// Past the computed rows each further row is as tall as the outer grid's page for it,
		// scaled by Columns; for example, 2 extra outer pages of 500 with 3 columns add 3000.
		return row <= n ? _rowStart[Math.Max(0, row)]
				: _rowStart[n] + Columns * ((double)Outer.Start(FirstPage + row) - Outer.Start(FirstPage + n));
	}

	/// <summary>The height of the band the fragment is laid out in.</summary>
	public float OwnHeight(int k) => Math.Max(0, RowHeight(RowOf(k)));
	public override float Start(int page) {
		int row = RowOf(page);
		// A fragment's linear start is its row's start plus the fragments before it in that row
		// times their band height; with 3 columns and rows of 100, fragment 4 starts at 300 + 1 *
		// 100 = 400.
		return (float)(RowStart(row) + (page - (double)row * Columns) * OwnHeight(page));
	}

	public override float Height(int page) {
		int row = RowOf(page);
		return row < _rowH.Length ? _tallestFrom[row] : _tallestFrom[_rowH.Length];
	}

	/// <summary>
	/// The tallest fragment in a fragment's row. Content that extends past its own fragment's band
	/// (over nested grids, which clip to the fragment tightly, it is the band itself)
	/// reaches that high.
	/// </summary>
	public float TallestFrom(int page) {
		int row = RowOf(page);
		return row >= _rowH.Length && Outer is ColumnGrid o ? o.TallestFrom(FirstPage + row) : Height(page);
	}

	public override float MaxHeight => _tallestFrom[0];
	public override float MinHeight => Outer.MinHeight;

	public override int PageOf(float y) {
		double p = PageOf((double)y);
		// Clamps to half of the int range so that callers adding a page offset cannot overflow.
		return p >= int.MaxValue / 2 ? int.MaxValue / 2 : p <= int.MinValue / 2 ? int.MinValue / 2 : (int)p;
	}

	public override double PageOf(double y) {
		int n = _rowH.Length;
		int hi;
		// The negated comparison also sends a NaN y down this branch.
		if (!(y < _rowStart[n]) && !_lastOverflows) {
			double outerRow = Outer.Start(FirstPage + n) + (y - _rowStart[n]) / Columns;
			// Bisect from the outer grid's estimate: it is exact at hinted columns and off by at most
			// a line at hintless ones where rows vary by a line.
			int lo = n, cap = (int)Math.Max(n, Math.Min(Outer.PageOf(outerRow) - FirstPage, MaxRow));
			if (RowStart(cap) <= y) {
				lo = cap;
				// Doubles the step from the estimate until the start passes y or MaxRow stops
				// growth; this keeps the cost logarithmic when the estimate runs low.
				for (long step = 1; ; step *= 2) {
					int next = (int)Math.Min(lo + step, MaxRow);
					if (next == lo || RowStart(next) > y) { cap = next; break; }
					lo = next;
				}
			}
			for (; lo < cap; ) {
				// Rounding up keeps mid above lo, so the "lo = mid" branch always makes progress
				// and the loop ends.
				int mid = lo + (cap - lo + 1) / 2;
				if (RowStart(mid) <= y) lo = mid;
				else cap = mid - 1;
			}
			hi = lo;
		} else {
			// A fragment column's rows are uneven, and the tail overflows: cumulative search.
			int lo = 0, cap = n - 1;
			for (; lo < cap; ) {
				int mid = (lo + cap + 1) / 2;
				if (_rowStart[mid] <= y) lo = mid; else cap = mid - 1;
			}
			hi = lo;
		}

		float rh = RowHeight(hi);
		// A zero or negative row height gives offset 0, which avoids dividing by zero; a negative
		// offset is floored at 0.
		double offset = rh > 0 ? Math.Max(0, Math.Floor((y - RowStart(hi)) / rh)) : 0;
		// Only the overflowing last row may hold more than Columns fragments; any other row's
		// offset stays inside its own columns.
		if (!IsLastRow(hi)) offset = Math.Min(offset, Columns - 1);
		return (double)hi * Columns + offset;
	}
	/// <summary>
	/// A position in this grid's document, in linear coordinates (a page boundary is its number)
	/// kept size-for-size: the grid's own float space keeps the scale the pass-through content was
	/// measured at. Not clipped - a tail past these rows stays a tail - and two positions a float
	/// apart stay a float apart.
	/// </summary>
	public double ToOuter(double y) {
		double p = PageOf(y);
		int page = p >= int.MaxValue / 2 ? int.MaxValue / 2 : p <= int.MinValue / 2 ? int.MinValue / 2 : (int)p;
		// Keeps the distance from the fragment's start, so the position moves by exactly as much
		// as y did with no scaling.
		return RowTop(RowOf(page)) + (y - Start(page));
	}
}
