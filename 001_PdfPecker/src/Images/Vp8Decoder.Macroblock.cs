namespace PdfPecker.Images;

internal sealed partial class Vp8Decoder
{
    ////
    // Decodes one macroblock: its header from the first partition, its
    // residuals from the row's token partition, then prediction and
    // reconstruction.  The loop-filter limits are kept for the filter pass.
    ////
    private void DecodeMacroblock(BoolDecoder header, BoolDecoder tokens, int mbX, int mbY)
    {
        MacroblockHeader mb = ParseMacroblockHeader(header, mbX);
        Array.Clear(_coeffs);
        bool coded;
        if (!mb.Skip)
        {
            coded = ParseResiduals(tokens, mbX, mb.Is4x4, _quantizers[mb.Segment]);
        }
        else
        {
            // A skipped macroblock has no residuals, and its neighbours see no coefficients.
            ClearNonZeroContexts(mbX, mb.Is4x4);
            coded = false;
        }

        if (_filter != LoopFilter.None)
        {
            FilterStrength strength = _filterStrengths[mb.Segment, mb.Is4x4 ? 1 : 0];
            // Inner edges are filtered for 4 x 4 prediction and for macroblocks with coefficients.
            strength.FilterInnerEdges |= coded;
            _macroblockFilters[(mbY * _mbWidth) + mbX] = strength;
        }

        Reconstruct(mbX, mbY, mb.Is4x4, mb.ChromaMode);
    }
}
