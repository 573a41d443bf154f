/*
 * Walks an HTML tree in document order and rewrites each input, textarea, select and button, plus
 * each progress and meter gauge, so that layout sees synthetic value lines or a gauge bar in place
 * of the element's own children. Every control it handles also gets a FormControl describing its
 * kind and state. When Prepare runs with interactive set and the control is not disabled, a
 * PdfFormField is built with a name that is unique across the document. One PrepareState, created
 * per Prepare call, carries the name registry, fallback counters, label map and radio groups
 * through the whole recursive walk. Labels are collected over the entire tree before any control
 * is visited.
 */
using System.Globalization;
using System.Text;
using PdfPecker.Html;

namespace PdfPecker.Layout;

/// <summary>The kind of a form widget. Several names stand for one kind.</summary>
internal enum ControlKind : byte
{
    Text,
    Check,
    Radio,
    Combo,
    ListBox,
    Button,
    Submit,
    /// <summary>
    /// These aliases reuse the values above, so TextField, Field and Text are the same value, and
    /// ToString on such a value may print any of its alias names.
    /// </summary>
    TextField = Text,
    Field = Text,
    CheckBox = Check,
    Checkbox = Check,
    ComboBox = Combo,
    List = ListBox,
}

/// <summary>What a laid-out form widget carries: the live field on the pages backend, or the kind
/// alone on the HTML backend for the print preview's fallback drawing.</summary>
internal sealed class FormControl
{
    public ControlKind Kind;
    public bool Checked;
    public bool Multiline;
    public bool Disabled;
    /// <summary>
    /// Set for textareas from rows (default 2, capped at 10000) and for listboxes from size
    /// (default 4); left at zero for other kinds.
    /// </summary>
    public int Rows;
    /// <summary>
    /// Stays null when Prepare is not interactive, when the control is disabled, and for every
    /// button.
    /// </summary>
    public PdfFormField? Field;
}

/// <summary>A live AcroForm widget to write into the interactive output document.</summary>
internal sealed class PdfFormField
{
    public string Name = "";
    public string? Value;               // "/V" for text and choice fields
    public string OnState = "Yes";      // A checkbox's on appearance state.
    /// <summary>
    /// Set only for radios: their Name equals Group.Name, and all radios of one name point at the
    /// same RadioGroup.
    /// </summary>
    public RadioGroup? Group;
    public bool ReadOnly;
    public bool Required;
    public bool Password;
    public bool MultiSelect;
    public bool Multiline;
    public int MaxLength;               // 0 = absent
    public string? Tooltip;
    /// <summary>
    /// Export value and label pairs, in option order including options inside optgroups; Selected
    /// holds indexes into this list.
    /// </summary>
    public List<(string Export, string Label)>? Options;
    public List<int>? Selected;
}

/// <summary>A radio group shared by the radios of one name.</summary>
internal sealed class RadioGroup
{
    public string Name = "";
    /// <summary>
    /// Each radio's on-state is added here after being made distinct within the group, so two
    /// radios with value "x" end up as "x" and "x2".
    /// </summary>
    public readonly HashSet<string> States = new(StringComparer.Ordinal);
    /// <summary>
    /// Each checked radio overwrites this, so the last checked radio in document order decides the
    /// group's value.
    /// </summary>
    public string? Value;
    public bool ReadOnly;
    public bool Required;
}

/// <summary>
/// Prepares form controls for layout: rebuilds each control's value box and, for interactive
/// output, assigns its live AcroForm field.
/// </summary>
internal static class FormControls
{
    /// <summary>The wrapper holding a control's value.</summary>
    public const string ValueElement = "pdf-field-value";

    /// <summary>The wrapper holding a progress or meter gauge's fill.</summary>
    public const string GaugeElement = "pdf-gauge";
    /// <summary>
    /// The child of the gauge element whose width style, given as a percentage, draws the filled
    /// part.
    /// </summary>
    public const string GaugeValueElement = "pdf-gauge-value";

