/*
 * Resolves a bidirectional embedding level for every character of a text and turns levels into
 * display order, following UAX #9. ResolveLevels builds a Paragraph, which pairs isolate
 * initiators with their PDIs, assigns explicit levels with a stack of DirectionalStatus entries,
 * splits the kept characters into isolating run sequences and lets each sequence resolve weak
 * types, bracket pairs, neutrals and implicit levels. Every sequence writes into the paragraph's
 * one Levels array but works on its own copy of the types. Callers then apply ResetWhitespace (L1)
 * to the returned levels and VisualOrder (L2) to get a permutation, while VisualText reverses and
 * mirrors a right-to-left string on its own.
 */
using System.Text;

namespace PdfPecker.Text;

/// <summary>
/// The Unicode Bidirectional Algorithm (UAX #9): resolve each character's embedding level
/// from its directional class, and reorder a line for display.
/// </summary>
internal static class Bidi
{
    /// <summary>
    /// Highest explicit level; an embedding or isolate that would go above it is counted as
    /// overflow instead of pushed, which keeps the stack below within MaxDepth + 2 entries.
    /// </summary>
    private const int MaxDepth = 125;
    /// <summary>
    /// BD16's limit: FindBracketPairs stops scanning a sequence once this many opening brackets are
    /// waiting for a partner.
    /// </summary>
    private const int MaxOpenBrackets = 63;

    /// <summary>X1–X8 for the whole text: an explicit level per character.</summary>
    public static byte[] ResolveLevels(BidiClass[] types, int[] codePoints, int paragraphLevel)
    {
        // A negative paragraphLevel asks for P2–P3 over the whole text; FirstStrongLevel stops at
        // the first B, so that first paragraph decides the level used for all of them.
        var paragraph = new Paragraph(types, codePoints,
            paragraphLevel < 0 ? FirstStrongLevel(types) : paragraphLevel);
        paragraph.Resolve();
        // The paragraph's own array is returned, already holding the final levels written by every
        // run sequence.
        return paragraph.Levels;
    }

    /// <summary>L1: a segment or paragraph separator, and any whitespace run before it or at
    /// the end, take the paragraph level.</summary>
    public static void ResetWhitespace(
        ReadOnlySpan<BidiClass> originalTypes, Span<byte> levels, int paragraphLevel)
    {
        // Scanning backwards, whitespace counts as trailing until a non-whitespace character is
        // met; a B or S makes what precedes it trailing again. Example: types R WS S WS at levels
        // 1 1 1 1 with paragraph level 0 give 1 0 0 0.
        var atLineEnd = true;
        for (var i = levels.Length - 1; i >= 0; i--)
        {
            // Original types are read, so a directional override cannot hide whitespace from this
            // rule.
            var type = originalTypes[i];
            if (type is BidiClass.B or BidiClass.S) { levels[i] = (byte)paragraphLevel; atLineEnd = true; }
            else if (type == BidiClass.WS || IsIsolateControl(type) || IsRemovedByX9(type))
            { if (atLineEnd) levels[i] = (byte)paragraphLevel; }
            else atLineEnd = false;
        }
    }

    /// <summary>L2: from the highest level down, reverse each maximal run at least that high.</summary>
    public static int[] VisualOrder(ReadOnlySpan<byte> levels)
    {
        var order = new int[levels.Length];
        // order[v] is the logical index of the character shown at visual position v; it starts as
        // the identity.
        for (var i = 0; i < order.Length; i++) order[i] = i;
        var highest = 0;
        // Stays int.MaxValue when no level is odd; then the loop runs no pass, which matches the
        // rule because with only even levels the reversals at 2k and 2k−1 cover the same runs and
        // cancel.
        var lowestOdd = int.MaxValue;
        foreach (var level in levels)
        {
            if (level > highest) highest = level;
            if ((level & 1) != 0 && level < lowestOdd) lowestOdd = level;
        }
        for (var level = highest; level >= lowestOdd && level > 0; level--)
        {
            for (var i = 0; i < levels.Length;)
            {
                // Levels are looked up through order because earlier passes have already permuted
                // positions. Example: levels 0 1 1 2 2 0 give 0 1 2 4 3 5 after level 2, then 0 3
                // 4 2 1 5 after level 1.
                if (levels[order[i]] < level) { i++; continue; }
                var start = i;
                while (i < levels.Length && levels[order[i]] >= level) i++;
                Array.Reverse(order, start, i - start);
            }
        }
        return order;
    }

