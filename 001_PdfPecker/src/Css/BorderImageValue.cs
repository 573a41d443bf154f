namespace PdfPecker.Css;

/// <summary>One border-image-width value: a number (the multiple of
/// border-width) or a length/percentage over the border edge; a negative
/// LENGTH is invalid (declaration dropped), while a negative NUMBER computes.</summary>
internal readonly struct BorderImageValue
{
    public readonly float Number;
    public readonly Length Length;
    public readonly bool IsNumber;

    private BorderImageValue(float number, Length length, bool isNumber)
    {
        Number = number;
        Length = length;
        IsNumber = isNumber;
    }

    public static BorderImageValue Of(float number) => new(number, PdfPecker.Css.Length.Zero, true);
    public static BorderImageValue Of(Length length) => new(0, length, false);

    /// <summary>
    /// A number is never auto; only an auto length is.
    /// </summary>
    public bool IsAuto => !IsNumber && Length.IsAuto;

}
