using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace PdfPecker.Text;

/// <summary>
/// Liang-pattern hyphenation as in TeX and libhyphen: patterns are kept in a trie with the
/// gap values each one sets, and exceptions give a word's breaks directly.
/// </summary>
internal sealed partial class Hyphenator
{
    /// <summary>
    /// Words shorter than this default are not hyphenated.
    /// </summary>
    const int MinWordLength = 5;

    readonly int _left;
    readonly int _right;
    bool _apostrophes;
    /// <summary>
    /// The key packs the parent node into the high bits and the UTF-16 letter into the low 16 bits,
    /// one entry per trie edge.
    /// </summary>
    readonly Dictionary<long, int> _children = [];          // (node, letter) to child node
    readonly List<int> _valueStart = [-1];                 // per node, start of its values; 0 is the root
    readonly List<byte> _values = [];
    readonly Dictionary<string, byte[]> _exceptions = new(StringComparer.Ordinal);

    Hyphenator(int left, int right)
    {
        // Margins below 1 would allow a break before the first or after the last letter, so they
        // are clamped.
        _left = Math.Max(1, left);
        _right = Math.Max(1, right);
    }

    /// <summary>The patterns for a BCP 47 language tag, if this build has any.</summary>
    public static Hyphenator? For(string? lang,
        IReadOnlyDictionary<string, HyphenationPatterns>? custom)
    {
        if (string.IsNullOrWhiteSpace(lang)) return null;
        // "en_US" and "EN-us" both become "en-us", so one lookup serves either spelling.
        var tag = lang.Trim().Replace('_', '-').ToLowerInvariant();
        var dash = tag.IndexOf('-');
        var primary = dash < 0 ? tag : tag[..dash];

        // Caller patterns are tried by full tag first, then by primary language, before any
        // bundled set.
        if (custom != null && (custom.TryGetValue(tag, out var given)
            || custom.TryGetValue(primary, out given)))
            return given.Hyphenator;            // caller-supplied patterns

        var key = primary switch
        {
            "en" => "en-us",
            "sv" or "da" or "de" or "es" or "fr" or "it" or "pt" or "nl"
                or "pl" or "no" or "nb" or "nn" => primary,
            _ => null,
        };
        // Bundled sets load once per key and are shared; a missing resource is cached as null too.
        return key is null ? null : Bundled.GetOrAdd(key, Load);
    }

    static Hyphenator? Load(string key)
    {
        // Swedish ships as TeX patterns, with two-letter margins.
        if (key == "sv") return ReadResource("sv.tex.br",
            reader => FromTeX(reader.ReadToEnd(), null, 2, 2));

        // libhyphen-style file: the first line holds the margins; `--` opens the
        // exceptions list.
        return ReadResource((key is "nb" or "nn" ? "no" : key) + ".hyph.br", reader => Parse(reader, key));
    }

    static Hyphenator? ReadResource(string name, Func<StreamReader, Hyphenator> read)
    {
        using var stream = typeof(Hyphenator).Assembly.GetManifestResourceStream(
            "PdfPecker.Text.Hyphenation." + name);
        if (stream == null) return null;
        using var brotli = new BrotliStream(stream, CompressionMode.Decompress);
        using var reader = new StreamReader(brotli, Encoding.UTF8);
        return read(reader);
    }

    static Hyphenator Parse(StreamReader reader, string key)
    {
        // The first line must hold two space-separated integers, left and right margin; anything
        // else throws here.
        var head = reader.ReadLine()!.Split(' ');
        var hyphenator = new Hyphenator(int.Parse(head[0], CultureInfo.InvariantCulture),
            int.Parse(head[1], CultureInfo.InvariantCulture));

        var exceptions = false;
        while (reader.ReadLine() is { } line)
        {
            if (line == "--") { exceptions = true; continue; }
            if (exceptions) hyphenator.AddException(line);
            else hyphenator.AddPattern(line);
        }
        // Bokmål and nynorsk share the Norwegian file and add their own exceptions.
        if (key == "nb") { hyphenator.AddException("at-ten-de"); hyphenator.AddException("be-tre"); }
        else if (key == "nn") { hyphenator.AddException("att-en-de"); hyphenator.AddException("bet-re"); }
        return hyphenator;
    }