    /// <summary>A right-to-left string in display order: the characters reversed and
    /// mirrored (L4). A surrogate pair keeps its own order and is not mirrored.</summary>
    public static string VisualText(string s)
    {
        var sb = new StringBuilder(s.Length);
        // The whole string is reversed without regard to levels, so any left-to-right digits
        // inside would come out reversed too.
        for (var i = s.Length - 1; i >= 0; i--)
        {
            if (char.IsLowSurrogate(s[i]) && i > 0 && char.IsHighSurrogate(s[i - 1]))
            {
                // The high surrogate is appended before the low one so the reversed pair stays a
                // valid code point.
                sb.Append(s[i - 1]).Append(s[i]);
                i--;
                continue;
            }
            var mirrored = UnicodeTables.Mirror(s[i]);
            // A mirror value that does not fit in one UTF-16 unit leaves the character as it was;
            // a lone surrogate also goes through this path.
            sb.Append(mirrored < 0x10000 ? (char)mirrored : s[i]);
        }
        return sb.ToString();
    }

    /// <summary>P2–P3: 1 if the first strong character outside isolates is R or AL, else 0;
    /// a paragraph separator ends the search.</summary>
    public static int FirstStrongLevel(
        ReadOnlySpan<BidiClass> types, int start = 0, int end = -1)
    {
        // An end of −1 means the end of the span; Paragraph passes an FSI's range from the
        // character after it to its PDI.
        if (end < 0) end = types.Length;
        // Counts the isolates currently open; strong characters inside them are skipped. Example:
        // RLI L PDI R gives 1, because the L sits at depth 1.
        var depth = 0;
        for (var i = start; i < end; i++)
        {
            switch (types[i])
            {
                case BidiClass.L: if (depth == 0) return 0; break;
                case BidiClass.R or BidiClass.AL: if (depth == 0) return 1; break;
                case BidiClass.LRI or BidiClass.RLI or BidiClass.FSI: depth++; break;
                // A PDI without an open isolate is ignored rather than making the depth negative.
                case BidiClass.PDI: if (depth > 0) depth--; break;
                // A paragraph separator ends the search even inside an isolate.
                case BidiClass.B: return 0;
            }
        }
        return 0;
    }

    /// <summary>
    /// These characters are skipped when runs are built and when sos/eos look for neighbors;
    /// Paragraph.Resolve later gives each the level of the character before it.
    /// </summary>
    internal static bool IsRemovedByX9(BidiClass type) =>
        type is BidiClass.BN or BidiClass.RLE or BidiClass.LRE
             or BidiClass.RLO or BidiClass.LRO or BidiClass.PDF;

    private static bool IsIsolateInitiator(BidiClass type) =>
        type is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI;

    private static bool IsIsolateControl(BidiClass type) =>
        type is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI;

    /// <summary>An `L`, `R`, or `ON` class for brackets' pairing (UAX #9 rule N0):
    /// European and Arabic numbers count as right-to-left for this purpose.</summary>
    private static BidiClass StrongDirection(BidiClass type) => type switch
    {
        BidiClass.L => BidiClass.L,
        BidiClass.R or BidiClass.AL or BidiClass.EN or BidiClass.AN => BidiClass.R,
        _ => BidiClass.ON,
    };

    /// <summary>The level's writing direction: L for an even level, R for an odd one.</summary>
    private static BidiClass EmbeddingDirection(int level) =>
        (level & 1) == 0 ? BidiClass.L : BidiClass.R;

    /// <summary>One paragraph's algorithm state for X1-X10.</summary>
    private sealed class Paragraph
    {
        /// <summary>
        /// Left unchanged; read for X9 removal, isolate tests in X10 and the NSM check in
        /// SetBracketType.
        /// </summary>
        private readonly BidiClass[] _originalTypes;
        private readonly int[] _codePoints;
        private readonly int _paragraphLevel;
        /// <summary>
        /// A copy so overrides can retype characters without touching _originalTypes.
        /// </summary>
        private readonly BidiClass[] _types;
        /// <summary>
        /// Filled by explicit resolution, then raised in place by each IsolatingRunSequence.
        /// </summary>
        public readonly byte[] Levels;
        /// <summary>
        /// −1 until MatchIsolates runs; afterwards each initiator holds its PDI's index, or Length
        /// when a B or the text end closes it first.
        /// </summary>
        private readonly int[] _matchingPdi;
        /// <summary>
        /// For each PDI, the initiator it closes, or −1 when it closes none.
        /// </summary>
        private readonly int[] _matchingInitiator;

