namespace PdfPecker.Rendering;

/// <summary>
/// One glyph of page text as the renderer met it, in device space: its text, origin and end
/// point along the baseline, direction and size. A value: copied, changed and stored back.
/// </summary>
internal struct TextGlyph
{
    public string Text;
    /// <summary>The first glyph after a text-position move.</summary>
    public bool Moved;
    public double X, Y;
    public double EndX, EndY;
    /// <summary>Unit vector along the text.</summary>
    public double DirX, DirY;
    /// <summary>The em size.</summary>
    public double Size;
    /// <summary>The width of the font's space; zero when unknown or vertical.</summary>
    public double SpaceWidth;
    /// <summary>The base font name.</summary>
    public string Font;
    /// <summary>The marked-content id the glyph sits in; -1 for none.</summary>
    public int Mcid;
    /// <summary>The paint colour, RGB.</summary>
    public uint Color;
}