    /// <summary>Patterns and exceptions from TeX source, `%` comments cut off.</summary>
    public static Hyphenator FromTeX(string patterns, string? exceptions, int left, int right)
    {
        var hyphenator = new Hyphenator(left, right);
        var source = StripComments(patterns);
        // With no \patterns block the whole source is read as patterns, unless it has only a
        // \hyphenation block.
        var body = Block(source, "\\patterns{") ?? (Block(source, "\\hyphenation{") == null ? source : "");
        foreach (var token in Tokens(body))
            hyphenator.AddPattern(token);
        if (Block(source, "\\hyphenation{") is { } embedded)
            foreach (var token in Tokens(embedded))
                hyphenator.AddException(token);
        if (exceptions != null)
            foreach (var token in Tokens(StripComments(exceptions)))
                hyphenator.AddException(token);
        return hyphenator;
    }

    // TeX comments end at the end of line.
    static string StripComments(string text)
    {
        if (text.IndexOf('%') < 0) return text;
        var sb = new StringBuilder(text.Length);
        foreach (var line in text.Split('\n'))
        {
            var cut = line.IndexOf('%');
            sb.Append(cut < 0 ? line.AsSpan() : line.AsSpan(0, cut)).Append('\n');
        }
        return sb.ToString();
    }

    static string? Block(string text, string start)
    {
        var begin = text.IndexOf(start, StringComparison.Ordinal);
        if (begin < 0) return null;
        begin += start.Length;
        var end = text.IndexOf('}', begin);
        // An unclosed block runs to the end of the text.
        return end < 0 ? text[begin..] : text[begin..end];
    }

