/*
 * Turns a parsed Markdown node tree into HTML and appends it to a StringBuilder the caller
 * supplies. Render runs three steps in a fixed order. A pre-pass numbers footnotes by their first
 * reference and reserves their ids. A walk of the tree then emits each node's tags as the node is
 * entered and left. A last step writes the footnote list at the end of the document. Footnote
 * bodies are rendered by calling RenderNodes again, and shared fields decide how nested paragraphs
 * and references come out: the image-alt depth, the footnote depth, the bare paragraph and the
 * backref targets.
 */
using System.Globalization;
using System.Text;

namespace PdfPecker.Markdown;

// HTML output with self-closing void tags.

internal sealed class HtmlRenderer
{
    private readonly StringBuilder _sb;
    private readonly bool _headingIds;
    private readonly bool _allowRawHtml;
    private int _disableTags;    // nesting depth of image alt content
    /// <summary>
    /// Holds every id already given to a heading, plus the footnote ids when heading ids are on.
    /// UniqueId adds to this set, so an id that is present is already taken.
    /// </summary>
    private readonly HashSet<string> _usedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// For each slug, the next numeric suffix to try, so repeated headings with the same slug do
    /// not search again from 1.
    /// </summary>
    private readonly Dictionary<string, int> _nextSuffix = new(StringComparer.Ordinal);

    // GitHub-style footnotes. Each reference produces:
    //   <sup class="footnote-ref"><a href="#fn-1" id="fnref-1">1</a></sup>
    // in the body, and the definitions render at the end of the document as:
    //   <section class="footnotes">
    //   <ol>
    //   <li id="fn-1">
    //   <p>the footnote content <a href="#fnref-1" class="footnote-backref" aria-label="Back to reference 1">↩</a></p>
    //   </li>
    //   </ol>
    //   </section>
    private readonly Dictionary<string, MdNode>? _definitions;
    /// <summary>
    /// Holds the notes that have at least one counted reference, keyed by label. A reference whose
    /// label is missing here renders nothing.
    /// </summary>
    private readonly Dictionary<string, Footnote> _footnotes = new(StringComparer.Ordinal);
    /// <summary>
    /// Notes in numbering order: index i holds the note numbered i + 1. Indices below
    /// _textFootnotes are the notes first referenced from the body.
    /// </summary>
    private readonly List<Footnote> _footnoteOrder = new();

    // pagedFootnotes: a note referenced from the document body is rendered at its first
    // reference site in a small.footnote block floated to the page foot; later references link
    // to that block. Only notes first referenced from other notes are listed at document end.
    private readonly bool _pagedFootnotes;
    private int _textFootnotes;        // notes referenced from the body (numbered 1..N first)
    private int _footnoteDepth;        // >0 while rendering a footnote's content
    private MdNode? _bareParagraph;    // paragraph that is the sole content of a floated footnote
    /// <summary>
    /// The note and paragraph that receive backlinks in the list at the end of the document. They
    /// are set for each list entry, and only when paged footnotes are off.
    /// </summary>
    private Footnote? _backrefNote;
    private MdNode? _backrefParagraph;

    /// <summary>
    /// footnotes maps labels to definition nodes and may be null, which turns footnote rendering
    /// off. The builder is only appended to, so text already in it comes before the output.
    /// </summary>
    public HtmlRenderer(
        StringBuilder sb,
        bool headingIds,
        bool allowRawHtml,
        Dictionary<string, MdNode>? footnotes = null,
        bool pagedFootnotes = false)
    {
        _sb = sb;
        _headingIds = headingIds;
        _allowRawHtml = allowRawHtml;
        _definitions = footnotes;
        _pagedFootnotes = pagedFootnotes;
    }

    /// <summary>
    /// Does nothing on an empty buffer, so the output does not start with a newline.
    /// </summary>
    private void Cr()
    {
        // Ensure we are at the start of a line (inside block elements)
        if (_sb.Length > 0 && _sb[^1] != '\n') _sb.Append('\n');
    }

    /// <summary>
    /// Writes markup only outside image alt text. Inside alt text, the attribute receives only the
    /// escaped text.
    /// </summary>
    private void Tag(string s)
    {
        if (_disableTags == 0) _sb.Append(s);
    }

