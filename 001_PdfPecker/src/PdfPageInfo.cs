namespace PdfPecker;

/// <summary>One page of a document as it is viewed: its number, size and rotation.</summary>
public sealed class PdfPageInfo
{
    internal PdfPageInfo(int number, double width, double height, int rotation)
    {
        Number = number;
        Width = width;
        Height = height;
        Rotation = rotation;
    }

    /// <summary>The 1-based page number.</summary>
    public int Number { get; }

    /// <summary>The width in points, as the page is viewed.</summary>
    public double Width { get; }

    /// <summary>The height in points, as the page is viewed.</summary>
    public double Height { get; }

    /// <summary>The page's <c>/Rotate</c>, in degrees clockwise.</summary>
    public int Rotation { get; }
}