        public Paragraph(BidiClass[] types, int[] codePoints, int paragraphLevel)
        {
            _originalTypes = types;
            _codePoints = codePoints;
            _paragraphLevel = paragraphLevel;
            _types = (BidiClass[])types.Clone();
            Levels = new byte[types.Length];
            _matchingPdi = new int[types.Length];
            _matchingInitiator = new int[types.Length];
        }

        public int Length => _types.Length;
        public int ParagraphLevel => _paragraphLevel;
        public BidiClass OriginalType(int i) => _originalTypes[i];
        public BidiClass Type(int i) => _types[i];
        public int CodePoint(int i) => _codePoints[i];
        /// <summary>
        /// Since MatchIsolates gives every initiator an index or Length, this is true for any
        /// initiator once it has run.
        /// </summary>
        public bool HasMatchingPdi(int initiator) => _matchingPdi[initiator] >= 0;

        /// <summary>X1-X8: explicit levels, then X9 for the characters those rules removed.</summary>
        public void Resolve()
        {
            // Order matters: FSI direction needs the PDI positions, and level runs need the
            // explicit levels.
            MatchIsolates();
            ResolveExplicitLevels();
            // IsolatingRunSequences constructs every sequence before any resolves, so each sos and
            // eos is computed from explicit levels rather than implicit ones another sequence
            // already raised.
            foreach (var run in IsolatingRunSequences())
                run.Resolve();
            for (var i = 0; i < Length; i++)
            {
                if (IsRemovedByX9(_originalTypes[i]))
                    Levels[i] = i == 0 ? (byte)_paragraphLevel : Levels[i - 1];
            }
            for (var i = 0; i < Length; i++)
            {
                // Done last, since as a neutral a B may have been given a higher level by I1–I2.
                if (_originalTypes[i] == BidiClass.B) Levels[i] = (byte)_paragraphLevel;
            }
        }

        private void MatchIsolates()
        {
            Array.Fill(_matchingPdi, -1);
            Array.Fill(_matchingInitiator, -1);
            var stack = new Stack<int>();
            for (var i = 0; i < Length; i++)
            {
                var type = _types[i];
                if (IsIsolateInitiator(type)) stack.Push(i);
                else if (type == BidiClass.PDI && stack.Count > 0)
                {
                    var init = stack.Pop();
                    _matchingPdi[init] = i;
                    _matchingInitiator[i] = init;
                }
                else if (type == BidiClass.B)
                {
                    // A paragraph separator ends the paragraph, so every initiator still open is
                    // treated as if its pop came at the end.
                    foreach (var init in stack) _matchingPdi[init] = Length;
                    stack.Clear();
                }
            }
            // Initiators still open at the text end get Length, which NextRun reads as no PDI.
            foreach (var init in stack) _matchingPdi[init] = Length;
        }

