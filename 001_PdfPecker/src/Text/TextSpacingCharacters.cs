/*
 * Sorts code points into TextSpacingClass groups for spacing around CJK punctuation. Classify
 * first matches a fixed set of quotes, middle dots, dots, colon and semicolon. Other code points
 * go to ClassifyOpenClose, which keeps only open or close punctuation by general category and
 * splits it into wide and narrow forms. MayBeOpenOrClose reuses Classify to ask whether a code
 * point belongs to any opening or closing class.
 */
namespace PdfPecker.Text;

internal static class TextSpacingCharacters
{
    /// <summary>
    /// These bounds mark the CJK Symbols and Punctuation block; brackets inside it count as wide.
    /// </summary>
    private const int CjkSymbolsFirst = 0x3000;
    private const int CjkSymbolsLast = 0x303F;

    public static TextSpacingClass Classify(int cp)
    {
        return cp switch
        {
            0x2018 or 0x201C => TextSpacingClass.OpenQuote,
            0x2019 or 0x201D => TextSpacingClass.CloseQuote,
            0x00B7 or 0x2027 or 0x3000 or 0x30FB => TextSpacingClass.Middle,
            0x3001 or 0x3002 or 0xFF0C or 0xFF0E => TextSpacingClass.Dot,
            0xFF1A => TextSpacingClass.Colon,
            0xFF1B => TextSpacingClass.Semicolon,
            _ => ClassifyOpenClose(cp),
        };
    }

    private static TextSpacingClass ClassifyOpenClose(int cp)
    {
        // Every code point below '(' returns Other without a category lookup.
        if (cp < '(')
        {
            return TextSpacingClass.Other;
        }

        var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(cp);
        if (category is not System.Globalization.UnicodeCategory.OpenPunctuation and not System.Globalization.UnicodeCategory.ClosePunctuation)
        {
            return TextSpacingClass.Other;
        }

        bool isOpen = category == System.Globalization.UnicodeCategory.OpenPunctuation;
        // Wide brackets are those in the CJK block or in the fullwidth ranges. For example, U+300C
        // becomes Open, U+FF08 becomes Open and '(' becomes OpenNarrow.
        return cp >= CjkSymbolsFirst && cp <= CjkSymbolsLast || IsFullwidth(cp)
            ? (isOpen ? TextSpacingClass.Open : TextSpacingClass.Close)
            : (isOpen ? TextSpacingClass.OpenNarrow : TextSpacingClass.CloseNarrow);
    }

    public static bool MayBeOpenOrClose(int cp)
    {
        // Classify gives an open or close class only to the quotes from U+2018 up or to
        // punctuation the category check accepts, and nothing of either kind lies below '('.
        if (cp < '(')
        {
            return false;
        }

        var cls = Classify(cp);
        return cls is TextSpacingClass.OpenQuote or TextSpacingClass.CloseQuote or TextSpacingClass.Open or TextSpacingClass.Close
            or TextSpacingClass.OpenNarrow or TextSpacingClass.CloseNarrow or TextSpacingClass.AmbiguousOpenOrClose;
    }

    private static bool IsFullwidth(int cp) =>
        cp is CjkSymbolsFirst or >= 0xFF01 and <= 0xFF60 or >= 0xFFE0 and <= 0xFFE6;
}
