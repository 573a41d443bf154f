using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>One marked content occurrence: a slot in a parent element.</summary>
internal sealed class ContentSlot
{
    public readonly StructElem Parent;
    /// <summary>
    /// One slot may hold several stream and key pairs.
    /// </summary>
    public readonly List<(McStream Stream, int Key)> Refs = new(1);

    public ContentSlot(StructElem parent)
    {
        Parent = parent;
        // The parent must not be null; the slot is appended to Kids in order next to the child
        // elements.
        parent.Kids.Add(this);
    }
}

internal sealed class McStream
{
    public readonly int Page;
    public readonly List<StructElem> Elements = new();
    public readonly List<(int Page, StructElem Element)> Annotations = new();
    /// <summary>
    /// -1 means no key has been assigned yet.
    /// </summary>
    public int Key = -1;
    public int FormId;

    public McStream(int page) => Page = page;
}

/// <summary>An annotation converted into its own figure; remembered for the object pass.</summary>
internal sealed class AnnotRef
{
    public readonly int Id, Page;

    public AnnotRef(int id, int page)
    {
        Id = id;
        Page = page;
    }
}
