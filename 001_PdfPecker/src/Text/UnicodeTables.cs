using ICU4N;
using ICU4N.Globalization;
using ICU4N.Text;
using IcuJoiningType = ICU4N.Globalization.JoiningType;
using IcuLineBreak = ICU4N.Globalization.LineBreak;

namespace PdfPecker.Text;

/// <summary>
/// The Unicode character properties that bidi, line breaking, shaping and font subsetting read,
/// from the Unicode Character Database as ICU4N holds it.
/// </summary>
internal static class UnicodeTables
{
    static readonly Normalizer2 Nfc = Normalizer2.NFCInstance;
    static readonly Normalizer2 Nfd = Normalizer2.NFDInstance;

    /// <summary>The bidirectional class of the code point.</summary>
    public static BidiClass Bidi(int cp) => (UCharacterDirection)UChar.GetIntPropertyValue(cp, UProperty.Bidi_Class) switch
    {
        UCharacterDirection.LeftToRight => BidiClass.L,
        UCharacterDirection.RightToLeft => BidiClass.R,
        UCharacterDirection.RightToLeftArabic => BidiClass.AL,
        UCharacterDirection.EuropeanNumber => BidiClass.EN,
        UCharacterDirection.EuropeanNumberSeparator => BidiClass.ES,
        UCharacterDirection.EuropeanNumberTerminator => BidiClass.ET,
        UCharacterDirection.ArabicNumber => BidiClass.AN,
        UCharacterDirection.CommonNumberSeparator => BidiClass.CS,
        UCharacterDirection.DirNonSpacingMark => BidiClass.NSM,
        UCharacterDirection.BoundaryNeutral => BidiClass.BN,
        UCharacterDirection.BlockSeparator => BidiClass.B,
        UCharacterDirection.SegmentSeparator => BidiClass.S,
        UCharacterDirection.WhiteSpaceNeutral => BidiClass.WS,
        UCharacterDirection.LeftToRightEmbedding => BidiClass.LRE,
        UCharacterDirection.LeftToRightOverride => BidiClass.LRO,
        UCharacterDirection.RightToLeftEmbedding => BidiClass.RLE,
        UCharacterDirection.RightToLeftOverride => BidiClass.RLO,
        UCharacterDirection.PopDirectionalFormat => BidiClass.PDF,
        UCharacterDirection.LeftToRightIsolate => BidiClass.LRI,
        UCharacterDirection.RightToLeftIsolate => BidiClass.RLI,
        UCharacterDirection.FirstStrongIsolate => BidiClass.FSI,
        UCharacterDirection.PopDirectionalIsolate => BidiClass.PDI,
        _ => BidiClass.ON,
    };

    /// <summary>
    /// True when the UTF-16 unit can make the bidi algorithm reorder text: a right-to-left letter, an
    /// Arabic number, an explicit embedding, override or isolate, or the high surrogate of a plane
    /// range that holds right-to-left scripts.
    /// </summary>
    public static bool NeedsBidi(char c)
    {
        if (char.IsSurrogate(c))
            return c is >= '\uD802' and <= '\uD803' or >= '\uD83A' and <= '\uD83B';
        return Bidi(c) is BidiClass.R or BidiClass.AL or BidiClass.AN
            or BidiClass.RLE or BidiClass.RLO or BidiClass.RLI or BidiClass.LRE or BidiClass.LRO
            or BidiClass.LRI or BidiClass.FSI or BidiClass.PDF or BidiClass.PDI;
    }

    /// <summary>The mirrored counterpart of the code point (Bidi_Mirroring_Glyph), or the code point itself.</summary>
    public static int Mirror(int cp) => UChar.GetMirror(cp);

    /// <summary>
    /// The paired bracket of the code point (Bidi_Paired_Bracket), with <paramref name="isOpen"/>
    /// telling an opening bracket; 0 when the code point is no paired bracket.
    /// </summary>
    public static int Bracket(int cp, out bool isOpen)
    {
        var type = UChar.GetIntPropertyValue(cp, UProperty.Bidi_Paired_Bracket_Type);
        isOpen = type == BidiPairedBracketType.Open;
        return type == BidiPairedBracketType.None ? 0 : UChar.GetBidiPairedBracket(cp);
    }

    /// <summary>
    /// The bracket that the code point is canonically equivalent to (U+2329 and U+3008 pair alike),
    /// or the code point itself.
    /// </summary>
    public static int CanonicalBracket(int cp)
    {
        var decomposition = Nfd.GetRawDecomposition(cp);
        return decomposition != null && decomposition.Length == char.ConvertFromUtf32(char.ConvertToUtf32(decomposition, 0)).Length
            ? char.ConvertToUtf32(decomposition, 0)
            : cp;
    }

    /// <summary>The canonical combining class of the code point.</summary>
    public static int CombiningClass(int cp) => Nfd.GetCombiningClass(cp);