        private void ResolveExplicitLevels()
        {
            var stack = new DirectionalStatus[MaxDepth + 2];
            var top = 0;
            stack[0] = new DirectionalStatus
            {
                Level = (byte)_paragraphLevel,
                Override = BidiClass.ON,
                Isolate = false,
            };
            // X1 counters: isolates and embeddings that overflowed, and isolates actually pushed,
            // which decide what a later PDF or PDI undoes.
            var overflowIsolate = 0;
            var overflowEmbedding = 0;
            var validIsolate = 0;

            for (var i = 0; i < Length; i++)
            {
                switch (_types[i])
                {
                    case BidiClass.LRE or BidiClass.LRO or BidiClass.RLE or BidiClass.RLO
                        or BidiClass.LRI or BidiClass.RLI or BidiClass.FSI:
                    {
                        var isolate = IsIsolateInitiator(_types[i]);
                        // The FSI is scanned before any overrides reach the characters after it,
                        // so its contents are judged by their original classes.
                        var rightToLeftInitiator = _types[i] is BidiClass.RLE or BidiClass.RLO
                            or BidiClass.RLI || (_types[i] == BidiClass.FSI
                                && FirstStrongLevel(_types,
                                    i + 1,
                                    _matchingPdi[i] < 0 ? Length : _matchingPdi[i]) == 1);
                        if (isolate)
                        {
                            // An isolate initiator belongs to the outer level and takes the outer
                            // override, so it is set before the push.
                            Levels[i] = stack[top].Level;
                            ApplyOverride(stack[top], i);
                        }
                        var currentLevel = stack[top].Level;
                        // Example: from level 0, RTL gives 1 and LTR gives 2; from level 1, RTL
                        // gives 3 and LTR gives 2.
                        var newLevel = rightToLeftInitiator
                            ? (currentLevel + 1) | 1    // least-greater odd level
                            : (currentLevel + 2) & ~1;  // least-greater even level
                        // Any pending overflow blocks all deeper pushes, even ones that would fit,
                        // until a PDI, PDF or B clears it.
                        if (newLevel <= MaxDepth && overflowIsolate == 0 && overflowEmbedding == 0)
                        {
                            if (isolate) validIsolate++;
                            stack[++top] = new DirectionalStatus
                            {
                                Level = (byte)newLevel,
                                Override = _types[i] == BidiClass.LRO ? BidiClass.L
                                    : _types[i] == BidiClass.RLO ? BidiClass.R : BidiClass.ON,
                                Isolate = isolate,
                            };
                            if (!isolate) Levels[i] = (byte)newLevel;
                        }
                        else
                        {
                            // Level too high to push: count the overflow and leave the entry
                            // unchanged, so the matching PDF knows what to do.
                            if (isolate) overflowIsolate++;
                            else if (overflowIsolate == 0) overflowEmbedding++;
                            Levels[i] = stack[top].Level;
                        }
                        break;
                    }
                    case BidiClass.PDI:
                        // An overflowed isolate is closed first; otherwise a pushed one pops
                        // embeddings down to it and then itself. A PDI that closes neither leaves
                        // the stack as it is.
                        if (overflowIsolate > 0) overflowIsolate--;
                        else if (validIsolate > 0)
                        {
                            overflowEmbedding = 0;
                            while (!stack[top].Isolate) top--;
                            top--;
                            validIsolate--;
                        }
                        // Set after popping, so a matched PDI gets the same level as its
                        // initiator.
                        Levels[i] = stack[top].Level;
                        ApplyOverride(stack[top], i);
                        break;
                    case BidiClass.PDF:
                        Levels[i] = stack[top].Level;
                        if (overflowIsolate > 0) break;
                        if (overflowEmbedding > 0) { overflowEmbedding--; break; }
                        // A PDF never pops an isolate entry or the base entry, so stray PDFs are
                        // harmless.
                        if (!stack[top].Isolate && top >= 1) top--;
                        break;
                    case BidiClass.B:
                        Levels[i] = (byte)_paragraphLevel;
                        // Each paragraph after a B starts from a fresh state, at the same
                        // paragraph level as the first.
                        top = 0;
                        overflowIsolate = 0;
                        overflowEmbedding = 0;
                        validIsolate = 0;
                        break;
                    case BidiClass.BN:
                        // BN gets a level but no override, so it stays BN and is later dropped by
                        // X9.
                        Levels[i] = stack[top].Level;
                        break;
                    default:
                        Levels[i] = stack[top].Level;
                        ApplyOverride(stack[top], i);
                        break;
                }
            }
        }

        private void ApplyOverride(DirectionalStatus status, int i)
        {
            // ON in Override means no override is active.
            if (status.Override != BidiClass.ON) _types[i] = status.Override;
        }