    private void Esc(string s) => MdUtil.EscapeHtml(_sb, s);

    /// <summary>
    /// A paragraph's grandparent is its list (paragraph, item, list). The Tight flag of that list
    /// or definition list decides whether p tags are dropped, and ListData is assumed to be present
    /// on both node types.
    /// </summary>
    private static bool InTightList(MdNode paragraph) =>
        paragraph.Parent?.Parent is { Type: MdNodeType.List or MdNodeType.DefinitionList } list
        && list.ListData!.Tight;

    /// <summary>
    /// Numbering must come first. RenderFootnoteReference looks notes up in _footnotes and uses
    /// _textFootnotes, and heading slugs must see the footnote ids that were reserved.
    /// </summary>
    public void Render(MdNode root)
    {
        NumberFootnotes(root);
        RenderNodes(root);
        RenderFootnoteList();
    }

    /// <summary>
    /// Called once for the whole document and again for each child of a footnote body. Every case
    /// reads the shared fields, so the field values the caller sets decide how footnote content
    /// renders.
    /// </summary>
    private void RenderNodes(MdNode root)
    {
        foreach (var (node, entering) in root.Walk())
        {
            switch (node.Type)
            {
                case MdNodeType.Text:
                    Esc(node.Literal!);
                    break;
                case MdNodeType.SoftBreak:
                    _sb.Append('\n');
                    break;
                case MdNodeType.LineBreak:
                    // An attribute cannot hold tags, so inside alt text a hard break becomes a
                    // space.
                    if (_disableTags > 0) _sb.Append(' ');
                    else _sb.Append("<br />\n");
                    break;
                case MdNodeType.Code:
                    Tag("<code>");
                    Esc(node.Literal!);
                    Tag("</code>");
                    break;
                case MdNodeType.HtmlInline:
                    // Raw HTML is dropped entirely inside alt text. Elsewhere it is copied or
                    // escaped, depending on _allowRawHtml.
                    if (_disableTags > 0) break;
                    if (_allowRawHtml) _sb.Append(node.Literal);
                    else Esc(node.Literal!);
                    break;
                case MdNodeType.Emph:
                    Tag(entering ? "<em>" : "</em>");
                    break;
                case MdNodeType.Strong:
                    Tag(entering ? "<strong>" : "</strong>");
                    break;
                case MdNodeType.Strikethrough:
                    Tag(entering ? "<del>" : "</del>");
                    break;
                case MdNodeType.Link:
                    if (entering)
                    {
                        // Inside alt text a link contributes only its text, and Tag suppresses its
                        // closing tag as well.
                        if (_disableTags > 0) break;
                        _sb.Append("<a href=\"");
                        Esc(node.Destination ?? "");
                        _sb.Append('"');
                        if (!string.IsNullOrEmpty(node.Title))
                        {
                            _sb.Append(" title=\"");
                            Esc(node.Title!);
                            _sb.Append('"');
                        }
                        _sb.Append('>');
                    }
                    else Tag("</a>");
                    break;
                case MdNodeType.Image:
                    if (entering)
                    {
                        // Only the outermost image writes the img element. The alt text of a
                        // nested image flows into the outer alt attribute.
                        if (_disableTags == 0)
                        {
                            _sb.Append("<img src=\"");
                            Esc(node.Destination ?? "");
                            _sb.Append("\" alt=\"");
                        }
                        // Nested images also increment the depth, so each matching exit restores
                        // the outer depth. The attribute is closed only when the count returns to
                        // zero.
                        _disableTags++;
                    }
                    else
                    {
                        _disableTags--;
                        if (_disableTags == 0)
                        {
                            _sb.Append('"');
                            if (!string.IsNullOrEmpty(node.Title))
                            {
                                _sb.Append(" title=\"");
                                Esc(node.Title!);
                                _sb.Append('"');
                            }

                            _sb.Append(" />");
                        }
                    }

                    break;
                case MdNodeType.Paragraph:
                    // Paragraphs inside tight lists are rendered without p tags.
                    // A bare footnote paragraph renders only its content, within the reference
                    // site's small.footnote block: no p tags and no backrefs.
                    if (InTightList(node) || node == _bareParagraph) break;
                    if (entering)
                    {
                        Cr();
                        _sb.Append("<p>");
                    }
                    else
                    {
                        // The last paragraph of a listed footnote gets its backlinks just before
                        // the closing tag, as in "text ↩</p>".
                        if (node == _backrefParagraph) AppendBackrefs(_backrefNote!, leadingSpace: true);
                        _sb.Append("</p>");
                        Cr();
                    }

                    break;
                case MdNodeType.Heading:
                    if (entering)
                    {
                        Cr();
                        _sb.Append("<h").Append(node.Level);
                        if (_headingIds)
                        {
                            // Example: a heading "Hello, World!" gets the id "hello-world", and a
                            // second such heading gets "hello-world-1". A heading made only of
                            // punctuation gives an empty slug and therefore no id attribute.
                            var id = UniqueId(Slug(PlainText(node)));
                            if (id.Length > 0) _sb.Append(" id=\"").Append(id).Append('"');
                        }

                        _sb.Append('>');
                    }
                    else
                    {
                        _sb.Append("</h").Append(node.Level).Append('>');
                        Cr();
                    }

                    break;
                case MdNodeType.CodeBlock:
                {
                    Cr();
                    _sb.Append("<pre><code");
                    var info = node.Info;
                    if (!string.IsNullOrEmpty(info))
                    {
                        // Only the first word of the info string names the language: "csharp
                        // title=x" yields class="language-csharp".
                        var sp = info.IndexOfAny([' ', '\t']);
                        var lang = sp < 0 ? info : info[..sp];
                        _sb.Append(" class=\"language-");
                        Esc(lang);
                        _sb.Append('"');
                    }
                    _sb.Append('>');
                    Esc(node.Literal ?? "");
                    _sb.Append("</code></pre>");
                    Cr();
                    break;
                }
                case MdNodeType.HtmlBlock:
                    Cr();
                    if (_allowRawHtml) _sb.Append(node.Literal);
                    else
                    {
                        // When raw HTML is not allowed, the block is shown as escaped text inside
                        // a paragraph.
                        _sb.Append("<p>");
                        Esc(node.Literal ?? "");
                        _sb.Append("</p>");
                    }

                    Cr();
                    break;
                case MdNodeType.ThematicBreak:
                    Cr();
                    _sb.Append("<hr />");
                    Cr();
                    break;
                case MdNodeType.BlockQuote:
                    Cr();
                    _sb.Append(entering ? "<blockquote>" : "</blockquote>");
                    Cr();
                    break;
                case MdNodeType.List:
                {
                    var data = node.ListData!;
                    if (entering)
                    {
                        Cr();
                        if (data.Ordered)
                        {
                            _sb.Append("<ol");
                            // A start of 1 is omitted; a list starting at 3 gives <ol start="3">.
                            if (data.Start != 1) _sb.Append(" start=\"").Append(data.Start).Append('"');
                            _sb.Append('>');
                        }
                        else _sb.Append(IsTaskList(node) ? "<ul class=\"contains-task-list\">" : "<ul>");
                        Cr();
                    }
                    else
                    {
                        Cr();
                        _sb.Append(data.Ordered ? "</ol>" : "</ul>");
                        Cr();
                    }

                    break;
                }
                case MdNodeType.Item:
                    if (entering)
                    {
                        // Checked is null for ordinary items. A value of true or false adds a
                        // disabled checkbox, which is checked when the value is true.
                        if (node.Checked is { } checkedState)
                        {
                            _sb.Append("<li class=\"task-list-item\"><input type=\"checkbox\" disabled=\"\"");
                            if (checkedState) _sb.Append(" checked=\"\"");
                            _sb.Append(" /> ");
                        }
                        else _sb.Append("<li>");
                    }
                    else
                    {
                        _sb.Append("</li>");
                        Cr();
                    }

                    break;
                case MdNodeType.Table:
                    Cr();
                    if (entering)
                    {
                        _sb.Append("<table>");
                        Cr();
                    }
                    else
                    {
                        // A table that has only its header row has a single child, so no tbody was
                        // opened and none is closed.
                        if (node.LastChild != node.FirstChild) _sb.Append("</tbody>\n");
                        _sb.Append("</table>");
                        Cr();
                    }

                    break;
                case MdNodeType.TableRow:
                    if (entering)
                    {
                        // Only the second row, whose previous sibling is the table's first row,
                        // opens tbody. This matches the close in the Table case.
                        if (node.IsHeader) _sb.Append("<thead>\n");
                        else if (node.Prev == node.Parent!.FirstChild) _sb.Append("<tbody>\n");
                        _sb.Append("<tr>\n");
                    }
                    else
                    {
                        _sb.Append("</tr>\n");
                        if (node.IsHeader) _sb.Append("</thead>\n");
                    }

                    break;
                case MdNodeType.DefinitionList:
                    Cr();
                    _sb.Append(entering ? "<dl>" : "</dl>");
                    Cr();
                    break;
                case MdNodeType.DefinitionTerm:
                    if (entering)
                    {
                        Cr();
                        _sb.Append("<dt>");
                    }
                    else
                    {
                        _sb.Append("</dt>");
                        Cr();
                    }

                    break;
                case MdNodeType.DefinitionDetails:
                    if (entering)
                    {
                        Cr();
                        _sb.Append("<dd>");
                    }
                    else
                    {
                        _sb.Append("</dd>");
                        Cr();
                    }

                    break;
                case MdNodeType.FootnoteReference:
                    RenderFootnoteReference(node);
                    break;
                case MdNodeType.TableCell:
                    if (entering)
                    {
                        _sb.Append(node.IsHeader ? "<th" : "<td");
                        // TableAlign values other than these three add no align attribute.
                        switch (node.Align)
                        {
                            case TableAlign.Left: _sb.Append(" align=\"left\""); break;
                            case TableAlign.Center: _sb.Append(" align=\"center\""); break;
                            case TableAlign.Right: _sb.Append(" align=\"right\""); break;
                        }

                        _sb.Append('>');
                    }
                    else _sb.Append(node.IsHeader ? "</th>\n" : "</td>\n");

                    break;
                case MdNodeType.Document:
                    break;
            }
        }
    }