    /// <summary>
    /// The combining class that marks are sorted by before shaping: the canonical class, with the
    /// fixed-position classes of Hebrew, Arabic, Syriac, Thai, Lao and Tibetan points renumbered
    /// so that marks come in the order fonts attach them (Hebrew shin/sin dot, dagesh and rafe
    /// before the vowels; Arabic shadda before the other harakat; Telugu length marks and Thai
    /// sara u / uu before the virama; Tibetan sign u before sign i).
    /// </summary>
    public static int ModifiedCombiningClass(int cp)
    {
        var ccc = CombiningClass(cp);
        return ccc < ModifiedClasses.Length ? ModifiedClasses[ccc] : ccc;
    }

    static readonly byte[] ModifiedClasses = BuildModifiedClasses();

    static byte[] BuildModifiedClasses()
    {
        var classes = new byte[256];
        for (var i = 0; i < classes.Length; i++) classes[i] = (byte)i;
        // Hebrew: classes 10 to 26 (sheva ... varika), in writing order.
        byte[] hebrew = [22, 15, 16, 17, 23, 18, 19, 20, 21, 14, 24, 12, 25, 13, 10, 11, 26];
        for (var i = 0; i < hebrew.Length; i++) classes[10 + i] = hebrew[i];
        // Arabic: classes 27 to 35 (fathatan ... superscript alef), shadda (33) first.
        byte[] arabic = [28, 29, 30, 31, 32, 33, 27, 34, 35];
        for (var i = 0; i < arabic.Length; i++) classes[27 + i] = arabic[i];
        // Telugu length marks (84, 91) and Thai sara u / uu (103) sort before the virama (9).
        classes[84] = 4;
        classes[91] = 5;
        classes[103] = 3;
        // Tibetan: the vowel signs above and below swap their order.
        classes[130] = 132;
        classes[132] = 131;
        return classes;
    }

    /// <summary>
    /// The one-level canonical decomposition of the code point: its first part and the second
    /// (0 for a singleton). False when the code point does not decompose.
    /// </summary>
    public static bool Decompose(int cp, out int first, out int second)
    {
        first = second = 0;
        var decomposition = Nfd.GetRawDecomposition(cp);
        if (string.IsNullOrEmpty(decomposition)) return false;
        first = char.ConvertToUtf32(decomposition, 0);
        var at = char.IsSurrogatePair(decomposition, 0) ? 2 : 1;
        if (at < decomposition.Length) second = char.ConvertToUtf32(decomposition, at);
        return true;
    }

    /// <summary>The canonical composition of the pair (primary composites only), or 0.</summary>
    public static int Compose(int first, int second)
    {
        var composed = Nfc.ComposePair(first, second);
        return composed < 0 ? 0 : composed;
    }

    /// <summary>True for a Default_Ignorable_Code_Point (joiners, variation selectors, soft hyphen, ...).</summary>
    public static bool IsDefaultIgnorable(int cp) => UChar.HasBinaryProperty(cp, UProperty.Default_Ignorable_Code_Point);

    /// <summary>True for a combining mark (general category Mn, Mc or Me).</summary>
    public static bool IsMark(int cp) => (UUnicodeCategory)UChar.GetIntPropertyValue(cp, UProperty.General_Category)
        is UUnicodeCategory.NonSpacingMark or UUnicodeCategory.CombiningSpacingMark or UUnicodeCategory.EnclosingMark;

    /// <summary>
    /// The Arabic joining type; join-causing characters (tatweel, ZWJ) join on both sides, and the
    /// Syriac Alaph and Dalath/Rish groups are told apart.
    /// </summary>
    public static JoiningType Joining(int cp)
    {
        var group = UChar.GetIntPropertyValue(cp, UProperty.Joining_Group);
        if (group == JoiningGroup.Alaph) return JoiningType.Alaph;
        if (group == JoiningGroup.DalathRish) return JoiningType.DalathRish;
        return UChar.GetIntPropertyValue(cp, UProperty.Joining_Type) switch
        {
            IcuJoiningType.DualJoining or IcuJoiningType.JoinCausing => JoiningType.D,
            IcuJoiningType.LeftJoining => JoiningType.L,
            IcuJoiningType.RightJoining => JoiningType.R,
            IcuJoiningType.Transparent => JoiningType.T,
            _ => JoiningType.U,
        };
    }

