namespace PdfPecker.Pdf;

/// <summary>The catalog entries that tell a viewer how the document should appear when it opens (PDF 32000-1 12.2):
/// open on a chosen page and zoom, open with the bookmark or thumbnail panel shown, and a viewer's preference for
/// painting a title bar's document title over its file name.</summary>
internal static class ViewerCatalog
{
    /// <summary>Whether the settings name something a PDF 1.6 file cannot hold: a two-page layout, the attachments
    /// page mode, or the print scaling and duplex preferences.</summary>
    public static bool NeedsPdf17(PdfViewerSettings? v)
        => v is not null && (v.PageLayout is PdfPageLayout.TwoPageLeft or PdfPageLayout.TwoPageRight
            || v.PageMode == PdfPageMode.Attachments || v.DisablePrintScaling || v.Duplex != PdfDuplex.NotSpecified);

    /// <summary>Write the catalog keys: the open action, the page mode, and the viewer preferences that display the
    /// document's title and force its direction. <paramref name="openActionId"/> is a composed action to open with
    /// (PDF 32000-1 12.6.4.7), which supersedes a plain start page.</summary>
    public static void Write(ByteBuffer b, PdfViewerSettings? v, bool displayTitle, bool rightToLeft,
                             IReadOnlyList<int> pageIds, int openActionId = 0)
    {
        if (v is not null)
        {
            // A layout value with no name here writes nothing, and the viewer uses its own
            // default.
            if (v.PageLayout is { } layout &&
                (layout switch { PdfPageLayout.SinglePage => "SinglePage", PdfPageLayout.OneColumn => "OneColumn",
                    PdfPageLayout.TwoColumnLeft => "TwoColumnLeft", PdfPageLayout.TwoColumnRight => "TwoColumnRight",
                    PdfPageLayout.TwoPageLeft => "TwoPageLeft", PdfPageLayout.TwoPageRight => "TwoPageRight", _ => null }) is { } layoutName)
                b.Ascii(" /PageLayout /").Ascii(layoutName);
            if (v.PageMode is { } mode &&
                (mode switch { PdfPageMode.PagesOnly => "UseNone", PdfPageMode.Bookmarks => "UseOutlines", PdfPageMode.Thumbnails => "UseThumbs", PdfPageMode.Attachments => "UseAttachments", PdfPageMode.FullScreen => "FullScreen", _ => null }) is { } modeName)
                b.Ascii(" /PageMode /").Ascii(modeName);

            // The composed action takes priority; a start page and zoom are not written alongside
            // it.
            if (openActionId != 0)
                b.Ascii(" /OpenAction ").Int(openActionId).Ascii(" 0 R");
            else if (StartPage(v, pageIds.Count) is int start && start >= 0)
            {
                b.Ascii(" /OpenAction ");
                // StartPage never returns more than Count - 1, so this index is always within
                // pageIds.
                Destination(b, pageIds[start], v.Zoom);
            }

            // Settings can turn on title display, but they can never turn off a title display the
            // caller requested.
            displayTitle |= v.DisplayDocTitle;
        }

        // The dictionary is written only when at least one preference would go in it, so no empty
        // << >> is produced.
        if (!(displayTitle || rightToLeft || v is not null && (v.HideToolbar || v.HideMenuBar || v.HideWindowControls || v.FitWindow || v.CenterWindow || v.DisablePrintScaling || v.Duplex != PdfDuplex.NotSpecified)))
            return;
        b.Ascii(" /ViewerPreferences <<");
        if (v is not null)
        {
            if (v.HideToolbar) b.Ascii(" /HideToolbar true");
            if (v.HideMenuBar) b.Ascii(" /HideMenubar true");
            if (v.HideWindowControls) b.Ascii(" /HideWindowUI true");
            if (v.FitWindow) b.Ascii(" /FitWindow true");
            if (v.CenterWindow) b.Ascii(" /CenterWindow true");
        }
        if (displayTitle) b.Ascii(" /DisplayDocTitle true");
        if (rightToLeft) b.Ascii(" /Direction /R2L");
        if (v is not null)
        {
            if (v.DisablePrintScaling) b.Ascii(" /PrintScaling /None");
            if (v.Duplex != PdfDuplex.NotSpecified && (v.Duplex switch
                { PdfDuplex.Simplex => "Simplex", PdfDuplex.FlipShortEdge => "DuplexFlipShortEdge", PdfDuplex.FlipLongEdge => "DuplexFlipLongEdge", _ => null }) is { } duplex)
                b.Ascii(" /Duplex /").Ascii(duplex);
        }
        b.Ascii(" >>");
    }

