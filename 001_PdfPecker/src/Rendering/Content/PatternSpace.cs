namespace PdfPecker.Rendering.Content;

/// <summary>Pattern color space: components wrap the underlying space's colors.</summary>
internal sealed class PatternSpace(ColorSpace under) : ColorSpace
{
    public readonly ColorSpace Under = under;

    /// <summary>
    /// With a null Under, the space has zero components and converts every colour to 0.
    /// </summary>
    override public int Components => Under?.Components ?? 0;
    override public string Name => "Pattern";

    override public uint ToRgb(System.ReadOnlySpan<float> c) => Under?.ToRgb(c) ?? 0;
}
