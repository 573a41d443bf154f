/*
 * Reopens the file's bytes up to the end of the certified revision as a separate PdfFile and
 * compares it, object by object, with the full document. The result is a list of messages
 * describing forbidden edits. Classify first walks the certified revision from the catalog. It
 * tags object numbers with a Role and records page numbers and full field names. Check then visits
 * each object number that the new file reports as changed, in ascending order, and dispatches on
 * that role. The role checks compare dictionaries key by key with ChangedKeys and reference arrays
 * with Difference, and _level decides which changes pass. Every message goes through Report, which
 * drops duplicates and caps the list.
 */
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Signing;

/// <summary>Checks whether the revisions saved after a DocMDP certification change only what the level allows.</summary>
internal sealed class DocMdpChanges
{
    /// <summary>
    /// Cap on distinct messages. Check also stops looking at further objects once this many are
    /// collected.
    /// </summary>
    private const int MaxReported = 20;
    /// <summary>
    /// Above this count the update is reported as a single problem, and no object is examined.
    /// </summary>
    private const int MaxChangedObjects = 200_000;
    /// <summary>
    /// Bound on the size of the role table while fields and DSS objects are tagged, and on the
    /// number of page-tree nodes visited.
    /// </summary>
    private const int MaxWalked = 200_000;
    /// <summary>
    /// Depth limit for nested field Kids and for Parent chains followed upward.
    /// </summary>
    private const int MaxDepth = 32;

    /// <summary>
    /// Decides which check a changed object receives. An object number with no entry counts as
    /// Other, and any change to it is reported.
    /// </summary>
    private enum Role : byte
    {
        Other,
        Catalog,
        AcroForm,
        FieldList,
        Field,
        SignatureField,
        FieldAppearance,
        Page,
        PageAnnotations,
        Annotation,
        /// <remarks>Reachable from the catalog but not examined when changed, for example the DSS and the document's metadata.</remarks>
        Free,
    }

    private readonly PdfFile _old;
    private readonly PdfFile _new;
    private readonly int _level;
    /// <summary>
    /// Keyed by object number in the certified revision. Roles are always assigned by walking that
    /// revision, never the new one.
    /// </summary>
    private readonly Dictionary<int, Role> _roles = [];
    /// <summary>
    /// Pages are numbered from 1 in page-tree order. A page's indirect Annots array shares the
    /// number of its page.
    /// </summary>
    private readonly Dictionary<int, int> _pageNumbers = [];
    /// <summary>
    /// Full names built from the partial /T names, joined by dots.
    /// </summary>
    private readonly Dictionary<int, string> _fieldNames = [];
    /// <summary>
    /// Messages collected by Report and returned by Find.
    /// </summary>
    private readonly List<string> _found = [];

    private DocMdpChanges(PdfFile old, PdfFile current, int level)
    {
        _old = old;
        _new = current;
        _level = level;
    }

    /// <summary>Returns descriptions of the changes that the certification forbids. An empty list means the change is allowed.</summary>
    public static List<string> Find(PdfFile file, long revisionEnd, int level, string? password)
    {
        PdfFile old;
        try
        {
            // The certified state is the prefix of the data up to revisionEnd. A revisionEnd past
            // the data length makes AsSpan throw ArgumentOutOfRangeException, which the filter
            // catches as an ArgumentException.
            old = PdfFile.Open(file.Data.AsSpan(0, (int)revisionEnd).ToArray(), password);
        }
        catch (Exception ex) when (ex is PdfFormatException or PdfPasswordException or InvalidDataException
            or ArgumentException or InvalidOperationException or OverflowException or NotSupportedException)
        {
            // An unreadable prefix becomes the only finding, so the change counts as not allowed.
            return ["The certified revision of the document cannot be read, so the changes made after it cannot be checked."];
        }
        var check = new DocMdpChanges(old, file, level);
        check.Check();
        return check._found;
    }

