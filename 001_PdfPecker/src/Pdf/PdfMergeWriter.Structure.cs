using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

internal sealed partial class PdfMergeWriter
{
    /// <summary>Writes the document's top structure elements, its parent tree with keys shifted by the
    /// document's offset and dropped entries pruned, and its role and class maps.</summary>
    private void WriteStructure(Input input)
    {
        var file = input.File;
        var root = input.StructRoot!;
        var save = _out;
        try
        {
            _out = _structKids;
            foreach (var kid in input.StructKids ?? KidsOf(file, root["K"]))
            {
                WriteValue(_out, kid, 1);
                _out.Sp();
            }
            _out = _parentNums;
            // Keys are shifted by this document's offset so that they never clash with another
            // input's keys.
            foreach (var (num, value) in input.ParentNums!)
            {
                // Entries of dropped pages and annotations, and entries pointing only at dropped
                // objects, are left out.
                if (input.Partial && (input.DroppedKeys.Contains(num) || !HasKeptKeys(value)))
                    continue;
                _out.Int(num + input.StructOffset).Sp();
                WriteValue(_out, value, 1);
                _out.Sp();
            }
            PairNames(_roleMap, _roleNames, file.GetDict(root, "RoleMap"));
            PairNames(_classMap, _classNames, file.GetDict(root, "ClassMap"));
        }
        finally
        {
            _out = save;
        }

        bool HasKeptKeys(PdfObject value) => file.Resolve(value) switch
        {
            PdfArray a => a.Items.Any(i => i is PdfRef r && !IsDropped(input, r.Num)),
            PdfDict => value is not PdfRef r || !IsDropped(input, r.Num),
            _ => false,
        };
    }

    /// <summary>Appends a role or class map's entries to the merged map; the first document to use a
    /// name keeps it.</summary>
    private void PairNames(ByteBuffer target, HashSet<string> names, PdfDict? map)
    {
        if (map == null) return;
        // _out is left pointing at the map buffer; WriteStructure restores it.
        _out = target;
        foreach (var (key, value) in map.Entries)
        {
            if (!names.Add(key)) continue;
            PdfSyntax.RawName(_out, key);
            _out.Sp();
            WriteValue(_out, value, 1);
            _out.Sp();
        }
    }

    private void CollectStructure(Input input, PdfDict? catalog)
    {
        var file = input.File;
        // One input without the PDF/UA claim, or with repeated pages, drops the claim for the
        // whole merged file.
        _allPdfUa &= ClaimsPdfUa(file, catalog) && !input.Repeats;
        var lang = file.Resolve(catalog?["Lang"]) as PdfString;
        bool discordantLang = lang != null && _lang != null && !lang.Bytes.SequenceEqual(_lang.Bytes);
        if (_lang == null) _lang = lang;
        var st = file.GetDict(catalog, "StructTreeRoot");
        if (st == null)
            return;
        if (_structRootId == 0)
            _structRootId = NewId();
        if (catalog!.Entries.TryGetValue("StructTreeRoot", out var o) && o is PdfRef r)
            input.Map[r.Num] = _structRootId;
        var tree = new SortedDictionary<int, PdfObject>();
        CollectNums(file, file.GetDict(st, "ParentTree"), tree, new HashSet<PdfDict>(ReferenceEqualityComparer.Instance), 0);
        // The number of keys reserved is the larger of ParentTreeNextKey and one past the largest
        // key in use.
        int stored = (int)Math.Max(file.GetInt(st, "ParentTreeNextKey", 0),
                                   tree.Count > 0 ? tree.Keys.Last() + 1 : 0);
        // Shifted keys are kept below 2^30.
        if (_parentTreeNext + (long)stored > 1073741823L)
            return;
        // A document that would exceed this keeps StructOffset −1, so its structure is not written
        // and its structure keys are dropped.
        input.StructOffset = _parentTreeNext;
        input.ParentNums = tree;
        input.StructRoot = st;
        _parentTreeNext += stored;

        // When documents differ in language, the top elements without a /Lang of their own get
        // this document's.
        if (discordantLang)
            foreach (var k in KidsOf(file, st["K"]))
                if (k is PdfRef kr && file.Resolve(kr) is PdfDict kd &&
                    kd["Lang"] == null && !input.Overrides.ContainsKey(kr.Num))
                    SetOverride(input, kr.Num, "Lang", lang!);
        if (input.Partial) FilterStructure(input, st);
    }