        /// <summary>X10: split the text, without the characters X9 removes, into level runs,
        /// and chain each run that ends in an isolate initiator to the run of its matching PDI.</summary>
        private List<IsolatingRunSequence> IsolatingRunSequences()
        {
            // kept lists the positions that survive X9, in order; runs holds start offsets into
            // kept and ends with a sentinel, so run r covers runs[r] up to runs[r + 1].
            var kept = new int[Length];
            var keptCount = 0;
            var runs = new List<int>();
            var runOf = new int[Length];

            int RunLength(int run) => runs[run + 1] - runs[run];
            int RunLast(int run) => kept[runs[run + 1] - 1];
            // The run whose PDI continues this run's sequence, or −1 when the run does not end in
            // an isolate initiator or that initiator's PDI never came.
            int NextRun(int run)
            {
                var pdi = RunLast(run);
                if (!IsIsolateInitiator(_originalTypes[pdi])) return -1;
                var matching = _matchingPdi[pdi];
                return matching >= 0 && matching < Length ? runOf[matching] : -1;
            }

            var level = -1;
            for (var i = 0; i < Length; i++)
            {
                if (IsRemovedByX9(_originalTypes[i])) continue;
                // A run starts wherever the explicit level changes. Example: levels 0 0 1 1 0 with
                // nothing removed give runs 0 2 4 5.
                if (runs.Count == 0 || level != Levels[i]) { runs.Add(keptCount); level = Levels[i]; }
                runOf[i] = runs.Count - 1;
                kept[keptCount++] = i;
            }
            // With empty text runs is just this sentinel, so no sequences are made.
            runs.Add(keptCount);

            var sequences = new List<IsolatingRunSequence>();
            for (var run = 0; run < runs.Count - 1; run++)
            {
                var first = kept[runs[run]];
                // Such a run was already appended to the sequence of the run holding its
                // initiator.
                if (_originalTypes[first] == BidiClass.PDI && _matchingInitiator[first] >= 0)
                    continue;   // continued from an earlier run
                var length = 0;
                // The chain is walked twice: first to size the array, then to copy the positions.
                for (var r = run; r >= 0; r = NextRun(r))
                    length += RunLength(r);
                var indices = new int[length];
                var n = 0;
                for (var r = run; r >= 0; r = NextRun(r))
                {
                    Array.Copy(kept, runs[r], indices, n, RunLength(r));
                    n += RunLength(r);
                }
                sequences.Add(new IsolatingRunSequence(this, indices));
            }
            return sequences;
        }
    }

    /// <summary>X10's isolating run sequence: the runs joined through their isolates, with
    /// the start-of-sequence and end-of-sequence directions they resolve against.</summary>
    private sealed class IsolatingRunSequence
    {
        private readonly Paragraph _paragraph;
        private readonly int[] _indices;
        private readonly BidiClass[] _types;
        private readonly int _level;
        private readonly BidiClass _sos;
        private readonly BidiClass _eos;

        /// <param name="indices">positions into the paragraph, in X10 order</param>
        public IsolatingRunSequence(Paragraph paragraph, int[] indices)
        {
            _paragraph = paragraph;
            _indices = indices;
            // The sequence resolves its own copy of the types; only levels go back to the
            // paragraph.
            _types = new BidiClass[indices.Length];
            for (var i = 0; i < indices.Length; i++)
                _types[i] = paragraph.Type(indices[i]);
            // All runs of a sequence share one level, since a matched PDI takes its initiator's
            // level.
            _level = paragraph.Levels[indices[0]];

            var first = indices[0];
            var last = indices[^1];
            var previousLevel = paragraph.ParagraphLevel;
            // Finds the previous character that X9 keeps, or uses the paragraph level at the
            // start.
            for (var i = first - 1; i >= 0; i--)
            {
                if (IsRemovedByX9(paragraph.OriginalType(i))) continue;
                previousLevel = paragraph.Levels[i];
                break;
            }
            var nextLevel = paragraph.ParagraphLevel;
            // A sequence ending in an isolate initiator takes the paragraph level for its end,
            // since its content lies in a different sequence.
            if (!IsIsolateInitiator(paragraph.OriginalType(last)) || !paragraph.HasMatchingPdi(last))
            {
                for (var i = last + 1; i < paragraph.Length; i++)
                {
                    if (IsRemovedByX9(paragraph.OriginalType(i))) continue;
                    nextLevel = paragraph.Levels[i];
                    break;
                }
            }
            // The higher of the two levels decides. Example: a level 1 sequence after level 2 text
            // gets sos L.
            _sos = EmbeddingDirection(Math.Max(previousLevel, _level));
            _eos = EmbeddingDirection(Math.Max(nextLevel, _level));
        }

        public void Resolve()
        {
            // Each pass reads the types the previous one left, so this order is required.
            ResolveWeakTypes();
            ResolvePairedBrackets();
            ResolveNeutralTypes();
            ResolveImplicitLevels();
        }

