namespace PdfPecker.Html;

/// <summary>
/// Builds an <see cref="Element"/> tree from HTML text. This is a forgiving subset of the HTML5
/// parsing algorithm: it covers the implied start and end tag cases, void elements and raw text
/// elements, and table foster parenting; the adoption agency algorithm and the formatting element
/// reconstruction are out of scope. The input may be any subset of HTML, so nothing here throws
/// on malformed input.
/// </summary>
sealed class HtmlParser
{
    public static Element Parse(string html, bool impliedStructure = true) => Parse(html, out _, impliedStructure);

    /// <summary>
    /// Also reports a <see cref="NamesUsed"/> summary. Names are noted as they are read from the
    /// raw text, so tags that error recovery leaves out of the tree still count, and a doctype
    /// that selects standards mode is recorded as well.
    /// </summary>
    public static Element Parse(string html, out NamesUsed used, bool impliedStructure = true)
    {
        // Slot zero of the stack always holds the #document node; every stack scan stops above
        // index 0 and never pops it.
        var p = new HtmlParser(html, impliedStructure);
        var document = new Element("#document");
        p._stack.Add(document);
        p.Run();
        // A document that opened html but never reached content still gets a head and an empty
        // implied body.
        if (p._html != null && p._body == null)
            p.StartBody();
        // The last merged text run is written back only here, so returning before this would lose
        // joined text.
        p.FlushMerge();
        used = p._used;
        return document;
    }

    HtmlParser(string src, bool implied)
    {
        _src = src;
        _implied = implied;
        // The alternate lookup lets a span from the source be looked up without allocating a
        // string first.
        _nameLookup = _names.GetAlternateLookup<ReadOnlySpan<char>>();
    }

    readonly string _src;
    int _pos;