    private void Check()
    {
        // A change that removes the catalog or replaces it by another object is not tracked and could change what is shown.
        var oldRoot = _old.Trailer["Root"] as PdfRef;
        // Only object numbers are compared here, so a catalog kept under the same number passes
        // this test. Its content is checked later as a changed object.
        if (oldRoot is null || _new.Trailer["Root"] is not PdfRef newRoot || oldRoot.Num != newRoot.Num)
        {
            Report("The document catalog was replaced after the certification");
            return;
        }
        // Roles must exist before the loop below; otherwise every changed object would fall
        // through as Other and be reported.
        Classify(oldRoot);

        var changed = _new.ObjectsChangedAfter(_old.Data.Length);
        if (changed.Count > MaxChangedObjects)
        {
            Report("The updates after the certification change too many objects to check");
            return;
        }
        // Sorting keeps the order of the findings stable. When truncated at MaxReported, the
        // lowest object numbers win.
        changed.Sort();
        foreach (var num in changed)
        {
            if (_found.Count >= MaxReported) break;
            var before = _old.GetObject(num);
            var after = _new.GetObject(num);
            // Objects absent or null in the certified revision are new. They matter only once a
            // checked object refers to them, such as a field list or a page's Annots. Objects
            // rewritten with identical content are skipped.
            if (before is null || before.IsNull || Same(before, after)) continue;
            CheckObject(num, before, after);
        }
    }

    /// <summary>Walks the document against the certified revision and records the role of every object reachable in either one.</summary>
    private void Classify(PdfRef root)
    {
        _roles[root.Num] = Role.Catalog;
        var catalog = _old.Resolve(root) as PdfDict;
        // Only an indirect AcroForm gets its own role. A direct one lives inside the catalog and
        // is compared through CheckCatalog.
        if (catalog?["AcroForm"] is PdfRef formRef)
        {
            _roles[formRef.Num] = Role.AcroForm;
        }
        var acroForm = _old.GetDict(catalog, "AcroForm");
        if (acroForm?["Fields"] is PdfRef fieldsRef)
        {
            _roles[fieldsRef.Num] = Role.FieldList;
        }
        var fields = _old.GetArray(acroForm, "Fields");
        // An empty prefix keeps top-level names free of a leading dot.
        if (fields is not null) ClassifyFields(fields, "", null, 0);

        if (catalog?["Pages"] is PdfRef pagesRef) ClassifyPages(pagesRef);

        // TryAdd keeps any role assigned earlier, so Info does not hide a page or field that
        // shares its number.
        if (_old.Trailer["Info"] is PdfRef infoRef) _roles.TryAdd(infoRef.Num, Role.Free);
        if (catalog?["Metadata"] is PdfRef metadataRef) _roles.TryAdd(metadataRef.Num, Role.Free);
        // The DSS may be direct or indirect; ClassifyFree accepts either.
        if (catalog?["DSS"] is { } dss) ClassifyFree(dss, 0);
    }

    private void ClassifyFields(PdfArray kids, string prefix, string? inheritedType, int depth)
    {
        if (depth > MaxDepth) return;
        foreach (var kid in kids.Items)
        {
            // Only indirect kids are tagged, since roles are keyed by object number. Direct kid
            // dictionaries get no role.
            if (kid is not PdfRef { } reference || _roles.Count >= MaxWalked) continue;
            // Skipping numbers that already have a role also stops cycles in Kids.
            if (_roles.ContainsKey(reference.Num) || _old.Resolve(reference) is not PdfDict node) continue;
            // With prefix "form" and /T "sig1", the name is "form.sig1". A kid without /T, such as
            // a bare widget, keeps its parent's name.
            var name = _old.Resolve(node["T"]) is PdfString partial
                ? prefix.Length == 0 ? partial.Text : prefix + "." + partial.Text
                : prefix;
            // An inherited FT lets a widget without its own FT under a /Sig field become a
            // SignatureField.
            var fieldType = _old.GetName(node, "FT") ?? inheritedType;
            _roles[reference.Num] = fieldType == "Sig" ? Role.SignatureField : Role.Field;
            _fieldNames[reference.Num] = name;
            ClassifyAppearance(node);
            if (_old.GetArray(node, "Kids") is { } children) ClassifyFields(children, name, fieldType, depth + 1);
        }
    }