        /// <summary>W1-W7: numbers, separators, and terminators between the stronger types
        /// that bound them.</summary>
        private void ResolveWeakTypes()
        {
            var count = _types.Length;
            var previous = _sos;
            for (var i = 0; i < count; i++)
            {
                // W1: an NSM copies the type before it, sos at the start, and ON after an isolate
                // initiator or PDI.
                if (_types[i] == BidiClass.NSM)
                    _types[i] = previous;                 // W1
                else
                    previous = IsIsolateControl(_types[i]) ? BidiClass.ON : _types[i];
            }

            var lastStrong = _sos;
            for (var i = 0; i < count; i++)
            {
                var type = _types[i];
                if (type is BidiClass.L or BidiClass.R or BidiClass.AL)
                    lastStrong = type;                    // W2
                else if (type == BidiClass.EN && lastStrong == BidiClass.AL)
                    _types[i] = BidiClass.AN;
            }
            for (var i = 0; i < count; i++)
            {
                if (_types[i] == BidiClass.AL) _types[i] = BidiClass.R;   // W3
            }
            // The ends are skipped because W4 needs a neighbor on both sides; an updated left
            // neighbor is used, so EN CS EN CS EN becomes all EN.
            for (var i = 1; i < count - 1; i++)
            {
                if (_types[i] == BidiClass.ES
                    && _types[i - 1] == BidiClass.EN && _types[i + 1] == BidiClass.EN)
                    _types[i] = BidiClass.EN;                           // W4
                else if (_types[i] == BidiClass.CS && _types[i - 1] is BidiClass.EN or BidiClass.AN
                    && _types[i + 1] == _types[i - 1])
                    _types[i] = _types[i - 1];                          // W4
            }
            for (var i = 0; i < count; i++)
            {
                if (_types[i] != BidiClass.ET) continue;        // W5
                var start = i;
                while (i < count && _types[i] == BidiClass.ET) i++;
                // W5: a run of ETs becomes EN if an EN is on either side. Example: ET ET EN gives
                // EN EN EN.
                if ((start > 0 && _types[start - 1] == BidiClass.EN)
                    || (i < count && _types[i] == BidiClass.EN))
                    Array.Fill(_types, BidiClass.EN, start, i - start);
                // Steps back because the inner while already moved past the run.
                i--;
            }
            for (var i = 0; i < count; i++)
            {
                var type = _types[i];
                if (type is BidiClass.ES or BidiClass.ET or BidiClass.CS)   // W6
                    _types[i] = BidiClass.ON;
            }
            lastStrong = _sos;
            for (var i = 0; i < count; i++)
            {
                var type = _types[i];
                // W7: EN takes L after L or after an L sos.
                if (type is BidiClass.L or BidiClass.R) lastStrong = type;  // W7
                else if (type == BidiClass.EN && lastStrong == BidiClass.L)
                    _types[i] = BidiClass.L;
            }
        }

        /// <summary>N0: the bracket pairs, each resolved from its contents' strong
        /// directions and then, if needed, the text before the open bracket.</summary>
        private void ResolvePairedBrackets()
        {
            var pairs = FindBracketPairs();
            var embedding = EmbeddingDirection(_level);
            // Pairs come in order of their opening brackets, so earlier resolutions are visible to
            // ContextBefore for later pairs.
            foreach (var (open, close) in pairs)
            {
                var establishesEmbedding = false;
                var establishesOpposite = false;
                for (var k = open + 1; k < close; k++)
                {
                    var strong = StrongDirection(_types[k]);
                    if (strong == BidiClass.ON) continue;
                    // A strong type matching the embedding decides at once; an opposite one only
                    // counts if none matches.
                    if (strong == embedding) { establishesEmbedding = true; break; }
                    establishesOpposite = true;
                }
                BidiClass direction;
                if (establishesEmbedding) direction = embedding;
                else if (establishesOpposite) direction = ContextBefore(open);
                else continue;   // leave the brackets as they are

                SetBracketType(open, direction);
                SetBracketType(close, direction);
            }
        }

