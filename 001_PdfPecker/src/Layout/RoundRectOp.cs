using PdfPecker.Css;

namespace PdfPecker.Layout;

/// <summary>A (possibly rounded) box outline, optionally with a hole cut out of it.</summary>
internal sealed class RoundRectOp : DrawOp
{
    public float X, Y, W, H;
    public CornerRadii R;
    public uint Color;

    /// <summary>An inner rectangle cut out of the shape, with its own corner radii.</summary>
    public bool HasHole;
    public float HoleX, HoleY, HoleW, HoleH;
    public CornerRadii HoleR;

    public RoundRectOp(float x, float y, float w, float h, CornerRadii r, uint color)
    {
        X = x; Y = y; W = w; H = h; R = r; Color = color;
    }

    /// <summary>
    /// Mutates and returns this same op so it can be chained after construction. A null radius
    /// gives square hole corners.
    /// </summary>
    public RoundRectOp WithHole(float x, float y, float w, float h, CornerRadii? r)
    {
        HasHole = true;
        HoleX = x; HoleY = y; HoleW = w; HoleH = h;
        HoleR = r ?? default;
        return this;
    }

    /// <summary>Stroke width in points.</summary>
    public float StrokeWidth;

    /// <summary>The border-style the stroke draws with.</summary>
    public BorderStyle Style = BorderStyle.Solid;

    /// <summary>Optional polygon points as x, y pairs, moved along with the op.</summary>
    public float[]? Clip;

    /// <summary>
    /// The clip polygon is cloned so that offsetting one op never moves points shared with another.
    /// </summary>
    protected override void OwnArrays() => Clip = (float[]?)Clip?.Clone();

    public override void Offset(float dx, float dy)
    {
        X += dx; Y += dy;
        // The hole moves even when HasHole is false; unused hole coordinates are harmless.
        HoleX += dx; HoleY += dy;
        if (Clip is { } c)
        {
            for (var i = 0; i < c.Length; i += 2)
            {
                c[i] += dx;
                c[i + 1] += dy;
            }
        }
    }
}
