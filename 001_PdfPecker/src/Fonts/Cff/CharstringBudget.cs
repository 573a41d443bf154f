using System.Runtime.CompilerServices;

namespace PdfPecker.Fonts.Cff;

/// <summary>Bounds the charstring work a font may demand, charged once per item consumed: an allowance per glyph and one for the whole font.</summary>
internal struct CharstringBudget(int perFont) {
    /// <summary>
    /// The glyph allowance starts full, so the first glyph needs no StartGlyph call.
    /// </summary>
    private int _glyph = PerGlyph, _font = perFont;

    // The allowance each glyph starts with.
    public const int PerGlyph = 200_000;

    /// <summary>Refills the per-glyph allowance only; the font-wide one is shared across glyphs.</summary>
    public void StartGlyph() => _glyph = PerGlyph;

    /// <summary>Charges one item; false once either allowance is used up.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Spend() => --_glyph >= 0 && --_font >= 0;
}
