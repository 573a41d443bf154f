using System;

namespace PdfPecker;

/// <summary>
/// Document-level viewer preferences (<c>/ViewerPreferences</c>, PDF 1.7 §12.2) and the
/// initial view of a PDF document.
/// </summary>
public sealed class PdfViewerSettings
{
    /// <summary>How pages are laid out on screen when opened (<c>/PageLayout</c>, PDF 1.7 §12.2).</summary>
    public PdfPageLayout PageLayout { get; set; }

    /// <summary>Which panel the viewer shows at first (<c>/PageMode</c>, PDF 1.7 §12.2).</summary>
    public PdfPageMode PageMode { get; set; }

    /// <summary>
    /// The 1-based page shown when the document is opened; 1, the first page, by default.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The value is below 1.</exception>
    public int StartPage
    {
        get => _startPage;
        set
        {
            // Only a lower bound is enforced. The page count is not known here, so a start page
            // past the end is not caught.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            _startPage = value;
        }
    }

    /// <summary>
    /// The default is 1, so an untouched instance opens at the first page.
    /// </summary>
    private int _startPage = 1;

    /// <summary>The viewer's initial zoom and on-screen fit (<c>/OpenAction</c>, PDF 1.7 §12.3.3 Table 151).</summary>
    public PdfZoom Zoom { get; set; }

    /// <summary>Show the document title (from the metadata <c>/Title</c> entry) in the viewer's title bar instead of the file name (<c>/ViewerPreferences /DisplayDocTitle</c>, PDF 1.7 §12.2 Table 147).</summary>
    public bool DisplayDocTitle { get; set; }

    /// <summary>Resize the viewer window to the first page's size when the document opens (<c>/ViewerPreferences /FitWindow</c>, PDF 1.7 §12.2 Table 147).</summary>
    public bool FitWindow { get; set; }

    /// <summary>Position the viewer window in the middle of the screen when opened (<c>/ViewerPreferences /CenterWindow</c>, PDF 1.7 §12.2 Table 147).</summary>
    public bool CenterWindow { get; set; }

    /// <summary>Hide the viewer's tool bars (<c>/ViewerPreferences /HideToolbar</c>, PDF 1.7 §12.2 Table 147).</summary>
    public bool HideToolbar { get; set; }

    /// <summary>Hide the viewer's menu bar (<c>/ViewerPreferences /HideMenubar</c>, PDF 1.7 §12.2 Table 147).</summary>
    public bool HideMenuBar { get; set; }

    /// <summary>Hide the viewer's user-interface elements such as scroll bars and navigation controls (<c>/ViewerPreferences /HideWindowUI</c>, PDF 1.7 §12.2 Table 147).</summary>
    public bool HideWindowControls { get; set; }

    /// <summary>Suppress the viewer's print scaling: print at the document's own scale rather than fitting to the printable area (<c>/ViewerPreferences /PrintScaling /None</c>).</summary>
    public bool DisablePrintScaling { get; set; }

    /// <summary>Page-edge binding direction for printing (<c>/ViewerPreferences /Duplex</c>, PDF 1.7 Table 147).</summary>
    public PdfDuplex Duplex { get; set; }
}
