namespace PdfPecker.Svg;

// stroke-linejoin; the values are the PDF line join codes.
internal enum SvgLineJoin : byte
{
  Miter = 0,
  Round = 1,
  Bevel = 2,
}
