/*
 * Data types for laid-out page content: words carry position, style and link data, lines gather
 * words and take their bounding box, and blocks hold lines, cells or nested block lists, each with
 * a top and left position. A GroupBlock holds lists of blocks, so blocks can nest into a tree.
 */
namespace PdfPecker.Rendering.Html;

/// <summary>One word as laid out on the page.</summary>
internal sealed class FlowWord
{
    public required string Text;
    public double X0, X1, Top, Bottom, Size;
    public bool Bold, Italic;
    public uint Color;
    public (int, uint)[]? ColorRuns;
    public int Line;
    public int Order;
    public string? Href;
    public bool Used;

    /// <summary>
    /// Horizontal midpoint; for X0 = 10 and X1 = 30 it gives 20.
    /// </summary>
    public double CenterX => (X0 + X1) / 2;
    public double CenterY => (Top + Bottom) / 2;

    public string Font = "";
    public int LinkPage = -1;
}

/// <summary>A line of words with the bounds they span.</summary>
internal sealed class FlowLine
{
    public readonly List<FlowWord> Words;
    public readonly double X0, X1, Top, Bottom, Size;
    public readonly int Id;
    public readonly bool RightToLeft;
    public int Cells = -1;

    public FlowLine(List<FlowWord> words, int id, bool rightToLeft)
    {
        Words = words;
        Id = id;
        RightToLeft = rightToLeft;
        // Bounds start at the opposite extremes so the first word sets them; with no words they
        // stay at MaxValue and MinValue and Size stays 0.
        X0 = Top = double.MaxValue;
        X1 = Bottom = double.MinValue;
        foreach (FlowWord word in words)
        {
            X0 = Math.Min(X0, word.X0);
            X1 = Math.Max(X1, word.X1);
            Top = Math.Min(Top, word.Top);
            Bottom = Math.Max(Bottom, word.Bottom);
            // The line's Size is its largest word size, not an average.
            Size = Math.Max(Size, word.Size);
        }
    }
}

internal abstract class FlowBlock
{
    public double Top;
    public double Left;
}

internal sealed class TextBlock : FlowBlock
{
    public TextKind Kind;
    public int Level;
    public int Number;
    public string? ListType;
    public bool NewList;
    public int MarkerWords = 1;
    public readonly List<FlowLine> Lines = [];
}

internal sealed class TableCell
{
    public int Row;
    public int Column;
    public double X0, X1;
    public List<ImageBlock>? Images;
    public int RowSpan = 1, ColumnSpan = 1;
    public readonly List<FlowLine> Lines = [];
}

internal sealed class TableBlock : FlowBlock
{
    public int Rows;
    public int Columns;
    public int HeaderRows;
    public bool RightToLeft;
    public readonly List<TableCell> Cells = [];
}

internal sealed class GroupBlock : FlowBlock
{
    /// <summary>
    /// Each part is its own ordered sequence of blocks.
    /// </summary>
    public readonly List<List<FlowBlock>> Parts = [];
}