    /// <summary>A text control's declared capacity, clamped so a stray attribute cannot wreck the page.</summary>
    public static int? FieldChars(Element e)
        => int.TryParse(e.GetAttribute(e.Name == "textarea" ? "cols" : "size"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int c) && c > 0 ? Math.Min(c, MaxFieldChars) : null;

    /// <summary>
    /// Cap applied by FieldChars: size="50000" gives 10000, while zero, negative or unparsable
    /// values give null instead.
    /// </summary>
    private const int MaxFieldChars = 10000;

    /// <summary>A text control's laid-out width in <c>em</c>s, at a 0.6em character advance.</summary>
    public static float FieldWidthEm(int chars) => chars * 0.6f + 1.275f;

    /// <summary>Records widget names and radio-group membership, so the pages backend can marshal
    /// the tree into the PDF exactly as assigned here rather than guessing at its collisions.</summary>
    public static void Prepare(Element root, bool interactive)
    {
        // The dictionaries are reference types, so every level of the recursive walk shares the
        // same registries.
        PrepareState state;
        state.Interactive = interactive;
        state.Names = new(StringComparer.Ordinal);
        state.Groups = new(StringComparer.Ordinal);
        state.Counters = new(StringComparer.Ordinal);
        state.Labels = new(StringComparer.Ordinal);
        // Runs before the visit so that a label whose for attribute points at a later control
        // still supplies that control's tooltip.
        CollectLabels(root, state.Labels);
        VisitControls(root, ref state);
    }

    /// <summary>
    /// Replaces the gauge's children with a bar element holding one fill element sized by the
    /// gauge's level; it creates no FormControl.
    /// </summary>
    private static void PrepareGauge(Element e)
    {
        // Unparsable, NaN or infinite attribute values fall back to the given default.
        static double Number(Element e, string name, double fallback)
            => double.TryParse(e.GetAttribute(name), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : fallback;
        // Rounds to four decimals, e.g. a fraction of 1/3 becomes "33.3333%".
        static string Percent(double fraction)
            => (Math.Round(fraction * 100, 4)).ToString(CultureInfo.InvariantCulture) + "%";

        Element fill = new(GaugeValueElement);
        double level;
        if (e.Name == "progress")
        {
            double max = Number(e, "max", 1);
            // A zero or negative max is reset to 1, which keeps the division below from dividing
            // by zero or flipping the sign.
            if (max <= 0) max = 1;
            // A missing value attribute gives level 0; value=3 with max=4 gives 0.75, written as
            // "calc(75% + 1px)".
            level = e.HasAttribute("value") ? Math.Clamp(Number(e, "value", 0), 0, max) / max : 0;
            fill.AddAttribute("style", "width: calc(" + Percent(level) + " + 1px)");
        }
        else
        {
            double min = Number(e, "min", 0), max = Number(e, "max", 1);
            // An inverted range collapses to a single point at min, so the level below becomes 0.
            if (max < min) max = min;
            double value = Math.Clamp(Number(e, "value", 0), min, max);
            double low = Math.Clamp(Number(e, "low", min), min, max);
            // High is clamped to no less than low, so low <= high holds in the region test.
            double high = Math.Clamp(Number(e, "high", max), low, max);
            double optimum = Math.Clamp(Number(e, "optimum", (min + max) / 2), min, max);
            level = max > min ? (value - min) / (max - min) : 0;
            // Region 0 is the best band, 1 suboptimal, 2 worse. With min 0, max 100, low 30, high
            // 70 and optimum 90, a value of 80 is region 0, 50 is region 1 and 10 is region 2. An
            // optimum between low and high only ever yields 0 or 1.
            int region = optimum < low ? (value < low ? 0 : value <= high ? 1 : 2)
                : optimum > high ? (value > high ? 0 : value >= low ? 1 : 2)
                : value >= low && value <= high ? 0 : 1;
            if (region == 1) fill.AddAttribute("suboptimal", "");
            else if (region == 2) fill.AddAttribute("even-less-good", "");
            fill.AddAttribute("style", "width: " + Percent(level));
        }

        Element bar = new(GaugeElement);
        bar.AppendChild(fill);
        SetValueChildren(e, bar);
    }

    /// <summary>
    /// Recurses into optgroups only; option elements nested in any other element are not collected.
    /// </summary>
    private static void CollectOptions(Element e, List<(string Value, string Label, bool Selected)> options)
    {
        foreach (Node child in e.Children)
        {
            if (child is not Element el) continue;
            if (el.Name == "optgroup") CollectOptions(el, options);
            else if (el.Name == "option")
            {
                // The label attribute, when present, is whitespace-collapsed, but a value
                // attribute is kept verbatim; only text-derived values are collapsed.
                string label = Collapse(el.GetAttribute("label") ?? el.InnerText());
                string value = el.GetAttribute("value") ?? Collapse(el.InnerText());
                options.Add((value, label, el.HasAttribute("selected")));
            }
        }
    }

    /// <summary>
    /// True when any ancestor fieldset carries disabled, however deep the control sits inside it.
    /// </summary>
    private static bool InDisabledFieldset(Element e)
    {
        for (Element? p = e.Parent; p != null; p = p.Parent)
            if (p.Name == "fieldset" && p.HasAttribute("disabled")) return true;
        return false;
    }

    /// <summary>The widget's /TU text: the author's own <c>title</c> or <c>aria-label</c> when there
    /// is one, else the associated <c>label</c>'s text.</summary>
    private static string? Tooltip(Element e, Dictionary<string, Element> labels)
    {
        // An empty title is non-null, so aria-label is not consulted; the whitespace check then
        // falls through to label lookup.
        string? title = e.GetAttribute("title") ?? e.GetAttribute("aria-label");
        if (!string.IsNullOrWhiteSpace(title)) return title.Trim();

        Element? label = null;
        string? id = e.GetAttribute("id");
        // A label whose for attribute matches the id is preferred; otherwise the nearest enclosing
        // label ancestor is used.
        if (id != null && id.Length > 0) labels.TryGetValue(id, out label);
        for (Element? p = e.Parent; label == null && p != null; p = p.Parent)
            if (p.Name == "label") label = p;
        if (label == null) return null;
        StringBuilder sb = new();
        LabelText(label, sb);
        string text = Collapse(sb.ToString());
        // A label with nothing but whitespace or controls yields no tooltip.
        return text.Length > 0 ? text : null;
    }

    /// <summary>A label's own text, excluding whatever it associates (a wrapped input's value must
    /// not be read back as its own caption).</summary>
    private static void LabelText(Element e, StringBuilder sb)
    {
        foreach (Node child in e.Children)
        {
            // Nested elements other than controls, script and style are recursed into, so text
            // inside spans or bold tags joins the caption.
            if (child is TextNode t) sb.Append(t.Text);
            else if (child is Element el && el.Name is not ("input" or "select" or "textarea" or "button" or "script" or "style"))
                LabelText(el, sb);
        }
    }

    /// <summary>A label's <c>for</c> target: first occurrence in tree order wins.</summary>
    private static void CollectLabels(Element e, Dictionary<string, Element> labels)
    {
        foreach (Node child in e.Children)
        {
            if (child is not Element el) continue;
            if (el.Name == "label")
            {
                string? target = el.GetAttribute("for");
                // TryAdd keeps the first label per id. The walk also descends into labels
                // themselves.
                if (target != null && target.Length > 0) labels.TryAdd(target, el);
            }
            CollectLabels(el, labels);
        }
    }

    /// <summary>A name safe to put into a PDF field name verbatim: trimmed, with each '.' (the fully
    /// qualified name's hierarchy separator) replaced by '_'.</summary>
    private static string Clean(string? name) => (name ?? "").Trim().Replace('.', '_');

    /// <summary>
    /// A null separator array splits on any whitespace, so "  a\n b " becomes "a b".
    /// </summary>
    private static string Collapse(string s) => string.Join(' ', s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Text controls are one line: the value's line breaks are stripped as HTML's value
    /// sanitisation does.</summary>
    private static string SingleLine(string s) => s.Replace("\r", "").Replace("\n", "");

    /// <summary>A shadow-tree line of a control: its text, or a space when empty, with an optional
    /// flag attribute.</summary>
    private static Element Line(string text, string? flag = null)
    {
        Element e = new(ValueElement);
        if (flag != null) e.AddAttribute(flag, "");
        // Empty text is replaced by a single space, so the line always holds some text.
        e.AppendChild(new TextNode(text.Length == 0 ? " " : text));
        return e;
    }

    /// <summary>Replaces a control's children with its value box.</summary>
    private static void SetValueChildren(Element e, params Element[] children)
    {
        // Callers read the value, options and inner text before calling this, because the original
        // children are discarded here.
        e.Children.Clear();
        foreach (Element child in children) e.AppendChild(child);
    }

    private static void SetAttribute(Element e, string name, string value)
    {
        // Replaces the first matching attribute in place and appends a new one only when none
        // exists.
        List<KeyValuePair<string, string>> attrs = e.Attributes;
        for (int i = 0; i < attrs.Count; i++)
            if (attrs[i].Key == name) { attrs[i] = new(name, value); return; }
        e.AddAttribute(name, value);
    }

    /// <summary>
    /// Input types drawn as a single-line text field; an input type outside this set and the
    /// special types is treated as "text".
    /// </summary>
    private static readonly HashSet<string> TextTypes = new(StringComparer.Ordinal)
        { "text", "search", "email", "url", "tel", "number", "password", "date", "time",
          "datetime-local", "month", "week" };

    /// <summary>Document-order walk visiting only the elements that can carry form entry.</summary>
    private static void VisitControls(Element e, ref PrepareState state)
    {
        // PrepareControl rewrites the child's own children, not e's, so this index loop stays
        // valid. Controls are not descended into (buttons handle their own), and svg subtrees are
        // skipped.
        for (int i = 0; i < e.Children.Count; i++)
        {
            if (e.Children[i] is not Element child) continue;
            if (child.Name is "input" or "textarea" or "select" or "button") PrepareControl(child, ref state);
            else if (child.Name is "progress" or "meter") PrepareGauge(child);
            else if (child.Name != "svg") VisitControls(child, ref state);
        }
    }

    private static string AssignName(string? requested, string fallback, ref PrepareState state)
    {
        // Example: unnamed text fields become text1, text2; "a.b" becomes "a_b"; a second "a_b"
        // becomes "a_b_2" and a third "a_b_3". Counters are kept per fallback, and a generated
        // name that clashes with an author name is suffixed the same way.
        string name = Clean(requested);
        if (name.Length == 0)
        {
            state.Counters.TryGetValue(fallback, out int n);
            state.Counters[fallback] = ++n;
            name = fallback + n.ToString(CultureInfo.InvariantCulture);
        }
        string final = name;
        for (int dup = 2; !state.Names.TryAdd(final, 1); dup++) final = name + "_" + dup;
        return final;
    }

    private static void PrepareControl(Element e, ref PrepareState state)
    {
        // Disabled controls still get their value box and FormControl, but no live field.
        bool disabled = e.HasAttribute("disabled") || InDisabledFieldset(e);
        bool live = state.Interactive && !disabled;

        FormControl control = new() { Disabled = disabled };
        switch (e.Name)
        {
            case "input":
            {
                string type = (e.GetAttribute("type") ?? "text").Trim().ToLowerInvariant();
                // An empty or unrecognised type becomes "text", and the lowercase, trimmed type is
                // written back so later readers of the attribute see it normalised.
                if (type.Length == 0 ||
                    type is not ("checkbox" or "radio" or "submit" or "reset" or "button" or
                        "hidden" or "image" or "file" or "range" or "color") && !TextTypes.Contains(type))
                    type = "text";
                SetAttribute(e, "type", type);
                // These types get no FormControl, and their children are left untouched.
                if (type is "hidden" or "image" or "file" or "range" or "color") return;

                string? value = e.GetAttribute("value");
                switch (type)
                {
                    case "checkbox" or "radio":
                        control.Kind = type == "checkbox" ? ControlKind.Check : ControlKind.Radio;
                        control.Checked = e.HasAttribute("checked");
                        if (live)
                        {
                            string onState = Clean(value);
                            // "Off" is the PDF name for a button's off appearance, so an author
                            // value equal to it is renamed to keep the on-state distinct.
                            if (onState == "Off") onState = "Off_";
                            if (type == "checkbox")
                            {
                                control.Field = NewField("checkbox", e, ref state);
                                control.Field.OnState = onState.Length > 0 && onState != "on" ? onState : "Yes";
                            }
                            else
                            {
                                // Group membership is the document-wide name; a radio without a
                                // name gets a group of its own.
                                string name = Clean(e.GetAttribute("name"));
                                // Named radios share one group keyed by cleaned name. Each unnamed
                                // radio gets a fresh group named radio1, radio2 and so on, never
                                // stored in Groups.
                                if (name.Length == 0 || !state.Groups.TryGetValue(name, out RadioGroup? groupOut))
                                {
                                    groupOut = new() { Name = AssignName(name, "radio", ref state) };
                                    if (name.Length > 0) state.Groups[name] = groupOut;
                                }
                                PdfFormField field = new()
                                    { Name = groupOut.Name, Group = groupOut, Tooltip = Tooltip(e, state.Labels) };
                                field.OnState = onState.Length > 0 && onState != "on" ? onState : "Choice";
                                int dup = 1;
                                string baseState = field.OnState;
                                // Duplicate on-states within a group get a counter: "x", then
                                // "x2", then "x3".
                                while (groupOut.States.Contains(field.OnState))
                                    field.OnState = baseState + ++dup;
                                groupOut.States.Add(field.OnState);
                                groupOut.ReadOnly |= e.HasAttribute("readonly");
                                groupOut.Required |= e.HasAttribute("required");
                                if (control.Checked) groupOut.Value = field.OnState;
                                control.Field = field;
                            }
                        }
                        break;

                    case "submit" or "reset" or "button":
                        control.Kind = ControlKind.Button;
                        // With no value attribute, submit shows "Submit", reset "Reset", and a
                        // plain button an empty line that Line turns into a space.
                        SetValueChildren(e, Line(value ?? (type == "submit" ? "Submit" : type == "reset" ? "Reset" : "")));
                        break;

                    default:
                        control.Kind = ControlKind.Text;
                        value = SingleLine(value ?? "");
                        // A password shows one bullet per character, e.g. "abc" becomes three
                        // bullets, and its real value is never stored on the field.
                        string valueText = type == "password" ? new('•', value.Length) : value;
                        // The placeholder appears only when the displayed text is empty; it is
                        // flattened to one line too.
                        if (valueText.Length == 0 && e.GetAttribute("placeholder") is { Length: > 0 } placeholder)
                            SetValueChildren(e, Line(SingleLine(placeholder), "placeholder"));
                        else
                            SetValueChildren(e, Line(valueText));
                        if (live)
                        {
                            PdfFormField field = control.Field = NewField("text", e, ref state);
                            field.Password = type == "password";
                            if (!field.Password) field.Value = value;
                            // A missing, unparsable or non-positive maxlength leaves MaxLength at
                            // 0.
                            if (Invariant.TryParseInt(e.GetAttribute("maxlength").AsSpan(), out int limit) && limit > 0)
                                field.MaxLength = limit;
                        }
                        break;
                }
                break;
            }

            case "textarea":
            {
                control.Kind = ControlKind.Text;
                control.Multiline = true;
                control.Rows = Invariant.TryParseInt(e.GetAttribute("rows").AsSpan(), out int r) && r > 0
                    ? Math.Min(r, 10000) : 2;
                // The leading newline of a textarea's content is not part of its value.
                string value = e.InnerText();
                // Only one leading line break is removed; a second one stays part of the value.
                if (value.StartsWith("\r\n", StringComparison.Ordinal)) value = value[2..];
                else if (value.StartsWith('\n')) value = value[1..];
                // All line endings are normalised to "\n" before display and before storing the
                // field value.
                value = value.Replace("\r\n", "\n").Replace('\r', '\n');
                if (value.Length == 0 && e.GetAttribute("placeholder") is { Length: > 0 } ph)
                    SetValueChildren(e, Line(ph, "placeholder"));
                else
                    SetValueChildren(e, Line(value.Length == 0 ? " " : value));
                if (live)
                {
                    PdfFormField field = control.Field = NewField("textarea", e, ref state);
                    field.Multiline = true;
                    field.Value = value;
                    if (Invariant.TryParseInt(e.GetAttribute("maxlength").AsSpan(), out int limit) && limit > 0)
                        field.MaxLength = limit;
                }
                break;
            }

            case "select":
            {
                var options = new List<(string Value, string Label, bool Selected)>();
                CollectOptions(e, options);
                bool multiple = e.HasAttribute("multiple");
                // A missing or unparsable size leaves 0, which selects a combo box unless multiple
                // is set.
                Invariant.TryParseInt(e.GetAttribute("size").AsSpan(), out int size);
                bool listbox = multiple || size > 1;
                control.Kind = listbox ? ControlKind.ListBox : ControlKind.ComboBox;

                var selected = new List<int>();
                for (int i = 0; i < options.Count; i++)
                    if (options[i].Selected) { if (!multiple) selected.Clear(); selected.Add(i); }
                // A combo box with no selected option falls back to the first option; a listbox
                // may end up with no selection.
                if (!listbox && selected.Count == 0 && options.Count > 0) selected.Add(0);

                var lines = new List<Element>();
                if (listbox)
                {
                    // A listbox without a size above one shows four rows.
                    control.Rows = size > 1 ? size : 4;
                    for (int i = 0; i < options.Count; i++)
                    {
                        // Options past the visible row count are flagged "sizer" instead of
                        // "option": size=3 with five options flags indexes 0 to 2 as options and 3
                        // and 4 as sizers.
                        Element l = Line(options[i].Label, i < control.Rows ? "option" : "sizer");
                        if (selected.Contains(i)) l.AddAttribute("selected", "");
                        lines.Add(l);
                    }
                    // An empty listbox still gets one blank line.
                    if (options.Count == 0) lines.Add(Line(" "));
                }
                else
                {
                    // The first line shows the selected label, or a space; every option then
                    // follows as a sizer line, and all lines are marked combo.
                    lines.Add(Line(selected.Count > 0 && options[selected[0]].Label.Length > 0
                        ? options[selected[0]].Label : " "));
                    foreach ((string, string, bool) o in options) lines.Add(Line(o.Item2, "sizer"));
                    foreach (Element l in lines) l.AddAttribute("combo", "");
                }
                SetValueChildren(e, lines.ToArray());

                if (live)
                {
                    PdfFormField field = control.Field = NewField("select", e, ref state);
                    field.MultiSelect = multiple;
                    field.Options = options.Select(o => (o.Value, o.Label)).ToList();
                    field.Selected = selected;
                    // The field's value is the first selected option's export value, not its
                    // label.
                    if (selected.Count > 0) field.Value = options[selected[0]].Value;
                }
                break;
            }

            case "button":
                control.Kind = ControlKind.Button;
                // A button keeps its own children, and controls nested inside it are prepared as
                // well.
                VisitControls(e, ref state);
                break;
        }

        // Reached by every handled element except the input types that returned early above.
        e.Control = control;
    }

    /// <summary>
    /// Name, read-only, required and tooltip come from the element; callers fill in the
    /// kind-specific parts.
    /// </summary>
    private static PdfFormField NewField(string fallback, Element e, ref PrepareState state)
        => new()
        {
            Name = AssignName(e.GetAttribute("name"), fallback, ref state),
            ReadOnly = e.HasAttribute("readonly"),
            Required = e.HasAttribute("required"),
            Tooltip = Tooltip(e, state.Labels),
        };

    // Per-document naming and label lookup for one `Prepare` pass.
    private struct PrepareState
    {
        public bool Interactive;
        /// <summary>
        /// Last number used per fallback prefix, so each prefix counts up on its own.
        /// </summary>
        public Dictionary<string, int> Counters;
        /// <summary>
        /// Used as a set of every assigned field and group name; the stored value is ignored.
        /// </summary>
        public Dictionary<string, int> Names;
        public Dictionary<string, Element> Labels;
        /// <summary>
        /// Radio groups by cleaned author name; unnamed radios are never added.
        /// </summary>
        public Dictionary<string, RadioGroup> Groups;
    }
}
