/*
 * Converts between a vertical flow position and page numbers. Page 0 is as tall as the first
 * setup's flow height, and later pages alternate between the odd and even heights. Start gives the
 * position where a page begins, and PageOf maps a position back to its page. When all three
 * heights match, both reduce to multiplying or dividing by _h0.
 */
namespace PdfPecker.Pdf;

/// <summary>The document's page breaks: page 0 takes the first setup's height, then odd and even
/// pages alternate between their own setups' heights.</summary>
internal class PageGrid
{
    private readonly PageSetup _first;
    private readonly PageSetup _odd;
    private readonly PageSetup _even;
    private readonly float _h0, _h1, _h2;
    public readonly bool Uniform;
    public readonly bool Varies; // the first, odd and even setups are not all the same object

    public PageGrid(PageSetup page) : this(page, page, page) { }
    public PageGrid(PageSetup first, PageSetup odd, PageSetup even)
    {
        _first = first; _odd = odd; _even = even;
        _h0 = first.FlowHeight; _h1 = odd.FlowHeight; _h2 = even.FlowHeight;
        // Only the heights are compared, so distinct setups of equal height still count as
        // uniform.
        Uniform = _h0 == _h1 && _h1 == _h2;
        Varies = !ReferenceEquals(first, odd) || !ReferenceEquals(odd, even);
    }

    protected PageGrid(PageSetup setup, bool uniform) : this(setup, setup, setup) => Uniform = uniform;

    public PageSetup SetupOf(int page) => page <= 0 ? _first : (page & 1) == 1 ? _odd : _even;
    public virtual float Height(int page) => page <= 0 ? _h0 : (page & 1) == 1 ? _h1 : _h2;

    public virtual float MaxHeight => Math.Max(_h0, Math.Max(_h1, _h2));
    public virtual float MinHeight => Math.Min(_h0, Math.Min(_h1, _h2));
    public virtual float Start(int page)
    {
        if (Uniform || page <= 0) return page * _h0;
        int r = page - 1;
        // For example, page 4 gives r = 3, which is one odd-even pair plus an odd page: _h0 + _h1
        // + _h2 + _h1.
        return _h0 + (r >> 1) * (_h1 + _h2) + ((r & 1) == 1 ? _h1 : 0);
    }

    public virtual int PageOf(float y)
    {
        if (Uniform || y < _h0) return (int)Math.Floor(y / _h0);
        float r = y - _h0, period = _h1 + _h2;
        int k = (int)Math.Floor(r / period);
        // Within period k, a remainder past _h1 falls on the even page 2k + 2, otherwise on the
        // odd page 2k + 1.
        return 1 + 2 * k + (r - k * period >= _h1 ? 1 : 0);
    }

    public virtual double PageOf(double y)
    {
        if (Uniform || y < _h0) return Math.Floor(y / _h0);
        double r = y - _h0, period = (double)_h1 + _h2;
        double k = Math.Floor(r / period);
        return 1 + 2 * k + (r - k * period >= _h1 ? 1 : 0);
    }

    public int PagesFor(float contentHeight)
        => Uniform ? PageSection.PagesFor(contentHeight, _h0)
        : Math.Max(1, (int)PageOf(Math.Max(0, contentHeight - 0.5f) + 0.01) + 1);
}
