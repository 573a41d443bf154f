namespace PdfPecker.Svg;

// stroke-linecap; the values are the PDF line cap codes.
internal enum SvgLineCap : byte
{
  Butt = 0,
  Round = 1,
  Square = 2,
}
