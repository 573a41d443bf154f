/*
 * Holds one drawable entry of a parsed SVG: Kind selects a path, text, image or filter entry, or a
 * clip or mask marker, alongside shared fill and stroke paint. Recolored rebuilds an entry, its
 * gradients, patterns and children through a colour map, and SvgPattern does the same for the
 * shapes of its tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Images;
using PdfPecker.Pdf;

namespace PdfPecker.Svg;

internal sealed class SvgShape
{
  public const byte MoveTo = 0, LineTo = 1, CurveTo = 2, Close = 3;
  public byte[] Verbs = Array.Empty<byte>();
  public float[] Points = Array.Empty<float>();

  public const byte KindPath = 0, KindText = 1, KindClip = 2, KindEndClip = 3;
  public byte Kind;
  public const byte KindMask = 4, KindEndMask = 5;
  // Applies a parsed <filter>.
  public const byte KindFilter = 6;
  public SvgFilter Filter;
  // An <image> entry: the decoded image and the matrix that places it.
  public const byte KindImage = 7;
  public PdfImage Image;
  public Matrix ImageMatrix;
  /// <summary>
  /// Byte opacity, with 255 fully opaque.
  /// </summary>
  public byte ImageAlpha = 255;
  public string BlendMode;
  public bool Isolated;

  public string Text;                       // KindText
  public TextFont Font;
  public bool Rtl;
  public float FontSize;
  public float CharSpacing;
  public Matrix TextMatrix;
  public SvgPathMeasure TextPath;           // <textPath>: glyphs ride this path
  public float PathStart;
  public float PathShift;

  /// <summary>
  /// Null means no solid colour; HasFill also counts a gradient or pattern.
  /// </summary>
  public uint? Fill;
  public SvgPattern FillPattern;
  public Gradient FillGradient;
  public bool EvenOdd;
  public uint? Stroke;
  public SvgPattern StrokePattern;
  public Gradient StrokeGradient;
  public float StrokeWidth;
  public SvgLineCap LineCap;
  public SvgLineJoin LineJoin;
  /// <summary>
  /// Defaults to 4, the SVG initial stroke-miterlimit.
  /// </summary>
  public float MiterLimit = 4;
  public float[] Dash;
  public float DashPhase;
  public float MinX, MinY, MaxX, MaxY;

  public bool MaskAlpha;

  // A copy with every colour, gradient and pattern passed through the map.
  public SvgShape Recolored(System.Func<uint, uint> map)
  {
    // MemberwiseClone shares Verbs, Points, Dash, Image and other references with the original, so
    // only the paint fields and Children are replaced; a null Children stays null.
    var copy = (SvgShape)MemberwiseClone();
    if (Fill is { } f) copy.Fill = map(f);
    if (Stroke is { } s) copy.Stroke = map(s);
    copy.FillGradient = FillGradient?.Recolored(map);
    copy.StrokeGradient = StrokeGradient?.Recolored(map);
    copy.FillPattern = FillPattern?.Recolored(map);
    copy.StrokePattern = StrokePattern?.Recolored(map);
    // The call recurses, so a whole subtree comes back recoloured.
    copy.Children = Children?.Select(child => child.Recolored(map)).ToList();
    return copy;
  }
  public List<SvgShape> Children;

  public bool HasFill => Fill != null || FillGradient != null || FillPattern != null;
  public bool HasStroke => Stroke != null || StrokeGradient != null || StrokePattern != null;
}

// A <pattern>: its tile size, its placement and the shapes of one tile.
internal sealed class SvgPattern
{
  public float Width, Height;
  public Matrix ToRoot;                     // pattern space -> user space
  public List<SvgShape> Shapes = new();

  public SvgPattern Recolored(System.Func<uint, uint> map)
  {
    var copy = (SvgPattern)MemberwiseClone();
    // Each tile shape is recoloured deeply, while Width, Height, ToRoot and Alpha carry over
    // unchanged.
    copy.Shapes = Shapes.Select(s => s.Recolored(map)).ToList();
    return copy;
  }
  public byte Alpha = 255;
}

internal sealed record SvgForeignObject(Html.Element Element, Matrix ToRoot, float X, float Y,
                                        float Width, float Height, float Opacity, int ShapeIndex);
