/*
 * Reads a PDF's interactive form, fills its fields from name/value pairs, optionally flattens it,
 * and writes the result as an incremental update. The constructor walks the page tree and the
 * field tree once. GetFields only describes those fields, while Fill sets values, redraws
 * appearance streams and may flatten. Every modification goes through Edit, Add, Reserve or Put
 * into one map of changed objects keyed by object number, and R resolves references through that
 * map first, so later steps see earlier edits. WriteIncremental serialises that map after the
 * original bytes. Appearance text uses the form's own font where it can, otherwise a fallback font
 * program that is embedded as a subset once all fields are drawn.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using PdfPecker.Fonts;
using PdfPecker.Rendering;
using PdfPecker.Rendering.Content;
using PdfPecker.Rendering.Fonts;
using PdfPecker.Rendering.Parsing;
using PdfPecker.Signing;

namespace PdfPecker.Pdf;

/// <summary>
/// Reads a PDF's acroform and fills it in, writing an incremental update.
///
/// <para>An acroform (PDF 32000-1:2008 §12.7) is a tree of fields hanging off the
/// catalog's <c>/AcroForm</c>; the widgets that draw the fields are either the same
/// dictionaries or their children. A field's value lives in <c>/V</c>, which
/// inherits through <c>/Parent</c>.</para>
///
/// <para>Filling writes values to the fields and draws new appearance streams for the
/// text and choice fields it fills from the field's default appearance string
/// (<c>/DA</c>); when the form sets <c>/NeedAppearances</c>, or a flattened form has a
/// widget without an appearance stream, the other text and choice fields are drawn as
/// well. <c>/NeedAppearances</c> and <c>/XFA</c> are then removed from the form.</para>
///
/// <para>A document with a non-empty <c>/Perms</c> entry in the catalog, or with a
/// signature field holding a signature, is a signed one. Its filled copy is returned as
/// the incremental update alone, and flattening it is refused.</para>
/// </summary>
internal sealed partial class PdfFormEditor
{
    /// <summary>
    /// Caps the rows a list box appearance draws, however many options the field lists.
    /// </summary>
    private const int MaxListRows = 1000;
    /// <summary>
    /// Upper bound on the rows Wrap returns, so a very long multiline value cannot grow the
    /// appearance stream without limit.
    /// </summary>
    private const int MaxWrappedLines = 10_000;
    /// <summary>
    /// Caps how many field nodes and kid widgets CollectFields counts together, and how many /Opt
    /// items ChoiceOptions reads.
    /// </summary>
    private const int MaxFields = 100_000;
    /// <summary>
    /// Depth limit for the field tree walk, for reference chains in R and for /Parent lookups in
    /// Inherited; deeper or cyclic structures stop there instead of recursing further.
    /// </summary>
    private const int MaxDepth = 32;
    /// <summary>
    /// Budget for the summed lengths of all fully qualified names, since each child's name repeats
    /// its parent's full name.
    /// </summary>
    private const int MaxFieldNameChars = 8_388_608;

    private readonly PdfFile _file;
    private readonly CancellationToken _cancel;
    private readonly PdfRef _rootRef;
    /// <summary>
    /// Every object this editor has created or modified, keyed by object number with its
    /// generation; R consults it before the file, and WriteIncremental writes exactly these
    /// entries.
    /// </summary>
    private readonly Dictionary<int, (int Gen, PdfObject Object)> _changed = new();
    /// <summary>
    /// Fields in tree order; a node with child fields is listed only if it also has widgets of its
    /// own.
    /// </summary>
    private readonly List<Field> _fields = new();
    /// <summary>
    /// Page references in document order; index i is reported as page i+1.
    /// </summary>
    private readonly List<PdfRef> _pages = new();
    /// <summary>
    /// Maps a widget's object number to the index of the first page whose /Annots lists it.
    /// </summary>
    private readonly Dictionary<int, int> _widgetPage = new();
    /// <summary>
    /// Next free object number for Add and Reserve; it only grows.
    /// </summary>
    private int _next;

    private PdfFormEditor(PdfFile file, CancellationToken cancel)
    {
        _file = file;
        _cancel = cancel;
        // The catalog must be reached through a reference, because edits to it are stored and
        // written under that reference's object number.
        _rootRef = file.Trailer["Root"] as PdfRef ?? throw new InvalidDataException("The PDF has no document catalog reference.");
        if (file.Resolve(_rootRef) is not PdfDict)
            throw new InvalidDataException("The PDF has no document catalog.");
        // Example: /Size 40 with a highest object number of 45 makes new objects start at 46, so
        // nothing added reuses an existing number.
        _next = Math.Max(file.GetInt(file.Trailer, "Size", 0), file.MaxObjectNumber + 1);
        CollectPages();
        CollectFields();
    }

    /// <summary>
    /// Parser failures become InvalidDataException, so callers see one exception type for an
    /// unreadable file; other exceptions pass through unchanged.
    /// </summary>
    private static PdfFile Open(byte[] pdf, string? password)
    {
        try { return PdfFile.Open(pdf, password); }
        catch (PdfFormatException e) { throw new InvalidDataException("The PDF is not readable: " + e.Message, e); }
    }

    /// <summary>
    /// Describes every collected field without recording any change; nothing is written.
    /// </summary>
    public static IReadOnlyList<PdfFormField> GetFields(byte[] pdf, string? password)
    {
        // The scope from BeginRender stays open for the whole call and is disposed on return; this
        // path cannot be cancelled.
        using var _ = PdfFile.BeginRender(CancellationToken.None, 536_870_912);
        var editor = new PdfFormEditor(Open(pdf, password), CancellationToken.None);
        return editor._fields.Select(editor.Describe).ToList();
    }

    /// <summary>
    /// Order matters: signing is checked before any edit, values are set before flattening so the
    /// flattened widgets carry the new appearances, and an unchanged document returns a copy of the
    /// input.
    /// </summary>
    public static byte[] Fill(byte[] pdf, IDictionary<string, string> values, PdfFormFillOptions options,
        CancellationToken cancel)
    {
        using var _ = PdfFile.BeginRender(cancel, 536_870_912);
        var file = Open(pdf, options.Password);
        var editor = new PdfFormEditor(file, cancel);
        // Decided on the unedited document, so the fill itself cannot change the answer.
        var signed = editor.IsSigned();
        if (options.Flatten && signed)
            throw new InvalidOperationException("The PDF is digitally signed, and flattening its form would invalidate the signatures.");
        editor.FillValues(values, options);
        if (options.Flatten)
            editor.FlattenFields();
        // Example: an empty value map on a form that needs no redrawing records nothing, and the
        // caller still gets a fresh array, not the input itself.
        if (editor._changed.Count == 0)
            return (byte[])pdf.Clone();
        var updated = editor.WriteIncremental(pdf, options.CreationDate);
        // A signed or encrypted file is returned as the incremental update; any other
        // file is rewritten.
        if (signed || file.Decryptor != null)
            return updated;
        // The update is reopened with no password and passed through PdfRewriter; its output is
        // copied into a new array.
        return PdfRewriter.Write(Open(updated, null), null, options.CreationDate).Span.ToArray();
    }

    // ---------------------------------------------------------------- structure

    private void CollectPages()
    {
        // Object numbers already visited, so a page tree that loops back on itself is walked only
        // once.
        var seen = new HashSet<int>();

        void Walk(PdfObject? node, int depth)
        {
            // Stops below depth 64, at direct nodes and at repeats; a page must therefore be
            // referenced indirectly to be counted.
            if (depth > 64 || node is not PdfRef pageRef || !seen.Add(pageRef.Num)) return;
            // Non-dictionary nodes are skipped, and the page count stops at one million.
            if (R(pageRef) is not PdfDict dict || _pages.Count >= 1_000_000) return;
            // A node with /Kids is a tree node unless it says /Type /Page; a dictionary without
            // /Kids is taken as a page whatever its /Type.
            if (A(dict, "Kids") is { } kids && Nm(dict, "Type") != "Page")
            {
                foreach (var kid in kids.Items)
                    Walk(kid, depth + 1);
                return;
            }
            // Zero-based index; Describe adds one when it reports a page.
            var index = _pages.Count;
            _pages.Add(pageRef);
            // TryAdd keeps the first page for a widget listed on several pages; direct annotation
            // dictionaries have no object number and are not mapped.
            if (A(dict, "Annots") is { } annots)
                foreach (var annot in annots.Items)
                    if (annot is PdfRef annotRef)
                        _widgetPage.TryAdd(annotRef.Num, index);
        }

        // The walk begins at the catalog's /Pages entry with depth 0.
        Walk(Catalog["Pages"], 0);
    }

    private void CollectFields()
    {
        // No /AcroForm, or no /Fields array, leaves the field list empty.
        var roots = A(AcroForm, "Fields");
        if (roots == null) return;
        var seen = new HashSet<int>();
        var count = 0;
        long nameChars = 0;

        // Builds fully qualified names by joining partial /T names with dots; a node without /T
        // takes its parent's name unchanged.
        void Walk(PdfObject item, string prefix, int depth)
        {
            // count covers field nodes and kid widgets alike, so MaxFields bounds their total;
            // past either limit the rest of the tree is dropped without an error.
            if (depth > MaxDepth || ++count > MaxFields) return;
            // seen is shared between fields and widgets, so each object is used at most once,
            // whether it is reached as a field or as a widget.
            if (item is not PdfRef fieldRef || !seen.Add(fieldRef.Num) || R(fieldRef) is not PdfDict dict) return;
            var partial = Str(dict["T"]);
            // The +1 stands for the joining dot. Example: prefix "a.b" and partial "c" add 5
            // characters to the budget.
            nameChars += prefix.Length + 1 + (partial?.Length ?? 0);
            if (nameChars > MaxFieldNameChars) return;
            // Example: prefix "form" and /T "name" give "form.name"; an empty prefix gives just
            // "name".
            var name = partial == null ? prefix : prefix.Length == 0 ? partial : prefix + "." + partial;
            var field = new Field { Name = name, Ref = fieldRef };
            var hasChildFields = false;
            if (A(dict, "Kids") is { } kids)
            {
                foreach (var kid in kids.Items)
                {
                    if (R(kid) is not PdfDict kidDict) continue;
                    // A kid with its own /T is a child field and is walked recursively; a kid
                    // without /T is treated as a widget of this field, kept only if it is a
                    // reference and counted against MaxFields.
                    if (kidDict["T"] != null)
                    {
                        hasChildFields = true;
                        Walk(kid, name, depth + 1);
                    }
                    else if (kid is PdfRef widgetRef && seen.Add(widgetRef.Num) && ++count <= MaxFields)
                        field.Widgets.Add(widgetRef);
                }
            }
            // A field dictionary that is itself a widget, with field and annotation merged, is put
            // first among its widgets, ahead of kid widgets.
            if (Nm(dict, "Subtype") == "Widget")
                field.Widgets.Insert(0, fieldRef);
            // Nodes that only group child fields are not listed; a node with neither widgets nor
            // child fields is still kept as a field.
            if (field.Widgets.Count > 0 || !hasChildFields)
                _fields.Add(field);
        }

        foreach (var item in roots.Items)
            Walk(item, "", 0);
    }

    // ---------------------------------------------------------------- objects

    /// <summary>Resolves a reference, preferring the objects changed here.</summary>
    private PdfObject? R(PdfObject? o)
    {
        // Follows chains of references up to MaxDepth steps; a changed object replaces the file's
        // copy, and an unchanged reference is handed to the file to resolve.
        for (var depth = 0; depth < MaxDepth && o is PdfRef r; depth++)
        {
            if (!_changed.TryGetValue(r.Num, out var changed))
                return _file.Resolve(r);
            o = changed.Object;
        }
        // A chain that is still a reference after MaxDepth hops resolves to null.
        return o is PdfRef ? null : o;
    }

    /// <summary>
    /// D, A, Nm, I, Nums and Str all resolve through R, so they see edits made earlier in this run,
    /// and each returns null or the fallback when the dictionary or entry is missing or of another
    /// type.
    /// </summary>
    private PdfDict? D(PdfDict? d, string key) => d == null ? null : R(d[key]) as PdfDict;

    private PdfArray? A(PdfDict? d, string key) => d == null ? null : R(d[key]) as PdfArray;

    private string? Nm(PdfDict? d, string key) => d == null ? null : (R(d[key]) as PdfName)?.Value;

    private int I(PdfDict? d, string key, int fallback = 0) =>
        d != null && R(d[key]) is PdfNumber n ? n.IntValue : fallback;

    /// <summary>
    /// Non-numeric items become 0 instead of failing, keeping the array length. Example: [0 0 (x)
    /// 10] gives {0, 0, 0, 10}.
    /// </summary>
    private double[]? Nums(PdfDict? d, string key)
    {
        if (A(d, key) is not { } array) return null;
        var values = new double[array.Count];
        for (var i = 0; i < array.Count; i++)
            values[i] = R(array[i]) is PdfNumber n ? n.Value : 0;
        return values;
    }

    private string? Str(PdfObject? o) => (R(o) as PdfString)?.Text;

    /// <summary>
    /// Resolved on every access, so code that runs after the catalog is edited reads the edited
    /// copy.
    /// </summary>
    private PdfDict Catalog => R(_rootRef) as PdfDict ?? throw new InvalidDataException("The PDF has no document catalog.");

    private PdfDict? AcroForm => D(Catalog, "AcroForm");

    /// <summary>A writable copy of an object, recorded as changed.</summary>
    private PdfDict Edit(PdfRef r)
    {
        // A second Edit of the same object returns the same copy, so changes accumulate; if that
        // slot holds something other than a dictionary, a fresh copy from the file replaces it.
        if (_changed.TryGetValue(r.Num, out var changed) && changed.Object is PdfDict edited)
            return edited;
        // A missing or non-dictionary object is replaced by an empty dictionary for the caller to
        // fill.
        var original = _file.Resolve(r) as PdfDict ?? new PdfDict();
        // Entries are copied into a new ordinal dictionary so the parsed file's objects are not
        // altered; a stream keeps its raw data and the filter entries that describe it.
        PdfDict copy = original is PdfStream stream
            ? new PdfStream(new Dictionary<string, PdfObject>(stream.Entries, StringComparer.Ordinal), stream.RawData)
            : new PdfDict(new Dictionary<string, PdfObject>(original.Entries, StringComparer.Ordinal));
        // Recorded under the object's own generation so the update replaces the existing object.
        _changed[r.Num] = (r.Gen, copy);
        return copy;
    }

    private PdfRef Add(PdfObject o)
    {
        // New objects always get generation 0 and the next free number.
        var r = new PdfRef(_next++, 0);
        _changed[r.Num] = (0, o);
        return r;
    }

    /// <summary>
    /// Claims a number without storing anything; an object must be Put there later, or nothing is
    /// written under that number.
    /// </summary>
    private PdfRef Reserve() => new(_next++, 0);

    /// <summary>
    /// Stores an object under a reserved or existing number, replacing any earlier change to it.
    /// </summary>
    private void Put(PdfRef r, PdfObject o) => _changed[r.Num] = (r.Gen, o);

    /// <summary>
    /// Compresses with zlib framing, the format FlateDecode reads, and sets /Filter in the caller's
    /// dictionary, which becomes the stream's own.
    /// </summary>
    private static PdfStream FlateStream(Dictionary<string, PdfObject> entries, ReadOnlySpan<byte> data)
    {
        using var buffer = new MemoryStream();
        // The zlib stream is disposed before the buffer is read, so its last block and checksum
        // are flushed; leaveOpen keeps the buffer usable.
        using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(data);
        entries["Filter"] = PdfName.Get("FlateDecode");
        return new PdfStream(entries, buffer.ToArray());
    }

    /// <summary>
    /// PDF names are case-sensitive, so the dictionaries built here use ordinal keys.
    /// </summary>
    private static Dictionary<string, PdfObject> Entries() => new(StringComparer.Ordinal);

    // ---------------------------------------------------------------- fields

    /// <summary>A field entry, looked up through the field's parents.</summary>
    private PdfObject? Inherited(PdfRef field, string key)
    {
        // Walks up /Parent at most MaxDepth levels; an entry that resolves to PDF null or to
        // nothing counts as absent, and the search goes on to the parent.
        var dict = R(field) as PdfDict;
        for (var depth = 0; dict != null && depth < MaxDepth; dict = D(dict, "Parent"), depth++)
            if (dict[key] is { } raw && R(raw) is { IsNull: false } value)
                return value;
        return null;
    }

    private string? FieldType(Field f) => (Inherited(f.Ref, "FT") as PdfName)?.Value;

    /// <summary>
    /// Field flags inherit like /FT; a missing /Ff means no flags.
    /// </summary>
    private int Flags(Field f) => Inherited(f.Ref, "Ff") is PdfNumber n ? n.IntValue : 0;

    /// <summary>
    /// Pushbutton wins over radio when both bits are set; a choice field without the combo bit is a
    /// list box; any other or missing /FT is treated as text.
    /// </summary>
    private PdfFormFieldType Kind(Field f)
    {
        var flags = Flags(f);
        return FieldType(f) switch
        {
            "Btn" => (flags & FfPushButton) != 0 ? PdfFormFieldType.PushButton
                : (flags & FfRadio) != 0 ? PdfFormFieldType.RadioButton : PdfFormFieldType.CheckBox,
            "Ch" => (flags & FfCombo) != 0 ? PdfFormFieldType.ComboBox : PdfFormFieldType.ListBox,
            "Sig" => PdfFormFieldType.Signature,
            _ => PdfFormFieldType.Text,
        };
    }

    /// <summary>A choice field's options: export value and displayed text.</summary>
    private List<(string Value, string Display)> ChoiceOptions(Field f)
    {
        var list = new List<(string Value, string Display)>();
        if (Inherited(f.Ref, "Opt") is not PdfArray opt) return list;
        // Items are a string, an [export display] pair or a one-element array; anything else is
        // dropped. Example: [(a) [(b) (Bee)]] gives (a, a) and (b, Bee).
        foreach (var item in opt.Items.Take(MaxFields))
        {
            var o = R(item);
            if (o is PdfString s)
                list.Add((s.Text, s.Text));
            else if (o is PdfArray { Count: >= 2 } pair && Str(pair[0]) is { } value)
                list.Add((value, Str(pair[1]) ?? value));
            else if (o is PdfArray { Count: 1 } single && Str(single[0]) is { } only)
                list.Add((only, only));
        }
        return list;
    }

    /// <summary>A button field's on states, each with its export value where <c>/Opt</c> gives one.</summary>
    private List<(string State, string Display)> ButtonOptions(Field f)
    {
        var opt = Inherited(f.Ref, "Opt") as PdfArray;
        var list = new List<(string State, string Display)>();
        // Widget i is paired with /Opt item i, so export values apply only when widgets and /Opt
        // line up; a widget with no on state is skipped but still uses its index.
        for (var i = 0; i < f.Widgets.Count; i++)
        {
            var state = OnState(f.Widgets[i]);
            if (state == null) continue;
            var display = opt != null && i < opt.Count && Str(opt[i]) is { } export ? export : state;
            // An on state shared by several widgets is listed once, with the first widget's
            // display text.
            if (!list.Any(x => x.State == state))
                list.Add((state, display));
        }
        return list;
    }

    private string? OnState(PdfRef widget)
    {
        // Takes the first key other than Off in the widget's normal appearance dictionary, in the
        // order that dictionary enumerates its keys.
        var normal = D(D(R(widget) as PdfDict, "AP"), "N");
        if (normal != null)
            foreach (var key in normal.Entries.Keys)
                if (key != "Off")
                    return key;
        return null;
    }

    private PdfFormField Describe(Field f)
    {
        var kind = Kind(f);
        var flags = Flags(f);
        var values = new List<string>();
        var v = Inherited(f.Ref, "V");
        switch (kind)
        {
            case PdfFormFieldType.CheckBox:
            case PdfFormFieldType.RadioButton:
                // A /V name is the value; without one, the first widget /AS that is not Off stands
                // in, and Off when none is on.
                if (v is PdfName state)
                    values.Add(state.Value);
                else
                    values.Add(f.Widgets.Select(w => Nm(R(w) as PdfDict, "AS")).FirstOrDefault(s => s != null && s != "Off") ?? "Off");
                break;
            case PdfFormFieldType.ComboBox:
            case PdfFormFieldType.ListBox:
                // A multi-select list keeps an array in /V; its non-string items are skipped.
                if (v is PdfArray chosen)
                    values.AddRange(chosen.Items.Select(Str).OfType<string>());
                else if (Str(v) is { } choice)
                    values.Add(choice);
                break;
            case PdfFormFieldType.Text:
                if (Str(v) is { } text)
                    values.Add(text);
                break;
        }
        List<(string Value, string Display)> options = kind is PdfFormFieldType.CheckBox or PdfFormFieldType.RadioButton
            ? ButtonOptions(f)
            : kind is PdfFormFieldType.ComboBox or PdfFormFieldType.ListBox ? ChoiceOptions(f) : new List<(string Value, string Display)>();

        // Pages are numbered from 1 and come first from the /Annots map; 0 means no page was
        // found.
        var page = f.Widgets.Select(w => _widgetPage.TryGetValue(w.Num, out var index) ? index + 1 : 0).FirstOrDefault(p => p > 0);
        // For widgets that no page lists, the widget's /P entry is used when it points at a
        // collected page.
        if (page == 0)
        {
            foreach (var widget in f.Widgets)
            {
                if (R(widget) is PdfDict dict && dict["P"] is PdfRef pageRef)
                {
                    var index = _pages.FindIndex(p => p.Num == pageRef.Num);
                    if (index >= 0)
                    {
                        page = index + 1;
                        break;
                    }
                }
            }
        }

        // Flag bits are tested on the inherited /Ff, MaxLen is inherited with 0 meaning none, and
        // /TU is read only from the field's own dictionary.
        return new PdfFormField(f.Name, kind, values,
            options.Select(o => new PdfFormFieldOption(o.Value, o.Display)).ToList(),
            (flags & FfReadOnly) != 0, (flags & FfRequired) != 0, (flags & FfMultiline) != 0,
            (flags & FfPassword) != 0, (flags & FfMultiSelect) != 0, (flags & FfEdit) != 0,
            Inherited(f.Ref, "MaxLen") is PdfNumber maxLen ? maxLen.IntValue : 0,
            Str((R(f.Ref) as PdfDict)?["TU"]), page);
    }

    private bool IsSigned()
    {
        // Any /Perms dictionary with at least one entry counts as signed, whether or not a
        // signature field exists.
        if (D(Catalog, "Perms") is { Entries.Count: > 0 })
            return true;
        // A signature field counts only when its inherited /V is a dictionary; an empty signature
        // field does not.
        return _fields.Any(f => FieldType(f) == "Sig" && Inherited(f.Ref, "V") is PdfDict);
    }

    // ---------------------------------------------------------------- filling

    private void FillValues(IDictionary<string, string> values, PdfFormFillOptions options)
    {
        // When two fields share a fully qualified name, the first in tree order wins.
        var byName = new Dictionary<string, Field>(StringComparer.Ordinal);
        foreach (var field in _fields)
            byName.TryAdd(field.Name, field);

        var toDraw = new List<(Field Field, string? Shown)>();
        // Values are applied in the caller's order; an exception partway leaves earlier edits in
        // _changed, but Fill writes nothing because the exception leaves it too.
        foreach (var (name, value) in values)
        {
            _cancel.ThrowIfCancellationRequested();
            // A null name is rejected outright, while a null value is filled as an empty string.
            if (name == null)
                throw new ArgumentException("A field name is null.", nameof(values));
            if (!byName.TryGetValue(name, out var field))
            {
                if (!options.IgnoreUnknownFields)
                    throw new ArgumentException("The PDF has no form field named \"" + name + "\".", nameof(values));
                continue;
            }
            var text = value ?? "";
            switch (Kind(field))
            {
                case PdfFormFieldType.Text:
                {
                    // MaxLen counts UTF-16 code units; 0 or a missing entry means no limit.
                    // Example: MaxLen 5 rejects "abcdef", which has 6.
                    var maxLen = Inherited(field.Ref, "MaxLen") is PdfNumber ml ? ml.IntValue : 0;
                    if (maxLen > 0 && text.Length > maxLen)
                        throw new ArgumentException($"The value of \"{name}\" has {text.Length} characters; the field takes at most {maxLen}.", nameof(values));
                    var dict = Edit(field.Ref);
                    // The value goes into /V on the field's own dictionary, and any /RV rich-text
                    // value is removed so only the new plain value remains.
                    dict.Entries["V"] = SignatureWriter.Text(text);
                    dict.Entries.Remove("RV");
                    // Text fields are queued with their exact text; drawing waits until all values
                    // are set.
                    toDraw.Add((field, text));
                    break;
                }
                case PdfFormFieldType.CheckBox:
                case PdfFormFieldType.RadioButton:
                    // Buttons are not queued: SetButton switches their appearance states instead
                    // of drawing new streams.
                    SetButton(field, text, name);
                    break;
                case PdfFormFieldType.ComboBox:
                case PdfFormFieldType.ListBox:
                    // The queued text is the chosen option's display text, while /V gets the
                    // export value.
                    toDraw.Add((field, SetChoice(field, text, name)));
                    break;
                default:
                    // Push buttons and signature fields have no value to fill; naming one ends the
                    // fill with an exception.
                    throw new ArgumentException($"The field \"{name}\" is a {Kind(field)} field, which has no value to fill.", nameof(values));
            }
        }

        // Read before the acroform is edited; when true, each text and choice field not filled
        // here is redrawn from its current value.
        var needAppearances = R(AcroForm?["NeedAppearances"]) is PdfBool { Value: true };
        var filled = new HashSet<Field>(toDraw.Select(t => t.Field));
        foreach (var field in _fields)
        {
            if (filled.Contains(field) || Kind(field) is not (PdfFormFieldType.Text or PdfFormFieldType.ComboBox or PdfFormFieldType.ListBox))
                continue;
            // When flattening, a field is also redrawn if any widget's /N is missing or is not a
            // single stream.
            if (needAppearances || options.Flatten && field.Widgets.Any(w => R(D(R(w) as PdfDict, "AP")?["N"]) is not PdfStream))
                toDraw.Add((field, null));
        }

        // The fallback font is reset for each fill and made only if a field needs it; Finish
        // writes it after all fields are drawn, so its subset covers every glyph used.
        _fallback = null;
        _fallbackData = options.Font;
        foreach (var (field, shown) in toDraw)
        {
            _cancel.ThrowIfCancellationRequested();
            DrawField(field, shown);
        }
        _fallback?.Finish(this);

        // Example: one value for an unknown field that is ignored still makes values.Count 1, so
        // /NeedAppearances and /XFA are removed even though nothing was drawn.
        if (toDraw.Count > 0 || needAppearances || values.Count > 0)
        {
            if (EditAcroForm() is { } acroForm)
            {
                acroForm.Entries.Remove("NeedAppearances");
                acroForm.Entries.Remove("XFA");
            }
        }
    }

    /// <summary>A writable acroform, whether the catalog holds it directly or by reference.</summary>
    private PdfDict? EditAcroForm()
    {
        // A referenced acroform is edited as its own object; a direct one is copied into the
        // edited catalog, so removing keys changes the copy and not the parsed file.
        var entry = Catalog["AcroForm"];
        if (entry is PdfRef r)
            return R(r) is PdfDict ? Edit(r) : null;
        if (entry is not PdfDict direct)
            return null;
        var copy = new PdfDict(new Dictionary<string, PdfObject>(direct.Entries, StringComparer.Ordinal));
        Edit(_rootRef).Entries["AcroForm"] = copy;
        return copy;
    }

    private void SetButton(Field f, string value, string name)
    {
        // Matching order: an off word (empty, Off, false, no or 0, trimmed and case-insensitive),
        // then a state name, then a display value, both compared exactly with the untrimmed input,
        // and last the true, yes, on or 1 aliases for check boxes only; a state literally named
        // "1" is thus found before the alias.
        var states = ButtonOptions(f);
        var trimmed = value.Trim();
        string? on;
        if (trimmed.Length == 0 || trimmed.Equals("Off", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("no", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
            on = null;
        else if (states.FirstOrDefault(o => o.State == value).State is { } byState)
            on = byState;
        else if (states.FirstOrDefault(o => o.Display == value).State is { } byDisplay)
            on = byDisplay;
        else if (Kind(f) == PdfFormFieldType.CheckBox
            && (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("on", StringComparison.OrdinalIgnoreCase) || trimmed == "1"))
            on = states.Count > 0 ? states[0].State : "Yes";
        else
        {
            // The error lists each known state plus Off. Example: a check box with state Yes lists
            // "Yes", "Off".
            var known = string.Join(", ", states.Select(o => "\"" + o.State + "\"").Append("\"Off\""));
            throw new ArgumentException($"\"{value}\" is not a state of the field \"{name}\"; it has {known}.", "values");
        }

        // /V is always a name, Off when cleared, written on the field even when its widgets are
        // separate objects.
        Edit(f.Ref).Entries["V"] = PdfName.Get(on ?? "Off");
        foreach (var widgetRef in f.Widgets)
        {
            // Every widget gets /AS: a widget whose on state equals the chosen one turns on, all
            // others turn Off, so widgets sharing that state all show it.
            var widget = Edit(widgetRef);
            var state = OnState(widgetRef);
            // A check box with no on state gets a generated appearance so the chosen state can
            // show; radio buttons never get one and stay Off.
            if (state == null && on != null && Kind(f) == PdfFormFieldType.CheckBox)
                state = AddCheckAppearance(widget, on);
            widget.Entries["AS"] = PdfName.Get(on != null && state == on ? on : "Off");
        }
    }

    /// <summary>Gives a check box without appearances a check mark and an empty off state.</summary>
    private string AddCheckAppearance(PdfDict widget, string state)
    {
        // The mark's size is 80% of the shorter side, at least 1. Example: a 20×12 widget gives
        // size 9.6, placed at x = (20 - 7.2) / 2 = 6.4 and y = (12 - 6.72) / 2 = 2.64.
        var (w, h) = RectSize(widget);
        var size = Math.Max(1, Math.Min(w, h) * 0.8);
        var content = new StringBuilder();
        // ZapfDingbats "4" is a check mark.
        content.Append("q 0 g BT /ZaDb ").Append(N(size)).Append(" Tf ").Append(N((w - size * 0.75) / 2)).Append(' ')
            .Append(N((h - size * 0.7) / 2)).Append(" Td (4) Tj ET Q\n");
        // The font is a standard Type 1 font with no embedded program, local to this appearance's
        // resources.
        var zapf = new PdfDict(Entries());
        zapf.Entries["Type"] = PdfName.Get("Font");
        zapf.Entries["Subtype"] = PdfName.Get("Type1");
        zapf.Entries["BaseFont"] = PdfName.Get("ZapfDingbats");
        var fonts = new PdfDict(Entries());
        fonts.Entries["ZaDb"] = zapf;
        var resources = new PdfDict(Entries());
        resources.Entries["Font"] = fonts;
        var onEntries = FormEntries(w, h);
        onEntries["Resources"] = resources;
        var onRef = Add(FlateStream(onEntries, Encoding.ASCII.GetBytes(content.ToString())));
        // The off appearance is an empty form of the same size, so switching Off draws nothing.
        var offRef = Add(FlateStream(FormEntries(w, h), ReadOnlySpan<byte>.Empty));
        var states = new PdfDict(Entries());
        states.Entries[state] = onRef;
        states.Entries["Off"] = offRef;
        var ap = new PdfDict(Entries());
        ap.Entries["N"] = states;
        // Any previous /AP is replaced whole; the state name keys the on stream and Off the empty
        // one.
        widget.Entries["AP"] = ap;
        return state;
    }

    /// <summary>Sets a choice field's value and selection; returns the text it shows.</summary>
    private string SetChoice(Field f, string value, string name)
    {
        var options = ChoiceOptions(f);
        var flags = Flags(f);
        var combo = (flags & FfCombo) != 0;
        // Multi-select applies to list boxes only; a combo box always takes one value.
        var multi = !combo && (flags & FfMultiSelect) != 0;
        // Multi-select input is split at line breaks with empty pieces dropped. Example:
        // "a\r\nb\n\n" gives [a, b]; an empty value means no selection.
        var parts = multi
            ? value.Replace("\r\n", "\n").Split('\n').Where(p => p.Length > 0).ToArray()
            : value.Length == 0 ? Array.Empty<string>() : new[] { value };
        if (!combo && !multi && parts.Length > 1)
            throw new ArgumentException("The list box \"" + name + "\" takes one choice.", "values");

        var indexes = new List<int>();
        string? shown = null;
        var chosen = new List<string>();
        foreach (var part in parts)
        {
            // Export values are tried before display texts; a part that matches neither is
            // accepted only by an editable combo box.
            var index = options.FindIndex(o => o.Value == part);
            if (index < 0)
                index = options.FindIndex(o => o.Display == part);
            if (index >= 0)
            {
                // A choice given twice is selected once.
                if (!indexes.Contains(index))
                {
                    indexes.Add(index);
                    chosen.Add(options[index].Value);
                }
                // The shown text is the first matched option's display text; an editable combo
                // box's free text replaces it.
                shown ??= options[index].Display;
            }
            else if (combo && (flags & FfEdit) != 0)
            {
                chosen.Add(part);
                shown = part;
            }
            else
                throw new ArgumentException($"\"{part}\" is not a choice of the field \"{name}\".", "values");
        }

        var dict = Edit(f.Ref);
        // Zero choices remove /V, one is written as a string, and several as an array in input
        // order.
        if (chosen.Count == 0)
            dict.Entries.Remove("V");
        else if (chosen.Count == 1)
            dict.Entries["V"] = SignatureWriter.Text(chosen[0]);
        else
            dict.Entries["V"] = new PdfArray(chosen.Select(c => (PdfObject)SignatureWriter.Text(c)).ToList());
        // /I is written sorted ascending and holds only options found in /Opt, so free text in a
        // combo box adds no index.
        indexes.Sort();
        if (indexes.Count == 0)
            dict.Entries.Remove("I");
        else
            dict.Entries["I"] = new PdfArray(indexes.Select(i => (PdfObject)PdfNumber.Int(i)).ToList());
        return shown ?? "";
    }

    private byte[] WriteIncremental(byte[] original, DateTimeOffset? creationDate)
    {
        // The writer appends to the original bytes; changed objects go out in ascending object
        // number.
        var writer = new PdfUpdateWriter(_file, original, 65_536, creationDate);
        foreach (var (num, (gen, obj)) in _changed.OrderBy(kv => kv.Key))
        {
            _cancel.ThrowIfCancellationRequested();
            if (obj is PdfStream stream)
                writer.WriteStream(num, gen, new Dictionary<string, PdfObject>(stream.Entries, StringComparer.Ordinal), stream.RawData);
            else
                writer.WriteObject(num, gen, obj);
        }
        // _next is one past the highest number Add or Reserve handed out.
        writer.Finish(_rootRef, _next);
        return writer.Output.Span.ToArray();
    }

    // ---------------------------------------------------------------- appearances

    // PDF 32000-1:2008 §12.7.3.3 (text fields), §12.7.4.2/.3 (buttons), §12.7.4.4
    // (choice fields).

    private const int FfReadOnly = 1;
    /// <summary>
    /// With /Ff bits counted from 1, Required is bit 2, Multiline bit 13, Password bit 14, Radio
    /// bit 16, Pushbutton bit 17, Combo bit 18, Edit bit 19, MultiSelect bit 22 and Comb bit 25.
    /// </summary>
    private const int FfRequired = 1 << 1;
    private const int FfMultiline = 1 << 12;
    private const int FfPassword = 1 << 13;
    private const int FfRadio = 1 << 15;
    private const int FfPushButton = 1 << 16;
    private const int FfCombo = 1 << 17;
    private const int FfEdit = 1 << 18;
    private const int FfMultiSelect = 1 << 21;
    private const int FfComb = 1 << 24;

    /// <summary>
    /// A fallback font's embedding: its objects, and the widths of what was drawn with it.
    /// Created lazily, once a field needs it, so a form whose fields the PDF's own fonts
    /// cover gains nothing.
    /// </summary>
    private FallbackFont? _fallback;
    /// <summary>
    /// Font program bytes from the fill options; when null, a bundled font is chosen from the /DA
    /// font name.
    /// </summary>
    private byte[]? _fallbackData;

    /// <summary>
    /// Only the first call chooses the font; later fields reuse it whatever their /DA names, so one
    /// fallback serves the whole fill.
    /// </summary>
    private FallbackFont Fallback(string daFont)
    {
        if (_fallback != null) return _fallback;
        FontProgram program;
        if (_fallbackData != null)
        {
            // Only the first face that Load returns is used.
            try { program = FontProgram.Load(_fallbackData)[0]; }
            catch (Exception e) when (e is FormatException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
            { throw new ArgumentException("PdfFormFillOptions.Font is not a TrueType or OpenType font: " + e.Message, "options", e); }
        }
        else
        {
            // The form's own default appearance names the font when it embedded none.
            var name = daFont.ToLowerInvariant();
            // Matching runs on the lowercased resource name: a cour start or mono picks Courier, a
            // tiro start, times or serif picks Times, anything else Helvetica. Example: "TiRo"
            // gives Times and "Helv" gives Helvetica.
            var family = name.StartsWith("cour", StringComparison.Ordinal) || name.Contains("mono")
                ? FontFamily.Courier
                : name.StartsWith("tiro", StringComparison.Ordinal) || name.Contains("times") || name.Contains("serif")
                    ? FontFamily.Times : FontFamily.Helvetica;
            // Bold comes from the word bold or the exact names hebo, tibo and cobo; italic is
            // never requested.
            var bold = name.Contains("bold") || name is "hebo" or "tibo" or "cobo";
            program = BundledFonts.Get(StandardFont.Get(family, bold, false))?.Program
                ?? throw new InvalidOperationException("The bundled Liberation fonts are missing from the library.");
        }
        // The font's object number is reserved now so appearances can reference it; Finish writes
        // the objects later.
        return _fallback = new FallbackFont(program, Reserve());
    }

    /// <summary>A <c>/DA</c> string's font, size and non-stroking colour operators.</summary>
    private static (string Font, double Size, string Color) ParseDa(string da)
    {
        // Defaults: font Helv, size 0 for auto size, and black when no colour operator appears.
        var font = "Helv";
        var size = 0.0;
        var color = "";
        var p = new ContentParser(Encoding.Latin1.GetBytes(da));
        var buf = new StringBuilder();
        try
        {
            // Later operators override earlier ones, so the last Tf and the last colour operator
            // win.
            while (p.Next())
            {
                var args = p.Operands;
                switch (p.Op)
                {
                    case "Tf":
                        if (args.Count < 2 || args[0].Name is not { } n) break;
                        font = n;
                        // A non-numeric size counts as 0.
                        size = args[1].Kind == OperandKind.Number ? args[1].Num : 0;
                        break;
                    case "g": case "rg": case "k":
                        buf.Clear();
                        // Only numeric operands are kept, reformatted through N. Example: "1.0 0 0
                        // rg" becomes "1 0 0 rg".
                        foreach (var a in args)
                            if (a.Kind == OperandKind.Number) buf.Append(N(a.Num)).Append(' ');
                        buf.Append(p.Op);
                        color = buf.ToString();
                        break;
                }
            }
        }
        catch (PdfFormatException) { }
        // A malformed /DA keeps whatever was parsed before the error; no colour at all means
        // black.
        if (color.Length == 0) color = "0 g";
        // Sizes outside (0, 1000) or non-finite become 0, which the drawing code treats as auto
        // size. Example: /Helv 1500 Tf yields size 0.
        return (font, size is > 0 and < 1000 && double.IsFinite(size) ? size : 0, color);
    }

    /// <summary>Draws a field's value into each of its widget annotations' normal appearances.</summary>
    // `shown` carries a shown value that is not the field's plain `/V` — a choice
    // field's display text.
    private void DrawField(Field f, string? shown)
    {
        var type = Kind(f);
        var flags = Flags(f);
        var acro = AcroForm;
        // /DA comes from the field, else the acroform, else a Helv auto-size black default; /Q
        // likewise, with 0 (left) when missing.
        var da = Str(Inherited(f.Ref, "DA")) ?? Str(acro?["DA"]) ?? "/Helv 0 Tf 0 g";
        var q = Inherited(f.Ref, "Q") is PdfNumber qn ? qn.IntValue : I(acro, "Q");
        var (daFontName, daSize, daColor) = ParseDa(da);

        var lines = new List<string>();
        var selected = new HashSet<int>();
        var topIndex = 0;
        // A list box draws each option's display text as a row and marks selected rows; other
        // kinds draw a single value.
        if (type == PdfFormFieldType.ListBox)
        {
            var options = ChoiceOptions(f);
            lines.AddRange(options.Select(o => o.Display));
            // Indexes from /I are taken as given; one beyond the option list never matches a row.
            if (Inherited(f.Ref, "I") is PdfArray indexes)
                foreach (var o in indexes.Items)
                    if (R(o) is PdfNumber n) selected.Add(n.IntValue);
            if (selected.Count == 0)
            {
                // `I` is an optimisation the spec says a viewer has to verify (PDF
                // 32000-1:2008 §12.7.4.4, table 240); fall back to matching `V`.
                var values = Inherited(f.Ref, "V") is PdfArray arr
                    ? arr.Items.Select(Str).OfType<string>().ToHashSet(StringComparer.Ordinal)
                    : Str(Inherited(f.Ref, "V")) is { } one ? new HashSet<string>(StringComparer.Ordinal) { one } : new HashSet<string>();
                for (var i = 0; i < options.Count; i++)
                    if (values.Contains(options[i].Value)) selected.Add(i);
            }
            // `TI` is where the list is scrolled to; marked entries show from there on.
            topIndex = Math.Max(0, I(R(f.Ref) as PdfDict, "TI"));
        }
        else
        {
            // A combo box without passed-in text shows the display text of the option matching /V.
            var v = shown ?? (type == PdfFormFieldType.ComboBox ? ComboText(f) : Str(Inherited(f.Ref, "V")) ?? "");
            // Password fields show one asterisk per character of the value, so the
            // password is not printed in the appearance stream itself.
            if ((flags & FfPassword) != 0) v = new string('*', v.Length);
            lines.Add(v);
        }

        // PDF 32000-1:2008 §12.7.3.3: /DA names the appearance font, which lives under
        // /DR or the acroform's own /DR. Where the font cannot be used — not in the
        // resources, or a character outside it — the field is drawn with a fallback
        // font instead, under its own resource name, so the text is visible.
        var dr = Inherited(f.Ref, "DR") as PdfDict ?? D(acro, "DR");
        var fontRes = D(dr, "Font");
        // The entry is kept unresolved so the new appearance refers to the same object that /DR
        // holds.
        PdfObject? fontObj = fontRes?[daFontName];
        var simple = fontObj is { } v2 && R(v2) is PdfDict font ? SimpleFont.Create(this, daFontName, fontObj, font) : null;
        // The form's font is used only if it is a single-byte font that can encode every character
        // of every line, line breaks aside; otherwise the fallback is used, e.g. for a character
        // its encoding lacks.
        AppearanceFont aft = simple != null && lines.All(l => simple.CanEncode(l.Replace("\r", "").Replace("\n", "")))
            ? simple : Fallback(daFontName);

        foreach (var widget in f.Widgets)
            DrawWidget(widget, aft, daSize, daColor, q, lines, type, flags, selected, topIndex, f);
    }

    /// <summary>A combo box's displayed text — the matching option's display text, or the value as given.</summary>
    private string ComboText(Field f)
    {
        var v = Str(Inherited(f.Ref, "V"));
        // FirstOrDefault on the tuple gives a null Display when nothing matches, which ?? turns
        // into the raw value; a missing /V shows nothing.
        return v == null ? "" : ChoiceOptions(f).FirstOrDefault(o => o.Value == v).Display ?? v;
    }

    /// <summary>Builds or rebuilds one widget's normal appearance (PDF 32000-1:2008 §12.5.5).</summary>
    private void DrawWidget(PdfRef widgetRef, AppearanceFont font, double daSize, string color, int q,
        List<string> lines, PdfFormFieldType kind, int ff, HashSet<int> selected, int topIndex, Field f)
    {
        var widget = Edit(widgetRef);
        var (w, h) = RectSize(widget);
        // A widget with no /Rect or zero area gets no new drawing and keeps its old appearance.
        if (w <= 0 || h <= 0) return;
        var mk = D(widget, "MK");

        // `/MK`'s `R` turns the widget's drawing in steps of 90 degrees; 0 if the entry
        // is missing.
        var rotation = (I(mk, "R") % 360 + 360) % 360 / 90 * 90;
        // Only a normal appearance that is itself a stream counts; a state dictionary is treated
        // as no appearance.
        var ap = R(D(widget, "AP")?["N"]) as PdfStream;

        // Keep the widget's own drawing when it has one with a usable BBox: its box and
        // matrix carry over. Otherwise the box is the widget's own, turned by `R`.
        double[] rect;
        PdfObject? matrixObj = null;
        var oldBbox = ap != null ? Nums(ap, "BBox") : null;
        // The old box is normalised to min/max corners; a box with zero width or height is not
        // reused.
        if (oldBbox is { Length: >= 4 } && Math.Abs(oldBbox[2] - oldBbox[0]) > 0 && Math.Abs(oldBbox[3] - oldBbox[1]) > 0)
        {
            rect =
            [
                Math.Min(oldBbox[0], oldBbox[2]), Math.Min(oldBbox[1], oldBbox[3]),
                Math.Max(oldBbox[0], oldBbox[2]), Math.Max(oldBbox[1], oldBbox[3])
            ];
            // The old /Matrix is carried over as it resolves; only an array is written back below.
            matrixObj = R(ap!["Matrix"]);
        }
        else
        {
            // Quarter turns swap the box's sides, and the matrix maps the turned box back onto the
            // widget. Example: w = 100, h = 20, R = 90 gives box [0 0 20 100] and matrix [0 1 -1 0
            // 100 0], which sends x 0..20, y 0..100 to x 0..100, y 0..20.
            var anyR = rotation is 90 or 270;
            rect = anyR ? [0, 0, h, w] : [0, 0, w, h];
            double[]? mat = rotation switch
            {
                90 => [0, 1, -1, 0, w, 0],
                180 => [-1, 0, 0, -1, w, h],
                270 => [0, -1, 1, 0, 0, h],
                _ => null,
            };
            if (mat != null)
                matrixObj = new PdfArray(mat.Select(x => (PdfObject)PdfNumber.Int((long)x)).ToList());
        }

        // Layout runs in the box's own coordinates: x0, y0 is its lower-left corner and bw, bh its
        // size, already swapped for quarter turns.
        var x0 = rect[0]; var y0 = rect[1]; var bw = rect[2] - rect[0]; var bh = rect[3] - rect[1];
        var pad = 1.0;
        // Border width comes from /BS /W, else the third /Border element, else 1, then is clamped
        // to a quarter of the shorter side. Example: W 10 in a 30×16 box becomes 4.
        if (D(widget, "BS") is { } bs && R(bs["W"]) is PdfNumber bsw)
            pad = bsw.Value;
        else if (A(widget, "Border") is { Count: >= 3 } border && R(border[2]) is PdfNumber bn)
            pad = bn.Value;
        pad = Math.Clamp(pad, 0, Math.Min(bw, bh) / 4);

        // Text stays one unit further in than the border, at least 2 from each edge. Example: pad
        // 0 or 1 gives 2, pad 3 gives 4.
        var inner = Math.Max(1, pad) + 1;
        var sb = new StringBuilder();
        PdfDict? srcRes = null;

        // Old content that cannot be parsed, a missing appearance stream, or a list box's old
        // drawing, whose row highlights would otherwise remain, is replaced by a fresh
        // background and border from /MK. An empty but parseable stream keeps no background.
        if ((ap != null && kind != PdfFormFieldType.ListBox ? WithoutText(Decode(ap)) : null) is { } content)
        {
            // Repeated fills must not stack up text drawn by an earlier pass: the old
            // content is kept without its text objects.
            sb.Append("q\n").Append(Encoding.Latin1.GetString(content)).Append("Q\n");
            // The old appearance's resources are reused so the kept operators still find the
            // resources they name.
            srcRes = R(ap!["Resources"]) as PdfDict;
        }
        else
        {
            // The background fills the whole box from /MK /BG; the /MK /BC border is inset by half
            // its width so the stroke stays inside the box.
            if (Color(A(mk, "BG"), stroke: false) is { } bg)
                sb.Append("q ").Append(bg).Append(' ').Append(N(x0)).Append(' ').Append(N(y0))
                    .Append(' ').Append(N(bw)).Append(' ').Append(N(bh)).Append(" re f Q\n");
            // A zero border width draws no border even when /BC is set.
            if (pad > 0 && Color(A(mk, "BC"), stroke: true) is { } bc)
                sb.Append("q ").Append(bc).Append(' ').Append(N(pad)).Append(" w ")
                    .Append(N(x0 + pad / 2)).Append(' ').Append(N(y0 + pad / 2)).Append(' ')
                    .Append(N(bw - pad)).Append(' ').Append(N(bh - pad)).Append(" re S Q\n");
        }

        // Example: a 100×20 box with inner 2 leaves a 96×16 text area, clipped by the re W n
        // below.
        var tw = Math.Max(1, bw - 2 * inner);
        var th = Math.Max(1, bh - 2 * inner);
        var lh = 1.15;
        // Text goes inside a /Tx marked-content section, which the standard uses for a field's
        // variable text, and is clipped to the inner area.
        sb.Append("/Tx BMC\nq\n").Append(N(x0 + inner)).Append(' ').Append(N(y0 + inner)).Append(' ')
            .Append(N(tw)).Append(' ').Append(N(th)).Append(" re W n\n");

        // Only text fields can be multiline or comb; combo boxes use the single-line path and list
        // boxes the row path.
        var multiline = kind == PdfFormFieldType.Text && (ff & FfMultiline) != 0;
        // PDF 32000-1:2008 §12.7.4.2: a comb field (with MaxLen and no multiline or
        // password flag) divides its width into MaxLen cells and centres one
        // character in each.
        var maxLen = Inherited(f.Ref, "MaxLen") is PdfNumber mlNum ? mlNum.IntValue : 0;
        var comb = kind == PdfFormFieldType.Text && (ff & FfComb) != 0
            && (ff & (FfMultiline | FfPassword)) == 0 && maxLen > 0;
        if (kind == PdfFormFieldType.ListBox)
        {
            // Rows use the /DA size, or 12 when it is auto, and each row is 1.15 times that tall.
            // Example: size 10 gives 11.5-unit rows going down from the top inner edge.
            var baseline = daSize > 0 ? Math.Max(daSize, 1) : 12;
            var step = baseline * lh;
            var ty = y0 + bh - inner;
            var count = 0;
            // Rows start at /TI and stop after MaxListRows, at the end of the list, or once a
            // row's top falls below the box.
            for (var index = topIndex; index < lines.Count && count < MaxListRows; index++, count++)
            {
                var cy = ty - count * step;
                if (cy < y0) break;
                // A selected row is filled with a fixed highlight colour; AppendLine then sets the
                // text colour inside BT, so the band does not tint the text.
                if (selected.Contains(index))
                    sb.Append("0.6 0.75 0.86 rg ").Append(N(x0 + inner)).Append(' ').Append(N(cy - step)).Append(' ')
                        .Append(N(tw)).Append(' ').Append(N(step)).Append(" re f\n");
                var line = lines[index];
                // Each row's text is centred vertically in its row using the font's ascent and
                // descent.
                AppendLine(sb, font, baseline, color, line,
                    Align(q, font.Width(line) * baseline, x0, bw, inner), cy - (step - (font.Ascent - font.Descent) * baseline) / 2 - font.Ascent * baseline);
            }
        }
        else if (multiline)
        {
            // With a /DA size the text wraps at that size; with auto size it starts at 12 and
            // shrinks by 0.5, down to 4, until all rows fit the inner height. Example: 10 rows at
            // 12 need 138 units, so a 100-unit area steps down, rewrapping each time.
            var size = daSize;
            List<string> rows;
            if (size > 0)
                rows = Wrap(font, lines[0], size, tw);
            else
            {
                size = 12;
                rows = Wrap(font, lines[0], size, tw);
                while (size > 4 && rows.Count * size * lh > th) { size -= 0.5; rows = Wrap(font, lines[0], size, tw); }
            }
            // The first baseline sits one ascent below the top inner edge; each next one is 1.15
            // sizes lower, and drawing stops once a baseline is more than one size below the box.
            var baseline = y0 + bh - inner - font.Ascent * size;
            foreach (var row in rows)
            {
                AppendLine(sb, font, size, color, row, Align(q, font.Width(row) * size, x0, bw, inner), baseline);
                baseline -= size * lh;
                if (baseline < y0 - size) break;
            }
        }
        else
        {
            // Single-line fields show line breaks as spaces.
            var line = lines[0].Replace("\r", " ").Replace("\n", " ");
            var size = daSize;
            if (size <= 0)
            {
                size = th / (font.Ascent - font.Descent);
                var needed = comb ? 0 : font.Width(line);
                if (needed > 0) size = Math.Min(size, tw / needed);
                size = Math.Clamp(size, 2, 72);
            }
            // The baseline centres the font's ascent-to-descent height in the whole box.
            var baseline = y0 + (bh - (font.Ascent - font.Descent) * size) / 2 - font.Descent * size;
            if (comb)
            {
                // Cells divide the whole box width, border included. Example: width 100 and MaxLen
                // 5 give 20-unit cells, each holding one centred element.
                var cellWidth = bw / maxLen;
                var chars = StringInfo.GetTextElementEnumerator(line);
                // Text elements are user-perceived characters, so a letter with combining marks
                // shares one cell; anything past MaxLen is not drawn.
                for (var c = 0; chars.MoveNext() && c < maxLen; c++)
                {
                    var text = chars.GetTextElement();
                    AppendLine(sb, font, size, color, text, x0 + c * cellWidth + (cellWidth - font.Width(text) * size) / 2, baseline);
                }
            }
            else
                AppendLine(sb, font, size, color, line, Align(q, font.Width(line) * size, x0, bw, inner), baseline);
        }
        sb.Append("Q\nEMC\n");

        // New resources start from the kept appearance's resources, if any, and add this font
        // under its resource name; the dictionaries are copied so the old ones stay unchanged.
        var newRes = new PdfDict(srcRes == null ? Entries() : new Dictionary<string, PdfObject>(srcRes.Entries, StringComparer.Ordinal));
        var fonts = D(newRes, "Font");
        var newFonts = new PdfDict(fonts == null ? Entries() : new Dictionary<string, PdfObject>(fonts.Entries, StringComparer.Ordinal));
        newFonts.Entries[font.ResourceName] = font.Ref;
        newRes.Entries["Font"] = newFonts;
        var entry = FormEntries(bw, bh);
        // The box is written rounded to 3 decimals, replacing the default box from FormEntries.
        entry["BBox"] = new PdfArray(rect.Select(v => (PdfObject)PdfNumber.Real(Math.Round(v, 3))).ToList());
        if (matrixObj is PdfArray m) entry["Matrix"] = m;
        entry["Resources"] = newRes;
        // Each draw adds a new stream object, and the widget's /AP is replaced by one holding only
        // /N.
        var stream = Add(FlateStream(entry, Encoding.Latin1.GetBytes(sb.ToString())));
        var normal = new PdfDict(Entries());
        normal.Entries["N"] = (PdfObject)stream;
        widget.Entries["AP"] = normal;
    }

    /// <summary>
    /// Where a line of text sits horizontally: <c>Q</c> 0 = left, 1 = centred, 2 = right
    /// (PDF 32000-1:2008 §12.7.3.3). Left and right aligned lines keep the padding
    /// from the box's edge.
    /// </summary>
    private static double Align(int q, double textWidth, double x0, double bw, double pad) => q switch
    {
        2 => x0 + bw - pad - textWidth,
        1 => x0 + (bw - textWidth) / 2,
        _ => x0 + pad,
    };

    /// <summary>
    /// Empty text emits nothing. Each line is its own BT/ET block with font, colour and an absolute
    /// Tm position, so lines do not depend on each other's text state.
    /// </summary>
    private static void AppendLine(StringBuilder sb, AppearanceFont font, double size, string color,
        string text, double x, double y)
    {
        if (text.Length == 0) return;
        sb.Append("BT /").Append(font.ResourceName).Append(' ').Append(N(size)).Append(" Tf ")
            .Append(color).Append(" 1 0 0 1 ").Append(N(x)).Append(' ').Append(N(y)).Append(" Tm ");
        font.Show(sb, text);
        sb.Append(" Tj ET\n");
    }

    /// <summary>Breaks text into rows that fit a width, at line breaks and spaces.</summary>
    private static List<string> Wrap(AppearanceFont font, string text, double size, double width)
    {
        var rows = new List<string>();
        // Widths are in ems, so each is multiplied by the size before being compared with the
        // width.
        var space = font.Width(" ") * size;
        // CR LF, a lone CR and LF all end a paragraph; each paragraph adds at least one row, empty
        // ones included.
        foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var row = new StringBuilder();
            double rowWidth = 0;
            foreach (var word in paragraph.Split(' '))
            {
                var wordWidth = font.Width(word) * size;
                // Example: width 50, row width 30, space 3 and a 15-wide word give 48, which fits;
                // a 20-wide word gives 53 and starts a new row.
                var next = row.Length == 0 ? wordWidth : rowWidth + space + wordWidth;
                // A word that fits on an empty row is always placed whole; only words wider than
                // the whole width are broken.
                if (next <= width || row.Length == 0 && wordWidth <= width)
                {
                    if (row.Length > 0) row.Append(' ');
                    row.Append(word);
                    rowWidth = next;
                    continue;
                }
                if (row.Length > 0)
                {
                    rows.Add(row.ToString());
                    row.Clear();
                    rowWidth = 0;
                }
                // A word that does not fit breaks between characters where it has to.
                foreach (var rune in word.EnumerateRunes())
                {
                    // Runes keep surrogate pairs together; a single rune wider than the width
                    // still gets a row of its own.
                    var ch = rune.ToString();
                    var chWidth = font.Width(ch) * size;
                    if (row.Length > 0 && rowWidth + chWidth > width)
                    {
                        rows.Add(row.ToString());
                        if (rows.Count >= MaxWrappedLines) return rows;
                        row.Clear();
                        rowWidth = 0;
                    }
                    row.Append(ch);
                    rowWidth += chWidth;
                }
                // The row limit is checked as rows are added, so output can stop partway through
                // the text.
                if (rows.Count >= MaxWrappedLines) return rows;
            }
            rows.Add(row.ToString());
            if (rows.Count >= MaxWrappedLines) break;
        }
        return rows;
    }

    /// <summary>An <c>/MK</c> colour array as a colour operator, or null when it has none.</summary>
    private string? Color(PdfArray? components, bool stroke)
    {
        if (components == null || components.Count == 0) return null;
        // Components are clamped to 0..1 and non-numbers become 0; one, three and four components
        // give gray, RGB and CMYK operators, and any other count gives null.
        var parts = components.Items.Select(x => R(x) is PdfNumber n ? N(Math.Clamp(n.Value, 0, 1)) : "0").ToList();
        return components.Count switch
        {
            1 => parts[0] + (stroke ? " G" : " g"),
            3 => string.Join(' ', parts) + (stroke ? " RG" : " rg"),
            4 => string.Join(' ', parts) + (stroke ? " K" : " k"),
            _ => null,
        };
    }

    /// <summary>
    /// Invariant culture and at most 3 decimals; NaN or infinity becomes 0. Example: 1.23456 gives
    /// "1.235" and 2.0 gives "2".
    /// </summary>
    private static string N(double v) =>
        double.IsFinite(v) ? Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture) : "0";

    private (double Width, double Height) RectSize(PdfDict widget)
    {
        // Corner order does not matter; a missing or short /Rect gives 0×0, which DrawWidget
        // skips.
        var rect = Nums(widget, "Rect");
        if (rect == null || rect.Length < 4) return (0, 0);
        return (Math.Abs(rect[2] - rect[0]), Math.Abs(rect[3] - rect[1]));
    }

    /// <summary>
    /// A form XObject dictionary with a box from the origin; callers add /Resources or /Matrix, or
    /// replace /BBox.
    /// </summary>
    private static Dictionary<string, PdfObject> FormEntries(double w, double h)
    {
        var entries = Entries();
        entries["Type"] = PdfName.Get("XObject");
        entries["Subtype"] = PdfName.Get("Form");
        entries["BBox"] = new PdfArray(new List<PdfObject>
        {
            PdfNumber.Int(0), PdfNumber.Int(0), PdfNumber.Real(Math.Round(w, 3)), PdfNumber.Real(Math.Round(h, 3))
        });
        return entries;
    }

    private byte[] Decode(PdfStream s)
    {
        // A stream that cannot be decoded gives empty content instead of an exception.
        try { return _file.DecodeStream(s); }
        catch (Exception e) when (e is PdfFormatException or InvalidDataException or NotSupportedException or IndexOutOfRangeException)
        { return Array.Empty<byte>(); }
    }

    /// <summary>A content stream without its text objects; null when it cannot be parsed.</summary>
    private static byte[]? WithoutText(byte[] content)
    {
        // Copies each operator with its operands, by byte span, except inside BT ... ET; depth
        // counts nested BT and ignores an unmatched ET, so it never goes negative.
        var parser = new ContentParser(content);
        var output = new MemoryStream(content.Length);
        var depth = 0;
        try
        {
            while (parser.Next())
            {
                // BT and ET themselves are never copied.
                if (parser.Op == "BT")
                    depth++;
                else if (parser.Op == "ET")
                {
                    if (depth > 0) depth--;
                }
                else if (depth <= 0)
                    output.Write(content, parser.Start, parser.End - parser.Start);
            }
        }
        catch (PdfFormatException)
        {
            return null;
        }
        // A newline ends the kept content so operators appended after it start on a fresh token.
        output.WriteByte((byte)'\n');
        return output.ToArray();
    }

    // ---------------------------------------------------------------- flattening

    /// <summary>
    /// Draws each visible widget's appearance into its page's content and removes the
    /// widgets and the acroform.
    /// </summary>
    private void FlattenFields()
    {
        // counter runs across all pages, so each generated XObject name is new.
        var counter = 0;
        for (var p = 0; p < _pages.Count; p++)
        {
            _cancel.ThrowIfCancellationRequested();
            var pageRef = _pages[p];
            var page = R(pageRef) as PdfDict;
            var annots = A(page, "Annots");
            // Pages without /Annots need no change.
            if (annots == null) continue;
            var kept = new List<PdfObject>();
            var draw = new StringBuilder();
            var placed = new List<(string Name, PdfRef Ref)>();
            // The page's own or inherited XObject names are checked so generated names do not
            // collide with them.
            var xobjects = D(InheritedResources(page), "XObject");
            foreach (var item in annots.Items)
            {
                var annot = R(item) as PdfDict;
                // Non-widget annotations and entries that do not resolve stay on the page.
                if (annot == null || Nm(annot, "Subtype") != "Widget")
                {
                    kept.Add(item);
                    continue;
                }
                // Hidden and NoView widgets are removed without being drawn.
                if ((I(annot, "F") & 34) != 0) continue;
                // The normal appearance is either one stream or a dictionary of states chosen by
                // /AS; with no /AS the widget is dropped undrawn.
                var normal = D(annot, "AP")?["N"];
                if (R(normal) is PdfDict states && states is not PdfStream)
                    normal = Nm(annot, "AS") is { } state ? states[state] : null;
                // The appearance must be a referenced stream, since the page's /XObject entry
                // points at it by reference; otherwise the widget is dropped undrawn.
                if (normal is not PdfRef apRef || R(apRef) is not PdfStream stream) continue;
                var rect = Nums(annot, "Rect");
                if (rect is not { Length: >= 4 }) continue;
                var x0 = Math.Min(rect[0], rect[2]);
                var y0 = Math.Min(rect[1], rect[3]);
                var x1 = Math.Max(rect[0], rect[2]);
                var y1 = Math.Max(rect[1], rect[3]);
                // A missing /BBox defaults to the rectangle's size from the origin; a short one
                // drops the widget.
                var bbox = Nums(stream, "BBox") ?? [0, 0, x1 - x0, y1 - y0];
                if (bbox.Length < 4) continue;
                double[] matrix = Nums(stream, "Matrix") is { Length: 6 } m ? m : [1, 0, 0, 1, 0, 0];

                // The transformed BBox is fitted to the widget's rectangle (§12.5.5).
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                // Example: BBox [0 0 20 100] under matrix [0 1 -1 0 100 0] maps to corners
                // spanning x 0..100 and y 0..20.
                foreach (var (cx, cy) in new[] { (bbox[0], bbox[1]), (bbox[2], bbox[1]), (bbox[0], bbox[3]), (bbox[2], bbox[3]) })
                {
                    var tx = matrix[0] * cx + matrix[2] * cy + matrix[4];
                    var ty = matrix[1] * cx + matrix[3] * cy + matrix[5];
                    minX = Math.Min(minX, tx);
                    minY = Math.Min(minY, ty);
                    maxX = Math.Max(maxX, tx);
                    maxY = Math.Max(maxY, ty);
                }
                // The scales stretch the transformed box onto the rectangle. Example: a 100×20
                // rectangle and a transformed box of 50×10 give sx = sy = 2; an axis with no
                // extent keeps scale 1.
                var sx = maxX - minX > 1e-9 ? (x1 - x0) / (maxX - minX) : 1;
                var sy = maxY - minY > 1e-9 ? (y1 - y0) / (maxY - minY) : 1;

                string name;
                // Example: with PdfPeckerField1 already among the page's XObjects, the counter
                // moves on to PdfPeckerField2.
                do name = "PdfPeckerField" + (++counter).ToString(CultureInfo.InvariantCulture);
                while (xobjects?[name] != null);
                placed.Add((name, apRef));
                // The cm matrix maps the transformed box's lower-left corner onto the rectangle's.
                // Example: minX 0, sx 2 and x0 50 give an x offset of 50.
                draw.Append("q ").Append(N(sx)).Append(" 0 0 ").Append(N(sy)).Append(' ')
                    .Append(N(x0 - minX * sx)).Append(' ').Append(N(y0 - minY * sy))
                    .Append(" cm /").Append(name).Append(" Do Q\n");
            }

            // A page whose annotations are all kept is not edited.
            if (kept.Count == annots.Count) continue;
            var edited = Edit(pageRef);
            // An empty /Annots is removed instead of being left as an empty array.
            if (kept.Count > 0)
                edited.Entries["Annots"] = new PdfArray(kept);
            else
                edited.Entries.Remove("Annots");
            // Hidden or undrawable widgets are removed without adding any drawing.
            if (placed.Count == 0) continue;

            // Inherited resources are copied onto the page itself, because a /Resources entry on
            // the page replaces what it would inherit.
            var resources = InheritedResources(page);
            var newRes = new PdfDict(resources == null ? Entries() : new Dictionary<string, PdfObject>(resources.Entries, StringComparer.Ordinal));
            var newXObjects = new PdfDict(xobjects == null ? Entries() : new Dictionary<string, PdfObject>(xobjects.Entries, StringComparer.Ordinal));
            foreach (var (name, apRef) in placed)
                newXObjects.Entries[name] = apRef;
            newRes.Entries["XObject"] = newXObjects;
            edited.Entries["Resources"] = newRes;

            // The page's own content is wrapped in q/Q so its graphics state does not
            // leak into the drawn fields.
            var contents = new List<PdfObject> { Add(FlateStream(Entries(), "q\n"u8)) };
            var old = edited["Contents"];
            // An array of content streams is spliced in, and a single referenced stream is added,
            // between the opening q and the closing Q stream.
            if (R(old) is PdfArray parts)
                contents.AddRange(parts.Items);
            else if (old is PdfRef)
                contents.Add(old);
            // The closing Q restores the state the page started with, so the field drawings use
            // the page's default coordinates.
            contents.Add(Add(FlateStream(Entries(), Encoding.ASCII.GetBytes("Q\n" + draw))));
            edited.Entries["Contents"] = new PdfArray(contents);
        }
        // The acroform is removed once, after all pages are done.
        if (Catalog["AcroForm"] != null)
            Edit(_rootRef).Entries.Remove("AcroForm");
    }

    private PdfDict? InheritedResources(PdfDict? page)
    {
        // Walks /Parent up to 64 levels and returns the first /Resources found, or null.
        var node = page;
        for (var depth = 0; node != null && depth < 64; node = D(node, "Parent"), depth++)
            if (D(node, "Resources") is { } resources)
                return resources;
        return null;
    }

    // ---------------------------------------------------------------- fonts

    /// <summary>A font an appearance stream draws with: its metrics and how it shows text.</summary>
    private abstract class AppearanceFont
    {
        /// <summary>
        /// ResourceName keys the font in an appearance's /Font resources, and Ref is the object
        /// placed there.
        /// </summary>
        public string ResourceName = "";
        public PdfObject Ref = PdfNull.Instance;
        /// <summary>
        /// Ascent and descent are fractions of the text size, descent negative; these defaults
        /// stand when a font gives none.
        /// </summary>
        public double Ascent = 0.8;
        public double Descent = -0.2;

        public abstract double Width(string s);
        public abstract void Show(StringBuilder b, string s);
    }

    private sealed partial class SimpleFont : AppearanceFont
    {
        /// <summary>
        /// Maps each character to the single-byte code that shows it.
        /// </summary>
        private readonly PdfFont _metrics;
        private readonly Dictionary<int, byte> _codes = new();
        private SimpleFont(PdfFont metrics) => _metrics = metrics;

        /// <summary>The /DA font of a field as its resource names it, when its codes are single bytes: each
        /// character it can show mapped to the lowest code that shows it. Null for a composite font.</summary>
        public static SimpleFont? Create(PdfFormEditor editor, string resourceName, PdfObject fontRef, PdfDict dict)
        {
            var metrics = PdfFont.Load(editor._file, dict);
            // A composite font returns null, so the field is drawn with the fallback font.
            if (metrics.Kind == FontKind.Cid) return null;
            var font = new SimpleFont(metrics) { ResourceName = resourceName, Ref = fontRef };
            // Codes run from 255 down, so the lowest code that shows a character is the one kept;
            // only codes that map to exactly one UTF-16 unit are usable.
            for (var code = 255; code >= 0; code--)
                if (metrics.Unicode(code) is { Length: 1 } text)
                    font._codes[text[0]] = (byte)code;
            // The descriptor's Ascent and Descent are in thousandths of the text size.
            if (editor._file.GetDict(dict, "FontDescriptor") is { } descriptor)
            {
                // Example: Ascent 718 gives 0.718, and a Descent of 207 or -207 both give -0.207.
                font.Ascent = editor._file.GetNumber(descriptor, "Ascent", font.Ascent * 1000) / 1000;
                font.Descent = -Math.Abs(editor._file.GetNumber(descriptor, "Descent", font.Descent * 1000)) / 1000;
            }
            return font;
        }

        public bool CanEncode(string s)
        {
            // Each UTF-16 unit must have a code; an empty string passes.
            foreach (var ch in s)
                if (!_codes.ContainsKey(ch)) return false;
            return true;
        }

        public override double Width(string s)
        {
            // Characters without a code add no width; DrawField uses this font only once CanEncode
            // has passed.
            double w = 0;
            foreach (var ch in s)
                if (_codes.TryGetValue(ch, out var c)) w += _metrics.Width(c);
            return w;
        }

        public override void Show(StringBuilder b, string s)
        {
            // One byte per character, as two hex digits. Example: a font whose code 65 shows A and
            // 66 shows B writes "AB" as <4142>.
            b.Append('<');
            foreach (var ch in s)
                if (_codes.TryGetValue(ch, out var c)) b.Append(c.ToString("X2", CultureInfo.InvariantCulture));
            b.Append('>');
        }
    }

    private sealed class FallbackFont : AppearanceFont
    {
        private readonly GlyphSubset _subset;
        private readonly FontProgram _program;
        private readonly PdfRef _fontRef;
        public FallbackFont(FontProgram program, PdfRef fontRef)
        {
            _program = program;
            _subset = new GlyphSubset(program);
            _fontRef = fontRef;
            Ref = fontRef;
            // The resource name is fixed, so every field drawn with the fallback shares one font
            // object under one name.
            ResourceName = "PdfPeckerFill";
            // Example: an ascender of 1500 in a 2000-unit em gives an ascent of 0.75.
            Ascent = program.Ascender / (double)program.UnitsPerEm;
            Descent = -Math.Abs((double)program.Descender) / program.UnitsPerEm;
        }

        public override double Width(string s)
        {
            double w = 0;
            // The width is the sum of glyph advances, in ems.
            foreach (var cp in CodePoints(s))
                w += _program.Advance(_program.GlyphId(cp)) / (double)_program.UnitsPerEm;
            return w;
        }

        public override void Show(StringBuilder b, string s)
        {
            b.Append('<');
            // Each code point becomes a two-byte CID from the subset, written as four hex digits
            // to match Identity-H.
            foreach (var cp in CodePoints(s))
                b.Append(_subset.Cid(cp).ToString("X4", CultureInfo.InvariantCulture));
            b.Append('>');
        }

        private static IEnumerable<int> CodePoints(string s)
        {
            for (var i = 0; i < s.Length; i++)
            {
                // A valid surrogate pair is one code point; a lone surrogate passes through as its
                // own value.
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    yield return char.ConvertToUtf32(s[i++], s[i]);
                else yield return s[i];
            }
        }

        /// <summary>
        /// Must run after all fields are drawn, since the subset, widths and ToUnicode map cover
        /// only glyphs used so far; it fills the reserved font reference plus a descendant CID font
        /// and a descriptor.
        /// </summary>
        public void Finish(PdfFormEditor e)
        {
            var used = _subset.Used().ToList();
            var baseFont = _subset.Tag() + "+" + _program.PostScriptName;
            var descendant = e.Reserve();
            var descriptor = e.Reserve();
            var data = FontSubsetter.Build(_subset);
            var ff = Entries();
            // CFF outlines are embedded as OpenType in FontFile3; TrueType outlines go in
            // FontFile2 with /Length1 giving the uncompressed size.
            if (_program.IsCff) ff["Subtype"] = PdfName.Get("OpenType");
            else ff["Length1"] = PdfNumber.Int(data.Length);
            var file = e.Add(FlateStream(ff, data));
            // CMap back from glyph id: text a reader extracts from the flattened
            // appearance is the text the field holds, not its glyph indices.
            var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\n")
                .Append("begincmap\n/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
                .Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            // Code point 0 gets no mapping, and mappings go out in blocks of at most 100. Example:
            // 250 mappings give blocks of 100, 100 and 50.
            var map = used.Where(u => u.CodePoint > 0).ToList();
            for (var i = 0; i < map.Count; i += 100)
            {
                var n = Math.Min(100, map.Count - i);
                cmap.Append(n).Append(" beginbfchar\n");
                for (var j = i; j < i + n; j++)
                {
                    cmap.Append('<').Append(map[j].Cid.ToString("X4", CultureInfo.InvariantCulture)).Append("> <");
                    // Code points beyond the BMP are written as their two UTF-16 units.
                    foreach (var ch in char.ConvertFromUtf32(map[j].CodePoint))
                        cmap.Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
                    cmap.Append(">\n");
                }
                cmap.Append("endbfchar\n");
            }
            cmap.Append("endcmap\nCMapName currentdict /CMapResource defineresource pop\nend\nend\n");
            var toUnicode = e.Add(FlateStream(Entries(), Encoding.ASCII.GetBytes(cmap.ToString())));

            var fontDict = new PdfDict(Entries());
            fontDict.Entries["Type"] = PdfName.Get("Font");
            fontDict.Entries["Subtype"] = PdfName.Get("Type0");
            fontDict.Entries["BaseFont"] = PdfName.Get(baseFont);
            fontDict.Entries["Encoding"] = PdfName.Get("Identity-H");
            fontDict.Entries["DescendantFonts"] = new PdfArray([descendant]);
            fontDict.Entries["ToUnicode"] = toUnicode;
            e.Put(_fontRef, fontDict);

            // Glyph widths, one run per glyph, matching `/Identity-H` (§9.7.4.3).
            var widths = new List<PdfObject>();
            // /W gives each used CID a one-element width array in thousandths of an em; CIDs not
            // listed take /DW 1000.
            foreach (var (cid, gid, _, _) in used)
            {
                widths.Add(PdfNumber.Int(cid));
                widths.Add(new PdfArray([PdfNumber.Int(_program.Advance1000(gid))]));
            }
            var sysInfo = new PdfDict(Entries());
            sysInfo.Entries["Registry"] = new PdfString(Encoding.ASCII.GetBytes("Adobe"), false);
            sysInfo.Entries["Ordering"] = new PdfString(Encoding.ASCII.GetBytes("Identity"), false);
            sysInfo.Entries["Supplement"] = PdfNumber.Int(0);
            var desc = new PdfDict(Entries());
            desc.Entries["Type"] = PdfName.Get("Font");
            desc.Entries["Subtype"] = PdfName.Get(_program.IsCff ? "CIDFontType0" : "CIDFontType2");
            desc.Entries["BaseFont"] = PdfName.Get(baseFont);
            desc.Entries["CIDSystemInfo"] = sysInfo;
            desc.Entries["FontDescriptor"] = descriptor;
            desc.Entries["DW"] = PdfNumber.Int(1000);
            desc.Entries["W"] = new PdfArray(widths);
            // Identity means each CID is read directly as a glyph id in the embedded subset.
            if (!_program.IsCff) desc.Entries["CIDToGIDMap"] = PdfName.Get("Identity");
            e.Put(descendant, desc);

            // Example: a 2048-unit em gives em = 1000 / 2048, so an ascender of 2048 becomes 1000.
            var em = 1000.0 / _program.UnitsPerEm;
            var fd = new PdfDict(Entries());
            fd.Entries["Type"] = PdfName.Get("FontDescriptor");
            fd.Entries["FontName"] = PdfName.Get(baseFont);
            // §9.8.2: bit 1 FixedPitch, bit 3 Symbolic, bit 7 Italic.
            fd.Entries["Flags"] = PdfNumber.Int(4 | (_program.FixedPitch != false ? 1 : 0)
                | (_program.IsItalic || _program.ItalicAngle != 0 ? 64 : 0));
            // Minimum corners are truncated and maximum corners rounded up.
            fd.Entries["FontBBox"] = new PdfArray([PdfNumber.Int((int)(_program.XMin * em)), PdfNumber.Int((int)(_program.YMin * em)),
                PdfNumber.Int((int)Math.Ceiling(_program.XMax * em)), PdfNumber.Int((int)Math.Ceiling(_program.YMax * em))]);
            fd.Entries["ItalicAngle"] = PdfNumber.Real(_program.ItalicAngle);
            fd.Entries["Ascent"] = PdfNumber.Int((int)Math.Round(_program.Ascender * em));
            fd.Entries["Descent"] = PdfNumber.Int((int)Math.Round(-Math.Abs(_program.Descender) * em));
            fd.Entries["CapHeight"] = PdfNumber.Int((int)Math.Round(_program.CapHeight * em));
            // StemV estimated from the font's weight class.
            fd.Entries["StemV"] = PdfNumber.Int(50 + (int)(_program.WeightClass / 65f * (_program.WeightClass / 65f)));
            fd.Entries[_program.IsCff ? "FontFile3" : "FontFile2"] = file;
            e.Put(descriptor, fd);
        }
    }

    /// <summary>A field the form designer could list, with the dictionaries that draw it.</summary>
    private sealed class Field
    {
        /// <summary>
        /// The fully qualified dotted name; it is empty when no node on the path has /T.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// The field's own dictionary, where values are written and inherited lookups start.
        /// </summary>
        public PdfRef Ref = null!;
        /// <summary>
        /// Widget annotations that draw this field, in the order CollectFields found them.
        /// </summary>
        public readonly List<PdfRef> Widgets = new();
    }
}
