using PdfPecker.Layout;

namespace PdfPecker.Pdf;

internal sealed class PageSection
{
    public PageSetup Page = null!;
    private PageGrid? _grid;
    public PageGrid Grid
    {
        // The grid is built lazily from Page, so Page must be set before Grid is first read unless
        // a grid is assigned.
        get => _grid ??= new PageGrid(Page);
        set => _grid = value;
    }
    public List<DrawOp> Ops = null!;
    public float ContentHeight;
    // Number of pages a body of this height fills at the given flow height.
    public static int PagesFor(float contentHeight, float flowHeight) =>
        Math.Max(1, (int)Math.Floor((Math.Max(0f, contentHeight - 0.5f) + 0.01) / flowHeight) + 1);
    // Anchor positions by name, as Y in the section's coordinates.
    public IReadOnlyDictionary<string, float> Anchors = new Dictionary<string, float>();
    // position:fixed regions in page-0 coordinates.
    public List<DrawOp>? FixedOps;
    public List<DrawOp>? FootnoteOps;
    // Per-page footnote reserve (the notes' own height).
    public System.Func<int, float>? FootnoteReserve;
    public System.Func<int, List<DrawOp>>? Canvas;
}
