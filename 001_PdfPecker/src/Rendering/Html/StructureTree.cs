using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Html;

/// <summary>
/// The file's own account of its structure, read from the structure tree root
/// and the roles map that records which standard element every piece of a
/// document serves as.
/// </summary>
internal sealed class StructureTree
{
    /// <summary>A piece of marked content: the page it lies on and its marked-content id.</summary>
    internal readonly record struct Content(int Page, int Mcid);

    internal sealed class Node
    {
        public required string Type;
        public readonly List<object> Kids = [];
        public int RowSpan = 1, ColumnSpan = 1;

        /// <summary>
        /// The pages this node's content lies on, including the content of its
        /// descendants; -1 while it covers none.
        /// </summary>
        public int FirstPage = -1, LastPage = -1;

        public bool OnPage(int page) => FirstPage >= 0 && page >= FirstPage && page <= LastPage;
    }

    /// <summary>A document is far smaller than this; past it the tree is junk.</summary>
    private const int MaxNodes = 200_000;

    /// <summary>Deeper than this it is a cycle the reference check missed.</summary>
    private const int MaxDepth = 64;

    /// <summary>
    /// Element references are arbitrary data and may form cycles: each element
    /// is attached once, compared by reference.
    /// </summary>
    private readonly HashSet<PdfDict> _seen = new(ReferenceEqualityComparer.Instance);

    private readonly PdfFile _file;
    private readonly Dictionary<PdfDict, int> _pages = new(ReferenceEqualityComparer.Instance);
    private readonly PdfDict? _roleMap;
    private readonly PdfDict? _classMap;
    private int _nodes;
    public readonly Node Root = new() { Type = "Document" };

    /// <summary>
    /// Reads the document's structure tree, or <c>null</c> when it has none or
    /// none of it refers to the pages being rendered.
    /// </summary>
    public static StructureTree? Read(PdfFile file, List<RenderDocument.PageInfo> pages)
    {
        var catalog = file.Catalog;
        if (file.GetDict(catalog, "StructTreeRoot") is not { } root)
            return null;
        var tree = new StructureTree(file, root, pages);
        // A tree that reaches none of the rendered pages is treated as absent.
        return tree.Root.FirstPage < 0 ? null : tree;
    }

    private StructureTree(PdfFile file, PdfDict root, List<RenderDocument.PageInfo> pages)
    {
        _file = file;
        for (int i = 0; i < pages.Count; i++)
            _pages.TryAdd(pages[i].Dict, i);
        _roleMap = file.GetDict(root, "RoleMap");
        _classMap = file.GetDict(root, "ClassMap");
        // The root starts with page -1, so bare integer ids directly under it are dropped until
        // some /Pg names a rendered page.
        AddKids(Root, file.Resolve(root["K"]), -1, 0);
        Span(Root);
    }

    /// <summary>
    /// Gives each node the pages of the content beneath it. Runs over the
    /// completed tree.
    /// </summary>
    private static void Span(Node node)
    {
        static void Extend(Node n, int first, int last)
        {
            n.FirstPage = n.FirstPage < 0 ? first : Math.Min(n.FirstPage, first);
            n.LastPage = Math.Max(n.LastPage, last);
        }

        // An explicit stack keeps deep trees from exhausting the call stack. Each entry holds a
        // node and the index of its next kid.
        var stack = new Stack<(Node Node, int Next)>();
        stack.Push((node, 0));
        while (stack.Count > 0)
        {
            var (current, next) = stack.Pop();
            if (next < current.Kids.Count)
            {
                // The parent is pushed back before its child, so it sits just under the child.
                // That lets the finished child reach it with Peek.
                stack.Push((current, next + 1));
                if (current.Kids[next] is Node child)
                    stack.Push((child, 0));
                else if (current.Kids[next] is Content c)
                    Extend(current, c.Page, c.Page);
            }
            else if (stack.Count > 0 && current.FirstPage >= 0)
            {
                // A finished node passes the pages it covers on to its parent,
                // which is on top of the stack.
                var parent = stack.Peek().Node;
                Extend(parent, current.FirstPage, current.LastPage);
            }
        }
    }

    private void AddKids(Node parent, PdfObject? kids, int page, int depth)
    {
        if (kids is PdfArray array)
            foreach (var kid in array.Items)
                AddKid(parent, _file.Resolve(kid), page, depth);
        else
            AddKid(parent, kids, page, depth);
    }