    /// <summary>The index of the page to open on, or -1 where there are no settings or the document opens on page one
    /// at its own zoom. A start past the last page opens on it (<see cref="PdfViewerSettings.StartPage"/>).</summary>
    public static int StartPage(PdfViewerSettings? v, int pageCount)
        => v is null || v.StartPage == 1 && v.Zoom == PdfZoom.Default || pageCount <= 0 ? -1 : Math.Min(v.StartPage, pageCount) - 1;

    /// <summary>A destination to a page at an explicit zoom (PDF 32000-1 12.3.2.2): <c>/Fit</c>, <c>/FitH</c> to the
    /// width with a <c>null</c> top so the page opens scrolled to its top, or <c>/XYZ</c> at 100% with nulls kept
    /// where the viewer's own value stands (PDF 32000-1 12.3.2.3 Table 153).</summary>
    public static void Destination(ByteBuffer b, int targetId, PdfZoom zoom)
    {
        b.Ascii("[").Int(targetId).Ascii(" 0 R ")
            .Ascii(zoom switch { PdfZoom.FitPage => "/Fit", PdfZoom.FitWidth => "/FitH null", PdfZoom.ActualSize => "/XYZ null null 1", _ => "/XYZ null null null" })
            .Ascii("]");
    }

    /// <summary>Write the catalog's /PageLabels number tree (PDF 32000-1 12.4.2), where any labels were given. A range
    /// that starts past the last page is dropped, and a range from page one is added where none starts there.</summary>
    public static void WriteLabels(ByteBuffer b, IList<PdfPageLabel>? labels, int pageCount, Action<ByteBuffer, string> text)
    {
        if (labels is null || labels.Count == 0)
            return;
        var byStart = new SortedDictionary<int, PdfPageLabel>();
        foreach (var l in labels)
        {
            if (l is null)
                throw new ArgumentException("The page labels contain null.", nameof(labels));
            // Labels are one-based and number-tree keys zero-based; a later label with the same
            // start replaces an earlier one.
            if (l.StartPage <= pageCount)
                byStart[l.StartPage - 1] = l;
        }
        if (byStart.Count == 0)
            return;
        b.Ascii(" /PageLabels << /Nums [");
        // The number tree must cover page index 0, so a decimal range is supplied where no label
        // starts there.
        if (!byStart.ContainsKey(0))
            b.Ascii("0 << /S /D >> ");
        foreach (var (start, l) in byStart)
        {
            b.Int(start).Ascii(" <<");
            // Style None leaves /S out, so those pages show only the prefix.
            if (l.Style != PdfPageNumberStyle.None && (l.Style switch
                { PdfPageNumberStyle.Decimal => "D", PdfPageNumberStyle.UpperRoman => "R", PdfPageNumberStyle.LowerRoman => "r",
                  PdfPageNumberStyle.UpperLetters => "A", PdfPageNumberStyle.LowerLetters => "a", _ => null }) is { } style)
                b.Ascii(" /S /").Ascii(style);
            if (!string.IsNullOrEmpty(l.Prefix))
            {
                b.Ascii(" /P ");
                text(b, l.Prefix);
            }
            // /St is left out for 1, which is the default.
            if (l.FirstNumber != 1)
                b.Ascii(" /St ").Int(l.FirstNumber);
            b.Ascii(" >> ");
        }
        b.Ascii("] >>");
    }
}
