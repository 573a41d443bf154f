using System.Collections.Generic;
using System.Text;

namespace PdfPecker.Markdown;

// One node of the document tree: a block such as a paragraph, list, or code block, or an inline such as emphasis, a link, or a run of text.
internal sealed class MdNode
{
    public MdNodeType Type;
    public MdNode Parent;

    // The node's children, in document order, and its siblings.
    public MdNode FirstChild, LastChild;
    public MdNode Prev, Next;

    // The lines the node occupies.
    public int StartLine;
    public int EndLine;

    // True while the block is still being filled in from text: a paragraph still taking lines, an open code block, an HTML block still open.
    public bool Open = true;

    // Text gathered while the node is still open.
    public StringBuilder Content;

    // The node's text: what the inline pass parses, or the literal content of a leaf.
    public string Literal;

    // Heading level from 1 to 6.
    public int Level;

    // A fenced code block: its opening character, length, and indent - and the info string after the fence.
    public bool IsFenced;
    public char FenceChar;
    public int FenceLength;
    public int FenceOffset;
    public string Info;

    // For an HTML block, which rule opened it.
    public int HtmlBlockType;

    // List state: type, tight or loose, the bullet character or start number, delimiter, padding, and marker indent.
    public ListData ListData;

    // Label a reference or footnote is defined under, the checkbox state of a task item, and destination, title and alignments for a link, image, or table.
    public string Label;
    public bool? Checked;
    public string Destination;
    public string Title;
    public TableAlign[] Aligns;
    public TableAlign Align;
    public bool IsHeader;

    public MdNode(MdNodeType type) => Type = type;

    // The node can hold other nodes as its children, as against leaves such as code blocks and text; a walk reports leaving a container even when it is empty.
    public bool IsContainer => Type is MdNodeType.Document or MdNodeType.BlockQuote or MdNodeType.List or MdNodeType.Item or MdNodeType.Paragraph or MdNodeType.Heading or MdNodeType.Table or MdNodeType.TableRow or MdNodeType.TableCell or MdNodeType.DefinitionList or MdNodeType.DefinitionTerm or MdNodeType.DefinitionDetails or MdNodeType.FootnoteDefinition or MdNodeType.Emph or MdNodeType.Strong or MdNodeType.Strikethrough or MdNodeType.Link or MdNodeType.Image;

    // The node and its descendants in document order, (node, entering) pairs with a node entered before its children and closed after.
    public IEnumerable<(MdNode Node, bool Entering)> Walk()
    {
        MdNode cur = this;
        bool entering = true;
        while (true)
        {
            yield return (cur, entering);
            // Children are visited before siblings; a leaf is reported only once, on entering.
            if (entering && cur.FirstChild != null)
            {
                cur = cur.FirstChild;
            }
            else
            {
                // An empty container still gets its closing event, so anyone pairing enter and
                // exit never misses a close.
                if (entering && cur.IsContainer && cur.FirstChild == null)
                {
                    yield return (cur, false);
                }

                // Stopping here keeps the walk inside this subtree when it is started on a leaf or
                // an empty container, instead of wandering into its siblings.
                if (ReferenceEquals(cur, this))
                {
                    yield break;
                }

                if (cur.Next != null)
                {
                    cur = cur.Next;
                    entering = true;
                }
                else
                {
                    cur = cur.Parent;
                    entering = false;
                    // Climbing back to the starting node ends the loop; its closing event is then
                    // sent once, after the loop.
                    if (ReferenceEquals(cur, this))
                    {
                        break;
                    }
                }
            }
        }

        yield return (cur, false);
    }

    // Take a child on at the end, detaching it from wherever it was first.
    public void AppendChild(MdNode child)
    {
        // Unlinking first keeps a node from sitting in two sibling lists at once.
        child.Unlink();
        child.Parent = this;
        if (LastChild != null)
        {
            LastChild.Next = child;
            child.Prev = LastChild;
            LastChild = child;
        }
        else
        {
            FirstChild = child;
            LastChild = child;
        }
    }

    // Put a node in right after this one, detaching it from wherever it was first.
    public void InsertAfter(MdNode sibling)
    {
        sibling.Unlink();
        sibling.Next = Next;
        if (sibling.Next != null)
        {
            sibling.Next.Prev = sibling;
        }

        sibling.Prev = this;
        Next = sibling;
        sibling.Parent = Parent;
        // Only when the new node ends up last does the parent's last-child link move; a node with
        // no parent takes no update.
        if (sibling.Next == null && Parent != null)
        {
            Parent.LastChild = sibling;
        }
    }

    // Put a node in right before this one, detaching it from wherever it was first.
    public void InsertBefore(MdNode sibling)
    {
        sibling.Unlink();
        sibling.Prev = Prev;
        if (sibling.Prev != null)
        {
            sibling.Prev.Next = sibling;
        }

        sibling.Next = this;
        Prev = sibling;
        sibling.Parent = Parent;
        // Only when the new node ends up first does the parent's first-child link move.
        if (sibling.Prev == null && Parent != null)
        {
            Parent.FirstChild = sibling;
        }
    }

    // Lift this node out of its parent and the sibling list, mending the two around it.
    public void Unlink()
    {
        if (Prev != null)
        {
            Prev.Next = Next;
        }
        else if (Parent != null)
        {
            Parent.FirstChild = Next;
        }

        if (Next != null)
        {
            Next.Prev = Prev;
        }
        else if (Parent != null)
        {
            Parent.LastChild = Prev;
        }

        // All links are cleared, so the node can be put elsewhere without carrying stale
        // neighbours.
        Parent = null;
        Next = null;
        Prev = null;
    }
}

// What a list block knows about its shape - ordered or bulleted, where it starts, whether it is tight, its marker - taken from its opening marker.
internal sealed class ListData
{
    public bool Ordered;
    /// <summary>
    /// A list counts as tight until something shows otherwise.
    /// </summary>
    public bool Tight = true;
    public char BulletChar;
    public int Start;
    public char Delimiter;
    public int Padding;
    public int MarkerOffset;

    public MdNode CheckedUntil;
}