    /// <summary>The form's appearances belong to the field, so changing them may mean filling the form in.</summary>
    private void ClassifyAppearance(PdfDict annotation)
    {
        var ap = annotation["AP"];
        if (ap is PdfRef apRef) _roles.TryAdd(apRef.Num, Role.FieldAppearance);
        // An appearance dictionary maps its keys either to a stream or to a dictionary of
        // per-state streams.
        if (_old.Resolve(ap) is not PdfDict states) return;
        // The whole appearance, states included, is what changing fills in a form means.
        foreach (var value in states.Entries.Values)
        {
            if (value is PdfRef stateRef) _roles.TryAdd(stateRef.Num, Role.FieldAppearance);
            // A stream is also a PdfDict, so the pattern excludes it. Only a dictionary of states
            // has its entries tagged.
            if (_old.Resolve(value) is PdfDict { } state and not PdfStream)
            {
                foreach (var form in state.Entries.Values)
                {
                    if (form is PdfRef formRef) _roles.TryAdd(formRef.Num, Role.FieldAppearance);
                }
            }
        }
    }

    private void ClassifyPages(PdfRef root)
    {
        // An explicit stack replaces recursion. Kids are pushed in reverse so they pop in document
        // order, which numbers pages in reading order.
        var stack = new Stack<(PdfRef Node, int Depth)>();
        stack.Push((root, 0));
        var visited = new HashSet<int>();
        var pageCount = 0;
        while (stack.Count > 0 && visited.Count < MaxWalked)
        {
            var (node, depth) = stack.Pop();
            // The depth limit and the visited set stop cycles in the page tree.
            if (depth > 64 || !visited.Add(node.Num)) continue;
            if (_old.Resolve(node) is not PdfDict dict) continue;
            // A node with Kids that is not typed Page is an intermediate node. Anything else that
            // resolves to a dictionary is counted as a page.
            if (_old.GetArray(dict, "Kids") is { } kids && _old.GetName(dict, "Type") != "Page")
            {
                for (var i = kids.Count - 1; i >= 0; i--)
                {
                    if (kids[i] is PdfRef child) stack.Push((child, depth + 1));
                }
                continue;
            }
            // A page already tagged, for instance as a field, keeps that role and gets no page
            // number.
            if (_roles.ContainsKey(node.Num)) continue;
            _roles[node.Num] = Role.Page;
            _pageNumbers[node.Num] = ++pageCount;
            if (dict["Annots"] is PdfRef annotsRef)
            {
                _roles.TryAdd(annotsRef.Num, Role.PageAnnotations);
                _pageNumbers.TryAdd(annotsRef.Num, _pageNumbers[node.Num]);
            }
            var annots = _old.GetArray(dict, "Annots");
            if (annots is null) continue;
            foreach (var item in annots.Items)
            {
                if (item is not PdfRef { } annotRef || _roles.ContainsKey(annotRef.Num)) continue;
                if (_old.Resolve(annotRef) is not PdfDict annot) continue;
                // Widgets belong to fields, so ClassifyFields handles them. A widget reached only
                // through Annots keeps no role.
                if (_old.GetName(annot, "Subtype") == "Widget") continue;
                _roles[annotRef.Num] = Role.Annotation;
                if (annot["Popup"] is PdfRef popupRef) _roles.TryAdd(popupRef.Num, Role.Annotation);
                if (annot["AP"] is PdfRef apRef) _roles.TryAdd(apRef.Num, Role.Annotation);
                if (_old.Resolve(annot["AP"]) is PdfDict states)
                {
                    foreach (var value in states.Entries.Values)
                    {
                        if (value is PdfRef stateRef) _roles.TryAdd(stateRef.Num, Role.Annotation);
                    }
                }
            }
        }
    }

