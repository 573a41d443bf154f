namespace PdfPecker.Rendering.Html;

/// <summary>An image on the page, with its extent and encoded data.</summary>
internal sealed class ImageBlock : FlowBlock
{
    /// <summary>
    /// Drawn is set apart from X0..Y1, which Place uses for the centre, height and the slot among
    /// blocks.
    /// </summary>
    public double X0,X1,Y0,Y1;
    public (double Left,double Top,double Right,double Bottom) Drawn;
    public required string MediaType;public required byte[] Data;
    /// <summary>Placed inside a group part or a table cell rather than among the page's blocks.</summary>
    public bool Nested;
}
