using PdfPecker.Rendering.Content;
using PdfPecker.Rendering.Fonts;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering;

/// <summary>One graphics state: transform, colors, line style, clip, soft mask, blend mode and text parameters.</summary>
internal sealed class GraphicsState
{
    public Matrix Ctm = Matrix.Identity;
    public ColorSpace FillSpace = ColorSpace.Gray;
    public ColorSpace StrokeSpace = ColorSpace.Gray;
    public float[] FillComps = new float[1];
    public float[] StrokeComps = new float[1];
    public float LineWidth = 1;
    public LineCap Cap;
    public LineJoin Join;
    public float MiterLimit = 10;
    public float[]? Dash;
    public float DashPhase;
    public float FillAlpha = 1, StrokeAlpha = 1;
    public uint FillRgb;
    public uint StrokeRgb;
    public PdfObject? FillPattern;
    public PdfObject? StrokePattern;
    public ClipRegion? Clip;
    /// <summary>The active clip as arrays of device-space boxes (X0, Y0, X1, Y1).</summary>
    public (double X0, double Y0, double X1, double Y1)[][]? ClipBoxes;
    /// <summary>The active soft mask (an ExtGState <c>SMask</c>) as an alpha mask; null when there is none.</summary>
    public byte[]? SoftMask;
    public BlendMode Blend;

    public PdfFont? Font;
    public double CharSpacing, WordSpacing, Leading, HScale = 1, Rise;
    /// <summary>Text rendering mode Tr: 0 fill, 1 stroke, 2 fill+stroke, 3 invisible, 4-7 the same with a text clip.</summary>
    public int TextRender;

    public double FontSize = 1;

    /// <summary>
    /// MemberwiseClone is shallow: arrays such as FillComps, Dash and SoftMask are shared with the
    /// copy, so they must be replaced, not changed in place, after a clone.
    /// </summary>
    public GraphicsState Clone() => (GraphicsState)MemberwiseClone();
}

/// <summary>Captured op for the image session: a resolved image draw, with the clip in force at the time.</summary>
internal readonly struct ImageDraw(PdfStream xobject, PdfDict dict, byte[]? inlineData, PdfDict resources, in Matrix ctm, (double X0, double Y0, double X1, double Y1)? clip = null)
{
    public PdfStream XObject { get; } = xobject;
    public PdfDict Dict { get; } = dict;
    public byte[]? InlineData { get; } = inlineData;
    public PdfDict Resources { get; } = resources;
    public Matrix Ctm { get; } = ctm;
    public (double X0, double Y0, double X1, double Y1)? Clip { get; } = clip;
}

/// <summary>Collects one page's image draws for the batch (no rasterization), up to <see cref="MaxDraws"/>.
/// <para>
/// When <see cref="Clips"/> is set, draws also carry the clip in force as <see cref="ImageDraw.Clip"/> (X0,Y0,X1,Y1 device bounds).</para></summary>
internal sealed class ImageCollector(bool clips = false)
{
    /// <summary>
    /// Draws past this count are dropped without an error, keeping pages with huge numbers of
    /// images bounded.
    /// </summary>
    public const int MaxDraws = 100_000;
    public readonly bool Clips = clips;
    public readonly List<ImageDraw> Draws = [];
    /// <summary>
    /// The clip is stored as given, even when Clips is false; the flag only tells callers whether
    /// to pass it.
    /// </summary>
    public void Add(PdfStream xobject, PdfDict dict, byte[]? inlineData, PdfDict resources, in Matrix ctm, (double X0, double Y0, double X1, double Y1)? clip = null)
    {
        if (Draws.Count < MaxDraws)
        {
            Draws.Add(new ImageDraw(xobject, dict, inlineData, resources, in ctm, clip));
        }
    }
}