    /// <summary>
    /// Element and attribute names as written, mapped to their lowercase form. A span key does
    /// not allocate on a hit, so repeated tags cost a lookup only.
    /// </summary>
    readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);
    readonly Dictionary<string, string>.AlternateLookup<ReadOnlySpan<char>> _nameLookup;
    NamesUsed _used;

    /// <summary>
    /// Bounds the attributes a repeated html or body tag can add through
    /// <see cref="MergeAttributes"/>.
    /// </summary>
    const int MaxMergedAttributes = 1000;

    /// <summary>
    /// The text node whose content is being extended in <see cref="_mergeBuffer"/>. Adjacent
    /// pieces of text are joined once on flush rather than concatenated piece by piece.
    /// </summary>
    TextNode? _merging;
    readonly System.Text.StringBuilder _mergeBuffer = new();

    readonly List<Element> _stack = new();

    /// <summary>
    /// Whether html, head and body are implied around content that does not write them.
    /// </summary>
    readonly bool _implied;

    Element? _html, _head, _body;

    string Name(ReadOnlySpan<char> written)
    {
        // A hit returns the cached lowercase form; "IMG" and "img" both lead to the same name.
        // Tag readers call NoteName themselves, so attribute names are never noted.
        if (_nameLookup.TryGetValue(written, out string? name))
            return name;
        string key = written.ToString();
        name = key.ToLowerInvariant();
        _names[key] = name;
        return name;
    }

    void NoteName(string name)
    {
        if (name is "input" or "select" or "textarea" or "button" or "progress" or "meter")
            _used |= NamesUsed.FormControls;
        else if (name == "img")
            _used |= NamesUsed.Img;
        else if (name is "embed" or "object")
            _used |= NamesUsed.Embed;
        else if (name == "title")
            _used |= NamesUsed.Title;
    }

    void EnsureHtml()
    {
        if (_html != null)
            return;
        _html = new Element("html");
        _stack[0].AppendChild(_html);
        _stack.Add(_html);
    }

    void PopHead()
    {
        // Head is popped only when it lies above the document slot; everything opened inside it
        // goes with it.
        int hi = _head == null ? -1 : _stack.LastIndexOf(_head);
        if (hi > 0)
            _stack.RemoveRange(hi, _stack.Count - hi);
    }

    void StartBody(Element? written = null)
    {
        EnsureHtml();
        // Content after the head is body content; the element stack may still hold head.
        PopHead();
        if (_head == null)
        {
            _head = new Element("head");
            _html!.AppendChild(_head);
        }
        // A written body element becomes the body itself; otherwise an implied one is created.
        _body = written ?? new Element("body") { ImpliedBody = true };
        _html!.AppendChild(_body);
        _stack.Add(_body);
    }

    /// <summary>
    /// Copies the attributes of a repeated html or body element; a later spelling does not
    /// replace an earlier one.
    /// </summary>
    static void MergeAttributes(Element target, Element written)
    {
        foreach (var kv in written.Attributes)
        {
            // The cap is checked against the target's total attribute count, so a target already
            // at the limit gains nothing.
            if (target.Attributes.Count >= MaxMergedAttributes)
                return;
            // An attribute already present keeps its first value.
            if (target.GetAttribute(kv.Key) == null)
                target.AddAttribute(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// Elements that stay in the head before the body has started; any other element starts
    /// the body.
    /// </summary>
    static readonly HashSet<string> HeadContent = new(StringComparer.Ordinal)
    {
        "base", "basefont", "bgsound", "link", "meta", "noframes", "noscript", "script",
        "style", "template", "title",
    };

    /// <summary>
    /// Resolves html, head and body start tags against the document structure, however often
    /// they are written, and opens the implied structure for other elements before the body.
    /// Returns true when the tag has been fully handled here.
    /// </summary>
    bool ImpliedStructure(string name, Element el)
    {
        switch (name)
        {
            case "html":
                if (_html != null)
                    MergeAttributes(_html, el);
                else
                {
                    _html = el;
                    _stack[0].AppendChild(el);
                    _stack.Add(el);
                }
                return true;
            case "head":
                // A repeated or late head tag is dropped.
                if (_head == null && _body == null)
                {
                    EnsureHtml();
                    _head = el;
                    _html!.AppendChild(el);
                    _stack.Add(el);
                }
                return true;
            case "body":
                if (_body != null)
                {
                    // A written body tag after an implied body marks the body as written while
                    // keeping the existing element.
                    _body.ImpliedBody = false;
                    MergeAttributes(_body, el);
                }
                else
                    StartBody(el);
                return true;
        }
        // Once the body has started, other tags take the normal path.
        if (_body != null)
            return false;
        EnsureHtml();
        if (!HeadContent.Contains(name))
        {
            StartBody();
            return false;
        }
        if (_head == null)
        {
            _head = new Element("head");
            _html!.AppendChild(_head);
        }
        // Head content after the head was popped reopens the existing head rather than creating a
        // second one.
        if (!_stack.Contains(_head))
            _stack.Add(_head);
        return false;
    }

    Element Current => _stack[^1];

    void Run()
    {
        var src = _src;
        int textStart = 0;
        while (_pos < src.Length)
        {
            int lt = src.IndexOf('<', _pos);
            if (lt < 0)
            {
                _pos = src.Length;
                break;
            }
            // A '<' as the last character is kept as text by the final AddText, since textStart
            // has not moved past it.
            if (lt + 1 >= src.Length)
            {
                _pos = src.Length;
                break;
            }
            char c = src[lt + 1];
            // A '<' not followed by a tag, comment or declaration is literal text.
            bool markup = c is '!' or '?' || c == '/' || IsAsciiLetter(c);
            if (!markup)
            {
                // Searching resumes after the literal '<'; textStart stays put, so the '<' remains
                // part of the pending text.
                _pos = lt + 1;
                continue;
            }
            if (lt > textStart)
                AddText(src[textStart..lt]);
            _pos = lt;
            ParseMarkup();
            textStart = _pos;
        }
        if (src.Length > textStart)
            AddText(src[textStart..]);
    }

    static bool IsAsciiLetter(char c) => (uint)((c | 0x20) - 'a') <= 'z' - 'a';

    void AddText(string raw)
    {
        if (_implied && _body == null)
        {
            // Whitespace-only text before the body does not start the body; any other text does.
            if (string.IsNullOrWhiteSpace(raw))
            {
                // Whitespace before the body is dropped unless it belongs to the head.
                if (Current != _head)
                    return;
            }
            else
                StartBody();
        }
        var parent = Current;
        string text = HtmlEntities.Decode(raw);
        // Text directly inside table structure is fostered out before the table; whitespace
        // stays where it is.
        if (IsTableContext(parent.Name) && !string.IsNullOrWhiteSpace(text))
        {
            Foster(new TextNode(text));
            return;
        }
        // Consecutive text pieces under the same parent go into the merge buffer, and the last
        // node's Text is stale until FlushMerge runs.
        if (parent.Children.Count > 0 && parent.Children[^1] is TextNode previous)
        {
            // A different trailing text node ends the previous run first, so two runs never share
            // the buffer.
            if (_merging != previous)
            {
                FlushMerge();
                _merging = previous;
                _mergeBuffer.Append(previous.Text);
            }
            _mergeBuffer.Append(text);
            return;
        }
        // A new node is not merged into yet; a later piece starts merging with it.
        parent.AppendChild(new TextNode(text));
    }

    void FlushMerge()
    {
        if (_merging == null)
            return;
        _merging.Text = _mergeBuffer.ToString();
        _mergeBuffer.Clear();
        _merging = null;
    }

    void ParseMarkup()
    {
        var src = _src;
        int i = _pos + 1;
        char c = src[i];
        if (c == '!')
        {
            // An unterminated comment swallows the rest of the input.
            if (string.CompareOrdinal(src, i + 1, "--", 0, 2) == 0)
            {
                int end = src.IndexOf("-->", i + 3, StringComparison.Ordinal);
                _pos = end < 0 ? src.Length : end + 3;
                return;
            }
            if (string.CompareOrdinal(src, i + 1, "[CDATA[", 0, 7) == 0)
            {
                int end = src.IndexOf("]]>", i + 8, StringComparison.Ordinal);
                int contentEnd = end < 0 ? src.Length : end;
                // CDATA content is added as-is, with no entity decoding and no merging with nearby
                // text.
                Current.AppendChild(new TextNode(src[(i + 8)..contentEnd]));
                _pos = end < 0 ? src.Length : end + 3;
                return;
            }
            // A doctype counts only before any element has been opened.
            if (_html == null && _stack.Count == 1
                && string.Compare(src, i + 1, "doctype", 0, 7, StringComparison.OrdinalIgnoreCase) == 0)
            {
                int gt = src.IndexOf('>', i + 8);
                // Only the text between "doctype" and the next '>' is checked; a missing '>' takes
                // the rest of the input.
                if (!Doctype.IsQuirks(src.AsSpan(i + 8, (gt < 0 ? src.Length : gt) - (i + 8))))
                    _used |= NamesUsed.StandardsMode;
            }
            SkipPast('>', i);
            return;
        }
        if (c == '?')
        {
            SkipPast('>', i);
            return;
        }
        if (c == '/')
        {
            i++;
            int start = i;
            while (i < src.Length && !IsNameEnd(src[i]))
                i++;
            string name = Name(src.AsSpan(start, i - start));
            NoteName(name);
            SkipPast('>', i);
            if (name.Length > 0)
                CloseElement(name);
            return;
        }

        int nameStart = i;
        while (i < src.Length && !IsNameEnd(src[i]))
            i++;
        string tag = Name(src.AsSpan(nameStart, i - nameStart));
        NoteName(tag);
        var el = new Element(tag);
        bool selfClosed = ParseAttributes(el, ref i);
        _pos = i;

        // Before the body every tag goes through ImpliedStructure, which may start the body;
        // afterwards only html, head and body do.
        if (_implied && (_body == null || tag is "html" or "head" or "body") && ImpliedStructure(tag, el))
            return;
        // Table structure other than table closes fostered content left open, so a row or cell is
        // not put inside fostered content.
        if (IsTableStructure(tag) && tag != "table")
            CloseFostered();
        else if (tag == "form" && HasOpen("form"))
            // Forms do not nest: a form tag inside an open form is ignored.
            return;
        else if (tag is "input" or "textarea")
            CloseSelect();
        ImplicitlyClose(tag);
        // A tr directly inside a table gets an implied tbody, which is pushed so later rows share
        // it.
        if (tag == "tr" && Current.Name == "table")
        {
            var section = new Element("tbody");
            Current.AppendChild(section);
            _stack.Add(section);
        }
        bool inTable = IsTableContext(Current.Name) && !IsTableStructure(tag);
        // A form inside table structure stays in place as an empty element; other content that
        // is not allowed there is fostered out before the table.
        if (inTable && tag == "form")
        {
            Current.AppendChild(el);
            return;
        }
        if (inTable && !StaysInTable(el))
            Foster(el);
        else
            Current.AppendChild(el);
        // A self-closing slash is ignored on script, so its raw text is still read.
        if (VoidElements.Contains(tag) || (selfClosed && tag != "script"))
            return;
        if (RawTextElements.Contains(tag))
        {
            string closer = "</" + tag;
            // The closing tag is found case-insensitively, and without its end, so "</scripts"
            // also ends a script.
            int end = IndexOfIgnoreCase(src, closer, _pos);
            int textEnd = end < 0 ? src.Length : end;
            if (textEnd > _pos)
            {
                string raw = src[_pos..textEnd];
                // Character references are resolved in title and textarea; other raw text stays literal.
                el.AppendChild(new TextNode(tag == "title" || tag == "textarea" ? HtmlEntities.Decode(raw) : raw));
            }
            // An unterminated raw text element takes the rest of the input as its text.
            _pos = textEnd;
            if (end >= 0)
                SkipPast('>', end);
            return;
        }
        // Past MaxDepth the element is still added to the tree but not pushed, so its content goes
        // to its parent.
        if (_stack.Count < MaxDepth)
            _stack.Add(el);
        // A newline right after the start tag of pre or listing is not part of its content.
        if (tag is "pre" or "listing")
        {
            if (_pos < src.Length && src[_pos] == '\r') _pos++;
            if (_pos < src.Length && src[_pos] == '\n') _pos++;
        }
    }

    static bool IsNameEnd(char c) => c == '>' || c == '/' || c <= ' ';

    void SkipPast(char ch, int from)
    {
        int k = _src.IndexOf(ch, from);
        _pos = k < 0 ? _src.Length : k + 1;
    }

    static int IndexOfIgnoreCase(string s, string value, int start) =>
        s.IndexOf(value, start, StringComparison.OrdinalIgnoreCase);

    /// <returns>True on a self-closing '/'.</returns>
    bool ParseAttributes(Element el, ref int p)
    {
        var src = _src;
        bool selfClosed = false;
        while (p < src.Length)
        {
            char c = src[p];
            if (c <= ' ')
            {
                p++;
                continue;
            }
            if (c == '>')
            {
                p++;
                return selfClosed;
            }
            if (c == '/')
            {
                selfClosed = true;
                p++;
                continue;
            }
            // A '/' that is not directly before '>' clears the self-closing flag when another
            // attribute follows.
            selfClosed = false;
            int nameStart = p;
            // A "/>" ends the name, but a lone '/' inside a name is kept, so src="a/b" style names
            // stay whole.
            while (p < src.Length && src[p] > ' ' && src[p] != '=' && src[p] != '>'
                && (src[p] != '/' || p + 1 >= src.Length || src[p + 1] != '>'))
            {
                p++;
            }
            string name = Name(src.AsSpan(nameStart, p - nameStart));
            while (p < src.Length && src[p] <= ' ')
                p++;
            string value = "";
            if (p < src.Length && src[p] == '=')
            {
                p++;
                while (p < src.Length && src[p] <= ' ')
                    p++;
                if (p < src.Length && (src[p] == '"' || src[p] == '\''))
                {
                    char q = src[p++];
                    int end = src.IndexOf(q, p);
                    if (end < 0)
                        end = src.Length;
                    value = HtmlEntities.Decode(src[p..end]);
                    // An unterminated quote takes the rest of the input as the value, and p stops
                    // at the end.
                    p = Math.Min(end + 1, src.Length);
                }
                else
                {
                    int valueStart = p;
                    while (p < src.Length && src[p] > ' ' && src[p] != '>')
                        p++;
                    value = HtmlEntities.Decode(src[valueStart..p]);
                }
            }
            // Duplicate attributes keep the first value, and an empty name is skipped.
            if (name.Length > 0 && el.GetAttribute(name) == null)
                el.AddAttribute(name, value);
        }
        return selfClosed;
    }

    /// <summary>
    /// Elements that close an open element of the same kind before starting. This keeps the
    /// tree flat without the full insertion-mode machinery.
    /// </summary>
    void ImplicitlyClose(string name)
    {
        // The p search uses #document as boundary but is really limited to inline parents by
        // CloseIfOpenInScope.
        if (ClosesParagraph.Contains(name))
            CloseIfOpenInScope("p", "#document");
        switch (name)
        {
            case "li":
                CloseIfOpenInScope("li", "ul", "ol", "menu");
                break;
            case "dt":
            case "dd":
                CloseIfOpenInScope("dt", "dl");
                CloseIfOpenInScope("dd", "dl");
                break;
            case "tr":
                CloseIfOpenInScope("td", "table");
                CloseIfOpenInScope("th", "table");
                CloseIfOpenInScope("tr", "table");
                break;
            case "td":
            case "th":
                CloseIfOpenInScope("td", "tr", "table");
                CloseIfOpenInScope("th", "tr", "table");
                break;
            case "thead":
            case "tbody":
            case "tfoot":
                CloseIfOpenInScope("td", "table");
                CloseIfOpenInScope("th", "table");
                CloseIfOpenInScope("tr", "table");
                CloseIfOpenInScope("thead", "table");
                CloseIfOpenInScope("tbody", "table");
                CloseIfOpenInScope("tfoot", "table");
                break;
            case "option":
                CloseIfOpenInScope("option", "select");
                break;
        }
    }

    void CloseIfOpenInScope(string name, string boundary1, string? boundary2 = null, string? boundary3 = null)
    {
        // A match removes it and everything above it; hitting a boundary first leaves the stack
        // unchanged.
        for (int k = _stack.Count - 1; k > 0; k--)
        {
            string cur = _stack[k].Name;
            if (cur == name)
            {
                _stack.RemoveRange(k, _stack.Count - k);
                return;
            }
            if (cur == boundary1 || cur == boundary2 || cur == boundary3)
                return;
            // An open paragraph is found only through inline formatting elements.
            if (name == "p" && cur != "span" && cur != "b" && cur != "i" && cur != "em"
                && cur != "strong" && cur != "a" && cur != "font" && cur != "u")
            {
                return;
            }
        }
    }

    static bool IsTableStructure(string name) => name is "table" or "tbody" or "thead" or "tfoot"
        or "tr" or "td" or "th" or "caption";

    static bool IsTableContext(string name) =>
        name is "table" or "tbody" or "thead" or "tfoot" or "tr";

    /// <summary>
    /// Elements that may stay directly inside table structure instead of being fostered out:
    /// column elements, script, style, template and hidden inputs.
    /// </summary>
    static bool StaysInTable(Element el)
    {
        switch (el.Name)
        {
            case "col" or "colgroup" or "script" or "style" or "template":
                return true;
            case "input":
                return string.Equals(el.GetAttribute("type")?.Trim(), "hidden", StringComparison.OrdinalIgnoreCase);
            default:
                return false;
        }
    }

    void Foster(Node node)
    {
        for (int k = _stack.Count - 1; k > 0; k--)
        {
            var cur = _stack[k];
            // Fostered content goes directly before the innermost open table in that table's
            // parent; with no table open it is appended to the current node.
            if (cur.Name != "table")
                continue;
            var parent = cur.Parent;
            if (parent == null)
                break;
            int idx = parent.Children.LastIndexOf(cur);
            // Children are changed directly rather than through AppendChild, so Parent is set by
            // hand here.
            parent.Children.Insert(idx, node);
            node.Parent = parent;
            return;
        }
        Current.AppendChild(node);
    }

    /// <summary>
    /// Closes fostered elements left open above the nearest table structure element, so new
    /// table structure does not land inside them. A cell or caption ends the search.
    /// </summary>
    void CloseFostered()
    {
        for (int k = _stack.Count - 1; k > 0; k--)
        {
            string name = _stack[k].Name;
            if (name == "td" || name == "th" || name == "caption")
                return;
            if (IsTableContext(name))
            {
                // Only an entry whose parent is not the table element below it was fostered out;
                // real table children stay open.
                if (k + 1 < _stack.Count && _stack[k + 1].Parent != _stack[k])
                    _stack.RemoveRange(k + 1, _stack.Count - k - 1);
                return;
            }
        }
    }

    bool HasOpen(string name)
    {
        for (int k = _stack.Count - 1; k > 0; k--)
        {
            if (_stack[k].Name == name)
                return true;
        }
        return false;
    }

    void CloseSelect()
    {
        for (int k = _stack.Count - 1; k > 0; k--)
        {
            string name = _stack[k].Name;
            if (name == "select")
            {
                _stack.RemoveRange(k, _stack.Count - k);
                return;
            }
            // Only option and optgroup may sit between the input and the select; anything else
            // leaves the select open.
            if (name != "option" && name != "optgroup")
                return;
        }
    }

    /// <summary>
    /// True when a paragraph is open in button scope. A &lt;/p> without one inserts an empty
    /// paragraph, as HTML5 does.
    /// </summary>
    bool ParagraphInButtonScope()
    {
        for (int k = _stack.Count - 1; k > 0; k--)
        {
            string name = _stack[k].Name;
            if (name == "p")
                return true;
            // Button scope: a barrier element stops the search before any p below it.
            if (name is "applet" or "object" or "button" or "caption" or "marquee" or "html"
                or "table" or "td" or "th" or "template")
                return false;
        }
        return false;
    }

    void CloseElement(string name)
    {
        // With the implied structure, end tags for body and html are ignored.
        if (_implied && name is "body" or "html")
            return;
        // A stray </br> is read as a br element, as the specification does.
        if (name == "br")
        {
            Current.AppendChild(new Element("br"));
            return;
        }
        // A stray </p> adds an empty paragraph, fostered out when directly in table structure.
        if (name == "p" && !ParagraphInButtonScope())
        {
            var p = new Element("p");
            if (IsTableContext(Current.Name))
                Foster(p);
            else
                Current.AppendChild(p);
            return;
        }
        for (int k = _stack.Count - 1; k > 0; k--)
        {
            if (_stack[k].Name == name)
            {
                _stack.RemoveRange(k, _stack.Count - k);
                break;
            }
            // A stray &lt;/td> must not pop through the cell into the row or the table.
            string cur = _stack[k].Name;
            // A cell or table stops the search for non-table end tags, so a stray end tag cannot
            // close the cell or table.
            if ((cur == "td" || cur == "th" || cur == "table") && !IsTableStructure(name))
                break;
        }
    }

    const int MaxDepth = 256;

    static readonly HashSet<string> VoidElements = new(StringComparer.Ordinal)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param",
        "source", "track", "wbr",
    };

    static readonly HashSet<string> RawTextElements = new(StringComparer.Ordinal)
    {
        "script", "style", "textarea", "title", "xmp", "noscript",
    };

    static readonly HashSet<string> ClosesParagraph = new(StringComparer.Ordinal)
    {
        "address", "article", "aside", "blockquote", "center", "details", "dialog", "dir", "div", "dl",
        "fieldset", "figcaption", "figure", "footer", "form", "h1", "h2", "h3", "h4", "h5", "h6",
        "header", "hgroup", "hr", "main", "menu", "nav", "ol", "p", "pre", "section", "summary",
        "table", "ul",
    };
}
