namespace PdfPecker.Pdf;

internal sealed class PageSetup
{
    public float Width;
    public float Height;
    public float MarginTop;
    public float MarginRight;
    public float MarginBottom;
    public float MarginLeft;
    public float ContentWidth => Width - MarginLeft - MarginRight;
    public float ContentHeight => Height - MarginTop - MarginBottom;
    // The flow grid's per-page height: the content height less the band
    // reserves.
    public float FlowHeight => ContentHeight - BandTop - BandBottom;

    public float Scale = 1;
    public uint Background;
    // Bands reserved at the top and bottom of the content area.
    public float BandTop;
    public float BandBottom;
    public bool ChromePaper;
}