    static string[] Tokens(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    void AddPattern(string pattern)
    {
        if (pattern.Length == 0 || pattern[0] == '\\') return;     // a TeX command
        var letters = new StringBuilder(pattern.Length);
        // Digits set the gap before the next letter; "a1b" gives letters "ab" and values 0,1,0.
        var values = new List<byte> { 0 };      // one more value than there are letters
        foreach (var c in pattern)
        {
            if (c is >= '0' and <= '9') values[^1] = (byte)(c - '0');
            else { letters.Append(char.ToLowerInvariant(c)); values.Add(0); }
        }
        if (letters.Length == 0) return;
        // Once any pattern has an apostrophe, the set is marked as apostrophe-aware.
        if (pattern.Contains('\'')) _apostrophes = true;
        var node = 0;
        for (var i = 0; i < letters.Length; i++)
        {
            var key = ((long)node << 16) | letters[i];
            if (!_children.TryGetValue(key, out var child))
            {
                child = _valueStart.Count;
                _valueStart.Add(-1);
                _children[key] = child;
            }
            node = child;
        }
        // A node reached again by a later identical pattern is pointed at the new values; the
        // earlier values stay in _values unused.
        _valueStart[node] = _values.Count;
        _values.AddRange(values);
    }

    void AddException(string word)
    {
        var letters = new StringBuilder(word.Length);
        var breaks = new List<byte> { 0 };
        foreach (var c in word)
        {
            // A hyphen marks a break after the letters so far; "ta-ble" gives breaks 0,0,1,0,0,0.
            if (c == '-') breaks[^1] = 1;
            else { letters.Append(char.ToLowerInvariant(c)); breaks.Add(0); }
        }
        if (letters.Length > 0) _exceptions[letters.ToString()] = [.. breaks];
    }

    static bool IsApostrophe(char c) => c is '\'' or '\u2019';

    /// <summary>
    /// The break offsets in <paramref name="word"/> (a piece ends before each), increasing, into
    /// <paramref name="breaks"/>; returns their count. Punctuation around the word is left
    /// alone; a word with anything but letters inside gets no breaks. Limits of 0 mean the
    /// defaults (<see cref="MinWordLength"/> and the patterns' margins); given limits never go
    /// below the margins.
    /// </summary>
    public int Hyphenate(ReadOnlySpan<char> word, List<int> breaks, bool skipCapitalized,
        int minWord, int minBefore, int minAfter)
    {
        breaks.Clear();
        var start = 0;
        var end = word.Length;
        while (start < end && !char.IsLetter(word[start])) start++;
        while (end > start && !char.IsLetter(word[end - 1])
            && char.GetUnicodeCategory(word[end - 1]) is not (UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark)) end--;
        if (start > 0 || end < word.Length)
        {
            var count = Hyphenate(word[start..end], breaks, skipCapitalized, minWord, minBefore, minAfter);
            for (var i = 0; i < count; i++) breaks[i] += start;
            return count;
        }

        if (word.Length < (minWord > 0 ? minWord : MinWordLength)) return 0;
        // English leaves capitalized words (names) whole.
        if (skipCapitalized && char.IsUpper(word[0])) return 0;
        var before = Math.Max(_left, minBefore);
        var after = Math.Max(_right, minAfter);

        var letters = new StringBuilder(word.Length);
        foreach (var c in word)
        {
            var category = char.GetUnicodeCategory(c);
            if (category == UnicodeCategory.NonSpacingMark)
                return HyphenateComposed(word, breaks, skipCapitalized, minWord, minBefore, minAfter);
            if (IsApostrophe(c))
            {
                // Patterns that know apostrophes read them as the ASCII one; others cannot
                // break a word that holds one.
                if (!_apostrophes) return 0;
                letters.Append('\'');
            }
            else if (char.IsLetter(c) || category == UnicodeCategory.SpacingCombiningMark) letters.Append(char.ToLowerInvariant(c));
            else return 0;
        }
        var lower = letters.ToString();
        var n = lower.Length;

        if (_exceptions.TryGetValue(lower, out var given))
        {
            // given[k] is the break before letter k.
            for (var k = before; k <= n - after; k++)
                if (given[k] != 0) breaks.Add(k);
            return breaks.Count;
        }

        // Gap g of ".word." lies before its character g; the break before letter k is gap k + 1.
        var text = "." + lower + ".";
        var gaps = new byte[text.Length + 1];
        for (var i = 0; i < text.Length; i++)
        {
            var node = 0;
            for (var j = i; j < text.Length; j++)
            {
                if (!_children.TryGetValue(((long)node << 16) | text[j], out node)) break;
                var at = _valueStart[node];
                if (at < 0) continue;
                // A pattern of j - i + 1 letters carries one value more than its letters.
                for (var v = 0; v <= j - i + 1; v++)
                    if (_values[at + v] > gaps[i + v]) gaps[i + v] = _values[at + v];
            }
        }
        for (var k = before; k <= n - after; k++)
            if ((gaps[k + 1] & 1) != 0) breaks.Add(k);
        return breaks.Count;
    }

    /// <summary>Words with decomposed accents: each letter is composed with its marks, and
    /// the breaks found are mapped back into the original word. Gives up with no breaks
    /// when a letter does not compose to a single character.</summary>
    int HyphenateComposed(ReadOnlySpan<char> word, List<int> breaks, bool skipCapitalized,
        int minWord, int minBefore, int minAfter)
    {
        var text = new StringBuilder(word.Length);
        var positions = new List<int>(word.Length);
        for (var i = 0; i < word.Length;)
        {
            // A surrogate pair counts as one letter and then absorbs any following nonspacing
            // marks.
            var end = i + (char.IsSurrogatePair(word[i], i + 1 < word.Length ? word[i + 1] : (char)0) ? 2 : 1);
            while (end < word.Length && char.GetUnicodeCategory(word[end])
                == UnicodeCategory.NonSpacingMark) end++;
            string letter;
            try
            {
                var cluster = word[i..end].ToString();
                letter = cluster.Normalize(NormalizationForm.FormC);
            }
            catch (PlatformNotSupportedException) { return 0; }
            if (letter.Length != 1 || char.GetUnicodeCategory(letter[0])
                == UnicodeCategory.NonSpacingMark) return 0;
            positions.Add(i);
            text.Append(letter);
            i = end;
        }
        var count = Hyphenate(text.ToString().AsSpan(), breaks, skipCapitalized, minWord, minBefore, minAfter);
        // Break offsets in the composed text are turned back into offsets in the original word,
        // which may be longer.
        for (var i = 0; i < count; i++) breaks[i] = positions[breaks[i]];
        return count;
    }

    static readonly ConcurrentDictionary<string, Hyphenator?> Bundled = new(StringComparer.Ordinal);
}
