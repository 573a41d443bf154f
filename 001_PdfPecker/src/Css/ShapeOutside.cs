namespace PdfPecker.Css;

/// <summary>
/// The <c>shape-outside</c> value: a wrapping shape and/or a reference to a picture.
/// </summary>
internal sealed class ShapeOutside
{
    /// <summary>A <c>circle()</c>/<c>ellipse()</c>/<c>polygon()</c>/<c>inset()</c>, or null.</summary>
    public ClipShape Shape;

    /// <summary>A <c>url()</c> of a picture.</summary>
    public BackgroundImage Image;
}
