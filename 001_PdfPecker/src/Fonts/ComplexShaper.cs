/*
 * Turns a span of text into positioned glyphs, using a font's OpenType substitution and
 * positioning tables where it has them and Unicode tables where it does not. Shape cuts the text
 * into script runs and fetches a Plan for each font and script from a weak cache. Each run then
 * fills a GlyphRun kept per thread. Indic runs go through ShapeIndic, which splits the run into
 * syllables and alternates lookup stages with two reordering passes. Other runs get mark
 * reordering, composition, cursive joining forms and one substitution pass. Both paths then set
 * advances, position and kern, and append glyphs scaled to thousandths of an em to the caller's
 * list.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using PdfPecker.Text;
namespace PdfPecker.Fonts;

/// <summary>
/// The complex shaping engine: OpenType layout shaping (in the style of HarfBuzz)
/// for Arabic-style joining scripts, the Indic scripts, Hebrew, Thai and Lao, and
/// for combining marks and emoji sequences in other text.
/// </summary>
internal static partial class ComplexShaper
{
    /// <summary>
    /// Caps how deep decompositions nest in AddCharacter, TryAddDecomposition and
    /// TryAddIndicDecomposition. Each level passes depth + 1, and once depth reaches 4 the
    /// character is added as its own glyph, possibly glyph 0, instead of being split again. A deep
    /// or cyclic table entry therefore cannot recurse without end.
    /// </summary>
    private const int MaxDecompositionDepth = 4;

    /// <summary>
    /// The Arabic-block range that Compose treats on its own: a non-mark base in it composes with
    /// the characters that follow through the Unicode composition table. Code points below the
    /// range with combining class 0 go through normalization instead, and everything else is left
    /// as it is.
    /// </summary>
    private const int ComposedFirst = 0x600;
    private const int ComposedLast = 0x8FF;

    /// <summary>
    /// The two combining classes MoveModifierMarks visits, in this order, after a mark run has been
    /// sorted by class.
    /// </summary>
    private const int CombiningClassBelow = 220;
    private const int CombiningClassAbove = 230;

    /// <summary>
    /// The block ranges IsComplex tests. Together with the combining-mark and emoji tests they
    /// decide whether Handles reports that a span needs this engine.
    /// </summary>
    private const char ComplexBlocksFirst = '\u0590';
    private const char ComplexBlocksLast = '\u08FF';
    private const char PresentationFormsAFirst = '\uFB1D';
    private const char PresentationFormsALast = '\uFDFF';
    private const char PresentationFormsBFirst = '\uFE70';
    private const char PresentationFormsBLast = '\uFEFF';
    private const int ArabicExtendedCFirst = 0x10EC0;
    private const int ArabicExtendedCLast = 0x10EFF;
    private const char IndicFirst = '\u0900';
    private const char IndicLast = '\u0D7F';
    private const char ThaiFirst = '\u0E00';
    private const char LaoLast = '\u0EFF';
    private const char DevanagariExtendedFirst = '\uA8E0';
    private const char DevanagariExtendedLast = '\uA8FF';

    /// <summary>The glyph run reused by each thread's shaping.</summary>
    [ThreadStatic]
    private static GlyphRun? t_run;

    /// <summary>
    /// NewTag and OldTag are four-character script tags. BuildIndicPlan prefers NewTag's GSUB
    /// record and BuildIndicScriptPlan does the same for GPOS. Virama is a code point that
    /// BuildIndicPlan maps to ViramaGlyph through the font's character map.
    /// </summary>
    private sealed record IndicConfig(
        // Each Indic script's data: its virama, its reph and below-forms
        // rules, and its OpenType tags.

        int Virama,
        RephPosition RephPosition,
        RephMode RephMode,
        BelowFormsMode BelowForms,
        string NewTag,
        string OldTag);

    /// <summary>
    /// Indic categories, read from the low byte of IndicTables.Get. Every value must stay below 64:
    /// Flag shifts a ulong by it, and FindSyllables indexes its 64 category sets with the value
    /// masked by 63. That is why SMPst can sit apart at 57 without a clash.
    /// </summary>
    private static class IndicCat
    {
        public const byte X = 0,
            C = 1,
            V = 2,
            N = 3;

        public const byte H = 4,
            ZWNJ = 5,
            ZWJ = 6,
            M = 7;

        public const byte SM = 8,
            A = 9,
            Placeholder = 10,
            DottedCircle = 11;

        public const byte RS = 12,
            MPst = 13,
            Repha = 14,
            Ra = 15;

        public const byte CM = 16,
            Symbol = 17,
            CS = 18;

        public const byte SMPst = 57;
    }

    /// <summary>
    /// Positions inside a syllable, read from the second byte of IndicTables.Get. Their numeric
    /// order is the visual order. SortByPosition sorts by them, InitialReordering caps pre-base
    /// glyphs with Math.Min against PreC, and FinalBase and RephTarget compare against BaseC,
    /// AfterMain and Smvd. Renumbering therefore changes where glyphs land.
    /// </summary>
    private static class IndicPos
    {
        public const byte Start = 0,
            RaToBecomeReph = 1,
            PreM = 2,
            PreC = 3,
            BaseC = 4;

        public const byte AfterMain = 5,
            AboveC = 6,
            BeforeSub = 7,
            BelowC = 8;

        public const byte AfterSub = 9,
            BeforePost = 10,
            PostC = 11,
            AfterPost = 12;

        public const byte Smvd = 13,
            End = 14;
    }

    /// <summary>
    /// Syllable kinds, kept in the low four bits of GlyphInfo.Syllable with a serial number in the
    /// high four. InitialReordering leaves Symbol and NonIndic syllables alone, and
    /// InsertDottedCircles acts only on Broken ones.
    /// </summary>
    private static class SyllableType
    {
        public const byte Consonant = 0,
            Vowel = 1,
            Standalone = 2,
            Symbol = 3;

        public const byte Broken = 4,
            NonIndic = 5;
    }

    /// <summary>
    /// Declaration order carries meaning. IsIndic takes the range Devanagari to Malayalam and
    /// ShapedApart takes Devanagari onward. Thai and Lao must therefore follow the Indic scripts,
    /// and any new Indic script must sit inside that range.
    /// </summary>
    private enum Script : byte
    {
        Hebrew,
        Arabic,
        Syriac,
        Nko,
        Mandaic,
        Thaana,
        Samaritan,
        Latin,
        Greek,
        Cyrillic,
        Other,
        Devanagari,
        Bengali,
        Gurmukhi,
        Gujarati,
        Oriya,
        Tamil,
        Telugu,
        Kannada,
        Malayalam,
        Thai,
        Lao,
    }

    /// <summary>
    /// Each value equals the IndicPos position it names. In RephTarget every value but AfterPost
    /// first tries the spot after an explicit halant. AfterMain and AfterSub then scan forward from
    /// the base, while BeforeSub and BeforePost fall through to the end-of-syllable search that
    /// AfterPost uses.
    /// </summary>
    private enum RephPosition : byte
    {
        AfterMain = IndicPos.AfterMain,
        BeforeSub = IndicPos.BeforeSub,
        AfterSub = IndicPos.AfterSub,
        BeforePost = IndicPos.BeforePost,
        AfterPost = IndicPos.AfterPost,
    }

    /// <summary>
    /// How InitialReordering recognises a reph. Implicit takes a leading Ra and halant unless a
    /// joiner follows them. Explicit needs a ZWJ as the third glyph. LogRepha takes a
    /// syllable-initial character of the Repha category without probing the font.
    /// </summary>
    private enum RephMode : byte
    {
        Implicit,
        Explicit,
        LogRepha,
    }

    /// <summary>
    /// PostOnly keeps the below-form mask off the glyphs before the base. PreAndPost adds it there
    /// too, but only under the new specification.
    /// </summary>
    private enum BelowFormsMode : byte
    {
        PreAndPost,
        PostOnly,
    }

    /// <summary>One stage of substitution: a lookup and the features that apply it.</summary>
    private readonly record struct StageLookup(
        int Lookup,
        uint Mask,
        bool PerSyllable,
        bool ManualJoiners);

    /// <summary>
    /// Stage indices follow this order: entry i becomes stage FirstBasicStage + i. So nukt is stage
    /// 2, rphf 4, pref 6, blwf 7, pstf 10, vatu 11 and cjct 12, the indices BuildIndicPlan
    /// hard-codes for its probe lookups. Inserting or reordering an entry shifts all of them.
    /// </summary>
    private static readonly (string tag, uint mask)[] IndicBasicFeatures =
    [
        ("nukt", AllGlyphs),
        ("akhn", AllGlyphs),
        ("rphf", Rphf),
        ("rkrf", AllGlyphs),
        ("pref", Pref),
        ("blwf", Blwf),
        ("abvf", Abvf),
        ("half", Half),
        ("pstf", Pstf),
        ("vatu", AllGlyphs),
        ("cjct", AllGlyphs),
    ];

    /// <summary>
    /// Applied per syllable, with joiners handled by hand. 'init' carries IndicInit, so it reaches
    /// only the pre-base matras that FinalReordering marks at the start of a word.
    /// </summary>
    private static readonly (string tag, uint mask)[] IndicPresentationFeatures =
    [
        ("init", IndicInit),
        ("pres", AllGlyphs),
        ("abvs", AllGlyphs),
        ("blws", AllGlyphs),
        ("psts", AllGlyphs),
        ("haln", AllGlyphs),
    ];

    /// <summary>
    /// Merged into the presentation stage but not confined to a syllable, so these lookups may
    /// match across syllable boundaries. A lookup that is also reached from a presentation feature
    /// becomes per-syllable, because Stage ORs the flags.
    /// </summary>
    private static readonly (string tag, uint mask)[] IndicCommonFeatures =
    [
        ("rlig", AllGlyphs),
        ("calt", AllGlyphs),
        ("clig", AllGlyphs),
        ("rclt", AllGlyphs),
    ];

    /// <summary>The stages, in order, of one Indic script's substitution.</summary>
    private sealed class IndicPlan
    {
        public required Script Script { get; init; }

        public required IndicConfig Config { get; init; }

        /// <summary>The font has only the old script tag: Microsoft's first
        /// Indic specification applies.</summary>
        public bool OldSpec { get; init; }

        /// <summary>Whether the would-substitute probes ignore context - the
        /// new specification, Malayalam aside.</summary>
        public bool ZeroContext { get; init; }

        /// <summary>
        /// Zero when the font has no glyph for the script's virama. UpdateConsonantPositions then
        /// skips probing, and FinalReordering skips turning a multiplied virama back into a halant.
        /// </summary>
        public int ViramaGlyph { get; init; }

        /// <summary>
        /// Fourteen arrays: index 0 holds rvrn, 1 holds locl and ccmp, 2 to 12 hold
        /// IndicBasicFeatures, and 13 holds the presentation and common features.
        /// </summary>
        public StageLookup[][] Stages { get; init; } = [];

        /// <summary>
        /// Lookup indices only, copied from the stage arrays. WouldSubstitute uses them to probe
        /// whether the font forms a reph, pre-base, below-base or post-base form without touching
        /// the run.
        /// </summary>
        public int[] RphfLookups { get; init; } = [];

        public int[] PrefLookups { get; init; } = [];

        public int[] BlwfLookups { get; init; } = [];

        public int[] PstfLookups { get; init; } = [];

        public int[] VatuLookups { get; init; } = [];

        /// <summary>Each consonant glyph's place in a consonant cluster.
        /// Deterministic per font, so a racing add is harmless.</summary>
        public ConcurrentDictionary<int, byte> ConsonantPositions { get; } = [];

        /// <summary>The feature masks; zero when the font has no such stage.</summary>
        public uint RphfMask { get; init; }

        public uint PrefMask { get; init; }

        public uint BlwfMask { get; init; }

        public uint AbvfMask { get; init; }

        public uint HalfMask { get; init; }

        public uint PstfMask { get; init; }

        public uint InitMask { get; init; }
    }

    /// <summary>The plan of one script on one font: its substitution and
    /// positioning lookups and the script-dependent switches.</summary>
    private sealed class Plan
    {
        /// <summary>
        /// A shared plan with no lookups and no Indic part, so ShapeRun takes the general path and
        /// substitutes nothing from the font. GetPlan returns it when a non-Indic script has no
        /// layout or when building a plan throws.
        /// </summary>
        public static readonly Plan Empty = new();

        /// <summary>
        /// False when none of the joining-form features has a lookup. ShapeRun then maps joining
        /// forms to Unicode presentation-form glyphs itself.
        /// </summary>
        public bool HasForms { get; init; }

        /// <summary>
        /// When false, PresentationForms also ligates a lam with the alef after it.
        /// </summary>
        public bool HasRlig { get; init; }

        /// <summary>
        /// When false in right-to-left text, PlaceMarks shifts each unattached mark by the advance
        /// of the base before it.
        /// </summary>
        public bool HasMarkPositioning { get; init; }

        /// <summary>
        /// When false, the font's legacy kerning table, if it has one, is applied after GPOS.
        /// </summary>
        public bool HasGposKern { get; init; }

        /// <summary>
        /// For Thai, false sends the run through ThaiPrivateUseForms. Indic plans always set it.
        /// </summary>
        public bool HasScriptGsub { get; init; }

        public IndicPlan? Indic { get; init; }

        /// <summary>
        /// Pairs of lookup index and feature mask, in the order they are applied: stage by stage,
        /// each stage sorted by lookup index. A lookup can appear in more than one stage.
        /// </summary>
        public (int lookup, uint mask)[] Gsub { get; init; } = [];

        public (int lookup, uint mask)[] Gpos { get; init; } = [];

        /// <summary>
        /// The 'mark' and 'mkmk' lookups, sorted so LookupPass can find them by binary search and
        /// apply them with joiners handled by hand.
        /// </summary>
        public int[] MarkLookups { get; init; } = [];
    }

    /// <summary>Microsoft's Indic-2 categorization of each configured script,
    /// the reordering rules of hb-ot-shaper-indic.cc.</summary>
    private static IndicConfig? IndicConfigOf(Script script) => script switch
    {
        Script.Devanagari => new IndicConfig(
            0x94D,
            RephPosition.BeforePost,
            RephMode.Implicit,
            BelowFormsMode.PreAndPost,
            "dev2",
            "deva"),

        Script.Bengali => new IndicConfig(
            0x9CD,
            RephPosition.AfterSub,
            RephMode.Implicit,
            BelowFormsMode.PreAndPost,
            "bng2",
            "beng"),

        Script.Gurmukhi => new IndicConfig(
            0xA4D,
            RephPosition.BeforeSub,
            RephMode.Implicit,
            BelowFormsMode.PreAndPost,
            "gur2",
            "guru"),

        Script.Gujarati => new IndicConfig(
            0xACD,
            RephPosition.BeforePost,
            RephMode.Implicit,
            BelowFormsMode.PreAndPost,
            "gjr2",
            "gujr"),

        Script.Oriya => new IndicConfig(
            0xB4D,
            RephPosition.AfterMain,
            RephMode.Implicit,
            BelowFormsMode.PreAndPost,
            "ory2",
            "orya"),

        Script.Tamil => new IndicConfig(
            0xBCD,
            RephPosition.AfterPost,
            RephMode.Implicit,
            BelowFormsMode.PreAndPost,
            "tml2",
            "taml"),

        Script.Telugu => new IndicConfig(
            0xC4D,
            RephPosition.AfterPost,
            RephMode.Explicit,
            BelowFormsMode.PostOnly,
            "tel2",
            "telu"),

        Script.Kannada => new IndicConfig(
            0xCCD,
            RephPosition.AfterPost,
            RephMode.Implicit,
            BelowFormsMode.PostOnly,
            "knd2",
            "knda"),

        Script.Malayalam => new IndicConfig(
            0xD4D,
            RephPosition.AfterMain,
            RephMode.LogRepha,
            BelowFormsMode.PreAndPost,
            "mlm2",
            "mlym"),
        _ => null,
    };

    /// <summary>Whether the script is one of the configured Indic scripts.</summary>
    private static bool IsIndic(Script script) => script is >= Script.Devanagari and <= Script.Malayalam;

    /// <summary>The Indic plan: the script's own (…2) GSUB script record is
    /// preferred over the old one, whose presence means the old spec applies.</summary>
    private static IndicPlan? BuildIndicPlan(FontProgram font, OpenTypeLayout? layout, Script script, out uint gsubTag)
    {
        // The Indic-script plans: the orderings of hb-ot-shaper-indic.cc, each
        // block's lookups gathered per syllable under its own feature mask.

        var config = IndicConfigOf(script)!;
        var newTag = FontProgram.Tag(config.NewTag);
        var oldTag = FontProgram.Tag(config.OldTag);
        // Set before any return, so the caller has a tag even when no Indic plan results. In that
        // case BuildIndicScriptPlan passes this new tag to BuildPlan.
        gsubTag = newTag;
        var oldSpec = false;

        // Chooses the script record. With GSUB, the new tag wins; the old tag alone switches on
        // old-specification reordering; a font with neither returns null, so BuildIndicScriptPlan
        // builds a generic plan instead. With no GSUB at all, the old specification is assumed.
        if (layout is { HasGsub: true })
        {
            if (layout.HasScript(false, newTag))
                gsubTag = newTag;
            else if (layout.HasScript(false, oldTag))
            {
                gsubTag = oldTag;
                oldSpec = true;
            }
            else
                return null;
        }
        else
            oldSpec = true;

        // Fourteen stages: rvrn alone, then locl with ccmp, then one stage per basic feature, then
        // the presentation features together with the common ones. rvrn is the only one not
        // applied per syllable.
        var stages = new StageLookup[14][];
        stages[0] = Stage(layout, gsubTag, [("rvrn", AllGlyphs, false, false)]);
        stages[1] = Stage(layout, gsubTag, [("locl", AllGlyphs, true, false), ("ccmp", AllGlyphs, true, false)]);

        for (var i = 0; i < IndicBasicFeatures.Length; i++)
            stages[FirstBasicStage + i] = Stage(layout, gsubTag, [(IndicBasicFeatures[i].tag, IndicBasicFeatures[i].mask, true, true)]);

        // Presentation features are per-syllable with manual joiners, and the common features are
        // neither. A lookup reached from both keeps both masks and both flags.
        stages[PresentationStage] = Stage(layout, gsubTag, [.. IndicPresentationFeatures.Select(f => (f.tag, f.mask, true, true)), .. IndicCommonFeatures.Select(f => (f.tag, f.mask, false, false))]);

        var tag = gsubTag;
        // A mask is non-zero only when the script record has the feature. InitialReordering and
        // FinalReordering test RphfMask and PrefMask against zero to skip probes the font cannot
        // satisfy. With no layout, every mask is zero.
        uint MaskIf(string feature, uint mask) => layout?.HasFeature(false, tag, FontProgram.Tag(feature)) == true ? mask : 0;
        // The hard-coded indices below (4 for rphf, 6 pref, 7 blwf, 10 pstf, 11 vatu) depend on
        // FirstBasicStage being 2 and on the order of IndicBasicFeatures.
        int[] Lookups(int stage) => stages[stage].Select(n => n.Lookup).ToArray();

        return new IndicPlan
        {
            Script = script,
            Config = config,
            OldSpec = oldSpec,
            ZeroContext = !oldSpec && script is not Script.Malayalam,
            ViramaGlyph = font.GlyphId(config.Virama),
            Stages = stages,
            RphfLookups = Lookups(4),
            PrefLookups = Lookups(6),
            BlwfLookups = Lookups(7),
            PstfLookups = Lookups(10),
            VatuLookups = Lookups(11),
            RphfMask = MaskIf("rphf", Rphf),
            PrefMask = MaskIf("pref", Pref),
            BlwfMask = MaskIf("blwf", Blwf),
            AbvfMask = MaskIf("abvf", Abvf),
            HalfMask = MaskIf("half", Half),
            PstfMask = MaskIf("pstf", Pstf),
            InitMask = MaskIf("init", IndicInit),
        };
    }

    /// <summary>The lookups of a run of features in one script tag, deduplicated
    /// and in lookup order, each carrying the features' union mask.</summary>
    private static StageLookup[] Stage(OpenTypeLayout? layout, uint tag, (string, uint mask, bool perSyllable, bool manualJoiners)[] features)
    {
        // With no layout a stage has no lookups, which leaves the Indic path to reorder syllables
        // without substituting anything.
        if (layout is null)
            return [];

        // Keyed by lookup index, so a lookup reached from several features appears once, with its
        // masks and flags merged.
        var masks = new Dictionary<int, (uint mask, bool perSyllable, bool manualJoiners)>();

        foreach (var (feature, mask, perSyllable, manualJoiners) in features)
        {
            foreach (var lookup in layout.FeatureLookups(false, tag, FontProgram.Tag(feature)))
            {
                // A new key starts from the default tuple (mask 0, both flags false), so the OR
                // below yields the first feature's values. The ref updates the entry without a
                // second dictionary lookup.
                ref var entry = ref CollectionsMarshal.GetValueRefOrAddDefault(masks, lookup, out _);
                entry = (entry.mask | mask, entry.perSyllable || perSyllable, entry.manualJoiners || manualJoiners);
            }
        }

        var stages = masks.Select(e => new StageLookup(e.Key, e.Value.mask, e.Value.perSyllable, e.Value.manualJoiners)).ToArray();
        // Within a stage, lookups run in ascending lookup index rather than in the order the
        // features are listed. That is why an ordering between features needs separate stages.
        Array.Sort(stages, static (a, b) => a.Lookup.CompareTo(b.Lookup));
        return stages;
    }

    /// <summary>
    /// Itemize, reorder, substitute, position: the Indic path, run per
    /// script-run by <see cref="Shape"/> (each between danda-style
    /// punctuation and with its own tag and categories).
    /// </summary>
    private static void ShapeIndic(FontProgram font, OpenTypeLayout? layout, GlyphRun run, Plan plan, string s, int start, int length, bool rtl, List<ShapedGlyph> output)
    {
        // The order of the steps below matters. Categories must be set before syllables are found.
        // Consonant positions are probed on the glyph ids that locl and ccmp produced. The final
        // reordering reads the glyphs' substitution flags after the basic stages have run.
        var indic = plan.Indic!;
        // decomposeFirst splits each Indic character listed in the table into its parts, where the
        // font has glyphs for them, before the generic decomposition is tried. The second part
        // gets length 0 on the same cluster.
        AddText(font, layout, run, s, start, length, rtl, decomposeFirst: true);

        // Reads the source string but inserts into the run, so it has to run while the run is
        // still in string order.
        SeparateVowelLookalikes(font, layout, run, s, start, length);

        // Sorts each run of marks by combining class. Arabic's modifier step does not apply to
        // Indic scripts.
        ReorderMarks(run, indic.Script);
        // Re-joins only the nukta pairs and Tamil AU listed in ComposeIndicPair, and only where
        // the font has the composed glyph. Other decompositions stay split.
        ComposeIndic(font, layout, run);

        SetIndicProperties(run);
        FindSyllables(run);

        // One pass serves every stage, so ligature ids and the operation budget carry over from
        // stage to stage and the budget bounds the whole run's work.
        var pass = new LookupPass(layout, run, rtl);

        pass.Apply(indic.Stages[0]);

        pass.Apply(indic.Stages[1]);

        // Runs only after stage 1, because the probes use the glyph ids that locl and ccmp
        // produced.
        UpdateConsonantPositions(indic, layout, run);

        // Needs syllable types, so it follows FindSyllables. The inserted circles are categorised
        // DottedCircle, so InitialReordering can take them as a base.
        InsertDottedCircles(font, layout, run);

        // Sets the rphf, half, below, above, post and pref masks that the basic stages filter on,
        // so it must come before them.
        ForEachSyllable(run, (glyphs, from, to) => InitialReordering(indic, layout, glyphs, from, to));

        // The basic-form features, stage by stage, then the final reordering
        // and the presentation features.
        for (var i = FirstBasicStage; i < PresentationStage; i++)
            pass.Apply(indic.Stages[i]);

        // Moves pre-base matras, the reph and the pre-base form once the basic forms have ligated,
        // then marks 'init'. Stage 13 needs those masks and positions.
        ForEachSyllable(run, (glyphs, from, to) => FinalReordering(indic, glyphs, from, to));

        pass.Apply(indic.Stages[PresentationStage]);

        // Advances come from the final glyph ids, so they are set only after the last substitution
        // stage.
        SetAdvances(font, run);
        pass.Apply(plan.Gpos, gpos: true, manualJoinerLookups: plan.MarkLookups);

        // The legacy kerning table is used only when the GPOS record has no 'kern' feature.
        if (!plan.HasGposKern && font.Kerning is { } kerning)
            ApplyKerning(kerning, run);

        OpenTypeLayout.PropagateAttachments(run, rtl);

        // Joiners and other default-ignorable characters stay in the run until here so lookups can
        // see them. They are removed only after positioning.
        RemoveIgnorables(run);
        WriteOutput(font, run, output);
    }

    /// <summary>HarfBuzz's vowel-lookalike separation: where an independent
    /// vowel and the sign after it read as another vowel (or Devanagari RA,
    /// virama, I), a zero-length dotted circle goes between them, so the
    /// pair is shown broken.</summary>
    private static void SeparateVowelLookalikes(FontProgram font, OpenTypeLayout? layout, GlyphRun run, string s, int start, int length)
    {
        // Walks the code points of the source slice, pairing each with the next one. j moves
        // through the run only forward, which works because the positions rise and the run is
        // still in source order.
        var end = start + length;
        var circle = 0;
        var j = 0;

        for (var i = start; i < end;)
        {
            var (cp, step) = CodePointAt(s, i, end);
            var position = i + step;

            // The last code point has no successor to pair with.
            if (position >= end)
                break;

            var (next, nextStep) = CodePointAt(s, position, end);

            if (cp == 0x930 && next == 0x94D && position + nextStep < end && s[position + nextStep] == 0x907)
                // RA, virama, I: the circle goes before the I.
                position += nextStep;
            else if (!LooksLikeAnotherVowel(cp, next))
            {
                i = position;
                continue;
            }

            // The circle glyph is looked up once, on the first match. A font without a
            // dotted-circle glyph gets no separation at all.
            if (circle == 0 && (circle = font.GlyphId(0x25CC)) == 0)
                return;

            // Skips glyphs of other clusters and the zero-length second parts of decompositions,
            // so the circle lands before the first glyph of the character at position.
            while (j < run.Count && (run[j].Cluster != position || run[j].Length <= 0))
                j++;

            // No glyph starts at that position, and later ones cannot be found past it either, so
            // the scan stops.
            if (j == run.Count)
                return;

            // Length 0 on the sign's cluster keeps the circle from claiming text of its own.
            // Without glyph classes, Props is the non-mark value AddCharacter gives a base.
            run.Insert(j, new GlyphInfo
            {
                Gid = circle,
                CodePoint = 0x25CC,
                Cluster = position,
                Length = 0,
                Mask = Global,

                Props = layout is { HasGlyphClasses: true }
                    ? layout.GlyphProps(circle)
                    : 2,
            });

            // Resumes after the character the circle was placed before, so one pair yields one
            // circle. Example: a vowel at 10 and a sign at 11 make the next i 12.
            i = position + CodePointAt(s, position, end).step;
        }
    }

    /// <summary>Whether the vowel, with the sign after it, reads as another
    /// vowel (HarfBuzz's lookalike lists), so a break must go in.</summary>
    private static bool LooksLikeAnotherVowel(int vowel, int sign) => vowel switch
    {
        0x905 => sign is 0x93A or 0x93B or 0x93E or 0x945 or 0x946 or 0x949 or 0x94A or 0x94B or 0x94C or 0x94F or 0x956 or 0x957,
        0x906 => sign is 0x93A or >= 0x945 and <= 0x948,
        0x909 => sign is 0x941,
        0x90F => sign is >= 0x945 and <= 0x947,
        0x985 => sign is 0x9BE,
        0x98B => sign is 0x9C3,
        0x98C => sign is 0x9E2,
        0xA05 => sign is 0xA3E or 0xA48 or 0xA4C,
        0xA72 => sign is 0xA3F or 0xA40 or 0xA47,
        0xA73 => sign is 0xA41 or 0xA42 or 0xA4B,
        0xA85 => sign is 0xABE or 0xAC5 or 0xAC7 or 0xAC8 or 0xAC9 or 0xACB or 0xACC,
        0xAC5 => sign is 0xABE,
        0xB05 => sign is 0xB3E,
        0xB0F or 0xB13 => sign is 0xB57,
        0xB85 => sign is 0xBC2,
        0xC12 => sign is 0xC4C or 0xC55,
        0xC3F or 0xC46 or 0xC4A => sign is 0xC55,
        0xC89 or 0xC8B => sign is 0xCBE,
        0xC92 => sign is 0xCCC,
        0xD07 or 0xD09 => sign is 0xD57,
        0xD0E => sign is 0xD46,
        0xD12 => sign is 0xD3E or 0xD57,
        _ => false,
    };

    /// <summary>Each syllable of the run in turn, for the per-syllable stages:
    /// a span of one syllable's glyphs, read and reordered in place.</summary>
    private static void ForEachSyllable(GlyphRun run, SyllableAction action)
    {
        // A syllable is a maximal stretch of glyphs with equal Syllable bytes. FindSyllables gives
        // neighbouring syllables different serials, so two adjacent syllables are never merged.
        // The span is fixed for the whole walk, so an action may reorder glyphs between start and
        // end but cannot insert or remove any.
        var glyphs = run.AsSpan();

        for (var i = 0; i < glyphs.Length;)
        {
            var end = i + 1;

            while (end < glyphs.Length && glyphs[end].Syllable == glyphs[i].Syllable)
                end++;

            action(glyphs, i, end);
            i = end;
        }
    }

    /// <summary>
    /// The whole run's span is passed along with the bounds, so an action can read glyphs outside
    /// its syllable, as FinalReordering does with the glyph before start.
    /// </summary>
    private delegate void SyllableAction(Span<GlyphInfo> glyphs, int start, int end);

    /// <summary>The Indic compositions the decomposition undoes: consonants
    /// with nukta, and Tamil AU.</summary>
    private static int ComposeIndicPair(int first, int second) => (first, second) switch
    {
        (0x928, 0x93C) => 0x929,
        (0x930, 0x93C) => 0x931,
        (0x933, 0x93C) => 0x934,
        (0x9AF, 0x9BC) => 0x9DF,
        (0xB92, 0xBD7) => 0xB94,
        _ => 0,
    };

    /// <summary>The Indic decomposition of one character, from the table;
    /// the characters HarfBuzz keeps whole are not decomposed.</summary>
    private static bool DecomposeIndic(int cp, out int first, out int second)
    {
        // Both outputs are zeroed on every path, so a false return leaves no stale values.
        first = second = 0;

        // The four listed characters are kept whole even if the table lists them. Anything outside
        // the range 0x900 to 0xD7F is rejected before the table is read.
        if (cp is 0x931 or 0x9DC or 0x9DD or 0xB94 || cp is < IndicFirst or > IndicLast)
            return false;

        // The table is a flat run of triples (code point, first part, second part), searched
        // linearly.
        ReadOnlySpan<int> table = IndicTables.Decompositions;

        for (var i = 0; i < table.Length; i += 3)
        {
            if (table[i] == cp)
            {
                first = table[i + 1];
                second = table[i + 2];
                return true;
            }
        }

        return false;
    }

    /// <summary>A base and the Indic mark after it, composed where the font
    /// has the composed glyph.</summary>
    private static void ComposeIndic(FontProgram font, OpenTypeLayout? layout, GlyphRun run)
    {
        // i + 1 < run.Count is checked again on each pass because a merge shortens the run. After
        // a merge i still advances, so each base composes with at most one mark here.
        for (var i = 0; i + 1 < run.Count; i++)
        {
            var glyph = run[i];

            // Only a base, meaning class 0 and not a Unicode mark, can start a pair.
            if (UnicodeTables.CombiningClass(glyph.CodePoint) != 0 || IsUnicodeMark(glyph.CodePoint))
                continue;

            var mark = run[i + 1];

            if (!IsUnicodeMark(mark.CodePoint))
                continue;

            var composed = ComposeIndicPair(glyph.CodePoint, mark.CodePoint);

            if (composed == 0)
                continue;

            var gid = font.GlyphId(composed);

            if (gid == 0)
                continue;

            glyph.CodePoint = composed;
            glyph.Gid = gid;
            glyph.Props = layout is { HasGlyphClasses: true } ? layout.GlyphProps(gid) : 2;
            // The cluster span grows to cover the mark. Example: a base at cluster 10 with length
            // 1 and a mark at 11 with length 1 give length 2; a decomposed second part at 10 with
            // length 0 leaves it at 1.
            glyph.Length = Math.Max(glyph.Cluster + glyph.Length, mark.Cluster + mark.Length) - glyph.Cluster;
            run[i] = glyph;
            run.RemoveAt(i + 1);
        }
    }

    /// <summary>
    /// Tests the general category: nonspacing, spacing combining or enclosing mark.
    /// </summary>
    private static bool IsUnicodeMark(int cp) =>
        CharUnicodeInfo.GetUnicodeCategory(cp) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>Whether the glyph, not ligated, is in one of the categories.</summary>
    private static bool IsOneOf(in GlyphInfo g, ulong categories) => (g.Substitutions & 2) == 0 && (Flag(g.IndicCategory) & categories) != 0;

    /// <summary>
    /// Vowels, placeholders and dotted circles count as consonants here, so each can be a
    /// syllable's base. A glyph with the ligated flag never counts.
    /// </summary>
    private static bool IsConsonant(in GlyphInfo g) => IsOneOf(g, ConsonantCategories);

    private static bool IsJoiner(in GlyphInfo g) => IsOneOf(g, JoinerCategories);

    private static bool IsHalant(in GlyphInfo g) => IsOneOf(g, Flag(IndicCat.H));

    /// <summary>
    /// True when the flag with value 2 is set and the one with value 4 is clear. FinalReordering
    /// uses this to tell a reph or pre-base form the font ligated from one it left alone.
    /// </summary>
    private static bool LigatedAndDidntMultiply(in GlyphInfo g) => (g.Substitutions & 6) == 2;

    /// <summary>The consonants' cluster positions, probed once per glyph
    /// against the below-base and post-base forms.</summary>
    private static void UpdateConsonantPositions(IndicPlan plan, OpenTypeLayout? layout, GlyphRun run)
    {
        // Without a virama glyph or a layout there is nothing to probe, and positions stay as the
        // character table set them.
        if (plan.ViramaGlyph == 0 || layout is null)
            return;

        var glyphs = run.AsSpan();

        for (var i = 0; i < glyphs.Length; i++)
        {
            // Only glyphs the table puts at BaseC are probed. Results are cached per glyph id in
            // the plan, and the static lambda takes a state tuple, so no closure is allocated for
            // each glyph.
            if (glyphs[i].IndicPosition == IndicPos.BaseC)
                glyphs[i].IndicPosition = plan.ConsonantPositions.GetOrAdd(glyphs[i].Gid, static (consonant, state) => ConsonantPosition(state.Item1, state.Item2, consonant), (plan, layout));
        }
    }

    private static byte ConsonantPosition(IndicPlan plan, OpenTypeLayout layout, int consonant)
    {
        // One three-glyph array serves both probes: virama then consonant, and consonant then
        // virama, taken as the two slices below.
        int[] glyphs = [plan.ViramaGlyph, consonant, plan.ViramaGlyph];

        bool Either(int[] lookups) =>
            layout.WouldSubstitute(lookups, glyphs.AsSpan(0, 2), plan.ZeroContext) || layout.WouldSubstitute(lookups, glyphs.AsSpan(1), plan.ZeroContext);

        // Below forms are tested first, so a consonant the font gives both a below and a post form
        // becomes BelowC. A consonant with neither stays BaseC.
        if (Either(plan.BlwfLookups) || Either(plan.VatuLookups))
            return IndicPos.BelowC;

        if (Either(plan.PstfLookups) || Either(plan.PrefLookups))
            return IndicPos.PostC;

        return IndicPos.BaseC;
    }

    /// <summary>HarfBuzz's initial reordering of one syllable: find the base
    /// and the reph, order the glyphs by position, and set the feature masks.</summary>
    private static void InitialReordering(IndicPlan plan, OpenTypeLayout? layout, Span<GlyphInfo> info, int start, int end)
    {
        // The low four bits hold the syllable type; the high four hold the serial.
        var syllableType = info[start].Syllable & 15;

        if (syllableType is SyllableType.Symbol or SyllableType.NonIndic)
            return;

        var script = plan.Script;

        // Kannada: Ra, halant, ZWJ is taken as Ra, ZWJ, halant.
        if (script == Script.Kannada && start + 3 <= end && IsOneOf(info[start], Flag(IndicCat.Ra)) && IsOneOf(info[start + 1], Flag(IndicCat.H)) && IsOneOf(info[start + 2], Flag(IndicCat.ZWJ)))
            (info[start + 1], info[start + 2]) = (info[start + 2], info[start + 1]);

        // baseIndex equal to end means no base has been found yet. limit is the lowest index the
        // base search may reach, and it is raised past a reph.
        var baseIndex = end;
        var hasReph = false;
        var limit = start;

        // Needs at least three glyphs. For an implicit reph, the first two glyphs must form an
        // rphf substitution and the third must not be a joiner. For an explicit reph, the third
        // must be a ZWJ, and either the pair or all three must substitute.
        if (plan.RphfMask != 0 && start + 3 <= end
            && (plan.Config.RephMode == RephMode.Implicit && !IsJoiner(info[start + 2]) || plan.Config.RephMode == RephMode.Explicit && info[start + 2].IndicCategory == IndicCat.ZWJ))
        {
            ReadOnlySpan<int> rephGlyphs = [info[start].Gid, info[start + 1].Gid, info[start + 2].Gid];

            if (layout is not null
                && (layout.WouldSubstitute(plan.RphfLookups, rephGlyphs[..2], plan.ZeroContext)
                    || plan.Config.RephMode == RephMode.Explicit && layout.WouldSubstitute(plan.RphfLookups, rephGlyphs, plan.ZeroContext)))
            {
                // Skips the Ra and the halant, then any joiners, so the base search never picks
                // the Ra that becomes the reph.
                limit += 2;

                while (limit < end && IsJoiner(info[limit]))
                    limit++;

                baseIndex = start;
                hasReph = true;
            }
        }
        else if (plan.Config.RephMode == RephMode.LogRepha && info[start].IndicCategory == IndicCat.Repha)
        {
            limit++;

            while (limit < end && IsJoiner(info[limit]))
                limit++;

            baseIndex = start;
            hasReph = true;
        }

        // The base: the last consonant not in a below-base or post-base form.
        var i = end;
        // Walks back from the end. The first consonant that is neither below-base nor post-base
        // becomes the base; a post-base one also qualifies once a below-base one has been passed.
        // Skipped consonants still set baseIndex, so the earliest one scanned is the base when
        // none qualifies. Example: KA, halant, RA with RA below-base: RA sets seenBelow and
        // baseIndex 2, then KA at 0 becomes the base. A ZWJ after a halant stops the search.
        var seenBelow = false;

        do
        {
            i--;

            if (IsConsonant(info[i]))
            {
                if (info[i].IndicPosition != IndicPos.BelowC && (info[i].IndicPosition != IndicPos.PostC || seenBelow))
                {
                    baseIndex = i;
                    break;
                }

                if (info[i].IndicPosition == IndicPos.BelowC)
                    seenBelow = true;

                baseIndex = i;
            }
            else if (start < i && info[i].IndicCategory == IndicCat.ZWJ && info[i - 1].IndicCategory == IndicCat.H)
                break;
        } while (i > limit);

        // A reph whose Ra is also the only base candidate, with no joiners after it, is dropped,
        // and the Ra becomes the base.
        if (hasReph && baseIndex == start && limit - baseIndex <= 2)
            hasReph = false;

        // Glyphs before the base are capped at PreC. PreM (2) and RaToBecomeReph (1) are lower, so
        // they are kept.
        for (i = start; i < baseIndex; i++)
            info[i].IndicPosition = Math.Min(IndicPos.PreC, info[i].IndicPosition);

        // If no consonant was found, baseIndex is end and no glyph is marked as the base.
        if (baseIndex < end)
            info[baseIndex].IndicPosition = IndicPos.BaseC;

        // Position 1 sorts the Ra that becomes the reph ahead of everything else in the syllable.
        if (hasReph)
            info[start].IndicPosition = IndicPos.RaToBecomeReph;

        // The old spec: the first halant after the base goes after the last
        // consonant.
        if (plan.OldSpec)
        {
            // Under the old specification, the first halant after the base moves past the last
            // consonant; in Kannada the search also stops at another halant. Example: KA (the
            // base), halant, SSA becomes KA, SSA, halant. Only the first halant found is handled.
            var disallowDoubleHalants = script == Script.Kannada;

            for (i = baseIndex + 1; i < end; i++)
            {
                if (info[i].IndicCategory != IndicCat.H)
                    continue;

                var j = end - 1;

                for (; j > i; j--)
                {
                    if (IsConsonant(info[j]) || disallowDoubleHalants && info[j].IndicCategory == IndicCat.H)
                        break;
                }

                // j ends at i when no consonant follows. In that case, or when j stopped on a
                // halant, nothing moves.
                if (info[j].IndicCategory != IndicCat.H && j > i)
                {
                    var halant = info[i];
                    info.Slice(i + 1, j - i).CopyTo(info.Slice(i));
                    info[j] = halant;
                }

                break;
            }
        }

        // Attached glyphs take the position of what they attach to.
        byte lastPosition = IndicPos.Start;
        // Joiners, nuktas, RS, CM and halants take the position of the last unattached glyph
        // before them. Glyphs at Smvd do not update that position.
        var attached = JoinerCategories | Flag(IndicCat.N) | Flag(IndicCat.RS) | Flag(IndicCat.CM) | Flag(IndicCat.H);

        for (i = start; i < end; i++)
        {
            if ((Flag(info[i].IndicCategory) & attached) != 0)
            {
                info[i].IndicPosition = lastPosition;

                // A halant that got a pre-base matra's position takes instead the position of the
                // glyph before the run of PreM glyphs, so it does not travel with the matra.
                if (info[i].IndicCategory == IndicCat.H && info[i].IndicPosition == IndicPos.PreM)
                {
                    for (var j = i; j > start; j--)
                    {
                        if (info[j - 1].IndicPosition != IndicPos.PreM)
                        {
                            info[i].IndicPosition = info[j - 1].IndicPosition;
                            break;
                        }
                    }
                }
            }
            else if (info[i].IndicPosition != IndicPos.Smvd)
            {
                // A syllable modifier right before a post-base matra of the MPst category moves
                // with that matra.
                if (info[i].IndicCategory == IndicCat.MPst && i > start && info[i - 1].IndicCategory == IndicCat.SM)
                    info[i - 1].IndicPosition = info[i].IndicPosition;

                lastPosition = info[i].IndicPosition;
            }
        }

        // Glyphs after the base move with the next consonant.
        var last = baseIndex;

        // After the base, glyphs between two consonants take the later consonant's position, so
        // sorting moves them with it. A matra restarts the stretch, and glyphs at Smvd or End keep
        // their own positions.
        for (i = baseIndex + 1; i < end; i++)
        {
            if (IsConsonant(info[i]))
            {
                for (var j = last + 1; j < i; j++)
                {
                    if (info[j].IndicPosition < IndicPos.Smvd)
                        info[j].IndicPosition = info[i].IndicPosition;
                }

                last = i;
            }
            else if ((Flag(info[i].IndicCategory) & MatraCategories) != 0)
                last = i;
        }

        // The sort is stable, so glyphs with equal positions keep their logical order.
        SortByPosition(info, start, end);

        // After sorting, the base is found again, along with the span of pre-base matras before
        // it.
        var firstPreMatra = end;
        var lastPreMatra = end;
        baseIndex = end;

        for (i = start; i < end; i++)
        {
            if (info[i].IndicPosition == IndicPos.BaseC)
            {
                baseIndex = i;
                break;
            }

            if (info[i].IndicPosition == IndicPos.PreM)
            {
                if (firstPreMatra == end)
                    firstPreMatra = i;

                lastPreMatra = i;
            }
        }

        // Several pre-base matras keep their logical order, each with the
        // glyphs attached to it.
        if (firstPreMatra < lastPreMatra)
        {
            // Reverses the span, then reverses back each matra together with the glyphs now before
            // it. Example: M1, N, M2 becomes M2, N, M1, and then M2, M1, N.
            info.Slice(firstPreMatra, lastPreMatra + 1 - firstPreMatra).Reverse();
            var matraStart = firstPreMatra;

            for (var j = matraStart; j <= lastPreMatra; j++)
            {
                if ((Flag(info[j].IndicCategory) & MatraCategories) != 0)
                {
                    info.Slice(matraStart, j + 1 - matraStart).Reverse();
                    matraStart = j + 1;
                }
            }
        }

        // Marks the Ra that becomes the reph for 'rphf'. After sorting, such a Ra is at start.
        for (i = start; i < end && info[i].IndicPosition == IndicPos.RaToBecomeReph; i++)
            info[i].Mask |= plan.RphfMask;

        // Half forms apply before the base, plus below forms under the new specification with
        // PreAndPost. Below, above and post forms apply after the base. The base itself gets none
        // of these masks, and a mask left zero by a missing feature adds nothing.
        var preBaseMask = plan.HalfMask;

        if (!plan.OldSpec && plan.Config.BelowForms == BelowFormsMode.PreAndPost)
            preBaseMask |= plan.BlwfMask;

        for (i = start; i < baseIndex; i++)
            info[i].Mask |= preBaseMask;

        var postBaseMask = plan.BlwfMask | plan.AbvfMask | plan.PstfMask;

        for (i = baseIndex + 1; i < end; i++)
            info[i].Mask |= postBaseMask;

        // Old-spec Devanagari: a pre-base Ra and halant take the below form.
        if (plan.OldSpec && script == Script.Devanagari)
        {
            // Old-specification Devanagari: each Ra-halant pair before the base that is not
            // followed by a ZWJ gets the below-form mask.
            for (i = start; i + 1 < baseIndex; i++)
            {
                if (info[i].IndicCategory == IndicCat.Ra && info[i + 1].IndicCategory == IndicCat.H
                    && (i + 2 == baseIndex || info[i + 2].IndicCategory != IndicCat.ZWJ))
                {
                    info[i].Mask |= plan.BlwfMask;
                    info[i + 1].Mask |= plan.BlwfMask;
                }
            }
        }

        // Needs at least two glyphs after the base. The first adjacent pair the pref lookups would
        // substitute gets the mask, and the search stops there.
        if (plan.PrefMask != 0 && layout is not null && baseIndex + 2 < end)
        {
            for (i = baseIndex + 1; i + 1 < end; i++)
            {
                ReadOnlySpan<int> pair = [info[i].Gid, info[i + 1].Gid];

                if (layout.WouldSubstitute(plan.PrefLookups, pair, plan.ZeroContext))
                {
                    info[i].Mask |= plan.PrefMask;
                    info[i + 1].Mask |= plan.PrefMask;
                    break;
                }
            }
        }

        // A ZWNJ keeps the glyphs before it, back to a consonant, from half forms.
        for (i = start + 1; i < end; i++)
        {
            // Each joiner walks back to the nearest consonant. For a ZWNJ, every glyph passed, the
            // consonant included, loses the half mask. Example: KA, halant, ZWNJ, SSA: the halant
            // and KA lose it, so KA takes no half form. A ZWJ walks back without changing
            // anything.
            if (!IsJoiner(info[i]))
                continue;

            var nonJoiner = info[i].IndicCategory == IndicCat.ZWNJ;
            var j = i;

            do
            {
                j--;

                if (nonJoiner)
                    info[j].Mask &= ~plan.HalfMask;
            } while (j > start && !IsConsonant(info[j]));
        }
    }

    /// <summary>A stable insertion sort of one syllable by position.</summary>
    private static void SortByPosition(Span<GlyphInfo> info, int start, int end)
    {
        // The strict comparison keeps equal positions in input order. A syllable spans at most 62
        // glyphs from FindSyllables plus one dotted circle, so the quadratic cost stays small.
        for (var i = start + 1; i < end; i++)
        {
            var item = info[i];
            var j = i - 1;

            while (j >= start && info[j].IndicPosition > item.IndicPosition)
            {
                info[j + 1] = info[j];
                j--;
            }

            info[j + 1] = item;
        }
    }

    /// <summary>HarfBuzz's final reordering of one syllable after the basic
    /// forms: pre-base matras, the reph and the pre-base reordering consonant
    /// move to their places, and a word-initial matra takes 'init'.</summary>
    private static void FinalReordering(IndicPlan plan, Span<GlyphInfo> info, int start, int end)
    {
        var script = plan.Script;

        // A virama the font multiplied out of a ligature is a halant again.
        if (plan.ViramaGlyph != 0)
        {
            // A virama carrying both the ligated and the multiplied flag came out of a multiple
            // substitution. It becomes a halant again, and the mask 0xF9 clears those two flags so
            // IsOneOf treats it as unligated.
            for (var i = start; i < end; i++)
            {
                if (info[i].Gid == plan.ViramaGlyph && (info[i].Substitutions & 6) == 6)
                {
                    info[i].IndicCategory = IndicCat.H;
                    info[i].Substitutions &= 0xF9;
                }
            }
        }

        // FinalBase clears tryPref when it moves the base onto the pre-base form, and the pref
        // move below is then skipped.
        var tryPref = plan.PrefMask != 0;
        var baseIndex = FinalBase(plan, info, start, end, ref tryPref);

        // Pre-base matras move after the last pre-base halant.
        if (start + 1 < end && start < baseIndex)
        {
            // Starts just before the base, or two before the end when there is no base, and walks
            // back to a matra or halant. Unless it finds a halant that is not itself at PreM,
            // newPosition falls to start and nothing moves. A halant followed by a ZWJ resumes the
            // search further back. Malayalam and Tamil skip the walk.
            var newPosition = baseIndex == end ? baseIndex - 2 : baseIndex - 1;

            if (script is not (Script.Malayalam or Script.Tamil))
            {
                while (true)
                {
                    while (newPosition > start && !IsOneOf(info[newPosition], MatraCategories | Flag(IndicCat.H)))
                        newPosition--;

                    if (!IsHalant(info[newPosition]) || info[newPosition].IndicPosition == IndicPos.PreM)
                    {
                        newPosition = start;
                        break;
                    }

                    // A halant before ZWJ keeps the matra before it: search on.
                    if (newPosition + 1 < end && info[newPosition + 1].IndicCategory == IndicCat.ZWJ && newPosition > start)
                        newPosition--;
                    else
                        break;
                }
            }

            // Each PreM glyph before newPosition moves there, and newPosition steps back, so the
            // matras keep their order. Example: M, KA, halant, SSA with SSA as the base:
            // newPosition is 2, the halant, and the result is KA, halant, M, SSA. The base index
            // shifts when a matra crosses it.
            if (start < newPosition && info[newPosition].IndicPosition != IndicPos.PreM)
            {
                for (var i = newPosition; i > start; i--)
                {
                    if (info[i - 1].IndicPosition != IndicPos.PreM)
                        continue;

                    var oldPosition = i - 1;

                    if (oldPosition < baseIndex && baseIndex <= newPosition)
                        baseIndex--;

                    var matra = info[oldPosition];
                    info.Slice(oldPosition + 1, newPosition - oldPosition).CopyTo(info.Slice(oldPosition));
                    info[newPosition] = matra;
                    newPosition--;
                }
            }
        }

        // A reph moves when it is a Ra the font ligated into a reph, or a repha character the font
        // left unligated. The XOR excludes a ligated repha and an unligated Ra.
        if (start + 1 < end && info[start].IndicPosition == IndicPos.RaToBecomeReph
            && (info[start].IndicCategory == IndicCat.Repha ^ LigatedAndDidntMultiply(info[start])))
        {
            var target = RephTarget(plan, info, start, end, baseIndex);
            var reph = info[start];
            // Shifts the glyphs up to the target left by one and puts the reph at the target.
            // Example: REPH, KA, halant, SSA with the base at 3: AfterExplicitHalant gives 2, so
            // the result is KA, halant, REPH, SSA, and the base stays at 3.
            info.Slice(start + 1, target - start).CopyTo(info.Slice(start));
            info[target] = reph;

            if (start < baseIndex && baseIndex <= target)
                baseIndex--;
        }

        // A pre-base reordering consonant the font ligated goes before the base.
        if (tryPref && baseIndex + 1 < end)
        {
            // Only the first glyph with the pref mask after the base is considered, and it moves
            // only if the font ligated it. It goes just after the nearest matra or halant before
            // the base, or straight before the base for Malayalam and Tamil. It also steps past a
            // joiner that follows a halant there.
            for (var i = baseIndex + 1; i < end; i++)
            {
                if ((info[i].Mask & plan.PrefMask) == 0)
                    continue;

                if (!LigatedAndDidntMultiply(info[i]))
                    break;

                var newPosition = baseIndex;

                if (script is not (Script.Malayalam or Script.Tamil))
                {
                    while (newPosition > start && !IsOneOf(info[newPosition - 1], MatraCategories | Flag(IndicCat.H)))
                        newPosition--;
                }

                if (newPosition > start && IsHalant(info[newPosition - 1]) && newPosition < end && IsJoiner(info[newPosition]))
                    newPosition++;

                var oldPosition = i;
                var pref = info[oldPosition];
                // Shifts the glyphs from newPosition onward right by one and puts the pre-base
                // form at newPosition.
                info.Slice(newPosition, oldPosition - newPosition).CopyTo(info.Slice(newPosition + 1));
                info[newPosition] = pref;
                break;
            }
        }

        // Only a syllable that starts with a pre-base matra takes 'init', and only at the start of
        // the run or after a character that does not continue a word. info is the whole run here,
        // so start - 1 is the previous syllable's last glyph.
        if (info[start].IndicPosition == IndicPos.PreM && (start == 0 || !ContinuesWord(info[start - 1].CodePoint)))
            info[start].Mask |= plan.InitMask;
    }

    /// <summary>Whether a character before a syllable keeps it inside a word:
    /// a letter, a mark, a format or private-use character, or an unassigned one.</summary>
    private static bool ContinuesWord(int cp) =>
        CharUnicodeInfo.GetUnicodeCategory(cp) is <= UnicodeCategory.EnclosingMark
            or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse
            or UnicodeCategory.OtherNotAssigned;

    /// <summary>The syllable's base after the basic forms.</summary>
    private static int FinalBase(IndicPlan plan, Span<GlyphInfo> info, int start, int end, ref bool tryPref)
    {
        // The base is the first glyph at BaseC or later. The loop body runs at most once, since
        // every path through it ends in a break.
        var baseIndex = start;

        for (; baseIndex < end; baseIndex++)
        {
            if (info[baseIndex].IndicPosition < IndicPos.BaseC)
                continue;

            // Only the first pref-masked glyph after the base is considered. The base moves onto
            // it, past any halants, and tryPref is cleared. This does not happen if the glyph
            // carries the flag with value 1 and also counts as LigatedAndDidntMultiply.
            if (tryPref && baseIndex + 1 < end)
            {
                for (var i = baseIndex + 1; i < end; i++)
                {
                    if ((info[i].Mask & plan.PrefMask) == 0)
                        continue;

                    if (!((info[i].Substitutions & 1) != 0 && LigatedAndDidntMultiply(info[i])))
                    {
                        baseIndex = i;

                        while (baseIndex < end && IsHalant(info[baseIndex]))
                            baseIndex++;

                        if (baseIndex < end)
                            info[baseIndex].IndicPosition = IndicPos.BaseC;

                        tryPref = false;
                    }

                    break;
                }

                // The pre-base form was followed only by halants, so no base remains.
                if (baseIndex == end)
                    break;
            }

            // Malayalam: a below-base consonant after a halant is the base.
            if (plan.Script == Script.Malayalam)
            {
                // Each halant after the base that is followed by a below-base consonant moves the
                // base to that consonant, so the base ends on the last such consonant. Joiners on
                // either side of the halant are skipped.
                for (var i = baseIndex + 1; i < end; i++)
                {
                    while (i < end && IsJoiner(info[i]))
                        i++;

                    if (i == end || !IsHalant(info[i]))
                        break;

                    i++;

                    while (i < end && IsJoiner(info[i]))
                        i++;

                    if (i < end && IsConsonant(info[i]) && info[i].IndicPosition == IndicPos.BelowC)
                    {
                        baseIndex = i;
                        info[baseIndex].IndicPosition = IndicPos.BaseC;
                    }
                }
            }

            // A base that ended up on a glyph past BaseC steps back one place.
            if (start < baseIndex && info[baseIndex].IndicPosition > IndicPos.BaseC)
                baseIndex--;

            break;
        }

        // With no base found, a trailing ZWJ becomes the base.
        if (baseIndex == end && start < baseIndex && IsOneOf(info[baseIndex - 1], Flag(IndicCat.ZWJ)))
            baseIndex--;

        // A base sitting on a nukta or halant steps back to the glyph it belongs to.
        if (baseIndex < end)
        {
            while (start < baseIndex && IsOneOf(info[baseIndex], Flag(IndicCat.N) | Flag(IndicCat.H)))
                baseIndex--;
        }

        return baseIndex;
    }

    /// <summary>Where the reph goes, by the script's reph position.</summary>
    private static int RephTarget(IndicPlan plan, Span<GlyphInfo> info, int start, int end, int baseIndex)
    {
        var rephPosition = plan.Config.RephPosition;
        int target;

        // Every reph position except AfterPost first tries the spot after the first halant before
        // the base, or after a joiner that follows that halant.
        if (rephPosition != RephPosition.AfterPost)
        {
            var afterHalant = AfterExplicitHalant(info, start, baseIndex);

            if (afterHalant >= 0)
                return afterHalant;

            // Moves forward from the base over glyphs at AfterMain or earlier, so the reph lands
            // after the glyphs that belong to the main consonant.
            if (rephPosition == RephPosition.AfterMain)
            {
                target = baseIndex;

                while (target + 1 < end && info[target + 1].IndicPosition <= IndicPos.AfterMain)
                    target++;

                if (target < end)
                    return target;
            }

            // Moves forward from the base until the next glyph is post-base, after-post or Smvd.
            if (rephPosition == RephPosition.AfterSub)
            {
                target = baseIndex;
                var stop = Flag(IndicPos.PostC) | Flag(IndicPos.AfterPost) | Flag(IndicPos.Smvd);

                while (target + 1 < end && (Flag(info[target + 1].IndicPosition) & stop) == 0)
                    target++;

                if (target < end)
                    return target;
            }
        }

        // BeforeSub, BeforePost and AfterPost end here. The target is the last glyph before any
        // trailing Smvd glyphs; if that glyph is a halant, it is pulled back one place for each
        // matra after the base.
        var explicitHalant = AfterExplicitHalant(info, start, baseIndex);

        if (explicitHalant >= 0)
            return explicitHalant;

        target = end - 1;

        while (target > start && info[target].IndicPosition == IndicPos.Smvd)
            target--;

        if (IsHalant(info[target]))
        {
            for (var i = baseIndex + 1; i < target; i++)
            {
                if ((Flag(info[i].IndicCategory) & MatraCategories) != 0)
                    target--;
            }
        }

        return target;
    }

    /// <summary>The index after the first halant before the base (and a
    /// joiner after it), or -1.</summary>
    private static int AfterExplicitHalant(Span<GlyphInfo> info, int start, int baseIndex)
    {
        // Searches strictly between start and the base, since start holds the reph itself.
        var i = start + 1;

        while (i < baseIndex && !IsHalant(info[i]))
            i++;

        if (i >= baseIndex || !IsHalant(info[i]))
            return -1;

        if (i + 1 < baseIndex && IsJoiner(info[i + 1]))
            i++;

        return i;
    }

    /// <summary>
    /// The value must be below 64 for the shift to stay inside a ulong; both categories and
    /// positions go through it.
    /// </summary>
    private static ulong Flag(int value) => 1UL << value;

    private static void SetIndicProperties(GlyphRun run)
    {
        var glyphs = run.AsSpan();

        for (var i = 0; i < glyphs.Length; i++)
        {
            // The low byte is the category and the next byte the position.
            var properties = IndicTables.Get(glyphs[i].CodePoint);
            glyphs[i].IndicCategory = (byte)properties;
            glyphs[i].IndicPosition = (byte)(properties >> 8);
        }
    }

    /// <summary>Splits the run into syllables, each the longest match of the
    /// syllable machine, numbered in the high bits beside its type.</summary>
    private static void FindSyllables(GlyphRun run)
    {
        var glyphs = run.AsSpan();
        // One 64-bit set per category: bit j of masks[c] says that glyph i + j has category c. The
        // sets are rebuilt for each window of up to MaxSyllableLength glyphs.
        Span<ulong> masks = stackalloc ulong[64];
        var serial = 1;

        for (var i = 0; i < glyphs.Length;)
        {
            var length = Math.Min(MaxSyllableLength, glyphs.Length - i);
            masks.Clear();

            for (var j = 0; j < length; j++)
                masks[glyphs[i + j].IndicCategory & 63] |= 1UL << j;

            // Example: C, halant, C, matra give masks[C] = 0b0101, masks[H] = 0b0010 and masks[M]
            // = 0b1000. The consonant pattern reaches bit 4, so all four glyphs form one consonant
            // syllable.
            var (matched, type) = new SyllableMachine(masks).Longest();

            for (var j = i; j < i + matched; j++)
                glyphs[j].Syllable = (byte)(serial << 4 | type);

            // Serials cycle from 1 to 15 and never use 0, so adjacent syllables always differ even
            // when their types match.
            serial = serial == 15 ? 1 : serial + 1;
            // Longest returns at least 1, so the walk always advances.
            i += matched;
        }
    }

    /// <summary>A dotted circle as the base of each broken cluster, after its repha.</summary>
    private static void InsertDottedCircles(FontProgram font, OpenTypeLayout? layout, GlyphRun run)
    {
        // Each broken syllable is handled once, at its first glyph. Leading repha glyphs are
        // skipped, so the circle goes right after them.
        var circle = 0;
        var lastSyllable = -1;

        for (var i = 0; i < run.Count; i++)
        {
            var glyph = run[i];

            if (glyph.Syllable == lastSyllable || (glyph.Syllable & 15) != SyllableType.Broken)
                continue;

            lastSyllable = glyph.Syllable;

            if (circle == 0 && (circle = font.GlyphId(0x25CC)) == 0)
                return;

            while (i < run.Count && run[i].Syllable == lastSyllable && run[i].IndicCategory == IndicCat.Repha)
                i++;

            // The circle takes the syllable's cluster, mask and syllable byte, with length 0, and
            // its DottedCircle category lets InitialReordering take it as the base. After the
            // insert, i points at the circle, and the lastSyllable test skips the rest of the
            // syllable.
            run.Insert(i, new GlyphInfo
            {
                Gid = circle,
                CodePoint = 0x25CC,
                Cluster = glyph.Cluster,
                Length = 0,
                Mask = glyph.Mask,
                Syllable = glyph.Syllable,
                IndicCategory = IndicCat.DottedCircle,
                IndicPosition = IndicPos.End,
                Props = layout is { HasGlyphClasses: true } ? layout.GlyphProps(circle) : 2,
            });
        }
    }

    /// <summary>The Indic syllable grammar as bit-parallel sets: bit k of a
    /// state set means k glyphs matched.</summary>
    private readonly ref struct SyllableMachine
    {
        /// <summary>
        /// The caller's stack buffer, only read here. Each pattern method maps a set of lengths
        /// reached so far to the lengths reachable after one more piece of the pattern.
        /// </summary>
        private readonly Span<ulong> _masks;

        public SyllableMachine(Span<ulong> masks) => _masks = masks;

        public (int length, byte type) Longest()
        {
            // Ties keep the earlier pattern because Consider needs a strictly longer match, so a
            // consonant syllable beats a broken cluster of equal length. When nothing matches, one
            // glyph is returned as NonIndic.
            var best = 0;
            var type = SyllableType.NonIndic;
            Consider(ConsonantSyllable(1), SyllableType.Consonant, ref best, ref type);
            Consider(VowelSyllable(1), SyllableType.Vowel, ref best, ref type);
            Consider(StandaloneCluster(1), SyllableType.Standalone, ref best, ref type);
            Consider(SyllableTail(Symbol(1)), SyllableType.Symbol, ref best, ref type);
            Consider(One(1, IndicCat.SMPst), SyllableType.NonIndic, ref best, ref type);
            Consider(BrokenCluster(1), SyllableType.Broken, ref best, ref type);
            return (Math.Max(best, 1), type);
        }

        private static void Consider(ulong ends, byte patternType, ref int best, ref byte type)
        {
            // The index of the highest set bit, which is the longest length any path reached.
            // ORing in 1 turns an empty set into 0.
            var longest = 63 - BitOperations.LeadingZeroCount(ends | 1);

            if (longest <= best)
                return;

            best = longest;
            type = patternType;
        }

        /// <summary>
        /// Keeps the states whose next glyph has the category and advances each by one glyph.
        /// Example: s = 0b1 and masks[C] = 0b1 give 0b10.
        /// </summary>
        private ulong One(ulong s, int category) => (s & _masks[category]) << 1;

        private ulong C(ulong s) => One(s, IndicCat.C) | One(s, IndicCat.Ra);

        /// <summary>
        /// An optional RS, optionally preceded by a ZWNJ, then up to two nuktas.
        /// </summary>
        private ulong N(ulong s)
        {
            var withRs = s | One(s | One(s, IndicCat.ZWNJ), IndicCat.RS);
            var nukta = One(withRs, IndicCat.N);
            return withRs | nukta | One(nukta, IndicCat.N);
        }

        private ulong Z(ulong s) => One(s, IndicCat.ZWJ) | One(s, IndicCat.ZWNJ);

        /// <summary>
        /// Zero or more joiners. The loop repeats until no new length appears, which takes at most
        /// the window's length.
        /// </summary>
        private ulong ZStar(ulong s)
        {
            ulong next;

            while ((next = s | Z(s)) != s)
                s = next;

            return s;
        }

        /// <summary>
        /// A Ra followed by a halant, or a repha character.
        /// </summary>
        private ulong Reph(ulong s) => One(One(s, IndicCat.Ra), IndicCat.H) | One(s, IndicCat.Repha);

        private ulong Sm(ulong s) => One(s, IndicCat.SM) | One(s, IndicCat.SMPst);

        /// <summary>
        /// A consonant, an optional ZWJ, then the nukta group.
        /// </summary>
        private ulong Cn(ulong s)
        {
            var consonant = C(s);
            return N(consonant | One(consonant, IndicCat.ZWJ));
        }

        /// <summary>
        /// A symbol with an optional nukta; Longest adds the common tail.
        /// </summary>
        private ulong Symbol(ulong s)
        {
            var symbol = One(s, IndicCat.Symbol);
            return symbol | One(symbol, IndicCat.N);
        }

        /// <summary>
        /// Joiners, then either a matra or a post-base matra optionally preceded by one syllable
        /// modifier, then an optional nukta and an optional halant.
        /// </summary>
        private ulong MatraGroup(ulong s)
        {
            var joined = ZStar(s);
            var matra = One(joined, IndicCat.M) | One(joined | Sm(joined), IndicCat.MPst);
            matra |= One(matra, IndicCat.N);
            return matra | One(matra, IndicCat.H);
        }

        /// <summary>
        /// One or two syllable modifiers after an optional joiner, an optional ZWNJ after them,
        /// then any number of A glyphs. Every part may be absent.
        /// </summary>
        private ulong SyllableTail(ulong s)
        {
            var marks = Sm(s | Z(s));
            marks |= Sm(marks);
            var tail = s | marks | One(marks, IndicCat.ZWNJ);
            ulong next;

            while ((next = tail | One(tail, IndicCat.A)) != tail)
                tail = next;

            return tail;
        }

        /// <summary>
        /// An optional joiner and a halant, optionally followed by a ZWJ, which may itself be
        /// followed by a nukta.
        /// </summary>
        private ulong HalantGroup(ulong s)
        {
            var halant = One(s | Z(s), IndicCat.H);
            var joined = One(halant, IndicCat.ZWJ);
            return halant | joined | One(joined, IndicCat.N);
        }

        /// <summary>
        /// Any number of halant-consonant links, then an optional CM. After that comes either a
        /// halant group, a halant with a ZWNJ, or zero or more matra groups, and finally the common
        /// tail.
        /// </summary>
        private ulong ComplexSyllableTail(ulong s)
        {
            ulong next;

            while ((next = s | Cn(HalantGroup(s))) != s)
                s = next;

            s |= One(s, IndicCat.CM);

            var matras = s;

            while ((next = matras | MatraGroup(matras)) != matras)
                matras = next;

            var end = HalantGroup(s) | One(One(s, IndicCat.H), IndicCat.ZWNJ) | matras;
            return SyllableTail(end);
        }

        /// <summary>
        /// An optional repha or CS prefix, a consonant group, then the complex tail.
        /// </summary>
        private ulong ConsonantSyllable(ulong s) => ComplexSyllableTail(Cn(s | One(s, IndicCat.Repha) | One(s, IndicCat.CS)));

        /// <summary>
        /// An optional reph, an independent vowel with its nukta group, then either a single ZWJ or
        /// the complex tail.
        /// </summary>
        private ulong VowelSyllable(ulong s)
        {
            var vowel = N(One(s | Reph(s), IndicCat.V));
            return One(vowel, IndicCat.ZWJ) | ComplexSyllableTail(vowel);
        }

        /// <summary>
        /// A placeholder, optionally after a repha or CS, or a dotted circle, optionally after a
        /// reph. Either is followed by the nukta group and the complex tail.
        /// </summary>
        private ulong StandaloneCluster(ulong s)
        {
            var placeholder = One(s | One(s, IndicCat.Repha) | One(s, IndicCat.CS), IndicCat.Placeholder);
            var circle = One(s | Reph(s), IndicCat.DottedCircle);
            return ComplexSyllableTail(N(placeholder | circle));
        }

        /// <summary>
        /// No base at all: an optional reph and the nukta group, then the tail. InsertDottedCircles
        /// supplies a base for syllables of this type.
        /// </summary>
        private ulong BrokenCluster(ulong s) => ComplexSyllableTail(N(s | Reph(s)));
    }

    private static void AddText(FontProgram font, OpenTypeLayout? layout, GlyphRun run, string s, int start, int length, bool rtl, bool decomposeFirst)
    {
        // Walks the text by code point. With decomposeFirst, the Indic table is tried first, and
        // AddCharacter handles the character when that fails.
        var end = start + length;

        for (var i = start; i < end;)
        {
            var (cp, step) = CodePointAt(s, i, end);

            if (!decomposeFirst || !TryAddIndicDecomposition(font, layout, run, cp, i, step, 0))
                AddCharacter(font, layout, run, cp, i, step, rtl, 0);

            i += step;
        }
    }

    /// <summary>An Indic character as its decomposition, where the font has
    /// the glyphs; the first part may decompose further.</summary>
    private static bool TryAddIndicDecomposition(FontProgram font, OpenTypeLayout? layout, GlyphRun run, int cp, int cluster, int length, int depth)
    {
        // Fails before adding anything: when too deep, when the character is not in the table,
        // when the second part has no glyph, or, after the recursion fails, when the first part
        // has no glyph.
        if (depth >= MaxDecompositionDepth || !DecomposeIndic(cp, out var first, out var second) || font.GlyphId(second) == 0)
            return false;

        if (!TryAddIndicDecomposition(font, layout, run, first, cluster, length, depth + 1))
        {
            if (font.GlyphId(first) == 0)
                return false;

            AddCharacter(font, layout, run, first, cluster, length, false, depth + 1);
        }

        // The second part shares the cluster with length 0, so the character's span stays on its
        // first glyph. Example: a character at 5 with step 1 gives the first part cluster 5,
        // length 1, and the second cluster 5, length 0.
        AddCharacter(font, layout, run, second, cluster, 0, false, depth + 1);
        return true;
    }

    private static (int cp, int step) CodePointAt(string s, int index, int end)
    {
        var c = s[index];

        // An unpaired surrogate, or a high surrogate whose partner lies at or past end, comes back
        // as its own code unit with step 1.
        if (!char.IsHighSurrogate(c) || index + 1 >= end || !char.IsLowSurrogate(s[index + 1]))
            return (c, 1);

        return (char.ConvertToUtf32(c, s[index + 1]), 2);
    }

    /// <summary>One character's glyph - decomposed where the font lacks it,
    /// mirrored in right-to-left text, or marked for 'rtlm' where the font
    /// has no mirrored glyph.</summary>
    private static void AddCharacter(FontProgram font, OpenTypeLayout? layout, GlyphRun run, int cp, int cluster, int length, bool rtl, int depth)
    {
        var gid = font.GlyphId(cp);

        // A missing glyph first tries the Unicode decomposition. If that fails, the character is
        // added with glyph 0.
        if (gid == 0 && depth < MaxDecompositionDepth && TryAddDecomposition(font, layout, run, cp, cluster, length, rtl, depth))
            return;

        var glyph = new GlyphInfo { CodePoint = cp, Cluster = cluster, Length = length, Mask = Global };

        // In right-to-left text, a mirrored character uses the font's mirrored glyph. When the
        // font has none, the Rtlm bit lets the 'rtlm' lookups, which are registered under that
        // mask, supply one.
        if (rtl)
        {
            var mirrored = UnicodeTables.Mirror(cp);

            if (mirrored != cp)
            {
                var mirroredGid = font.GlyphId(mirrored);

                if (mirroredGid != 0)
                    gid = mirroredGid;
                else
                    glyph.Mask |= Rtlm;
            }
        }

        glyph.Gid = gid;
        // Without GDEF glyph classes, Unicode decides: 8 for a mark, the bit IsMark tests, and 2
        // otherwise.
        glyph.Props = layout is { HasGlyphClasses: true } ? layout.GlyphProps(gid) : UnicodeTables.IsMark(cp) ? 8 : 2;
        run.Add(glyph);
    }

    private static bool TryAddDecomposition(FontProgram font, OpenTypeLayout? layout, GlyphRun run, int cp, int cluster, int length, bool rtl, int depth)
    {
        // Declines when no decomposition exists or a non-zero second part has no glyph. A
        // single-part decomposition has second equal to 0.
        if (!UnicodeTables.Decompose(cp, out var first, out var second) || second != 0 && font.GlyphId(second) == 0)
            return false;

        var count = run.Count;
        AddCharacter(font, layout, run, first, cluster, length, rtl, depth + 1);

        // Checks the first glyph the first part produced. If it is glyph 0, everything added since
        // count is removed and the caller adds the original character instead.
        if (run[count].Gid == 0)
        {
            run.RemoveRange(count, run.Count - count);
            return false;
        }

        if (second != 0)
            AddCharacter(font, layout, run, second, cluster, 0, rtl, depth + 1);

        return true;
    }

    /// <summary>Each run of combining marks in canonical order: a stable
    /// sort, then Arabic's modifier marks moved first.</summary>
    private static void ReorderMarks(GlyphRun run, Script script)
    {
        // Finds each maximal run of glyphs with a non-zero modified combining class. A run of one
        // glyph needs no sorting.
        for (var i = 0; i < run.Count;)
        {
            if (CombiningClass(run, i) == 0)
            {
                i++;
                continue;
            }

            var start = i;

            while (i < run.Count && CombiningClass(run, i) != 0)
                i++;

            if (i - start >= 2)
            {
                SortByCombiningClass(run, start, i);

                if (script == Script.Arabic)
                    MoveModifierMarks(run, start, i);
            }
        }
    }

    /// <summary>The Arabic modifier combining marks that go first among the
    /// marks of their class - HarfBuzz's list.</summary>
    private static bool IsModifierMark(int cp) =>
        cp is 0x654 or 0x655 or 0x658 or 0x6DC or 0x6E3 or 0x6E7 or 0x6E8 or 0x8CA or 0x8CB or 0x8CD or 0x8CE or 0x8CF or 0x8D3 or 0x8F3;

    /// <summary>HarfBuzz's reordering of the Arabic modifier combining marks:
    /// the modifiers of class 220, then those of class 230, moved to the
    /// start of the mark run.</summary>
    private static void MoveModifierMarks(GlyphRun run, int start, int end)
    {
        // insert is where moved marks go, and scan only moves forward through the sorted run.
        // Example with classes 30, 220 (modifier), 230 (modifier), 230: the 220 mark moves to the
        // front, then the first 230 mark follows it, giving 220, 230 modifier, 30, 230.
        var insert = start;
        var scan = start;

        foreach (var target in (ReadOnlySpan<int>)[CombiningClassBelow, CombiningClassAbove])
        {
            while (scan < end && CombiningClass(run, scan) < target)
                scan++;

            if (scan == end)
                break;

            // The run has no mark of this class, so scan stays where it is for the next class.
            if (CombiningClass(run, scan) > target)
                continue;

            var vowelEnd = scan;

            // Only modifiers at the head of the class's group move; the first non-modifier ends
            // the stretch.
            while (vowelEnd < end && CombiningClass(run, vowelEnd) == target && IsModifierMark(run[vowelEnd].CodePoint))
                vowelEnd++;

            var count = vowelEnd - scan;

            if (count == 0)
                continue;

            var moved = run.GetRange(scan, count);
            run.RemoveRange(scan, count);
            run.InsertRange(insert, moved);

            insert += count;
            scan = vowelEnd;
        }
    }

    /// <summary>A stable insertion sort of one run by combining class - the
    /// runs are a handful of glyphs.</summary>
    private static void SortByCombiningClass(GlyphRun run, int start, int end)
    {
        // The strict comparison keeps marks of equal class in input order, as canonical ordering
        // requires. The moving item's class is read once.
        for (var i = start + 1; i < end; i++)
        {
            var item = run[i];
            var itemClass = UnicodeTables.ModifiedCombiningClass(item.CodePoint);

            var j = i - 1;

            while (j >= start && CombiningClass(run, j) > itemClass)
            {
                run[j + 1] = run[j];
                j--;
            }

            run[j + 1] = item;
        }
    }

    /// <summary>Whether the run has any Arabic-shaping, Indic or complex-part
    /// character - the cheap test that lets a caller skip the engine for text
    /// it would only reproduce unchanged.</summary>
    public static bool Handles(string s, int start, int length)
    {
        // Stops at the first code point that needs the engine. An empty span returns false.
        for (var i = start; i < start + length;)
        {
            var (cp, step) = CodePointAt(s, i, start + length);

            if (IsComplex(cp))
                return true;

            i += step;
        }

        return false;
    }

    /// <summary>
    /// Covers the blocks from Hebrew through Arabic Extended-A, Thai and Lao, the Indic blocks,
    /// both presentation-form blocks, Devanagari Extended and Arabic Extended-C, plus combining
    /// marks and emoji parts.
    /// </summary>
    private static bool IsComplex(int cp) =>
        cp is >= ComplexBlocksFirst and <= ComplexBlocksLast or >= ThaiFirst and <= LaoLast or >= IndicFirst and <= IndicLast
            or >= PresentationFormsAFirst and <= PresentationFormsALast or >= PresentationFormsBFirst and <= PresentationFormsBLast
            or >= DevanagariExtendedFirst and <= DevanagariExtendedLast or >= ArabicExtendedCFirst and <= ArabicExtendedCLast
        || IsCombiningMark(cp) || IsEmojiSequencePart(cp);

    /// <summary>
    /// The combining diacritical mark blocks: the main block, its extended and supplement blocks,
    /// the marks for symbols, and the half marks.
    /// </summary>
    private static bool IsCombiningMark(int cp) => cp is >= 0x300 and <= 0x36F or >= 0x1AB0 and <= 0x1AFF or >= 0x1DC0 and <= 0x1DFF or >= 0x20D0 and <= 0x20FF or >= 0xFE20 and <= 0xFE2F;

    /// <summary>The emoji-sequence parts the engine substitutes and ligates:
    /// regional indicators, skin-tone modifiers, ZWJ, the emoji variation
    /// selector and tag characters.</summary>
    private static bool IsEmojiSequencePart(int cp) => cp is >= 0x1F1E6 and <= 0x1F1FF or >= 0x1F3FB and <= 0x1F3FF or 0x200D or 0xFE0F or >= 0xE0020 and <= 0xE007F;

    /// <summary>Whether the run's text is right-to-left: the first strong bidi
    /// class decides, as for a whole RTL line.</summary>
    public static bool GuessRtl(string s, int start, int length)
    {
        // Weak and neutral classes such as digits and spaces are skipped. Example: "12 " followed
        // by an Arabic letter returns true, and text with no strong character returns false.
        for (var i = start; i < start + length;)
        {
            var (cp, step) = CodePointAt(s, i, start + length);

            switch (UnicodeTables.Bidi(cp))
            {
                case BidiClass.L:
                    return false;

                case BidiClass.R:
                case BidiClass.AL:
                    return true;
            }

            i += step;
        }

        return false;
    }

    /// <summary>The script of one code point, or <see cref="Script.Other"/> for
    /// an unshaped one - for the per-script reshaping below.</summary>
    private static Script ScriptOf(int cp) =>
        // Common and inherited are left out, as HarfBuzz's run scripts are: a
        // shaped run's own digits and separators take its hints, while a
        // sequence's are shared by its neighbours.
        cp switch
        {
            >= 0x590 and <= 0x5FF or >= 0xFB1D and <= 0xFB4F => Script.Hebrew,
            >= 0x600 and <= 0x6FF or >= 0x750 and <= 0x77F or >= 0x870 and <= 0x8FF or >= 0xFB50 and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF or >= ArabicExtendedCFirst and <= ArabicExtendedCLast => Script.Arabic,
            >= 0x700 and <= 0x74F or >= 0x860 and <= 0x86F => Script.Syriac,
            >= 0x7C0 and <= 0x7FF => Script.Nko,
            >= 0x840 and <= 0x85F => Script.Mandaic,
            >= 0x780 and <= 0x7BF => Script.Thaana,
            >= 0x800 and <= 0x83F => Script.Samaritan,
            >= 0x900 and <= 0x97F or >= 0xA8E0 and <= 0xA8FF => Script.Devanagari,
            >= 0x980 and <= 0x9FF => Script.Bengali,
            >= 0xA00 and <= 0xA7F => Script.Gurmukhi,
            >= 0xA80 and <= 0xAFF => Script.Gujarati,
            >= 0xB00 and <= 0xB7F => Script.Oriya,
            >= 0xB80 and <= 0xBFF => Script.Tamil,
            >= 0xC00 and <= 0xC7F => Script.Telugu,
            >= 0xC80 and <= 0xCFF => Script.Kannada,
            >= 0xD00 and <= 0xD7F => Script.Malayalam,
            >= 0xE00 and <= 0xE7F => Script.Thai,
            >= 0xE80 and <= 0xEFF => Script.Lao,
            _ => Script.Other,
        };

    /// <summary>The scripts shaped in runs of their own: the Indic scripts,
    /// Thai and Lao.</summary>
    private static bool ShapedApart(Script script) => script >= Script.Devanagari;

    /// <summary>The script of a run of text - the first one out of the common
    /// and inherited ones - for script-dependent feature records.</summary>
    private static Script ScriptOfText(string s, int start, int length)
    {
        // A ScriptOf match anywhere beats a letter seen earlier. "x = " followed by an Arabic
        // letter gives Arabic, while "abc" alone gives Latin from its first letter.
        var other = Script.Other;

        for (var i = start; i < start + length;)
        {
            var (cp, step) = CodePointAt(s, i, start + length);
            var script = ScriptOf(cp);

            if (script != Script.Other)
                return script;

            if (other == Script.Other)
                other = LetterScript(cp);

            i += step;
        }

        return other;
    }

    /// <summary>The script of a Latin, Greek or Cyrillic letter, or Other for
    /// anything else: such runs take their own script record.</summary>
    private static Script LetterScript(int cp) =>
        cp switch
        {
            0xD7 or 0xF7 => Script.Other,
            >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= 0xC0 and <= 0x24F or >= 0x1E00 and <= 0x1EFF or >= 0x2C60 and <= 0x2C7F or >= 0xA720 and <= 0xA7FF => Script.Latin,
            >= 0x370 and <= 0x3FF or >= 0x1F00 and <= 0x1FFF => Script.Greek,
            >= 0x400 and <= 0x52F or >= 0x1C80 and <= 0x1C8F or >= 0x2DE0 and <= 0x2DFF or >= 0xA640 and <= 0xA69F => Script.Cyrillic,
            _ => Script.Other,
        };

    /// <summary>The OpenType script tag of a shaped script, and DFLT for the
    /// scripts that carry no tag of their own.</summary>
    private static uint ScriptTag(Script script)
    {
        // Indic scripts always use their new tag here. The old tag is chosen separately when the
        // Indic plan is built.
        if (IndicConfigOf(script) is { } config)
            return FontProgram.Tag(config.NewTag);

        // OpenType tags are four characters, so the three-letter names are padded with a space.
        var tag = script switch
        {
            Script.Thai => "thai",
            Script.Lao => "lao ",
            Script.Hebrew => "hebr",
            Script.Arabic => "arab",
            Script.Syriac => "syrc",
            Script.Nko => "nko ",
            Script.Mandaic => "mand",
            Script.Thaana => "thaa",
            Script.Samaritan => "samr",
            Script.Latin => "latn",
            Script.Greek => "grek",
            Script.Cyrillic => "cyrl",
            _ => "DFLT",
        };

        return FontProgram.Tag(tag);
    }

    /// <summary>The scripts whose cursive joining Shape reorders and joins on.</summary>
    private static bool Joins(Script script) => script is Script.Arabic or Script.Nko or Script.Syriac or Script.Mandaic;

    /// <summary>Shapes a run of text into glyphs, script run by script run.</summary>
    public static void Shape(FontProgram font, string s, int start, int length, bool rtl, List<ShapedGlyph> output)
    {
        // The output list is cleared first, and then each run appends to it in text order.
        output.Clear();
        var end = start + length;

        for (var i = start; i < end;)
        {
            // Returns the end of the next script run; script is that run's script, or Other.
            var next = ScriptRunEnd(s, i, end, out var script);

            // Scripts that are not shaped apart all share the Other run script, so the script used
            // for features comes from the run's text. Example: "abc" followed by an Arabic word is
            // one run, and ScriptOfText picks Arabic.
            if (!ShapedApart(script))
                script = ScriptOfText(s, i, next - i);

            ShapeRun(font, s, i, next - i, rtl, script, output);
            i = next;
        }
    }

    /// <summary>The end of the run of one script; characters of no script
    /// join whichever run they are in.</summary>
    private static int ScriptRunEnd(string s, int start, int end, out Script script)
    {
        // Characters with no run script, such as digits, punctuation, marks and dandas, extend
        // whichever run they are in. Example: a Devanagari word, then ", ", then "hello": the run
        // breaks at the h, so the comma and space stay with the Devanagari run.
        Script? current = null;
        var i = start;

        while (i < end)
        {
            var (cp, step) = CodePointAt(s, i, end);

            if (RunScript(cp) is { } runScript)
            {
                if (current is { } value && value != runScript)
                    break;

                current = runScript;
            }

            i += step;
        }

        // A run made only of characters with no run script is Other.
        script = current ?? Script.Other;
        return i;
    }

    /// <summary>The run script of one character: its own for the scripts
    /// shaped apart (the dandas, shared by the Indic scripts, have none),
    /// Other for any other letter, and none for the rest.</summary>
    private static Script? RunScript(int cp)
    {
        // Dandas are shared by the Indic scripts, so they carry no run script of their own.
        var script = ScriptOf(cp);

        if (ShapedApart(script))
            return cp is 0x964 or 0x965 ? null : script;

        // UnicodeCategory values up to OtherLetter are the five letter categories. Every other
        // letter, Arabic and Hebrew included, gets Other.
        return CharUnicodeInfo.GetUnicodeCategory(cp) <= UnicodeCategory.OtherLetter ? Script.Other : null;
    }

    private static void ShapeRun(FontProgram font, string s, int start, int length, bool rtl, Script script, List<ShapedGlyph> output)
    {
        // One run per thread, cleared before each use. The Indic path writes its own output and
        // returns.
        var run = t_run ??= new GlyphRun();
        run.Clear();

        var layout = font.Layout;
        var plan = GetPlan(font, layout, script);

        if (plan.Indic is not null)
        {
            ShapeIndic(font, layout, run, plan, s, start, length, rtl, output);
            return;
        }

        AddText(font, layout, run, s, start, length, rtl, decomposeFirst: false);

        // Thai and Lao share both the sara am split and the late removal of ignorables.
        var thaiOrLao = script is Script.Thai or Script.Lao;

        // Runs before mark reordering and composition. The nikhahit it inserts goes before any
        // above-base marks ahead of the sara am.
        if (thaiOrLao)
            DecomposeSaraAm(run, font, layout);

        ReorderMarks(run, script);
        Compose(font, layout, run);

        // Joining forms are computed while default-ignorable characters are still in the run.
        if (Joins(script))
            ArabicJoining(run, script);

        // Thai, Lao and emoji text keeps its joiners and selectors for the lookups.
        var removeIgnorablesLate = thaiOrLao || HasEmoji(s, start, length);

        // Thai, Lao and runs with emoji keep joiners and selectors through GSUB and GPOS. Other
        // runs lose them before substitution.
        if (!removeIgnorablesLate)
            RemoveIgnorables(run);

        // Without GSUB joining forms, forms come from Unicode presentation forms. Lam-alef is
        // ligated there only when the font has no 'rlig'.
        if (Joins(script) && !plan.HasForms)
            PresentationForms(font, run, !plan.HasRlig);

        // Thai private-use glyphs are used only when the font has no GSUB record for the script.
        if (script == Script.Thai && !plan.HasScriptGsub)
            ThaiPrivateUseForms(font, layout, run);

        var pass = new LookupPass(layout, run, rtl);
        pass.Apply(plan.Gsub, gpos: false);

        SetAdvances(font, run);
        pass.Apply(plan.Gpos, gpos: true, manualJoinerLookups: plan.MarkLookups);

        if (!plan.HasGposKern && font.Kerning is { } kerning)
            ApplyKerning(kerning, run);

        // Marks are settled after GPOS and legacy kerning, and attachment offsets are propagated
        // after that.
        PlaceMarks(run, layout, plan, rtl);
        OpenTypeLayout.PropagateAttachments(run, rtl);

        if (removeIgnorablesLate)
            RemoveIgnorables(run);

        WriteOutput(font, run, output);
    }

    private static bool HasEmoji(string s, int start, int length)
    {
        // Code points from 0x1F000 to 0x1FAFF and from 0x2600 to 0x27BF count as emoji; one such
        // code point is enough.
        var end = start + length;

        for (var i = start; i < end;)
        {
            var (cp, step) = CodePointAt(s, i, end);

            if (cp is >= 0x1F000 and <= 0x1FAFF or >= 0x2600 and <= 0x27BF)
                return true;

            i += step;
        }

        return false;
    }

    /// <summary>
    /// Drops every glyph whose code point is default-ignorable, including ZWJ and variation
    /// selectors.
    /// </summary>
    private static void RemoveIgnorables(GlyphRun run) => run.RemoveAll(static g => UnicodeTables.IsDefaultIgnorable(g.CodePoint));

    /// <summary>
    /// The bit with value 8, which AddCharacter sets for marks when the font has no glyph classes.
    /// </summary>
    private static bool IsMark(int props) => (props & 8) != 0;

    /// <summary>
    /// Each form maps to the mask bit its feature in JoiningForms is registered under; None maps to
    /// 0.
    /// </summary>
    private static uint MaskOf(Form form) => form switch
    {
        Form.Isol => Isol,
        Form.Fina => Fina,
        Form.Fin2 => Fin2,
        Form.Fin3 => Fin3,
        Form.Medi => Medi,
        Form.Med2 => Med2,
        Form.Init => Init,
        _ => 0,
    };

    /// <summary>
    /// The alaph and dalath-rish columns exist only for Syriac; elsewhere those joining types act
    /// as right-joining. Any other type takes column 0, the non-joining one.
    /// </summary>
    private static JoiningColumn ColumnOf(JoiningType type, Script script) => type switch
    {
        JoiningType.L => JoiningColumn.Left,
        JoiningType.R => JoiningColumn.Right,
        JoiningType.D => JoiningColumn.Dual,
        JoiningType.Alaph => script == Script.Syriac ? JoiningColumn.Alaph : JoiningColumn.Right,
        JoiningType.DalathRish => script == Script.Syriac ? JoiningColumn.DalathRish : JoiningColumn.Right,
        _ => JoiningColumn.NonJoining,
    };

    /// <summary>The joining machine over the run: each joining character's
    /// form mask, transparent characters skipped.</summary>
    private static void ArabicJoining(GlyphRun run, Script script)
    {
        // Each glyph's form is fixed one step late. When the next joining glyph arrives, the
        // previous glyph gets the left form if the table gives one, or else the form assigned in
        // its own step. Transparent glyphs change nothing. Example: three dual-joining letters
        // move through states 0, 2 and 3 and get init, medi and fina.
        var previous = -1;
        var state = 0;
        var previousForm = Form.None;

        for (var i = 0; i < run.Count; i++)
        {
            var type = UnicodeTables.Joining(run[i].CodePoint);

            if (type == JoiningType.T)
                continue;

            var (left, middle, newState) = Machine[state, (int)ColumnOf(type, script)];

            if (previous >= 0)
                AddForm(run, previous, left != Form.None ? left : previousForm);

            previous = i;
            previousForm = middle;
            state = newState;
        }

        // The last joining glyph keeps the form from its own step.
        if (previous >= 0)
            AddForm(run, previous, previousForm);
    }

    /// <summary>
    /// Forms accumulate as mask bits, and the masks in JoiningForms select the glyphs each form
    /// feature applies to.
    /// </summary>
    private static void AddForm(GlyphRun run, int index, Form form)
    {
        if (form == Form.None)
            return;

        var glyph = run[index];
        glyph.Mask |= MaskOf(form);
        run[index] = glyph;
    }

    /// <summary>
    /// ArabicJoining gives each glyph at most one form bit. Fin2, Fin3 and Med2 have no Unicode
    /// presentation form and come out as None.
    /// </summary>
    private static PresentationForm PresentationFormOf(uint mask) =>
        (mask & Isol) != 0 ? PresentationForm.Isolated
        : (mask & Fina) != 0 ? PresentationForm.Final
        : (mask & Init) != 0 ? PresentationForm.Initial
        : (mask & Medi) != 0 ? PresentationForm.Medial
        : PresentationForm.None;

    /// <summary>Joining forms without GSUB: the Unicode presentation forms,
    /// lam-alef ligated where the font has no 'rlig'.</summary>
    private static void PresentationForms(FontProgram font, GlyphRun run, bool ligate)
    {
        // Only the glyph id changes; the code point stays, so later steps still see the original
        // letter.
        for (var i = 0; i < run.Count; i++)
        {
            var glyph = run[i];
            var form = PresentationFormOf(glyph.Mask);

            if (form == PresentationForm.None)
                continue;

            // A lam in initial or medial form tries the lam-alef ligature first. On success the
            // alef is gone, and the loop moves on.
            if (ligate && glyph.CodePoint == Lam && form is PresentationForm.Initial or PresentationForm.Medial && TryLigateLamAlef(font, run, i, form))
                continue;

            // The form's value, 0 to 3, selects the column of the presentation-form table.
            var presentation = UnicodeTables.PresentationForm(glyph.CodePoint, (int)form);

            if (presentation == 0)
                continue;

            var gid = font.GlyphId(presentation);

            if (gid != 0)
            {
                glyph.Gid = gid;
                run[i] = glyph;
            }
        }
    }

    private static bool TryLigateLamAlef(FontProgram font, GlyphRun run, int lam, PresentationForm lamForm)
    {
        // Marks between the lam and the alef are skipped and stay in the run after the ligature.
        // The letter after them must carry the final-form bit.
        var alef = lam + 1;

        while (alef < run.Count && IsMark(run[alef].Props))
            alef++;

        if (alef == run.Count || (run[alef].Mask & Fina) == 0)
            return false;

        // An initial lam forms an isolated ligature with its alef, and a medial lam forms a final
        // one.
        var ligatureForm = lamForm == PresentationForm.Initial ? PresentationForm.Isolated : PresentationForm.Final;
        var ligature = UnicodeTables.LamAlef(run[alef].CodePoint, (int)ligatureForm);

        if (ligature == 0)
            return false;

        var gid = font.GlyphId(ligature);

        if (gid == 0)
            return false;

        var glyph = run[lam];
        var alefGlyph = run[alef];
        glyph.Gid = gid;
        glyph.Props = 4;
        // The ligature's length reaches through the alef's cluster. Example: a lam at 4 and an
        // alef at 5 with length 1 give length 2, while marks between them keep their own clusters.
        glyph.Length = alefGlyph.Cluster + alefGlyph.Length - glyph.Cluster;
        run[lam] = glyph;
        run.RemoveAt(alef);
        return true;
    }

    /// <summary>
    /// A stage of their own before the joining forms; 'rtlm' reaches only glyphs carrying the Rtlm
    /// bit.
    /// </summary>
    private static readonly (string, uint)[] JoiningPreForms = [("ccmp", AllGlyphs), ("locl", AllGlyphs), ("rtlm", Rtlm)];

    /// <summary>
    /// BuildPlan adds each form feature as a separate stage in this order, so all of one form's
    /// lookups run before the next form's.
    /// </summary>
    private static readonly (string, uint)[] JoiningForms =
        [("isol", Isol), ("fina", Fina), ("fin2", Fin2), ("fin3", Fin3), ("medi", Medi), ("med2", Med2), ("init", Init)];

    /// <summary>
    /// Applied together after 'rlig', in one stage with the font's shaped-text features.
    /// </summary>
    private static readonly (string, uint)[] JoiningLigatures = [("calt", AllGlyphs), ("rclt", AllGlyphs), ("liga", AllGlyphs), ("clig", AllGlyphs), ("mset", AllGlyphs)];

    /// <summary>
    /// The single substitution stage, after rvrn, for scripts that do not join.
    /// </summary>
    private static readonly (string, uint)[] OtherSubstitutions =
        [("ccmp", AllGlyphs), ("locl", AllGlyphs), ("rtlm", Rtlm), ("rlig", AllGlyphs), ("calt", AllGlyphs), ("rclt", AllGlyphs), ("liga", AllGlyphs), ("clig", AllGlyphs)];


    /// <summary>
    /// One GPOS stage, so these lookups run in lookup-index order whatever feature they came from.
    /// </summary>
    private static readonly (string tag, uint mask)[] PositioningFeatures =
        [("abvm", AllGlyphs), ("blwm", AllGlyphs), ("curs", AllGlyphs), ("dist", AllGlyphs), ("kern", AllGlyphs), ("mark", AllGlyphs), ("mkmk", AllGlyphs)];

    /// <summary>
    /// Keyed weakly by the font object, so a font's plans are released when the font is collected.
    /// Each font holds one plan per script.
    /// </summary>
    private static readonly ConditionalWeakTable<FontProgram, ConcurrentDictionary<Script, Plan>> s_plans = [];

    /// <summary>The plan for one script on this font's layout - per font, built
    /// once: resolving a feature is a chain of binary searches, matching a
    /// lookup is a handful of coverage probes and a context scan, and a
    /// document repeats its scripts from one text-showing operator to the
    /// next. Besides the per-script tables, the plan carries the script-
    /// dependent switches - which optional substitutions the script applies,
    /// whether positional forms apply at all.</summary>
    private static Plan GetPlan(FontProgram font, OpenTypeLayout? layout, Script script) =>
        s_plans.GetValue(font, static _ => [])
            .GetOrAdd(script, static (b, state) =>
            {
                // GetOrAdd may run the factory twice under a race. A failure result is cached:
                // once a table throws, that font and script always shape with Plan.Empty.
                try
                {
                    // Indic scripts get a plan even without a layout, so syllable reordering still
                    // runs. Other scripts without a layout get the empty plan.
                    return IsIndic(b) ? BuildIndicScriptPlan(state.Item1, state.Item2, b) : state.Item2 is null ? Plan.Empty : BuildPlan(state.Item2, b, ScriptTag(b), state.Item1.ShapedFeatures);
                }
                catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
                {
                    // A malformed layout table: the run shapes without a
                    // plan rather than failing the whole page.
                    return Plan.Empty;
                }
            }, (font, layout));

    /// <summary>The Indic-script plan: substitution against the script's new
    /// or old GSUB script record, positioning against the GPOS one.</summary>
    private static Plan BuildIndicScriptPlan(FontProgram font, OpenTypeLayout? layout, Script script)
    {
        var indic = BuildIndicPlan(font, layout, script, out var gsubTag);

        // Without a layout there are no positioning lookups, only the Indic part.
        if (layout is null)
            return indic is null ? Plan.Empty : new Plan { Indic = indic };

        // A font with GSUB but neither Indic script record shapes the run through the general path
        // under the new tag, without the font's shaped-text features.
        if (indic is null)
            return BuildPlan(layout, script, gsubTag);

        // The positioning script record: the new tag, or the old one where
        // only it exists.
        var config = indic.Config;
        // GPOS is chosen on its own, because a font may have the new GSUB record but only the old
        // GPOS one.
        var tag = FontProgram.Tag(config.NewTag);

        if (!layout.HasScript(true, tag) && layout.HasScript(true, FontProgram.Tag(config.OldTag)))
            tag = FontProgram.Tag(config.OldTag);

        var gpos = new List<(int, uint)>();
        AddStage(gpos, layout, true, tag, PositioningFeatures);

        return new Plan
        {
            Gpos = [.. gpos],
            MarkLookups = MarkLookupsOf(layout, tag),
            HasMarkPositioning = layout.HasFeature(true, tag, FontProgram.Tag("mark")),
            HasGposKern = layout.HasFeature(true, tag, FontProgram.Tag("kern")),
            HasScriptGsub = true,
            Indic = indic,
        };
    }

    private static int[] MarkLookupsOf(OpenTypeLayout layout, uint tag)
    {
        // The mark and mkmk lookups together, sorted for a binary search.
        var mark = layout.FeatureLookups(true, tag, FontProgram.Tag("mark"));
        var mkmk = layout.FeatureLookups(true, tag, FontProgram.Tag("mkmk"));

        // A lookup used by both features appears twice. The binary search only asks whether a
        // lookup is present, so the duplicate does not change the answer.
        int[] lookups =
        [.. mark, ..mkmk
        ];

        Array.Sort(lookups);
        return lookups;
    }

    private static Plan BuildPlan(OpenTypeLayout layout, Script script, uint tag, string[]? shaped = null)
    {
        // The font's shaped-text feature flags, each applied to the whole run.
        var shapedFeatures = shaped is null ? [] : Array.ConvertAll(shaped, f => (f, AllGlyphs));

        var gsub = new List<(int, uint)>();
        // rvrn runs first, in a stage of its own.
        AddStage(gsub, layout, false, tag, [("rvrn", AllGlyphs)]);

        var hasForms = false;

        // Joining scripts get ordered stages: the pre-forms, each form alone, then 'rlig', then
        // the ligature features with the shaped features.
        if (Joins(script))
        {
            AddStage(gsub, layout, false, tag, JoiningPreForms);

            // HasForms becomes true if any one form feature had lookups.
            foreach (var form in JoiningForms)
                hasForms |= AddStage(gsub, layout, false, tag, [form]);

            var hasRlig = AddStage(gsub, layout, false, tag, [("rlig", AllGlyphs)]);

            AddStage(gsub, layout, false, tag,
            [
                .. JoiningLigatures,
                .. shapedFeatures
            ]);

            var gpos = new List<(int, uint)>();

            AddStage(gpos, layout, true, tag, PositioningFeatures);

            return new Plan
            {
                Gsub = [.. gsub],
                Gpos = [.. gpos],
                MarkLookups = MarkLookupsOf(layout, tag),
                HasForms = hasForms,
                HasRlig = hasRlig,
                HasMarkPositioning = layout.HasFeature(true, tag, FontProgram.Tag("mark")),
                HasGposKern = layout.HasFeature(true, tag, FontProgram.Tag("kern")),
                HasScriptGsub = layout.HasScript(false, tag),
            };
        }

        // The non-joining path merges 'rlig' into one stage with the other features but still
        // records whether the font has it.
        var hasRligB = layout.HasFeature(false, tag, FontProgram.Tag("rlig"));

        AddStage(gsub, layout, false, tag,
        [
            .. OtherSubstitutions,
            .. shapedFeatures
        ]);

        var gposB = new List<(int, uint)>();

        AddStage(gposB, layout, true, tag, PositioningFeatures);

        return new Plan
        {
            Gsub = [.. gsub],
            Gpos = [.. gposB],
            MarkLookups = MarkLookupsOf(layout, tag),
            HasForms = hasForms,
            HasRlig = hasRligB,
            HasMarkPositioning = layout.HasFeature(true, tag, FontProgram.Tag("mark")),
            HasGposKern = layout.HasFeature(true, tag, FontProgram.Tag("kern")),
            HasScriptGsub = layout.HasScript(false, tag),
        };
    }

    /// <summary>Appends a stage - the lookups reachable from the named features,
    /// each with every mask its features carry - ordered by lookup index; a
    /// lookup two features share keeps both masks. Returns whether the
    /// features had any lookup.</summary>
    private static bool AddStage(List<(int lookup, uint mask)> lookups, OpenTypeLayout layout, bool gpos, uint script, (string, uint)[] features)
    {
        // Merges masks by lookup index, as Stage does, but without the per-syllable and joiner
        // flags.
        var masks = new Dictionary<int, uint>();

        foreach (var (feature, mask) in features)
            foreach (var lookup in layout.FeatureLookups(gpos, script, FontProgram.Tag(feature)))
            {
                ref var entry = ref CollectionsMarshal.GetValueRefOrAddDefault(masks, lookup, out _);
                entry |= mask;
            }

        var start = lookups.Count;

        foreach (var (lookup, mask) in masks)
            lookups.Add((lookup, mask));

        // Only the new entries are sorted, so earlier stages keep their place ahead of this one.
        CollectionsMarshal.AsSpan(lookups)[start..].Sort((a, b) => a.lookup.CompareTo(b.lookup));
        // True when any of the features resolved to at least one lookup.
        return masks.Count > 0;
    }



    private static void SetAdvances(FontProgram font, GlyphRun run)
    {
        for (var i = 0; i < run.Count; i++)
        {
            var glyph = run[i];
            // Advances are in font units. Default-ignorable characters still in the run get zero
            // width.
            glyph.XAdvance = UnicodeTables.IsDefaultIgnorable(glyph.CodePoint) ? 0 : font.Advance(glyph.Gid);
            run[i] = glyph;
        }
    }

    /// <summary>Pair kerning without a GPOS lookup: each non-mark glyph's
    /// advance against the next non-mark one, marks between them skipped.</summary>
    private static void ApplyKerning(Kerning kerning, GlyphRun run)
    {
        // The pair value is added to the first glyph's advance, with marks skipped on both sides.
        // Example: in A, mark, V, the A is kerned against the V.
        for (var i = 0; i + 1 < run.Count; i++)
        {
            if (IsMark(run[i].Props))
                continue;

            var next = i + 1;

            while (next < run.Count && IsMark(run[next].Props))
                next++;

            // Only marks follow, so no pair is left.
            if (next == run.Count)
                break;

            var adjust = kerning.Pair(run[i].Gid, run[next].Gid);

            if (adjust != 0)
            {
                var glyph = run[i];
                glyph.XAdvance += adjust;
                run[i] = glyph;
            }
        }
    }

    /// <summary>Marks take no advance: in LTR text without GPOS the mark's
    /// advance is taken back from its offset; in RTL text without mark
    /// positioning an unattached mark shifts by the preceding base's advance.</summary>
    private static void PlaceMarks(GlyphRun run, OpenTypeLayout? layout, Plan plan, bool rtl)
    {
        // pathA is left-to-right text without GPOS, and pathB is right-to-left text without
        // 'mark'. Every mark's advance becomes zero either way.
        var pathA = !rtl && layout is not { HasGpos: true };
        var pathB = rtl && !plan.HasMarkPositioning;

        for (var i = 0; i < run.Count; i++)
        {
            var glyph = run[i];

            if (!IsMark(glyph.Props))
                continue;

            // Example: a mark with advance 300 gets XOffset −300 and advance 0, so it is drawn 300
            // units back over the glyph before it.
            if (pathA)
                glyph.XOffset -= glyph.XAdvance;

            glyph.XAdvance = 0;

            // A mark that GPOS attached keeps its position. An unattached one moves by the advance
            // of the base before it; a base advance of 500 adds 500.
            if (pathB && glyph.AttachChain == 0)
            {
                var into = PreviousBase(run, i);

                if (into >= 0)
                    glyph.XOffset += run[into].XAdvance;
            }

            run[i] = glyph;
        }
    }

    /// <summary>
    /// Returns −1 when only marks come before the index.
    /// </summary>
    private static int PreviousBase(GlyphRun run, int index)
    {
        var i = index - 1;

        while (i >= 0 && IsMark(run[i].Props))
            i--;

        return i;
    }

    /// <summary>Scaled positioning, in PDF text-space thousandths.</summary>
    private static void WriteOutput(FontProgram font, GlyphRun run, List<ShapedGlyph> output)
    {
        // Example: with 2048 units per em, an advance of 1024 becomes 500.
        var scale = 1000f / font.UnitsPerEm;

        foreach (var glyph in run)
            output.Add(new ShapedGlyph(glyph.Gid, glyph.Cluster, glyph.Length, glyph.XAdvance * scale, glyph.XOffset * scale, glyph.YOffset * scale));
    }

    /// <summary>The feature masks of the Indic basic forms and 'init'.</summary>
    private const uint Rphf = 512;

    /// <summary>
    /// Bits 9 to 15, clear of Global and the joining-form bits 0 to 8, so the Indic masks never
    /// collide with them.
    /// </summary>
    private const uint Pref = 1024;
    private const uint Blwf = 2048;
    private const uint Abvf = 4096;
    private const uint Half = 8192;
    private const uint Pstf = 16384;
    private const uint IndicInit = 32768;

    /// <summary>
    /// Stage 2 is the first basic feature and stage 13 the presentation stage. ShapeIndic applies
    /// stages 2 to 12 between the two reorderings.
    /// </summary>
    private const int FirstBasicStage = 2;
    private const int PresentationStage = 13;
    /// <summary>
    /// The syllable window. Window glyphs occupy bits 0 to 61, so One shifts a state no higher than
    /// bit 62, inside a ulong.
    /// </summary>
    private const int MaxSyllableLength = 62;

    /// <summary>
    /// PresentationForms tries the lam-alef ligature only for this letter.
    /// </summary>
    private const int Lam = 0x644;

    // The global mask and the Arabic joining-form masks.
    private const uint Global = 0x01;
    /// <summary>
    /// Joining-form bits. ArabicJoining sets at most one per glyph, and BuildPlan pairs each with
    /// its form feature.
    /// </summary>
    private const uint Isol = 0x02, Fina = 0x04, Fin2 = 0x08, Fin3 = 0x10;
    /// <summary>
    /// Rtlm marks glyphs that AddCharacter could not mirror through the character map.
    /// </summary>
    private const uint Medi = 0x20, Med2 = 0x40, Init = 0x80, Rtlm = 0x100;

    /// <summary>A mask that matches every glyph: the feature applies everywhere.</summary>
    private const uint AllGlyphs = 0xFFFFFFFF;

    /// <summary>
    /// Includes vowels, placeholders and dotted circles, so a syllable without a consonant still
    /// has a base candidate.
    /// </summary>
    private static readonly ulong ConsonantCategories =
        Flag(IndicCat.C) | Flag(IndicCat.CS) | Flag(IndicCat.Ra)
        | Flag(IndicCat.CM) | Flag(IndicCat.V) | Flag(IndicCat.Placeholder)
        | Flag(IndicCat.DottedCircle);

    /// <summary>
    /// Joiners are skipped around halants and a reph; in InitialReordering they take the position
    /// of the glyph before them.
    /// </summary>
    private static readonly ulong JoinerCategories = Flag(IndicCat.ZWJ) | Flag(IndicCat.ZWNJ);

    private static readonly ulong MatraCategories = Flag(IndicCat.M) | Flag(IndicCat.MPst);

    /// <summary>The joining-form machine, HarfBuzz's: per state and joining
    /// column, the previous character's form, the current one's, and the
    /// next state.</summary>
    private static readonly (Form left, Form middle, byte newState)[,] Machine =
    {
        // Columns: non-joining, left, right, dual, alaph, dalath-rish.
        // State 0: the previous character does not join.
        {
            (Form.None, Form.None, 0),
            (Form.None, Form.Isol, 2),
            (Form.None, Form.Isol, 1),
            (Form.None, Form.Isol, 2),
            (Form.None, Form.Isol, 1),
            (Form.None, Form.Isol, 6),
        },
        // State 1: the previous character is right-joining or an isolated alaph.
        {
            (Form.None, Form.None, 0),
            (Form.None, Form.Isol, 2),
            (Form.None, Form.Isol, 1),
            (Form.None, Form.Isol, 2),
            (Form.None, Form.Fin2, 5),
            (Form.None, Form.Isol, 6),
        },
        // State 2: the previous character is isolated and willing to join.
        {
            (Form.None, Form.None, 0),
            (Form.None, Form.Isol, 2),
            (Form.Init, Form.Fina, 1),
            (Form.Init, Form.Fina, 3),
            (Form.Init, Form.Fina, 4),
            (Form.Init, Form.Fina, 6),
        },
        // State 3: the previous character is final and willing to join.
        {
            (Form.None, Form.None, 0),
            (Form.None, Form.Isol, 2),
            (Form.Medi, Form.Fina, 1),
            (Form.Medi, Form.Fina, 3),
            (Form.Medi, Form.Fina, 4),
            (Form.Medi, Form.Fina, 6),
        },
        // State 4: the previous character is a final alaph.
        {
            (Form.None, Form.None, 0),
            (Form.None, Form.Isol, 2),
            (Form.Med2, Form.Isol, 1),
            (Form.Med2, Form.Isol, 2),
            (Form.Med2, Form.Fin2, 5),
            (Form.Med2, Form.Isol, 6),
        },
        // State 5: the previous character is an alaph in its second or third final form.
        {
            (Form.None, Form.None, 0),
            (Form.None, Form.Isol, 2),
            (Form.Isol, Form.Isol, 1),
            (Form.Isol, Form.Isol, 2),
            (Form.Isol, Form.Fin2, 5),
            (Form.Isol, Form.Isol, 6),
        },
        // State 6: the previous character is dalath or rish.
        {
            (Form.None, Form.None, 0),
            (Form.None, Form.Isol, 2),
            (Form.None, Form.Isol, 1),
            (Form.None, Form.Isol, 2),
            (Form.None, Form.Fin3, 5),
            (Form.None, Form.Isol, 6),
        },
    };

    /// <summary>
    /// Machine cells hold these, and None means the step sets no form.
    /// </summary>
    private enum Form : byte
    {
        None,
        Isol,
        Fina,
        Fin2,
        Fin3,
        Medi,
        Med2,
        Init,
    }

    /// <summary>
    /// The values are the Machine's column indices, so their order must match the table's columns.
    /// </summary>
    private enum JoiningColumn
    {
        NonJoining,
        Left,
        Right,
        Dual,
        Alaph,
        DalathRish,
    }

    /// <summary>
    /// Isolated through Medial are the indices passed to UnicodeTables.PresentationForm and
    /// LamAlef. None is −1, and callers check for it first.
    /// </summary>
    private enum PresentationForm
    {
        None = -1,
        Isolated,
        Final,
        Initial,
        Medial,
    }

    private partial struct LookupPass(OpenTypeLayout? layout, GlyphRun run, bool rtl)
    {
        private readonly OpenTypeLayout? _layout = layout;
        private readonly GlyphRun _run = run;
        private readonly bool _rtl = rtl;
        /// <summary>
        /// The limits come from the run's length when the pass is built. The pass is a mutable
        /// struct held in a local, so every Apply on it shares one budget and one ligature counter;
        /// a copy would take its own.
        /// </summary>
        private readonly int _maxLength = OpenTypeLayout.MaxRunLength(run.Count);
        /// <summary>
        /// Ligature ids start at 1 and keep rising across stages.
        /// </summary>
        private int _nextLigatureId = 1;
        private int _operations = OpenTypeLayout.OperationBudget(run.Count);

        /// <summary>
        /// Lookups run in the given order. A lookup found in the sorted manualJoinerLookups is told
        /// that joiners are handled by hand, and none is confined to a syllable.
        /// </summary>
        public void Apply((int lookup, uint mask)[] lookups, bool gpos, int[]? manualJoinerLookups = null)
        {
            if (_layout is null)
                return;

            // An out-of-range index from a malformed table stops the remaining lookups, while the
            // changes already made stay.
            try
            {
                foreach (var (lookup, mask) in lookups)
                {
                    var manualJoiners = manualJoinerLookups is not null && Array.BinarySearch(manualJoinerLookups, lookup) >= 0;
                    _layout.ApplyLookup(_run, gpos, lookup, mask, _rtl, ref _nextLigatureId, ref _operations, _maxLength, false, manualJoiners);
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
            {
                // A malformed lookup ends the pass; the run keeps what was applied.
            }
        }

        /// <summary>One GSUB stage of the Indic plan, each lookup limited to its syllable and
        /// told whether joiners are handled by hand, as its feature says.</summary>
        public void Apply(StageLookup[] stage)
        {
            // The Indic-stage version of Apply, where each StageLookup carries its own syllable
            // limit and joiner handling.
            if (_layout is null)
                return;

            try
            {
                foreach (var lookup in stage)
                    _layout.ApplyLookup(_run, false, lookup.Lookup, lookup.Mask, _rtl, ref _nextLigatureId, ref _operations, _maxLength, lookup.PerSyllable, lookup.ManualJoiners);
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
            {
                // A malformed lookup ends the pass; the run keeps what was applied.
            }
        }
    }

    private static void Compose(FontProgram font, OpenTypeLayout? layout, GlyphRun run)
    {
        // Canonical composition where the font has the composed glyph.
        for (var i = 0; i + 1 < run.Count; i++)
        {
            var glyph = run[i];

            // Only bases below 0x600 with class 0 go through normalization. Marks in the Arabic
            // range and code points above it are not composed here.
            if (glyph.CodePoint < ComposedFirst && UnicodeTables.CombiningClass(glyph.CodePoint) == 0)
                ComposeCanonically(font, layout, run, i);
            else
            {
                // An Arabic-block base composes with each following
                // character in turn, while the font has the result.
                if (glyph.CodePoint is >= ComposedFirst and <= ComposedLast && !IsMark(glyph.Props))
                {
                    // The next character need not be a mark, since the table alone decides. Each
                    // result grows the same glyph, so a chain folds into one glyph.
                    while (i + 1 < run.Count)
                    {
                        var composed = UnicodeTables.Compose(glyph.CodePoint, run[i + 1].CodePoint);

                        if (composed == 0)
                            break;

                        var gid = font.GlyphId(composed);

                        if (gid == 0)
                            break;

                        var mark = run[i + 1];
                        glyph.CodePoint = composed;
                        glyph.Gid = gid;
                        glyph.Props = layout is { HasGlyphClasses: true } ? layout.GlyphProps(gid) : 2;
                        glyph.Length = Math.Max(glyph.Cluster + glyph.Length, mark.Cluster + mark.Length) - glyph.Cluster;
                        run[i] = glyph;
                        run.RemoveAt(i + 1);
                    }
                }
            }
        }
    }

    /// <summary>The canonical composition of a letter and a mark, or 0.</summary>
    private static int ComposePair(int letter, int mark)
    {
        // Uses .NET's NFC normalization, and only a result that is a single code point counts.
        // Example: e followed by U+0301 gives U+00E9.
        var composed = (char.ConvertFromUtf32(letter) + char.ConvertFromUtf32(mark)).Normalize(NormalizationForm.FormC);

        return composed.Length == 2 && char.IsSurrogatePair(composed, 0)
            ? char.ConvertToUtf32(composed, 0)
            : composed.Length == 1
                ? composed[0]
                : 0;
    }

    private static void ComposeCanonically(FontProgram font, OpenTypeLayout? layout, GlyphRun run, int i)
    {
        // blocked is the class of the last mark that stayed. A mark composes only if its class is
        // higher, so an earlier mark of equal or higher class blocks it. Example: a class-220 mark
        // that does not compose, then a class-230 mark: the second may still compose.
        var glyph = run[i];
        var blocked = 0;

        var j = i + 1;

        while (j < run.Count)
        {
            var mark = run[j];
            var markClass = UnicodeTables.CombiningClass(mark.CodePoint);

            // A class-0 character ends the base's marks.
            if (markClass == 0)
                return;

            if (blocked < markClass)
            {
                var composed = ComposePair(glyph.CodePoint, mark.CodePoint);

                var gid = composed == 0 ? 0 : font.GlyphId(composed);

                if (gid != 0)
                {
                    glyph.CodePoint = composed;
                    glyph.Gid = gid;
                    glyph.Props = layout is { HasGlyphClasses: true } ? layout.GlyphProps(gid) : 2;
                    glyph.Length = Math.Max(glyph.Cluster + glyph.Length, mark.Cluster + mark.Length) - glyph.Cluster;
                    run[i] = glyph;
                    run.RemoveAt(j);

                    // The next mark slides into position j, so j does not advance.
                    continue;
                }
            }

            blocked = markClass;
            j++;
        }
    }

    private static int CombiningClass(GlyphRun run, int index) => UnicodeTables.ModifiedCombiningClass(run[index].CodePoint);

    private const int SaraAm = 0xE33;
    private const int LaoOffset = 0x80;
    private const int Nikhahit = 0xE4D;
    private const int SaraAa = 0xE32;

    /// <summary>
    /// Clearing the 0x80 bit maps Lao onto Thai, so both 0xE33 and 0xEB3 match.
    /// </summary>
    private static bool IsSaraAm(int cp) => (cp & ~LaoOffset) == SaraAm;

    private static bool IsAboveBaseMark(int cp)
    {
        var baseCp = cp & ~LaoOffset; // Thai and Lao share the layout
        return baseCp is 0xE31 or >= 0xE34 and <= 0xE37 or 0xE3B or >= 0xE47 and <= 0xE4E;
    }

    /// <summary>Thai and Lao sara am as nikhahit and sara aa, the nikhahit
    /// moved before the above-base marks that precede it.</summary>
    private static void DecomposeSaraAm(GlyphRun run, FontProgram font, OpenTypeLayout? layout)
    {
        for (var i = 0; i < run.Count; i++)
        {
            var glyph = run[i];

            if (!IsSaraAm(glyph.CodePoint))
                continue;

            // The same offset gives Lao's pair: 0xEB3 yields 0xECD and 0xEB2.
            var nikhahit = glyph.CodePoint - SaraAm + Nikhahit;
            var saraAa = glyph.CodePoint - SaraAm + SaraAa;
            var nikhahitGid = font.GlyphId(nikhahit);
            var saraAaGid = font.GlyphId(saraAa);

            // The character is left whole when the font lacks either part.
            if (nikhahitGid == 0 || saraAaGid == 0)
                continue;

            var mark = glyph;
            mark.CodePoint = nikhahit;
            mark.Gid = nikhahitGid;
            // The nikhahit has length 0 on the sara am's cluster, so the cluster's span stays on
            // the sara aa.
            mark.Length = 0;
            mark.Props = layout is { HasGlyphClasses: true } ? layout.GlyphProps(nikhahitGid) : 8;

            glyph.CodePoint = saraAa;
            glyph.Gid = saraAaGid;
            glyph.Props = layout is { HasGlyphClasses: true } ? layout.GlyphProps(saraAaGid) : 2;
            run[i] = glyph;

            var position = i;

            // The nikhahit goes before any above-base marks directly before the character.
            while (position > 0 && IsAboveBaseMark(run[position - 1].CodePoint))
                position--;

            run.Insert(position, mark);
            // The insert pushed the sara aa one place right, and this skips past it.
            i++;
        }
    }

    // The machines' start states per consonant class.
    private static ReadOnlySpan<byte> AboveStart => [0, 1, 0, 0, 3];
    /// <summary>
    /// Indexed by ThaiConsonant, with the last entry for anything that is not a consonant.
    /// </summary>
    private static ReadOnlySpan<byte> BelowStart => [0, 0, 1, 2, 2];

    /// <summary>
    /// The order matters, since the values index AboveStart and BelowStart.
    /// </summary>
    private enum ThaiConsonant : byte { Normal, Ascender, RemovableDescender, StrictDescender, NotConsonant }
    /// <summary>
    /// Above, Below and Tone are the machines' column indices. NotMark is filtered out before the
    /// tables are read.
    /// </summary>
    private enum ThaiMark : byte { Above, Below, Tone, NotMark }

    /// <summary>
    /// The specific consonants are listed before the general range so they match first.
    /// </summary>
    private static ThaiConsonant ThaiConsonantOf(int cp) => cp switch
    {
        0xE1B or 0xE1D or 0xE1F => ThaiConsonant.Ascender,
        0xE0D or 0xE10 => ThaiConsonant.RemovableDescender,
        0xE0E or 0xE0F => ThaiConsonant.StrictDescender,
        >= 0xE01 and <= 0xE2E => ThaiConsonant.Normal,
        _ => ThaiConsonant.NotConsonant
    };

    /// <summary>
    /// The above, below and tone sets pick the column of both machines; every other character
    /// counts as a non-mark and restarts them.
    /// </summary>
    private static ThaiMark ThaiMarkOf(int cp) => cp switch
    {
        0xE31 or (>= 0xE34 and <= 0xE37) or 0xE47 or 0xE4D or 0xE4E => ThaiMark.Above,
        >= 0xE38 and <= 0xE3A => ThaiMark.Below,
        >= 0xE48 and <= 0xE4C => ThaiMark.Tone,
        _ => ThaiMark.NotMark
    };

    private enum ThaiAction : byte { None, ShiftDown, ShiftLeft, ShiftDownLeft, RemoveDescender }

    /// <summary>The Thai above-base and below-base machines of HarfBuzz's
    /// fallback shaping: per state and mark class (above, below, tone), the
    /// action and the next state.</summary>
    private static readonly (ThaiAction action, byte state)[,] AboveMachine =
    {
        { (ThaiAction.None, 3), (ThaiAction.None, 0), (ThaiAction.ShiftDown, 3) }, // after a normal consonant
        { (ThaiAction.ShiftLeft, 2), (ThaiAction.None, 1), (ThaiAction.ShiftDownLeft, 2) }, // after an ascender
        { (ThaiAction.None, 3), (ThaiAction.None, 2), (ThaiAction.ShiftLeft, 3) }, // after an above mark on an ascender
        { (ThaiAction.None, 3), (ThaiAction.None, 3), (ThaiAction.None, 3) }, // after an above mark
    };

    /// <summary>
    /// A strict descender shifts a following below mark down. A removable one has its descender
    /// removed by the first below mark.
    /// </summary>
    private static readonly (ThaiAction action, byte state)[,] BelowMachine =
    {
        { (ThaiAction.None, 0), (ThaiAction.None, 2), (ThaiAction.None, 0) }, // after a consonant without descender
        { (ThaiAction.None, 1), (ThaiAction.RemoveDescender, 2), (ThaiAction.None, 1) }, // after a removable descender
        { (ThaiAction.None, 2), (ThaiAction.ShiftDown, 2), (ThaiAction.None, 2) }, // after a strict descender or a below mark
    };

    /// <summary>Thai marks without the font's own layout: each mark after a
    /// consonant runs the above-base and below-base machines, and a matched
    /// action swaps the mark - or, removing a descender, the consonant - for
    /// the font's private-use glyph.</summary>
    private static void ThaiPrivateUseForms(FontProgram font, OpenTypeLayout? layout, GlyphRun run)
    {
        // Starts as if after a non-consonant: above state 3, which never acts, and below state 2.
        var aboveState = AboveStart[4];
        var belowState = BelowStart[4];
        var markStart = 0;

        for (var i = 0; i < run.Count; i++)
        {
            var mark = ThaiMarkOf(run[i].CodePoint);

            // A non-mark glyph restarts both machines by its consonant class and becomes the
            // target for descender removal.
            if (mark == ThaiMark.NotMark)
            {
                var c = ThaiConsonantOf(run[i].CodePoint);
                aboveState = AboveStart[(byte)c];
                belowState = BelowStart[(byte)c];
                markStart = i;
                continue;
            }

            var (aboveAction, newAbove) = AboveMachine[aboveState, (int)mark];
            var (belowAction, newBelow) = BelowMachine[belowState, (int)mark];
            aboveState = newAbove;
            belowState = newBelow;

            // The above-base action wins, and the below machine acts only when the above one does
            // nothing. Example: an ascender consonant 0xE1B, then tone mark 0xE48: above state 1
            // gives ShiftDownLeft on the tone mark, and below state 0 gives nothing.
            var action = aboveAction != ThaiAction.None ? aboveAction : belowAction;
            var target = action == ThaiAction.RemoveDescender ? markStart : i;

            if (action != ThaiAction.None)
            {
                var gid = ThaiPrivateUseGlyph(font, run[target].CodePoint, action);

                if (gid != 0)
                {
                    var target2 = run[target];
                    target2.Gid = gid;

                    // Props changes only when the font has glyph classes; otherwise the glyph
                    // keeps the value AddCharacter gave it.
                    if (layout is { HasGlyphClasses: true })
                        target2.Props = layout.GlyphProps(gid);

                    run[target] = target2;
                }
            }
        }
    }

    /// <summary>The private-use glyph for one character and action: the
    /// Windows-style code point first, then the Mac-style one.</summary>
    private static int ThaiPrivateUseGlyph(FontProgram font, int cp, ThaiAction action)
    {
        // Example: ShiftDown on 0xE49 gives primary 0xF70B and fallback 0xF88E.
        var (primary, fallback) = action switch
        {
            ThaiAction.ShiftDown when cp is >= 0xE48 and <= 0xE4C => (0xF70A + cp - 0xE48, 0xF88B + (cp - 0xE48) * 3),
            ThaiAction.ShiftDown when cp is >= 0xE38 and <= 0xE3A => (0xF718 + cp - 0xE38, 0xF89B + cp - 0xE38),
            ThaiAction.ShiftDownLeft when cp is >= 0xE48 and <= 0xE4C => (0xF705 + cp - 0xE48, 0xF88C + (cp - 0xE48) * 3),
            ThaiAction.ShiftLeft when cp is >= 0xE48 and <= 0xE4C => (0xF713 + cp - 0xE48, 0xF88A + (cp - 0xE48) * 3),
            ThaiAction.ShiftLeft when cp is 0xE31 => (0xF710, 0xF884),
            ThaiAction.ShiftLeft when cp is >= 0xE34 and <= 0xE37 => (0xF701 + cp - 0xE34, 0xF885 + cp - 0xE34),
            ThaiAction.ShiftLeft when cp is 0xE47 => (0xF712, 0xF889),
            ThaiAction.ShiftLeft when cp is 0xE4D => (0xF711, 0xF899),
            ThaiAction.RemoveDescender when cp is 0xE0D => (0xF70F, 0xF89A),
            ThaiAction.RemoveDescender when cp is 0xE10 => (0xF700, 0xF89E),
            _ => (0, 0)
        };

        // No mapping for this character and action, so the glyph stays as it is.
        if (primary == 0)
            return 0;

        var gid = font.GlyphId(primary);
        return gid == 0 ? font.GlyphId(fallback) : gid;
    }
}