    /// <summary>
    /// The line breaking class of the code point, and whether it is East Asian wide or fullwidth.
    /// Classes that <see cref="LineBreaker"/> does not tell apart are resolved as UAX #14 does
    /// (ambiguous, surrogate, unknown, complex context and contingent as alphabetic; emoji bases
    /// and modifiers as ideographic); spaces and mandatory breaks allow a break after them.
    /// </summary>
    public static LineBreakClass LineBreak(int cp, out bool wide)
    {
        var width = UChar.GetIntPropertyValue(cp, UProperty.East_Asian_Width);
        wide = width is EastAsianWidth.Wide or EastAsianWidth.FullWidth;
        return UChar.GetIntPropertyValue(cp, UProperty.Line_Break) switch
        {
            IcuLineBreak.BreakBoth => LineBreakClass.B2,
            IcuLineBreak.BreakAfter => LineBreakClass.BA,
            IcuLineBreak.BreakBefore => LineBreakClass.BB,
            IcuLineBreak.ConditionalJapaneseStarter => LineBreakClass.CJ,
            IcuLineBreak.ClosePunctuation => LineBreakClass.CL,
            IcuLineBreak.CombiningMark => LineBreakClass.CM,
            IcuLineBreak.CloseParenthesis => LineBreakClass.CP,
            IcuLineBreak.Exclamation => LineBreakClass.EX,
            IcuLineBreak.Glue => LineBreakClass.GL,
            IcuLineBreak.H2 => LineBreakClass.H2,
            IcuLineBreak.H3 => LineBreakClass.H3,
            IcuLineBreak.HebrewLetter => LineBreakClass.HL,
            IcuLineBreak.Hyphen => LineBreakClass.HY,
            IcuLineBreak.Ideographic or IcuLineBreak.EBase
                or IcuLineBreak.EModifier => LineBreakClass.ID,
            IcuLineBreak.Inseparable => LineBreakClass.IN,
            IcuLineBreak.InfixNumeric => LineBreakClass.IS,
            IcuLineBreak.Jl => LineBreakClass.JL,
            IcuLineBreak.Jt => LineBreakClass.JT,
            IcuLineBreak.Jv => LineBreakClass.JV,
            IcuLineBreak.Nonstarter => LineBreakClass.NS,
            IcuLineBreak.Numeric => LineBreakClass.NU,
            IcuLineBreak.OpenPunctuation => LineBreakClass.OP,
            IcuLineBreak.PostfixNumeric => LineBreakClass.PO,
            IcuLineBreak.PrefixNumeric => LineBreakClass.PR,
            IcuLineBreak.Quotation => LineBreakClass.QU,
            IcuLineBreak.BreakSymbols => LineBreakClass.SY,
            IcuLineBreak.WordJoiner => LineBreakClass.WJ,
            IcuLineBreak.ZwSpace or IcuLineBreak.Space
                or IcuLineBreak.MandatoryBreak or IcuLineBreak.CarriageReturn
                or IcuLineBreak.LineFeed or IcuLineBreak.NextLine => LineBreakClass.ZW,
            IcuLineBreak.Zwj => LineBreakClass.ZWJ,
            IcuLineBreak.Unknown => LineBreakClass.XX,
            _ => LineBreakClass.AL,
        };
    }

    /// <summary>
    /// The Arabic presentation form of the code point in the given form (0 isolated, 1 final,
    /// 2 initial, 3 medial), or 0 when Unicode has none.
    /// </summary>
    public static int PresentationForm(int cp, int form) =>
        (uint)form < 4 && PresentationForms.Value.TryGetValue((cp, form), out var presentation) ? presentation : 0;

    /// <summary>
    /// The lam-alef ligature for the alef in the given form (0 isolated, 1 final), or 0.
    /// </summary>
    public static int LamAlef(int alef, int form) =>
        (uint)form < 4 && LamAlefForms.Value.TryGetValue((alef, form), out var ligature) ? ligature : 0;

    const int Lam = 0x0644;

    static readonly Lazy<Dictionary<(int, int), int>> PresentationForms = new(() => BuildForms(single: true));
    static readonly Lazy<Dictionary<(int, int), int>> LamAlefForms = new(() => BuildForms(single: false));

    /// <summary>
    /// The presentation forms from the compatibility decompositions of the Arabic Presentation
    /// Forms blocks (&lt;isolated&gt;, &lt;final&gt;, &lt;initial&gt;, &lt;medial&gt;): single letters, or the
    /// lam-alef ligatures keyed by their alef. The first form listed for a letter is kept.
    /// </summary>
    static Dictionary<(int, int), int> BuildForms(bool single)
    {
        var forms = new Dictionary<(int, int), int>();
        for (var cp = 0xFB50; cp <= 0xFEFF; cp++)
        {
            var form = UChar.GetIntPropertyValue(cp, UProperty.Decomposition_Type) switch
            {
                DecompositionType.Isolated => 0,
                DecompositionType.Final => 1,
                DecompositionType.Initial => 2,
                DecompositionType.Medial => 3,
                _ => -1,
            };
            if (form < 0) continue;
            var decomposition = Normalizer2.NFKDInstance.GetRawDecomposition(cp);
            if (decomposition == null) continue;
            if (single && decomposition.Length == 1)
                forms.TryAdd((decomposition[0], form), cp);
            else if (!single && decomposition.Length == 2 && decomposition[0] == Lam)
                forms.TryAdd((decomposition[1], form), cp);
        }
        return forms;
    }
}
