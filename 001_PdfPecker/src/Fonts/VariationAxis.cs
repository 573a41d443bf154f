namespace PdfPecker.Fonts;

/// <summary>A variation axis of the font: its tag and its minimum, default and maximum values.</summary>
internal readonly record struct VariationAxis(uint Tag, float Min, float Default, float Max)
{
    /// <summary>The axis tag as four characters (<c>0x61776768</c> becomes <c>awgh</c>).</summary>
    public string Name => new([(char)(Tag >> 24), (char)((Tag >> 16) & 0xFF), (char)((Tag >> 8) & 0xFF), (char)(Tag & 0xFF)]);
}
