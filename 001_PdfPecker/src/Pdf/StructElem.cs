/*
 * Builds a node of the structure tree. Its constructor appends the node to its parent's Kids, so
 * creation order is child order. Kids holds StructElem children and the ContentSlot entries that
 * register themselves there.
 */
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>A node of the structure tree being built.</summary>
internal sealed class StructElem
{
    public readonly string Type;
    public readonly StructElem Parent;
    public readonly List<object> Kids = new(2);
    public string Alt, Lang, Scope, ListNumbering, Text, ElementId;
    public int RowSpan = 1, ColSpan = 1;
    public int Id;
    public bool HasContent;

    public StructElem(string type, StructElem parent = null)
    {
        Type = type;
        Parent = parent;
        parent?.Kids.Add(this);
    }

    public StructElem Closest(string type)
    {
        // The walk starts at this node itself, so a node of the requested type returns itself.
        for (StructElem e = this; e != null; e = e.Parent)
        {
            if (e.Type == type)
                return e;
        }

        return null;
    }
}
