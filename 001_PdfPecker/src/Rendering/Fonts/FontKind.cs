namespace PdfPecker.Rendering.Fonts;

/// <summary>How a PDF font maps its codes: one byte per code, CID through a CMap, or Type 3 glyph procedures.</summary>
internal enum FontKind
{
    Simple,
    Cid,
    Type3,
}
