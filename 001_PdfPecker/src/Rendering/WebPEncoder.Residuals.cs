namespace PdfPecker.Rendering;

internal static partial class WebPEncoder
{
    // The residuals of a tile's interior (no pixel on the image's top row or left column) under
    // one predictor. The top-right neighbour of the last column is the first pixel of the row
    // itself, as the format reads it.
    private static void Residuals<TPredictor>(
        uint[] pixels,
        int width,
        int startX,
        int startY,
        int endX,
        int endY,
        uint[] residuals)
        where TPredictor : struct, IPredictor
    {
        for (int y = startY; y < endY; y++)
        {
            for (int x = startX, i = y * width + startX; x < endX; x++, i++)
            {
                uint prediction = TPredictor.Predict(pixels[i - 1], pixels[i - width], pixels[i - width - 1], pixels[i - width + 1]);
                residuals[i] = SubtractPixels(pixels[i], prediction);
            }
        }
    }

    // The estimated cost of a tile's interior under one predictor: ResidualCost summed over the
    // four channels of each residual. Once the sum reaches the limit the rest of the tile cannot
    // make the mode the best, so the sum so far is returned.
    private static long TileCost<TPredictor>(
        uint[] pixels,
        int width,
        int startX,
        int startY,
        int endX,
        int endY,
        long limit)
        where TPredictor : struct, IPredictor
    {
        long cost = 0;
        for (int y = startY; y < endY; y++)
        {
            for (int x = startX, i = y * width + startX; x < endX; x++, i++)
            {
                uint prediction = TPredictor.Predict(pixels[i - 1], pixels[i - width], pixels[i - width - 1], pixels[i - width + 1]);
                uint residual = SubtractPixels(pixels[i], prediction);
                cost += ResidualCost[residual & 0xff] + ResidualCost[residual >> 8 & 0xff]
                    + ResidualCost[residual >> 16 & 0xff] + ResidualCost[residual >> 24];
            }

            if (cost >= limit)
            {
                return cost;
            }
        }

        return cost;
    }

    // Canonical prefix codes from code lengths: shorter codes first, and within one length in
    // symbol order. The writer sends the lowest bit first while the decoder reads a code from
    // its first bit on, so each code is stored bit-reversed.
    private static void AssignCanonicalCodes(int[] lengths, PrefixCode code)
    {
        int maxLength = 0;
        foreach (int length in lengths)
        {
            maxLength = Math.Max(maxLength, length);
        }

        var count = new int[maxLength + 1];
        foreach (int length in lengths)
        {
            count[length]++;
        }

        count[0] = 0;
        var next = new uint[maxLength + 1];
        uint value = 0;
        for (int length = 1; length <= maxLength; length++)
        {
            value = (value + (uint)count[length - 1]) << 1;
            next[length] = value;
        }

        for (int symbol = 0; symbol < lengths.Length; symbol++)
        {
            int length = lengths[symbol];
            if (length == 0)
            {
                continue;
            }

            uint bits = next[length]++;
            uint reversed = 0;
            for (int i = 0; i < length; i++)
            {
                reversed = reversed << 1 | (bits >> i & 1);
            }

            code.Bits[symbol] = reversed;
            code.Lengths[symbol] = (byte)length;
        }
    }
}
