namespace PdfPecker.Pdf;

/// <summary>One shared cap on the tiled pieces every repeating gradient in a document may spend.</summary>
internal sealed class GradientTilingBudget
{
    internal const long MaxDocumentPieces = 250_000;
    private long _spent;

    public bool TrySpend(long pieces)
    {
        // A request that would overflow the cap spends nothing, so smaller later requests can
        // still succeed.
        if (_spent + pieces > MaxDocumentPieces) return false;
        _spent += pieces;
        return true;
    }
}
