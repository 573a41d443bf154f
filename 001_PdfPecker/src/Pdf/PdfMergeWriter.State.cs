/*
 * Prepares one input before anything of it is written. CollectPages walks the page tree and
 * carries inherited attributes down to each page. SelectPages turns the page selection into output
 * pages and maps left-out pages to 0. For a partial selection, FilterAnnotations and the outline
 * filter then prune what points at those pages. These steps run in that order because IsDropped
 * and IsLeftOut read the Map entries SelectPages sets. Results stay in the Input, while the
 * outline chain, the parent tree counter, the language and the label flag live in fields shared by
 * all inputs.
 */
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

internal sealed partial class PdfMergeWriter
{
    /// <summary>
    /// Counts Add calls; the count also picks each input's password.
    /// </summary>
    private int _inputs;
    private int _pageCount;
    private DocumentProperties _props = null!;
    /// <summary>
    /// Stays 0 until an input contributes an outline item.
    /// </summary>
    private int _outlinesId;
    private int _firstOutline;
    private int _lastOutline;
    private int _outlineCount;
    /// <summary>
    /// The last top-level item of the previous input waits here until the next item's number is
    /// known for its /Next.
    /// </summary>
    private (int Id, int Prev, ByteBuffer Body)? _pendingOutline;
    private PdfString? _formDA;
    private bool _needAppearances;
    private int _structRootId;
    /// <summary>
    /// Next free parent tree key; each input's keys are shifted by its value when that input's
    /// structure is collected.
    /// </summary>
    private int _parentTreeNext;
    private PdfString? _lang;
    private bool _anyLabels;

    private void CollectPages(Input input, PdfObject node, PdfObject? res, PdfObject? media,
                              PdfObject? crop, PdfObject? rotate,
                              HashSet<PdfDict> seen, int depth, int limit, string tooMany)
    {
        var file = input.File;
        // Stops past 64 levels and on a page tree node already visited.
        if (depth > 64 || file.Resolve(node) is not PdfDict d || !seen.Add(d)) return;
        // An attribute on a node replaces the inherited one for everything below it.
        res = d["Resources"] ?? res;
        media = d["MediaBox"] ?? media;
        crop = d["CropBox"] ?? crop;
        rotate = d["Rotate"] ?? rotate;
        var kids = file.GetArray(d, "Kids");
        // A node with /Kids that is not typed Page is an inner node; it maps to 0 because the
        // merged file writes its own Pages node.
        if (kids != null && file.GetName(d, "Type") != "Page")
        {
            if (node is PdfRef ref_) input.Map[ref_.Num] = 0;
            foreach (var k in kids.Items)
                CollectPages(input, k, res, media, crop, rotate, seen, depth + 1, limit, tooMany);
            return;
        }
        // Checked per page, so an oversized tree fails before anything is written.
        if (input.Source.Count + 1 > limit)
            throw new PdfLimitException(limit == Math.Max(1, _options.MaxPages)
                ? $"{tooMany} more than {limit} pages (PdfMergeOptions.MaxPages)."
                : $"{tooMany} more than {limit} pages.");
        // A page given directly rather than by reference has number 0 and is not in PageNums.
        int num = node is PdfRef r ? r.Num : 0;
        if (num != 0) input.PageNums.Add(num);
        input.Source.Add(new SourcePage(d, num, res, media, crop, rotate));
    }

    /// <summary>Counts the pages in a document's page tree without reading anything else.</summary>
    public static int CountPages(PdfFile file)
    {
        int count = 0;
        var seen = new HashSet<PdfDict>(ReferenceEqualityComparer.Instance);
        void Go(PdfObject? node, int depth)
        {
            // Stops once more than MaxSourcePages pages are counted.
            if (depth > 64 || file.Resolve(node) is not PdfDict d || !seen.Add(d) || count > MaxSourcePages)
                return;
            var kids = file.GetArray(d, "Kids");
            if (kids != null && file.GetName(d, "Type") != "Page")
            {
                foreach (var k in kids.Items)
                    Go(k, depth + 1);
            }
            else
                count++;
        }
        Go(file.Catalog?["Pages"], 0);
        return count;
    }