    // Footnotes pre-pass: number notes by their first reference in document order (references
    // inside image alt text do not count) and reserve the footnote ids so that heading slugs
    // do not collide with them.
    private void NumberFootnotes(MdNode root)
    {
        // With no definitions, _footnotes stays empty and every reference later renders nothing.
        if (_definitions is null || _definitions.Count == 0) return;

        CountReferences(root);
        // The notes found so far are exactly those referenced from the body, numbered 1..N. The
        // loop below re-reads Count, so notes first found inside other notes are also scanned,
        // each once.
        _textFootnotes = _footnoteOrder.Count;

        // Footnotes may refer to other footnotes, so scan the note bodies as well
        for (var i = 0; i < _footnoteOrder.Count; i++) CountReferences(_footnoteOrder[i].Definition);

        // Ids need reserving only when heading slugs will be generated.
        if (!_headingIds) return;

        // Reserve footnote ids so that slugs generated later avoid colliding with them
        foreach (var note in _footnoteOrder)
        {
            // Each note reserves fn-N and one id per counted reference. For example, note 2
            // referenced twice reserves fn-2, fnref-2 and fnref-2-2.
            _usedIds.Add(note.Id);
            for (var k = 1; k <= note.References; k++)
                _usedIds.Add(note.ReferenceId(k));
        }
    }