        /// <summary>BD16: the bracket pairs inside this sequence, by position, sorted by the
        /// open bracket; matching stops once 63 brackets are open.</summary>
        private List<(int, int)> FindBracketPairs()
        {
            var pairs = new List<(int Open, int Close)>();
            var stack = new List<(int Character, int Position)>();   // bottom → top
            for (var i = 0; i < _types.Length; i++)
            {
                // Only characters still ON are considered, so overridden brackets are excluded.
                if (_types[i] != BidiClass.ON) continue;
                var codePoint = _paragraph.CodePoint(_indices[i]);
                var bracket = UnicodeTables.Bracket(codePoint, out var isOpen);
                // A zero from Bracket is treated as not a bracket.
                if (bracket == 0) continue;
                if (isOpen)
                {
                    // The scan stops for the rest of the sequence; pairs already found are kept.
                    if (stack.Count == MaxOpenBrackets) break;
                    // The opener is stored as the canonical form of the value Bracket gave for it,
                    // to be compared with a closer's own canonical code point.
                    stack.Add((UnicodeTables.CanonicalBracket(bracket), i));
                }
                else
                {
                    var wanted = UnicodeTables.CanonicalBracket(codePoint);
                    // Searches down the stack; a match pairs and pops it with everything above,
                    // while a closer with no match changes nothing.
                    for (var j = stack.Count - 1; j >= 0; j--)
                    {
                        if (stack[j].Character != wanted) continue;
                        pairs.Add((stack[j].Position, i));
                        stack.RemoveRange(j, stack.Count - j);
                        break;
                    }
                }
            }
            // Pairs are added in order of closing, so they are sorted by opening position here.
            pairs.Sort((a, b) => a.Open.CompareTo(b.Open));   // by position in the sequence
            return pairs;
        }

        private BidiClass ContextBefore(int position)
        {
            for (var j = position - 1; j >= 0; j--)
            {
                var direction = StrongDirection(_types[j]);
                if (direction != BidiClass.ON) return direction;
            }
            // No strong type before the bracket within the sequence falls back to sos.
            return _sos;
        }

        /// <summary>Retype a bracket and the characters that were NSM right after it.</summary>
        private void SetBracketType(int k, BidiClass type)
        {
            // NSMs after a bracket took ON from W1; the original types identify them so they
            // follow the bracket's new direction.
            _types[k] = type;
            for (var j = k + 1; j < _types.Length
                && _paragraph.OriginalType(_indices[j]) == BidiClass.NSM; j++)
                _types[j] = type;
        }

        /// <summary>N1-N2: a run of neutral or isolate-formatting types takes the direction
        /// both its sides agree on, else the embedding direction.</summary>
        private void ResolveNeutralTypes()
        {
            var count = _types.Length;
            var embedding = EmbeddingDirection(_level);
            for (var i = 0; i < count; i++)
            {
                if (!IsNeutral(_types[i])) continue;
                var start = i;
                while (i < count && IsNeutral(_types[i])) i++;
                // EN and AN on either side count as R; the sequence edges use sos and eos.
                var before = start == 0 ? _sos : StrongDirection(_types[start - 1]);
                var after = i == count ? _eos : StrongDirection(_types[i]);
                // Example at level 0: R ON ON EN gives R R R EN, while R ON L gives R L L.
                Array.Fill(_types, before == after ? before : embedding, start, i - start);
                // Steps back because the inner while already moved past the run.
                i--;
            }
        }

        private static bool IsNeutral(BidiClass type) =>
            type is BidiClass.B or BidiClass.S or BidiClass.WS or BidiClass.ON
                || IsIsolateControl(type);

        /// <summary>I1-I2: in an even level R goes one level up and EN/AN two; in an odd
        /// level L, EN and AN go one level up.</summary>
        private void ResolveImplicitLevels()
        {
            for (var i = 0; i < _types.Length; i++)
            {
                var position = _indices[i];
                // Level from the explicit pass, raised once here for each character. Example: EN
                // at level 0 goes to 2; L at level 1 goes to 2.
                var level = _paragraph.Levels[position];
                var type = _types[i];
                if ((level & 1) == 0)
                {
                    if (type == BidiClass.R) level += 1;
                    else if (type is BidiClass.EN or BidiClass.AN) level += 2;
                }
                else if (type is BidiClass.L or BidiClass.EN or BidiClass.AN) level += 1;
                _paragraph.Levels[position] = level;
            }
        }
    }

    /// <summary>
    /// One entry of the X1–X8 stack; Override of ON means none, and Isolate marks entries that only
    /// a PDI may pop.
    /// </summary>
    private struct DirectionalStatus
    {
        public byte Level;
        public BidiClass Override;
        public bool Isolate;
    }
}
