/*
 * Bundles the formatting switches that PdfObjectWriter reads, plus five preset combinations. Every
 * preset except Update caps nesting at 256. Update leaves MaxDepth at int.MaxValue and instead
 * turns on compact dictionaries, integral reals written as integers, uppercase hex and rejection
 * of inline streams.
 */
namespace PdfPecker.Pdf;

/// <summary>Textual spelling rules for serialising values.</summary>
internal sealed class PdfObjectSyntax
{
    public bool CompactDictionaries { get; init; }
    public bool IntegralRealsAsIntegers { get; init; }
    public bool UpperHexStrings { get; init; }
    public bool UpperHexEncryptedStrings { get; init; }
    public bool LiteralStrings { get; init; }
    /// <summary>Direct streams cannot be written inline, so this writer rejects them instead of inventing content.</summary>
    public bool ThrowOnDirectStream { get; init; }
    /// <summary>
    /// Drops optional whitespace, writes strings as literals and writes reals without a leading
    /// zero.
    /// </summary>
    public bool Minimal { get; init; }
    /// <summary>
    /// The writer emits null for anything nested deeper than this.
    /// </summary>
    public int MaxDepth { get; init; } = int.MaxValue;

    public static readonly PdfObjectSyntax Rewrite = new() { MaxDepth = 256 };
    public static readonly PdfObjectSyntax Stamp = new() { MaxDepth = 256, UpperHexEncryptedStrings = true };
    public static readonly PdfObjectSyntax Linearize = new() { MaxDepth = 256, LiteralStrings = true };
    public static readonly PdfObjectSyntax Compact = new() { MaxDepth = 256, Minimal = true };
    public static readonly PdfObjectSyntax Update = new()
    {
        CompactDictionaries = true,
        IntegralRealsAsIntegers = true,
        UpperHexStrings = true,
        UpperHexEncryptedStrings = true,
        ThrowOnDirectStream = true,
    };
}