    /// <summary>Turns a document's page selection into output pages, in the order given, with repeats
    /// and rotation.</summary>
    private void SelectPages(Input input, PageSpec? spec, int index, int maxPages)
    {
        int total = input.Source.Count;
        string label = _single ? "the PDF" : $"PDF {index + 1}";
        List<int> chosen;
        // With no page selection, every page is taken in order.
        if (spec?.Pages == null)
            chosen = Enumerable.Range(0, total).ToList();
        else if (spec.Invert)
        {
            // Mark flags the listed pages; an inverted selection keeps the unflagged ones.
            var drop = spec.Pages.Mark(total, label);
            chosen = Enumerable.Range(0, total).Where(i => !drop[i]).ToList();
            if (chosen.Count == 0)
                throw new ArgumentException(
                    $"Removing these pages would leave none: {label} has {total} page{(total == 1 ? "" : "s")}.",
                    "pages");
        }
        else
            chosen = spec.Pages.Resolve(total, label, maxPages - _pageCount);
        if (_pageCount + chosen.Count > maxPages)
            throw new PdfLimitException(
                $"The merged document has more than {maxPages} pages (PdfMergeOptions.MaxPages).");
        // No flags when there is no rotation; a rotation with no page list turns every page.
        bool[]? rotated = spec == null || spec.Rotate == 0 ? null
            : spec.RotatePages?.Mark(total, label) ?? Enumerable.Repeat(true, total).ToArray();
        bool[] used = new bool[total];
        foreach (int s in chosen)
        {
            // Only a page's first use maps its source number; repeats get fresh numbers. Selecting
            // [0, 2, 0] makes the third entry a repeat of page 0.
            bool repeat = used[s];
            used[s] = true;
            input.Repeats |= repeat;
            int id = NewId();
            var page = input.Source[s];
            if (!repeat && page.Num != 0)
                input.Map[page.Num] = id;
            input.Out.Add(new OutPage(s, id, repeat, rotated != null && rotated[s] ? spec!.Rotate : 0));
        }
        // Pages left out map to nothing, so references to them are written as null.
        for (int i = 0; i < total; i++)
            if (!used[i])
            {
                // Any page not used makes the selection partial, which turns on the filters.
                input.Partial = true;
                if (input.Source[i].Num != 0) input.Map[input.Source[i].Num] = 0;
            }
    }

    /// <summary>Sorts the annotations of a partial selection into kept and left out: those on dropped
    /// pages and links to dropped pages go, and their structure keys with them.</summary>
    private static void FilterAnnotations(Input input)
    {
        var file = input.File;
        var kept = input.KeptAnnots = new HashSet<int>();
        var leftOut = new HashSet<int>();
        var taken = new bool[input.Source.Count];
        foreach (var o in input.Out) taken[o.Src] = true;
        for (int s = 0; s < input.Source.Count; s++)
        {
            var d = input.Source[s].Page;
            // Records the /StructParents key of each dropped page so its parent tree entry is
            // pruned.
            if (!taken[s] && file.Resolve(d["StructParents"]) is PdfNumber { IsInteger: true } left)
                input.DroppedKeys.Add(left.IntValue);
            var annots = file.GetArray(d, "Annots");
            if (annots == null) continue;
            foreach (var a in annots.Items)
            {
                if (a is not PdfRef r || file.Resolve(r) is not PdfDict ad) continue;
                // An annotation goes if its page is dropped, or if it is a link on a kept page
                // whose destination page is dropped.
                if (!taken[s] || file.GetName(ad, "Subtype") == "Link" && IsLeftOut(input, DestPage(input, ad)))
                {
                    leftOut.Add(r.Num);
                    if (file.Resolve(ad["StructParent"]) is PdfNumber { IsInteger: true } dropped)
                        input.DroppedKeys.Add(dropped.IntValue);
                    continue;
                }
                kept.Add(r.Num);
            }
        }
        // An annotation that a kept page still lists stays.
        foreach (int n in leftOut)
            if (!kept.Contains(n))
                input.Map[n] = 0;
    }

    /// <summary>
    /// Only references to collected pages count, so a destination elsewhere is never left out.
    /// </summary>
    private static bool IsLeftOut(Input input, PdfObject? o) =>
        o is PdfRef r && input.PageNums.Contains(r.Num) && IsDropped(input, r.Num);

    /// <summary>
    /// An unmapped number is not dropped.
    /// </summary>
    private static bool IsDropped(Input input, int num) => input.Map.TryGetValue(num, out int id) && id == 0;

