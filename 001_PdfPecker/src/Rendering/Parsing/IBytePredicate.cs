namespace PdfPecker.Rendering.Parsing;

/// <summary>A byte class that scanners skip over, given as a type so the test inlines.</summary>
internal interface IBytePredicate
{
    static abstract bool Matches(byte value);
}
