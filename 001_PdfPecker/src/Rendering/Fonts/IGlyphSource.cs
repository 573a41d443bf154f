using PdfPecker.Rendering.Graphics;

namespace PdfPecker.Rendering.Fonts;

/// <summary>A font program that gives glyph outlines and advances by glyph id.</summary>
internal interface IGlyphSource
{
    /// <summary>Maps glyph space to text space.</summary>
    Matrix FontMatrix { get; }

    int GlyphCount { get; }

    /// <summary>The glyph's advance in glyph space; -1 when unknown.</summary>
    double Advance(int gid);

    /// <summary>The glyph's outline in glyph space, or null when there is none.</summary>
    PathData? GetGlyph(int gid);
}
