using System.Buffers.Binary;
using System.IO.Compression;

namespace PdfPecker.Rendering.Images;

// Format-independent decoded image: opaque 0xRRGGBB pixels and/or stencil coverage
// (0 transparent, 255 ink — image masks and alpha channels). Decoded once per object.
internal sealed class DecodedImage
{
    public int Width, Height;
    public uint[]? Pixels;
    public byte[]? Stencil;
    public bool Interpolate;
    public bool Opaque;     // every pixel fully covers: row copies can skip the blend

    private DecodedImage? _half;

    // 2x2-box-filtered copy for strongly downscaled draws (mask path); cached so each
    // source image is filtered once per render.
    public DecodedImage Half()
    {
        if (_half != null) return _half;
        // Max keeps a 1-pixel-wide or tall image at 1 rather than 0.
        int nw = Math.Max(1, Width / 2), nh = Math.Max(1, Height / 2);
        var h = new DecodedImage { Width = nw, Height = nh, Interpolate = Interpolate, Opaque = Opaque };
        if (Pixels != null)
        {
            var px = new uint[nw * nh];
            for (int y = 0; y < nh; y++)
            {
                // Odd heights drop the last row (5 rows give 2), and a 1-row image clamps both
                // source rows to row 0, reading it twice.
                int r0 = Math.Min(Height - 1, y * 2) * Width, r1 = Math.Min(Height - 1, y * 2 + 1) * Width;
                for (int x = 0; x < nw; x++)
                {
                    int x0 = Math.Min(Width - 1, x * 2), x1 = Math.Min(Width - 1, x * 2 + 1);
                    px[y * nw + x] = Average(Pixels[r0 + x0], Pixels[r0 + x1], Pixels[r1 + x0], Pixels[r1 + x1]);
                }
            }
            h.Pixels = px;
        }
        if (Stencil != null)
        {
            var s = new byte[nw * nh];
            for (int y = 0; y < nh; y++)
            {
                int r0 = Math.Min(Height - 1, y * 2) * Width, r1 = Math.Min(Height - 1, y * 2 + 1) * Width;
                for (int x = 0; x < nw; x++)
                {
                    int x0 = Math.Min(Width - 1, x * 2), x1 = Math.Min(Width - 1, x * 2 + 1);
                    // The +2 rounds to nearest: 0,0,255,255 gives 128, not 127.
                    s[y * nw + x] = (byte)((Stencil[r0 + x0] + Stencil[r0 + x1] + Stencil[r1 + x0] + Stencil[r1 + x1] + 2) >> 2);
                }
            }
            h.Stencil = s;
        }
        // Racing callers may each build a copy; only the first stored one is kept and returned, so
        // every caller sees the same instance.
        System.Threading.Interlocked.CompareExchange(ref _half, h, null);
        return _half;
    }

    // (a+b+c+d)/4 per byte via two lane sums: low bytes in one sum, high bytes
    // in the other (each shifted down 8 to use the low lanes); +2's of each
    // rounding constant fit the lane headroom, exact shift-2 per byte.
    private static uint Average(uint a, uint b, uint c, uint d)
    {
        // Each 8-bit lane sums to at most 4*255+2 = 1022, which fits in the 16 bits before the
        // next lane, so nothing carries across; the final mask drops bits shifted down from the
        // lane above.
        uint lo = ((a & 0xFF00FFu) + (b & 0xFF00FFu) + (c & 0xFF00FFu) + (d & 0xFF00FFu) + 0x00020002u) >> 2 & 0xFF00FFu;
        uint hi = (((a >> 8) & 0xFF00FFu) + ((b >> 8) & 0xFF00FFu) + ((c >> 8) & 0xFF00FFu) + ((d >> 8) & 0xFF00FFu) + 0x00020002u) >> 2 & 0xFF00FFu;
        return lo | (hi << 8);
    }

    /// <summary>Decoded-image memory footprint for the cache's byte budget.</summary>
    public long ByteSize => ((Pixels?.Length ?? 0) * 4L) + (Stencil?.Length ?? 0);
}