    private void CountReferences(MdNode root)
    {
        // Depth of enclosing images; references inside any image are skipped.
        var image = 0;
        foreach (var (node, entering) in root.Walk())
        {
            if (node.Type == MdNodeType.Image) image += entering ? 1 : -1;
            if (node.Type != MdNodeType.FootnoteReference || image > 0) continue;

            // Labels without a definition are skipped and never counted. The first counted
            // reference to a label creates its note with the next free number.
            if (!_footnotes.TryGetValue(node.Label!, out var note))
            {
                if (_definitions!.TryGetValue(node.Label!, out var definition))
                {
                    note = new Footnote(definition, _footnoteOrder.Count + 1);
                    _footnotes.Add(node.Label!, note);
                    _footnoteOrder.Add(note);
                }
                else continue;    // no definition
            }

            // Counts every counted reference, including repeats and references from other notes'
            // bodies. This count bounds the reserved reference ids and the backlinks.
            note.References++;
        }
    }

    private void RenderFootnoteReference(MdNode node)
    {
        // References whose label was never numbered produce no output, for example an undefined
        // label or one referenced only inside alt text.
        if (_footnotes.TryGetValue(node.Label!, out var note) is false) return;

        if (_disableTags > 0)
        {
            // Inside image alt text: the plain number only
            _sb.Append(note.Text);
            return;
        }

        // A body-referenced note floats once, at its first reference rendered outside any
        // footnote. After that, Floated makes later references render as links.
        if (_pagedFootnotes && note.Number <= _textFootnotes && note.Floated is false && _footnoteDepth == 0)
        {
            FloatFootnote(note);
            return;
        }

        if (_pagedFootnotes)
        {
            // Link to the floated block or to the entry in the document-end list
            _sb.Append("<a class=\"footnote-ref\" href=\"#").Append(note.Id).Append("\"><sup>").Append(note.Text).Append("</sup></a>");
            return;
        }

        // Rendered counts this note's references written so far, so the first gets fnref-N and the
        // second fnref-N-2. These match the ids that AppendBackrefs links to.
        _sb.Append("<sup class=\"footnote-ref\"><a href=\"#").Append(note.Id).Append("\" id=\"")
            .Append(note.ReferenceId(++note.Rendered)).Append("\">").Append(note.Text).Append("</a></sup>");
    }

