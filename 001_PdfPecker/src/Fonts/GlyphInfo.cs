namespace PdfPecker.Fonts;

/// <summary>
/// One glyph of a <see cref="GlyphRun"/> while it is shaped: the character it came from, the
/// glyph it is now, its feature mask and the positioning that GPOS gives it (in font units).
/// </summary>
internal struct GlyphInfo
{
    /// <summary>The code point the glyph was made from.</summary>
    public int CodePoint;
    /// <summary>The glyph id.</summary>
    public int Gid;
    /// <summary>The index of the first character of the glyph's cluster in the text.</summary>
    public int Cluster;
    /// <summary>The number of characters of the text the glyph stands for.</summary>
    public int Length;
    /// <summary>The features that apply to the glyph, one bit each.</summary>
    public uint Mask;
    /// <summary>The glyph class bits (base, ligature, mark) of <see cref="OpenTypeLayout"/>.</summary>
    public int Props;
    /// <summary>What substitution did to the glyph (<see cref="OpenTypeLayout.Substituted"/>, <see cref="OpenTypeLayout.Ligated"/>, <see cref="OpenTypeLayout.Multiplied"/>).</summary>
    public byte Substitutions;
    /// <summary>The syllable the glyph belongs to, its type in the low four bits.</summary>
    public byte Syllable;
    /// <summary>The Indic category of the character.</summary>
    public byte IndicCategory;
    /// <summary>The Indic position of the character in its syllable.</summary>
    public byte IndicPosition;
    /// <summary>The ligature the glyph belongs to, zero for none.</summary>
    public int LigId;
    /// <summary>The ligature component a mark attaches to (from one), zero for the whole ligature.</summary>
    public int LigComp;
    /// <summary>The number of components of a ligature glyph.</summary>
    public int LigComps;
    /// <summary>How the glyph is attached (<see cref="OpenTypeLayout.AttachMark"/>, <see cref="OpenTypeLayout.AttachCursive"/>).</summary>
    public byte AttachType;
    /// <summary>The distance from the glyph to the glyph it is attached to, zero for none.</summary>
    public int AttachChain;
    public int XAdvance;
    public int YAdvance;
    public int XOffset;
    public int YOffset;
}
