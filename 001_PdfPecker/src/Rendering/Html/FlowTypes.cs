namespace PdfPecker.Rendering.Html;

/// <summary>Table boundaries: for each, its position and the range in which a rule may lie.</summary>
internal sealed record TableGrid((double Left,double From,double To)[] X,(double Left,double From,double To)[] Y);

/// <summary>Font properties that distinguish runs.</summary>
internal readonly record struct TextStyle(string Family,double Size,uint Color)
{
/// <summary>
/// The size is rounded to half a point and the colour to its low 24 bits, so near-equal runs share
/// one style.
/// </summary>
public static TextStyle Of(FlowWord w)=>new(FlowStyles.Family(w.Font),Math.Round(w.Size*2)/2,w.Color&0xFFFFFF);
}