    /// <summary>Marks the objects whose changes are not examined, such as the DSS and what it refers to.</summary>
    private void ClassifyFree(PdfObject o, int depth)
    {
        // Each call handles one value. A reference is tagged Free and resolved, then an array or
        // dictionary has its items visited one level deeper. Once depth exceeds 4, nothing more is
        // tagged.
        for (var current = o; current is not null && depth <= 4 && _roles.Count < MaxWalked; depth++)
        {
            if (current is PdfRef { } reference)
            {
                // TryAdd fails for an object that already has a role. Descent stops there, which
                // also ends cycles.
                if (!_roles.TryAdd(reference.Num, Role.Free)) return;
                current = _old.Resolve(reference) ?? PdfNull.Instance;
            }
            // Streams are tagged, but their dictionary entries are not followed.
            if (current is PdfStream) return;
            if (current is PdfArray array)
            {
                foreach (var item in array.Items) ClassifyFree(item, depth + 1);
                return;
            }
            if (current is PdfDict dict)
            {
                foreach (var item in dict.Entries.Values) ClassifyFree(item, depth + 1);
                return;
            }
            return;
        }
    }

    private void CheckObject(int num, PdfObject before, PdfObject? after)
    {
        var role = _roles.TryGetValue(num, out var found) ? found : Role.Other;
        // Cross references, object streams and xref tables are rewritten by later updates without anything changing in the document.
        if (role == Role.Free || before is PdfStream { } stream && _old.GetName(stream, "Type") is "ObjStm" or "XRef") return;

        // Each guarded case requires dictionaries on both sides. A catalog, form, field or page
        // whose type changed falls past the switch and is reported by the generic message.
        switch (role)
        {
            case Role.Catalog when before is PdfDict { } oldCatalog && after is PdfDict { } newCatalog:
                CheckCatalog(oldCatalog, newCatalog);
                return;
            case Role.AcroForm when before is PdfDict { } oldForm && after is PdfDict { } newForm:
                CheckAcroForm(oldForm, newForm);
                return;
            case Role.FieldList:
                CheckFieldList(before as PdfArray, _new.Resolve(after) as PdfArray);
                return;
            case Role.Field or Role.SignatureField when before is PdfDict { } oldField && after is PdfDict { } newField:
                CheckField(num, oldField, newField, role == Role.SignatureField);
                return;
            case Role.FieldAppearance:
                // Changes to field appearances pass from level 2 upward.
                if (_level < 2) Report($"The appearance of a form field was changed after the certification, {DocMdp.Allows(_level)}");
                return;
            case Role.Page when before is PdfDict { } oldPage && after is PdfDict { } newPage:
                CheckPage(num, oldPage, newPage);
                return;
            case Role.PageAnnotations:
                // GetValueOrDefault yields page 0 for an array that was never tied to a page.
                CheckAnnotations(_pageNumbers.GetValueOrDefault(num), before as PdfArray, _new.Resolve(after) as PdfArray);
                return;
            case Role.Annotation:
                // Annotation changes and deletions pass only at level 3.
                if (_level < 3) Report($"An annotation was changed or deleted after the certification, {DocMdp.Allows(_level)}");
                return;
        }
        // Reached for Other roles and for type mismatches. A null or missing new object is
        // reported as a deletion.
        Report(after is null || after.IsNull
            ? $"Object {num} was deleted after the certification, {DocMdp.Allows(_level)}"
            : Describe(num, role) + " was changed after the certification, " + DocMdp.Allows(_level));
    }

    /// <summary>
    /// A field without /T produces empty quotes in the message.
    /// </summary>
    private string Describe(int num, Role role) => role switch
    {
        Role.Catalog => "The document catalog",
        Role.AcroForm => "The form",
        Role.Page => $"Page {_pageNumbers.GetValueOrDefault(num)}",
        Role.Field or Role.SignatureField => "The field \"" + _fieldNames.GetValueOrDefault(num) + "\"",
        _ => $"Object {num}",
    };

