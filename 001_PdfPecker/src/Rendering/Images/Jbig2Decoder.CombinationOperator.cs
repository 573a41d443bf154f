namespace PdfPecker.Rendering.Images;

internal sealed partial class Jbig2Decoder
{
    /// <summary>Section 6.4.1: the operator a region is combined into the page or region below it with.</summary>
    internal enum CombinationOperator { Or, And, Xor, Xnor, Replace }
}