    private static void FilterStructure(Input input, PdfDict root)
    {
        var kids = new List<PdfObject>();
        var seen = new HashSet<int>();
        int budget = MaxSourcePages;
        foreach (var kid in KidsOf(input.File, root["K"]))
        {
            var (status, result) = FilterStructKid(input, kid, 0, seen, 0, ref budget);
            if (status >= 0)
                kids.Add(result);
        }
        input.StructKids = kids;
    }

    /// <summary>Filters one structure element for a partial selection: −1 when everything under it was
    /// dropped, 1 when something under it is kept, 0 when it holds nothing page-bound. Changes are kept
    /// as overrides, or as a new dictionary for a direct element. A budget bounds the walk.</summary>
    private static (int Status, PdfObject Result) FilterStructKid(
        Input input, PdfObject kid, int page, HashSet<int> seen, int depth, ref int budget)
    {
        // A place on a page counts as dropped only when that page is one of this document's pages
        // and was left out.
        int OnPage(int num) => num == 0 || !input.PageNums.Contains(num) || !IsDropped(input, num)
            ? 1 : -1;

        var file = input.File;
        var r0 = file.Resolve(kid);
        if (r0 is PdfNumber)
            return (OnPage(page), kid);
        if (r0 is not PdfDict sd)
            return (0, kid);
        if (file.GetName(sd, "Type") == "MCR")
            return (OnPage((sd["Pg"] as PdfRef)?.Num ?? page), kid);
        if (file.GetName(sd, "Type") == "OBJR")
        {
            if ((sd["Obj"] as PdfRef) is { } obj && IsDropped(input, obj.Num))
                return (-1, kid);
            return (OnPage((sd["Pg"] as PdfRef)?.Num ?? page), kid);
        }

        var d = sd;
        // An element reached a second time, or one past the depth or budget limits, is kept as it
        // is.
        if (kid is PdfRef kr2 && !seen.Add(kr2.Num))
            return (1, kid);
        if (depth > 256 || --budget < 0)
            return (1, kid);
        int pg = (d["Pg"] as PdfRef)?.Num ?? page;
        bool any = false, dropped = false, changed = false;
        var keep = new List<PdfObject>();
        var k = d["K"];
        var arr = file.Resolve(k) as PdfArray;
        foreach (var item in arr?.Items ?? (k == null ? new List<PdfObject>() : new List<PdfObject> { k }))
        {
            var (status, result) = FilterStructKid(input, item, pg, seen, depth + 1, ref budget);
            if (status < 0) { dropped = changed = true; continue; }
            any |= status > 0;
            changed |= result != item;
            keep.Add(result);
        }
        int outStatus = any ? 1 : (dropped ? -1 : 0);
        if (outStatus < 0)
        {
            // An element whose content was all dropped is dropped too.
            if (kid is PdfRef kr3) input.Map[kr3.Num] = 0;
            return (outStatus, kid);
        }
        var o = new Dictionary<string, PdfObject>(StringComparer.Ordinal);
        if (changed)
            o["K"] = new PdfArray(keep);
        // A /Pg pointing at a dropped page is removed.
        if (IsLeftOut(input, d["Pg"])) o["Pg"] = PdfNull.Instance;
        if (o.Count == 0)
            return (outStatus, kid);
        if (kid is PdfRef at)
        {
            foreach (var (key, value) in o)
                SetOverride(input, at.Num, key, value);
            return (outStatus, kid);
        }
        var entries = new Dictionary<string, PdfObject>(d.Entries, StringComparer.Ordinal);
        foreach (var (key, value) in o)
        {
            if (value.IsNull) entries.Remove(key);
            else entries[key] = value;
        }
        return (outStatus, new PdfDict(entries));
    }
}