    private void CheckCatalog(PdfDict before, PdfDict after)
    {
        foreach (var key in ChangedKeys(before, after))
        {
            // These catalog keys may change at every level.
            if (key is "DSS" or "Extensions" or "Metadata") continue;
            // A direct AcroForm is compared key by key. If either side does not resolve to a
            // dictionary, the change is reported as a catalog change.
            if (key == "AcroForm" && _old.Resolve(before["AcroForm"]) is PdfDict oldForm
                && _new.Resolve(after["AcroForm"]) is PdfDict newForm)
            {
                CheckAcroForm(oldForm, newForm);
                continue;
            }
            Report($"The document catalog's /{key} was changed after the certification, {DocMdp.Allows(_level)}");
        }
    }

    private void CheckAcroForm(PdfDict before, PdfDict after)
    {
        foreach (var key in ChangedKeys(before, after))
        {
            switch (key)
            {
                case "Fields":
                    CheckFieldList(_old.Resolve(before["Fields"]) as PdfArray, _new.Resolve(after["Fields"]) as PdfArray);
                    break;
                // The guard applies only to this label, so at level 1 these keys fall to the
                // default case and are reported.
                case "DR" or "DA" or "NeedAppearances" when _level >= 2:
                    break;
                // SigFlags may change at any level.
                case "SigFlags":
                    break;
                default:
                    Report($"The form's /{key} was changed after the certification, {DocMdp.Allows(_level)}");
                    break;
            }
        }
    }

    private void CheckFieldList(PdfArray? before, PdfArray? after)
    {
        var (removed, added) = Difference(before, after);
        // Any number of removals yields one message.
        if (removed.Count > 0)
        {
            Report($"A form field was removed after the certification, {DocMdp.Allows(_level)}");
        }
        foreach (var item in added)
        {
            // Items that do not resolve to a dictionary are skipped.
            if (_new.Resolve(item) is not PdfDict field) continue;
            var problem = NewFieldProblem(field);
            if (problem is not null) Report(problem);
        }
    }

    private void CheckField(int num, PdfDict before, PdfDict after, bool signature)
    {
        // Signing an empty signature field sets its value and may change its flags and appearance.
        var addingASignature = signature && Value(_old, before) is null && Value(_new, after) is { } added
            && (_level >= 2 || IsDocumentTimestamp(added));
        foreach (var key in ChangedKeys(before, after))
        {
            // V and AP on a signature field pass only while it is being signed; on other fields
            // they pass from level 2. F passes only while a signature is added. AS and RV pass
            // from level 2, and only on non-signature fields. Example: at level 1, an empty
            // signature field receiving a V with SubFilter ETSI.RFC3161 may change V, AP and F.
            var allowed = key switch
            {
                "V" or "AP" => signature ? addingASignature : _level >= 2,
                "F" => addingASignature,
                "AS" or "RV" => _level >= 2 && !signature,
                _ => false,
            };
            if (allowed) continue;
            Report(signature && key == "V"
                ? $"The signature in field \"{_fieldNames.GetValueOrDefault(num)}\" was changed after the certification, {DocMdp.Allows(_level)}"
                : $"The field \"{_fieldNames.GetValueOrDefault(num)}\" (/{key}) was changed after the certification, {DocMdp.Allows(_level)}");
        }
    }

    private void CheckPage(int num, PdfDict before, PdfDict after)
    {
        foreach (var key in ChangedKeys(before, after))
        {
            // A changed Annots entry is compared as an annotation list instead of being reported
            // outright.
            if (key == "Annots")
            {
                CheckAnnotations(_pageNumbers.GetValueOrDefault(num), _old.Resolve(before[key]) as PdfArray, _new.Resolve(after[key]) as PdfArray);
                continue;
            }
            Report($"Page {_pageNumbers.GetValueOrDefault(num)} (/{key}) was changed after the certification, {DocMdp.Allows(_level)}");
        }
    }

