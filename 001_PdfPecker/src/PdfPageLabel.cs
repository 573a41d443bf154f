using System;

namespace PdfPecker;

/// <summary>
/// Describes how a run of pages is numbered in the document's own page numbering, not
/// their position in the file: the page where the run starts, how it is formatted, an
/// optional prefix and the number it starts at.
/// </summary>
public sealed class PdfPageLabel
{
    /// <summary>Initializes a new instance of the <see cref="PdfPageLabel"/> class.</summary>
    /// <param name="startPage">1-based page number where this labelling range starts.</param>
    /// <param name="style">Numbering style, PDF 32000-1:2008 §12.4.2 Table 159 <c>/S</c>.</param>
    /// <param name="prefix">Label prefix, PDF 32000-1:2008 §12.4.2 Table 159 <c>/P</c>.</param>
    /// <param name="firstNumber">Starting number for the run, PDF 32000-1:2008 §12.4.2 Table 159 <c>/St</c>.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startPage"/> or <paramref name="firstNumber"/> is below 1.</exception>
    public PdfPageLabel(int startPage, PdfPageNumberStyle style = PdfPageNumberStyle.Decimal,
        string? prefix = null, int firstNumber = 1)
    {
        // Both checks run before any assignment, so an invalid label is never built.
        ArgumentOutOfRangeException.ThrowIfLessThan(startPage, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(firstNumber, 1);

        StartPage = startPage;
        Style = style;
        // A null prefix means the label has no prefix; an empty string is stored as given.
        Prefix = prefix;
        FirstNumber = firstNumber;
    }

    /// <summary>1-based page number where this labelling range starts.</summary>
    public int StartPage { get; }

    /// <summary>Numbering style, PDF 32000-1:2008 §12.4.2 Table 159 <c>/S</c>.</summary>
    public PdfPageNumberStyle Style { get; }

    /// <summary>Label prefix, PDF 32000-1:2008 §12.4.2 Table 159 <c>/P</c>; <see langword="null"/> for none.</summary>
    public string? Prefix { get; }

    /// <summary>Starting number for the run, PDF 32000-1:2008 §12.4.2 Table 159 <c>/St</c>.</summary>
    public int FirstNumber { get; }
}