    private void FloatFootnote(Footnote note)
    {
        // Set before the body is rendered, so a reference to this same note inside the body links
        // instead of floating again.
        note.Floated = true;
        var definition = note.Definition;
        _sb.Append("<small class=\"footnote\" id=\"").Append(note.Id).Append("\" style=\"float: footnote\">");
        // The outer value is saved here and restored after the body, so the enclosing setting
        // survives this call.
        var outerBare = _bareParagraph;
        // Only a definition whose single child is a paragraph is rendered bare. A note with
        // several blocks keeps its p tags.
        _bareParagraph = definition.FirstChild is { Type: MdNodeType.Paragraph, Next: null } ? definition.FirstChild : null;
        // A nonzero depth makes references inside the note render as links instead of floating.
        _footnoteDepth++;
        for (var child = definition.FirstChild; child is not null; child = child.Next)
            RenderNodes(child);
        _footnoteDepth--;
        _bareParagraph = outerBare;
        _sb.Append("</small>");
    }

    private void RenderFootnoteList()
    {
        // A floated footnote's content is printed at its reference site; only the notes that
        // are not referenced from the document body remain for the document-end section.
        var startIndex = _pagedFootnotes ? _textFootnotes : 0;
        // When there is nothing left to list, no section is written.
        if (_footnoteOrder.Count <= startIndex) return;

        Cr();
        _sb.Append("<section class=\"footnotes\">\n<ol");
        if (startIndex > 0) _sb.Append(" start=\"").Append(startIndex + 1).Append('"');
        _sb.Append(">\n");

        // References inside the listed notes link instead of floating
        _footnoteDepth++;
        for (var i = startIndex; i < _footnoteOrder.Count; i++)
        {
            var note = _footnoteOrder[i];
            var definition = note.Definition;
            _sb.Append("<li id=\"").Append(note.Id).Append("\">\n");

            // Backlinks are written only in non-paged mode. Paged references carry no id attribute
            // for a backlink to target.
            _backrefNote = _pagedFootnotes ? null : note;
            // If the note ends in a paragraph, the backlinks go inside that paragraph; otherwise a
            // separate paragraph below the note holds them.
            _backrefParagraph = _backrefNote is not null && definition.LastChild is { Type: MdNodeType.Paragraph } last ? last : null;

            for (var child = definition.FirstChild; child is not null; child = child.Next)
                RenderNodes(child);

            if (_backrefNote is not null && _backrefParagraph is null)
            {
                Cr();
                _sb.Append("<p>");
                AppendBackrefs(note, leadingSpace: false);
                _sb.Append("</p>\n");
            }

            // Cleared so that later rendering does not append this note's backlinks to its
            // paragraph again.
            _backrefParagraph = null;

            Cr();
            _sb.Append("</li>\n");
        }

        _footnoteDepth--;
        _sb.Append("</ol>\n</section>\n");
    }

