using System;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

/// <summary>A background image or gradient, known while it is painted and pinned to the page.</summary>
internal sealed class BackgroundOp : DrawOp
{
    public float ClipX, ClipY, ClipW, ClipH;
    public float TileX, TileY, TileW, TileH;
    public float StepX, StepY; // the tile pitch - the image size plus its gaps
    public bool RepeatX, RepeatY;
    public PdfImage? Image; // the source image this painted with, so a cut can repaint over a fragment
    public SvgImage? Svg; // a repeating SVG image, its page repainted over a cut fragment alongside the raster
    public Gradient? Gradient;
    public CornerRadii? ClipRadii; // a rounded area's corners
    public (float X, float Y, float W, float H)? Inner; // the whole image within the tile, when the tile shows a slice of it
    public string? BlendMode; // the element's mix-blend-mode, shaded at paint time
    /// <summary>For a tiled background, the tile at a page-local point, or none where nothing is painted there.</summary>
    public Func<float, float, BackgroundTile?>? OnPage;
    /// <summary>
    /// Only the clip and the tile move; sizes, pitch and the tile-relative inner rect stay as they were.
    /// </summary>
    public override void Offset(float dx, float dy)
    {
        ClipX += dx;
        ClipY += dy;
        TileX += dx;
        TileY += dy;
    }

    /// <summary>The area the background covers: the clip, narrowed to the single tile along an axis that does not repeat.</summary>
    public (float X0, float Y0, float X1, float Y1) Painted()
    {
        // When a tile lookup is set, the whole clip counts as painted and the tile position is not
        // used.
        if (OnPage != null)
        {
            return (ClipX, ClipY, ClipX + ClipW, ClipY + ClipH);
        }

        float x0 = ClipX;
        float y0 = ClipY;
        float x1 = ClipX + ClipW;
        float y1 = ClipY + ClipH;
        // Along an axis that does not repeat, the area is the overlap of the clip and the one
        // tile; with no overlap the extent is zero or negative.
        if (!RepeatX)
        {
            x0 = Math.Max(x0, TileX);
            x1 = Math.Min(x1, TileX + TileW);
        }

        if (!RepeatY)
        {
            y0 = Math.Max(y0, TileY);
            y1 = Math.Min(y1, TileY + TileH);
        }

        return (x0, y0, x1, y1);
    }

    /// <summary>Whether the painted area has any extent at all.</summary>
    public bool PaintsAnything()
    {
        var (x0, y0, x1, y1) = Painted();
        // Both sides must be strictly positive, so a background narrowed to a line or to nothing
        // counts as painting nothing.
        return x1 > x0 && y1 > y0;
    }
}