    /// <summary>The page a link or outline item points to, with named destinations looked up.</summary>
    private static PdfObject? DestPage(Input input, PdfDict d)
    {
        var file = input.File;
        var dest = d["Dest"];
        // /Dest is used first, then the /D of a GoTo action.
        if (dest == null && file.GetDict(d, "A") is { } act && file.GetName(act, "S") == "GoTo")
            dest = act["D"];
        dest = file.Resolve(dest);
        if (dest is PdfString or PdfName)
            dest = NamedDest(input, dest);
        // Handles a named destination defined as a dictionary with /D.
        if (dest is PdfDict nd)
            dest = file.Resolve(nd["D"]);
        // The first array element is the destination page.
        return dest is PdfArray arr && arr.Count > 0 ? arr[0] : null;
    }

    private void CollectOutline(Input input, PdfDict? catalog)
    {
        var file = input.File;
        if (file.Resolve(catalog?["Outlines"]) is not PdfDict ol)
            return;
        var seen = new HashSet<int>();
        if (input.Partial)
        {
            // Items pointing at left-out pages are filtered out level by level first.
            input.TopOutline.AddRange(FilterOutlineLevel(input, ol["First"], seen, 0, out _));
            // Only top-level items get numbers here; deeper items get theirs from WriteRef when
            // referenced.
            foreach (int n in input.TopOutline)
                if (!input.Map.ContainsKey(n))
                    input.Map[n] = NewId();
        }
        else
        {
            var node = ol["First"];
            // Walks the /Next chain, stopping on a repeat or after 100,000 items.
            while (node is PdfRef nr && seen.Add(nr.Num) && seen.Count <= 100_000 &&
                   file.GetObject(nr.Num) is PdfDict item)
            {
                if (!input.Map.ContainsKey(nr.Num))
                    input.Map[nr.Num] = NewId();
                input.TopOutline.Add(nr.Num);
                node = item["Next"];
            }
        }
        // The source Outlines node maps to 0 because the merged file writes its own.
        if (catalog?["Outlines"] is PdfRef lr &&
            !input.Map.ContainsKey(lr.Num))
            input.Map[lr.Num] = 0;
    }

    /// <summary>Filters one level of an outline for a partial selection, relinking the kept items and
    /// recounting their open descendants.</summary>
    private static List<int> FilterOutlineLevel(Input input, PdfObject? first, HashSet<int> seen,
                                                int depth, out int visible)
    {
        var file = input.File;
        var kept = new List<int>();
        visible = 0;
        var node = first;
        while (node is PdfRef nr && seen.Add(nr.Num) && seen.Count <= 100_000 &&
               file.GetObject(nr.Num) is PdfDict item)
        {
            // /Next is read before recursing so the sibling chain continues.
            node = item["Next"];
            int child = 0;
            var keptChildren = depth < 64 ? FilterOutlineLevel(input, item["First"], seen, depth + 1, out child)
                                          : new List<int>();
            // An item is left out when its destination page is dropped.
            bool left = IsLeftOut(input, DestPage(input, item));
            if (left && keptChildren.Count == 0)
            {
                // An item left out with nothing kept below it is not written at all.
                input.Map[nr.Num] = 0;
                continue;
            }
            kept.Add(nr.Num);
            // An item kept only for its kids loses its destination and action.
            if (left)
                foreach (string k in new[] { "Dest", "A" })
                    SetOverride(input, nr.Num, k, PdfNull.Instance);
            bool open = file.GetInt(item, "Count", 0) > 0;
            if (keptChildren.Count == 0)
                // An item with no kept children loses its First, Last and Count.
                foreach (string k in new[] { "First", "Last", "Count" })
                    SetOverride(input, nr.Num, k, PdfNull.Instance);
            else
            {
                SetOverride(input, nr.Num, "First", new PdfRef(keptChildren[0], 0));
                SetOverride(input, nr.Num, "Last", new PdfRef(keptChildren[^1], 0));
                // /Count carries the kept visible descendants, positive when open and negative
                // when closed: 3 descendants give 3 or -3.
                SetOverride(input, nr.Num, "Count", PdfNumber.Int(open ? child : -child));
            }
            // Counts the item itself plus, if it is open, its visible descendants.
            visible += 1 + (open ? child : 0);
        }
        for (int i = 0; i < kept.Count; i++)
        {
            // Relinks the kept siblings; a null removes /Prev from the first and /Next from the
            // last.
            SetOverride(input, kept[i], "Prev", i > 0 ? new PdfRef(kept[i - 1], 0) : PdfNull.Instance);
            SetOverride(input, kept[i], "Next",
                i + 1 < kept.Count ? new PdfRef(kept[i + 1], 0) : PdfNull.Instance);
        }
        return kept;
    }
}