    private void AppendBackrefs(Footnote note, bool leadingSpace)
    {
        const string refPrefix = "fnref-";
        for (var k = 1; k <= note.References; k++)
        {
            // Each link after the first is preceded by a space. leadingSpace also separates the
            // first link from the paragraph text before it.
            if (k > 1 | leadingSpace) _sb.Append(' ');
            var refId = note.ReferenceId(k);
            // The aria-label drops the fnref- prefix: for note 2, reference 1 reads "Back to
            // reference 2" and reference 2 reads "Back to reference 2-2".
            _sb.Append("<a href=\"#").Append(refId).Append("\" class=\"footnote-backref\" aria-label=\"Back to reference ")
                .Append(refId, refPrefix.Length, refId.Length - refPrefix.Length).Append("\">\u21a9");
            // Repeat references show their index as a superscript after the arrow.
            if (k > 1) _sb.Append("<sup class=\"footnote-ref\">").Append(k.ToString(CultureInfo.InvariantCulture)).Append("</sup>");
            _sb.Append("</a>");
        }
    }

    /// <summary>
    /// Numbering and reference state for one defined note, created in CountReferences. Number, Text
    /// and References are fixed by the pre-pass, while Rendered and Floated change as the output is
    /// written.
    /// </summary>
    private sealed class Footnote
    {
        public readonly MdNode Definition;
        public readonly int Number;
        public readonly string Text;
        public int References;
        public int Rendered;
        public bool Floated;

        public Footnote(MdNode definition, int number)
        {
            Definition = definition;
            Number = number;
            Text = number.ToString(CultureInfo.InvariantCulture);
        }

        public string Id => "fn-" + Text;

        /// <summary>
        /// Example for note 3: k = 1 gives fnref-3, and k = 2 gives fnref-3-2.
        /// </summary>
        public string ReferenceId(int k) =>
            k == 1 ? "fnref-" + Text : "fnref-" + Text + "-" + k.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A list counts as a task list when any of its items has a checkbox state, even if other items
    /// have none.
    /// </summary>
    private static bool IsTaskList(MdNode list)
    {
        for (var item = list.FirstChild; item is not null; item = item.Next)
            if (item.Checked is not null) return true;
        return false;
    }

    /// <summary>
    /// Collects the visible text used for slugs: text and code literals, with each break as one
    /// space. Emphasis and link nodes contribute only the text inside them.
    /// </summary>
    public static string PlainText(MdNode node)
    {
        var sb = new StringBuilder();
        foreach (var (n, entering) in node.Walk())
        {
            if (!entering) continue;
            switch (n.Type)
            {
                case MdNodeType.Text:
                case MdNodeType.Code:
                    sb.Append(n.Literal);
                    break;
                case MdNodeType.SoftBreak:
                case MdNodeType.LineBreak:
                    sb.Append(' ');
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// After trimming, keeps letters, digits, '-' and '_' in lowercase, turns each space into '-',
    /// and drops every other character. For example, "A  B!" becomes "a--b".
    /// </summary>
    private static string Slug(string text)
    {
        var sb = new StringBuilder(text.Length);
        var s = text.Trim();
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (char.IsLetterOrDigit(c) || c is '-' or '_') sb.Append(char.ToLowerInvariant(c));
            else if (c == ' ') sb.Append('-');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Empty slugs are returned unchanged and not recorded. A taken slug gets the first free
    /// suffix, starting from the remembered one: "intro", then "intro-1", then "intro-2". If
    /// another heading already has "intro-1", the search moves on to "intro-2".
    /// </summary>
    private string UniqueId(string slug)
    {
        if (slug.Length == 0) return slug;
        if (_usedIds.Add(slug)) return slug;

        var n = _nextSuffix.GetValueOrDefault(slug, 1);
        string candidate;
        while (!_usedIds.Add(candidate = slug + "-" + n)) n++;
        // Remembers the suffix after the one just used, so the next duplicate starts its search
        // there.
        _nextSuffix[slug] = n + 1;
        return candidate;
    }
}