    private void CheckAnnotations(int page, PdfArray? before, PdfArray? after)
    {
        var (removed, added) = Difference(before, after);
        foreach (var item in removed)
        {
            // At level 3, removing a non-widget annotation passes. Removing a widget, or an item
            // that does not resolve to a dictionary, is always reported.
            if (_level >= 3 && _old.Resolve(item) is PdfDict { } old && _old.GetName(old, "Subtype") != "Widget") continue;
            Report($"An annotation or form field was removed from page {page} after the certification, {DocMdp.Allows(_level)}");
        }
        foreach (var item in added)
        {
            if (_new.Resolve(item) is not PdfDict annot) continue;
            // A widget added to a page is judged as a new form field.
            if (_new.GetName(annot, "Subtype") == "Widget")
            {
                var problem = NewFieldProblem(annot);
                if (problem is not null) Report(problem);
                continue;
            }
            if (_level < 3) Report($"An annotation was added to page {page} after the certification, {DocMdp.Allows(_level)}");
        }
    }

    /// <summary>Says what is wrong with a form field added after the certification, or null when it is allowed.</summary>
    private string? NewFieldProblem(PdfDict? field)
    {
        if (field is null) return null;
        // The field type is searched up the Parent chain in the new file. Any new field other than
        // a signature field is reported.
        if (FieldType(field) != "Sig") return $"A form field was added after the certification, {DocMdp.Allows(_level)}";
        // A visible signature needs an appearance, and an appearance is signed page content, so it is never allowed.
        if (IsVisible(field))
        {
            return "A visible signature field was added after the certification, "
                + "which allows only invisible new signatures and the signature fields it was certified with";
        }
        // From level 2 upward, a new invisible signature field passes whether or not it is signed.
        if (_level >= 2) return null;
        // At the strictest level a new signature must be a document timestamp.
        var hops = 0;
        // The first dictionary /V found on the field or an ancestor decides the outcome.
        for (PdfDict? node = field; node is not null && hops < MaxDepth; hops++, node = _new.GetDict(node, "Parent"))
        {
            if (_new.Resolve(node["V"]) is PdfDict { } signature)
            {
                if (!IsDocumentTimestamp(signature)) return $"A signature was added after the certification, {DocMdp.Allows(_level)}";
                return null;
            }
        }
        // At level 1, a new signature field without a signature value is reported.
        return $"A signature field was added after the certification, {DocMdp.Allows(_level)}";
    }

    private bool IsVisible(PdfDict field)
    {
        if (HasArea(field)) return true;
        if (_new.GetArray(field, "Kids") is { } kids)
        {
            // Only the first 1000 kids are examined.
            for (var i = 0; i < kids.Count && i < 1000; i++)
            {
                if (_new.Resolve(kids[i]) is PdfDict { } kid && HasArea(kid)) return true;
            }
        }
        return false;
    }

    private bool HasArea(PdfDict annotation)
    {
        var rect = _new.GetNumbers(annotation, "Rect");
        // With Rect [0 0 0 20], the width is 0 and the area is 0, so the annotation is invisible.
        // A Rect without exactly four numbers also counts as invisible.
        return rect is { Length: 4 } && Math.Abs(rect[2] - rect[0]) * Math.Abs(rect[3] - rect[1]) > 0;
    }

    private static PdfDict? Value(PdfFile file, PdfDict field)
    {
        var hops = 0;
        for (PdfDict? node = field; node is not null && hops < MaxDepth; hops++, node = file.GetDict(node, "Parent"))
        {
            var value = file.Resolve(node["V"]);
            // The search stops at the first non-null /V. A value that is not a dictionary yields
            // null instead of continuing to the parent.
            if (value is not null && !value.IsNull) return value as PdfDict;
        }
        return null;
    }

    private bool IsDocumentTimestamp(PdfDict sig) => _new.GetName(sig, "SubFilter") == "ETSI.RFC3161";

