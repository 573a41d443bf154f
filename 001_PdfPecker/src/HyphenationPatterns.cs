namespace PdfPecker;

/// <summary>The language patterns used for automatic hyphenation.</summary>
/// <remarks>
/// <para>Patterns describe where a word may be hyphenated for one language. PdfPecker reads the
/// standard TeX ("tex-hyph") format.</para>
/// </remarks>
public sealed class HyphenationPatterns
{
    /// <summary>
    /// The hyphenator is built on first use, so pattern text is only parsed when hyphenation is
    /// actually needed; Lazy also makes that first build thread-safe by default.
    /// </summary>
    private readonly Lazy<Text.Hyphenator> _hyphenator;

    /// <summary>Describes a language from the pattern data in TeX hyphenation format.</summary>
    /// <param name="patterns">The contents of the language's "hyph" pattern file.</param>
    /// <param name="exceptions">The contents of the matching exceptions file, if any.</param>
    /// <param name="leftMin">
    /// The smallest piece, in characters, that may be left at the end of a line. Hyphenation
    /// patterns normally keep at least two characters on each side of the break.
    /// </param>
    /// <param name="rightMin">The smallest piece, in characters, that may start a new line.</param>
    public HyphenationPatterns(string patterns, string? exceptions = null, int leftMin = 2, int rightMin = 2)
    {
        // Exceptions may be null, but the pattern text itself is required.
        ArgumentNullException.ThrowIfNull(patterns);
        if (leftMin < 1)
            throw new ArgumentOutOfRangeException(nameof(leftMin));
        if (rightMin < 1)
            throw new ArgumentOutOfRangeException(nameof(rightMin));

        // The limits are stored as given and also passed to the hyphenator, so both always agree.
        LeftMin = leftMin;
        RightMin = rightMin;
        _hyphenator = new Lazy<Text.Hyphenator>(
            () => Text.Hyphenator.FromTeX(patterns, exceptions, leftMin, rightMin));
    }

    /// <summary>The smallest piece that may be left at the end of a line.</summary>
    public int LeftMin { get; }

    /// <summary>The smallest piece that may start a new line.</summary>
    public int RightMin { get; }

    /// <summary>
    /// A parse failure in the pattern data surfaces here on first access, not in the constructor.
    /// </summary>
    internal Text.Hyphenator Hyphenator => _hyphenator.Value;
}
