/*
 * Gathers one input's form fields for the merged form. CollectFields walks the source /Fields
 * array and skips signature fields. For a partial page selection it asks FieldStatus whether each
 * field still has a widget on a kept page. Kept fields that clash with a name from an earlier
 * input get a numbered suffix. Changes go into the input's override table and are applied when the
 * objects are written. The shared usedNames set carries names from one input to the next, and
 * formDA holds the merged form's default appearance.
 */
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

internal sealed partial class PdfMergeWriter
{
    /// <summary>
    /// Runs after SelectPages and, for a partial selection, after FilterAnnotations, because
    /// FieldStatus reads Map, PageNums and KeptAnnots, which those steps fill.
    /// </summary>
    private static void CollectFields(Input input, PdfDict? catalog, HashSet<string> usedNames,
                                      ref PdfString? formDA)
    {
        var file = input.File;
        var form = file.GetDict(catalog, "AcroForm");
        var fields = file.GetArray(form, "Fields");
        if (fields == null)
            return;
        // Only an explicit boolean true counts; a missing or non-boolean value gives false.
        input.NeedAppearances = file.Resolve(form!["NeedAppearances"]) is PdfBool nb && nb.Value;
        var da = file.Resolve(form["DA"]) as PdfString;
        // The first input whose form has a /DA supplies the merged default, and later inputs never
        // replace it.
        if (formDA == null)
            formDA = da;
        // For a partial selection, a field none of whose widgets is kept is left out.
        var own = new List<(int Num, PdfDict Dict, string? T)>();
        var seen = new HashSet<int>();
        foreach (var f in fields.Items)
        {
            if (own.Count >= 100_000) break;
            // Only indirect fields are taken, each number once; the same seen set goes to
            // FieldStatus, so a field reached again as a kid is not walked twice.
            if (f is not PdfRef r || !seen.Add(r.Num)) continue;
            if (file.Resolve(f) is not PdfDict e || file.GetName(e, "FT") == "Sig") continue;
            if (input.Partial && FieldStatus(input, r.Num, e, 0, seen) < 0)
            {
                // Mapping the number to 0 makes any reference to the left-out field be written as
                // null.
                input.Map[r.Num] = 0;
                continue;
            }
            own.Add((r.Num, e, (file.Resolve(e["T"]) as PdfString)?.Text));
        }
        // Names taken by this document, renamed copies included, so that renames never collide.
        var taken = new HashSet<string>(
            own.Where(o => o.T != null).Select(o => o.T!), StringComparer.Ordinal);
        foreach (var (num, dict, original) in own)
        {
            input.Fields.Add(num);
            Dictionary<string, PdfObject>? o = null;
            if (original != null && usedNames.Contains(original))
            {
                string name;
                int n = 2;
                // Tries the original name with suffixes from 2 upward, skipping names used earlier
                // or already taken here; for example, if "Name" and "Name_2" are both in use, the
                // result is "Name_3".
                do name = original + "_" + n++; while (usedNames.Contains(name) || taken.Contains(name));
                taken.Add(name);
                (o ??= new()).Add("T", new PdfString(TextStringBytes(name), false));
            }
            // A field without its own /DA keeps its source's default when the merged form's default differs.
            if (da != null && formDA != null && !da.Bytes.SequenceEqual(formDA.Bytes) &&
                dict["DA"] == null)
                (o ??= new()).Add("DA", da);
            if (o != null)
                foreach (var (key, value) in o)
                    SetOverride(input, num, key, value);
        }
        // Later inputs rename against every name this one ended up with.
        usedNames.UnionWith(taken);
    }

    /// <summary>1 when the field or one of its kids is a kept widget, −1 when it has only dropped
    /// widgets, 0 otherwise. Dropped kids are removed from a field that is kept.</summary>
    private static int FieldStatus(Input input, int num, PdfDict field, int depth, HashSet<int> seen)
    {
        var file = input.File;
        bool keptWidget = false, droppedWidget = false;
        // A widget is kept when FilterAnnotations kept it, dropped when it is mapped to 0 or its
        // /P is a dropped page, and otherwise kept only if /P names a collected page.
        if (file.GetName(field, "Subtype") == "Widget")
        {
            if (input.KeptAnnots!.Contains(num)) keptWidget = true;
            else if (IsDropped(input, num) || IsLeftOut(input, field["P"])) droppedWidget = true;
            else if (field["P"] is PdfRef pr && input.PageNums.Contains(pr.Num)) keptWidget = true;
        }
        // Kids are followed at most 32 levels deep.
        if (depth < 32 && file.GetArray(field, "Kids") is { } kidsArr)
        {
            var kids = new List<PdfObject>();
            bool anyDropped = false;
            foreach (var k in kidsArr.Items)
            {
                if (k is PdfRef kr && seen.Add(kr.Num) &&
                    file.Resolve(k) is PdfDict kd)
                {
                    int s = FieldStatus(input, kr.Num, kd, depth + 1, seen);
                    // A kid whose widgets are all dropped is mapped to 0 and left out of the
                    // rebuilt list.
                    if (s < 0) { input.Map[kr.Num] = 0; droppedWidget = anyDropped = true; continue; }
                    keptWidget |= s > 0;
                }
                kids.Add(k);
            }
            // /Kids is rewritten only for a field that stays and lost something; a field that is
            // dropped whole needs no new list.
            if (anyDropped && keptWidget)
                SetOverride(input, num, "Kids", new PdfArray(kids));
        }
        // Kept wins over dropped: a field with one kept and one dropped widget returns 1, and one
        // with no widgets at all returns 0.
        return !keptWidget ? droppedWidget ? -1 : 0 : 1;
    }
}