    private void AddKid(Node parent, PdfObject? kid, int page, int depth)
    {
        switch (kid)
        {
            // A bare integer is a marked-content id only when a page has been inherited from an
            // enclosing element.
            case PdfNumber { IsInteger: true } mcid when page >= 0 && mcid.Value >= 0:
                parent.Kids.Add(new Content(page, mcid.IntValue));
                break;
            case PdfDict dict when _file.GetName(dict, "Type") == "MCR":
                // Content in another stream (/Stm) is skipped, as are references whose page is not
                // rendered.
                if (dict["Stm"] is null && Page(dict, page) is var p && p >= 0
                    && _file.Resolve(dict["MCID"]) is PdfNumber { IsInteger: true } m && m.Value >= 0)
                    parent.Kids.Add(new Content(p, m.IntValue));
                break;
            // Object references (OBJR) add nothing; any other dictionary is taken as a structure
            // element.
            case PdfDict dict when _file.GetName(dict, "Type") is not ("OBJR" or "MCR"):
                // A structure element: attached once, within the depth and
                // node limits.
                if (depth < MaxDepth && dict["S"] is not null && _nodes < MaxNodes && _seen.Add(dict))
                {
                    _nodes++;
                    var node = new Node { Type = Standard(_file.GetName(dict, "S")) };
                    Attributes(node, dict);
                    parent.Kids.Add(node);
                    // Kids inherit this element's /Pg, or the page passed down when it names none.
                    AddKids(node, _file.Resolve(dict["K"]), Page(dict, page), depth + 1);
                }
                break;
        }
    }

    /// <summary>
    /// The rendered page a dictionary's <b>/Pg</b> names, or the inherited one
    /// when it names none of them.
    /// </summary>
    private int Page(PdfDict dict, int inherited) =>
        _file.GetDict(dict, "Pg") is { } pg && _pages.TryGetValue(pg, out int page) ? page : inherited;

    /// <summary>
    /// Maps a type a document invents onto a standard one through the role
    /// map, following at most eight steps.
    /// </summary>
    private string Standard(string? type)
    {
        type ??= "NonStruct";
        // The step limit ends role-map cycles such as A to B to A. A type mapped onto itself stops
        // at once.
        for (int depth = 0; depth < 8; depth++)
        {
            if (_file.GetName(_roleMap, type) is not { } next || next == type)
                break;
            type = next;
        }
        return type;
    }

    /// <summary>
    /// Reads <b>/RowSpan</b> and <b>/ColSpan</b> of a table cell from its
    /// <b>/A</b> attributes and from the classes its <b>/C</b> names. Their
    /// value may be referred to by a <b>ref</b> or not.
    /// </summary>
    private void Attributes(Node node, PdfDict dict)
    {
        if (node.Type is not "TH" and not "TD")
            return;
        List<PdfDict> owners = [];
        Seek(_file.Resolve(dict["A"]));
        if (_file.Resolve(dict["C"]) is { } present)
        {
            // A single class name is handled as a one-item list.
            var names = present is PdfArray listed ? listed.Items : [present];
            foreach (var item in names)
                if (_file.Resolve(item) is PdfName name)
                    Seek(_file.Resolve(_classMap?[name.Value]));
        }
        // Owners are applied in order, /A first and then classes, each falling back to the value
        // so far. A later owner therefore wins. For example, /A ColSpan 2 followed by a class with
        // ColSpan 3 gives 3.
        foreach (var owner in owners)
        {
            // Clamping keeps spans between 1 and 1000, so a ColSpan of 0 or less becomes 1.
            node.RowSpan = Math.Clamp(_file.GetInt(owner, "RowSpan", node.RowSpan), 1, 1000);
            node.ColumnSpan = Math.Clamp(_file.GetInt(owner, "ColSpan", node.ColumnSpan), 1, 1000);
        }

        void Seek(PdfObject? attributes)
        {
            if (attributes is PdfDict owner)
                owners.Add(owner);
            else if (attributes is PdfArray list)
                foreach (var item in list.Items)
                    if (_file.Resolve(item) is PdfDict attribute)
                        owners.Add(attribute);
        }
    }
}
