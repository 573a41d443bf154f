namespace PdfPecker.Rendering.Images;

internal sealed partial class Jbig2Decoder
{
    /// <summary>
    /// The four generic template contexts, gathered pixel by pixel, with the adaptive pixels at the offsets in
    /// <c>at</c> (x then y for each).
    /// </summary>
    static int Context0(Bitmap b, int x, int y, sbyte[] at)
        => b.Get(x - 1, y) | b.Get(x - 2, y) << 1 | b.Get(x - 3, y) << 2 | b.Get(x - 4, y) << 3
        | b.Get(x + at[0], y + at[1]) << 4
        | b.Get(x + 2, y - 1) << 5 | b.Get(x + 1, y - 1) << 6 | b.Get(x, y - 1) << 7 | b.Get(x - 1, y - 1) << 8 | b.Get(x - 2, y - 1) << 9
        | b.Get(x + at[2], y + at[3]) << 10
        | b.Get(x + at[4], y + at[5]) << 11
        | b.Get(x + 1, y - 2) << 12 | b.Get(x, y - 2) << 13 | b.Get(x - 1, y - 2) << 14
        | b.Get(x + at[6], y + at[7]) << 15;

    static int Context1(Bitmap b, int x, int y, sbyte[] at)
        => b.Get(x - 1, y) | b.Get(x - 2, y) << 1 | b.Get(x - 3, y) << 2
        | b.Get(x + at[0], y + at[1]) << 3
        | b.Get(x + 2, y - 1) << 4 | b.Get(x + 1, y - 1) << 5 | b.Get(x, y - 1) << 6 | b.Get(x - 1, y - 1) << 7 | b.Get(x - 2, y - 1) << 8
        | b.Get(x + 2, y - 2) << 9 | b.Get(x + 1, y - 2) << 10 | b.Get(x, y - 2) << 11 | b.Get(x - 1, y - 2) << 12;

    static int Context2(Bitmap b, int x, int y, sbyte[] at)
        => b.Get(x - 1, y) | b.Get(x - 2, y) << 1
        | b.Get(x + at[0], y + at[1]) << 2
        | b.Get(x + 1, y - 1) << 3 | b.Get(x, y - 1) << 4 | b.Get(x - 1, y - 1) << 5 | b.Get(x - 2, y - 1) << 6
        | b.Get(x + 1, y - 2) << 7 | b.Get(x, y - 2) << 8 | b.Get(x - 1, y - 2) << 9;

    static int Context3(Bitmap b, int x, int y, sbyte[] at)
        => b.Get(x - 1, y) | b.Get(x - 2, y) << 1 | b.Get(x - 3, y) << 2 | b.Get(x - 4, y) << 3
        | b.Get(x + at[0], y + at[1]) << 4
        | b.Get(x + 1, y - 1) << 5 | b.Get(x, y - 1) << 6 | b.Get(x - 1, y - 1) << 7 | b.Get(x - 2, y - 1) << 8 | b.Get(x - 3, y - 1) << 9;

    /// <summary>Template 0 with the nominal adaptive pixels, one row at a time: the last four pixels of the row in the low
    /// bits of the context, the seven above them next and the five two rows up on top, each window shifted along per pixel.</summary>
    static void DecodeRowTemplate0(MqDecoder mq, byte[] cx, Bitmap b, int y)
    {
        var w = b.W;
        var p = b.P;
        var l1 = (y - 1) * w;
        var l2 = (y - 2) * w;
        var o = y * w;
        var has1 = y >= 1;
        var has2 = y >= 2;
        int G1(int x) => has1 && (uint)x < (uint)w ? p[l1 + x] : 0;
        int G2(int x) => has2 && (uint)x < (uint)w ? p[l2 + x] : 0;
        // c holds the five pixels two rows up centred on x, so it starts with columns -2..2.
        var c = G2(-2) << 4 | G2(-1) << 3 | G2(0) << 2 | G2(1) << 1 | G2(2);
        var c2 = G1(-3) << 6 | G1(-2) << 5 | G1(-1) << 4 | G1(0) << 3 | G1(1) << 2 | G1(2) << 1 | G1(3);
        var bits = 0;
        for (var x = 0; x < w; x++)
        {
            // Rows two up sit at bits 11-15, the row above at 4-10 and the current row at 0-3,
            // which is the 16-bit template-0 context.
            var context = c << 11 | c2 << 4 | bits;
            var r = mq.Decode(cx, context);
            if (r != 0)
                p[o + x] = 1;
            // Every step shifts a new column in on the right: x + 3 two rows up and x + 4 one row
            // up.
            c = ((c << 1) & 31) | G2(x + 3);
            c2 = ((c2 << 1) & 127) | G1(x + 4);
            bits = ((bits << 1) & 15) | r;
        }
    }
}
