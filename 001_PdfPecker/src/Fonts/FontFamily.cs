namespace PdfPecker.Fonts;

/// <summary>
/// The standard font families; the value times four is the family's first index in
/// <see cref="StandardFont.All"/>. The generic CSS families name the same faces.
/// </summary>
internal enum FontFamily
{
    Helvetica = 0,
    Times = 1,
    Courier = 2,

    SansSerif = Helvetica,
    Serif = Times,
    Monospace = Courier,
}
