using System.Collections.Generic;
using System.Text;
using PdfPecker.Css;
using PdfPecker.Layout;

namespace PdfPecker.Html;

/// <summary>DOM node: element or text. Minimal — no attributes beyond what layout needs.</summary>
internal abstract class Node
{
    public Element Parent;
}

internal sealed class TextNode(string text) : Node
{
    public string Text = text;
}

internal sealed class Element(string name) : Node
{
    public readonly string Name = name;

    /// <summary>Attributes as a list created on the first add; reads go through <see cref="Attributes"/>, which handles the shared empty case.</summary>
    private List<KeyValuePair<string, string>> _attributes;
    public string Id;
    public string[] Classes = [];
    public readonly List<Node> Children = new();

    /// <summary>This element's position among its parent's element children (text does not count); for selectors.</summary>
    public int ElementIndex;
    public int ElementSiblingCount;
    public Element PreviousElementSibling;

    /// <summary>Position among the parent's same-name element children, for selectors.</summary>
    public int TypeIndex;
    public int TypeCount;

    /// <summary>Attributes in the order they were added.</summary>
    public List<KeyValuePair<string, string>> Attributes => _attributes ?? NoAttributes;

    public ComputedStyle Style;
    public bool Detached;
    public bool ImpliedBody;
    /// <summary>Built by the pipeline rather than authored: list markers, layout wrappers, per-page rules.</summary>
    public bool Generated;
    public bool Anonymous;
    /// <summary>DOM child list after the tree builder's moves and implied wrappers; <c>null</c> while equal to <see cref="Children"/>.</summary>
    public List<Node> DomChildren;
    /// <summary>The href when `content: url(...)` filled this element's empty box.</summary>
    public string ContentsHref;
    public ComputedStyle MarkerStyle;
    public string MarkerContent;
    /// <summary>Style overrides for the element's first line.</summary>
    public FirstLineStyle FirstLine;
    public string LayoutKey;
    /// <summary>`bookmark-label` content, resolved at layout into this element's bookmark entry.</summary>
    public string BookmarkLabel;
    /// <summary>Where a footnote's text lives.</summary>
    public Element FootnoteBody;
    public int FootnoteIndex = -1;
    /// <summary>Form control this element draws.</summary>
    public FormControl Control;
    public string AltText;
    public bool EmbedsPicture;
    /// <summary>
    /// An element with AltText set is not treated as a picture by name, but EmbedsPicture always
    /// makes it one.
    /// </summary>
    public bool IsPicture => AltText == null && Name == "img" || EmbedsPicture;
    /// <summary>
    /// An svg element counts as replaced but not as a picture.
    /// </summary>
    public bool IsReplaced => AltText == null && Name is "img" or "svg" || EmbedsPicture;
    /// <summary>
    /// NaN means no container size has been set yet.
    /// </summary>
    public float ContainerWidth = float.NaN;
    public float ContainerHeight = float.NaN;
    public string GetAttribute(string name)
    {
        var attributes = Attributes;
        for (var i = 0; i < attributes.Count; i++)
        {
            // Names are compared with ordinal case-sensitivity, and the first match wins when a
            // name appears twice.
            if (attributes[i].Key == name)
            {
                return attributes[i].Value;
            }
        }
        return null;
    }

    /// <summary>
    /// An attribute that is present with a null value counts as absent.
    /// </summary>
    public bool HasAttribute(string name) => GetAttribute(name) != null;

    public void AddAttribute(string name, string value) =>
        (_attributes ??= new List<KeyValuePair<string, string>>(2)).Add(new(name, value));

    /// <summary>
    /// This list is shared by every element without attributes, so it must never be written to;
    /// adding always goes through AddAttribute.
    /// </summary>
    private static readonly List<KeyValuePair<string, string>> NoAttributes = new(0);

    public void AppendChild(Node node)
    {
        // The node is not removed from any previous parent's Children list; only its Parent field
        // is overwritten.
        node.Parent = this;
        Children.Add(node);
    }

    public string InnerText()
    {
        var sb = new StringBuilder();
        AppendText(this, sb);
        return sb.ToString();

        static void AppendText(Element e, StringBuilder sb)
        {
            // Only Children is walked, not DomChildren, and text is concatenated with no
            // separators between nodes.
            foreach (var child in e.Children)
                if (child is TextNode t)
                    sb.Append(t.Text);
                else if (child is Element ce)
                    AppendText(ce, sb);
        }
    }

    /// <summary>
    /// The search is depth-first in document order and does not test the element itself.
    /// </summary>
    public Element FindFirst(string name)
    {
        foreach (var child in Children)
        {
            if (child is not Element e)
            {
                continue;
            }
            if (e.Name == name)
            {
                return e;
            }
            var found = e.FindFirst(name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public override string ToString() => "<" + Name + ">";
}