    private string? FieldType(PdfDict field)
    {
        var hops = 0;
        for (PdfDict? node = field; node is not null && hops < MaxDepth; hops++, node = _new.GetDict(node, "Parent"))
        {
            var type = _new.GetName(node, "FT");
            if (type is not null) return type;
        }
        return null;
    }

    private void Report(string message)
    {
        // The period is appended before the duplicate test, so identical messages collapse into
        // one.
        message += ".";
        if (_found.Count < MaxReported && !_found.Contains(message)) _found.Add(message);
    }

    private static IEnumerable<string> ChangedKeys(PdfDict before, PdfDict after)
    {
        foreach (var (key, value) in before.Entries)
        {
            // Every key of the old dictionary is compared with the new value. A removed key is
            // reported unless its old value was null.
            if (!Same(value, after[key])) yield return key;
        }
        foreach (var (key, value) in after.Entries)
        {
            // A newly added key whose value is null is treated as absent.
            if (!before.ContainsKey(key) && !value.IsNull) yield return key;
        }
    }

    /// <summary>The indirect references present on one side of an array but not the other.</summary>
    private static (List<PdfObject> Removed, List<PdfObject> Added) Difference(PdfArray? before, PdfArray? after)
    {
        var removed = new List<PdfObject>();
        var added = new List<PdfObject>();
        // Set membership uses PdfRef equality, so reordering or repeating references is not a
        // change. With [1 0 R, 2 0 R] becoming [2 0 R, 3 0 R], 1 0 R is removed and 3 0 R is
        // added.
        var oldRefs = new HashSet<PdfRef>();
        var newRefs = new HashSet<PdfRef>();
        foreach (var item in before?.Items ?? [])
        {
            // Direct items cannot be matched, so each old direct item is removed and each new one
            // is added.
            if (item is PdfRef reference) oldRefs.Add(reference);
            else removed.Add(item);
        }
        foreach (var item in after?.Items ?? [])
        {
            if (item is PdfRef reference) newRefs.Add(reference);
            else added.Add(item);
        }
        foreach (var reference in oldRefs)
        {
            if (!newRefs.Contains(reference)) removed.Add(reference);
        }
        foreach (var reference in newRefs)
        {
            if (!oldRefs.Contains(reference)) added.Add(reference);
        }
        return (removed, added);
    }

    private static bool Same(PdfObject? a, PdfObject? b, int depth = 0)
    {
        if (ReferenceEquals(a, b)) return true;
        // A missing value and PdfNull count as the same.
        if (a is null || a.IsNull) return b is null || b.IsNull;
        // Values nested deeper than 64 levels are treated as different.
        if (b is null || depth > 64) return false;
        return a switch
        {
            PdfRef x => x.Equals(b as PdfRef),
            PdfNumber x => x.Value.Equals((b as PdfNumber)?.Value),
            PdfString x => b is PdfString y && x.Bytes.AsSpan().SequenceEqual(y.Bytes),
            PdfName x => b is PdfName y && string.Equals(x.Value, y.Value, StringComparison.Ordinal),
            PdfBool x => b is PdfBool y && x.Value == y.Value,
            PdfArray x => b is PdfArray y && x.Count == y.Count
                && x.Items.Select((item, i) => Same(item, y.Items[i], depth + 1)).All(same => same),
            PdfStream x => b is PdfStream y && x.RawData.AsSpan().SequenceEqual(y.RawData) && SameEntries(x, y, depth),
            PdfDict x => b is PdfDict y and not PdfStream && SameEntries(x, y, depth),
            _ => false,
        };
    }

    private static bool SameEntries(PdfDict a, PdfDict b, int depth)
    {
        foreach (var (key, value) in a.Entries)
        {
            if (!Same(value, b[key], depth + 1)) return false;
        }
        foreach (var (key, value) in b.Entries)
        {
            // As in ChangedKeys, a key added with a null value does not count as a difference.
            if (!a.ContainsKey(key) && !value.IsNull) return false;
        }
        return true;
    }
}
