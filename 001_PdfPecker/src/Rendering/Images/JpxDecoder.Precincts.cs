/*
 * Lays out each resolution's precincts and code blocks, which packet reading fills and tier-1
 * decoding walks, and finishes a tile by undoing the component transform and writing bytes into
 * the output planes. MakePrecincts runs once per resolution from BuildResolutions and gives every
 * precinct one BandPrecinct per subband. Each BandPrecinct holds its clipped code blocks and two
 * tag trees, whose state carries across packets. InverseComponentTransform runs only after every
 * component is back in the image domain, and StoreSamples runs last for each component.
 */
namespace PdfPecker.Rendering.Images;

internal sealed partial class JpxDecoder
{
    private const long CoefficientCost = 4;
    private const long CodeBlockCost = 160;
    private const long PrecinctCost = 64;
    private const long MaxPrecincts = 16_777_216;

    /// <summary>Lays out a resolution's precincts and the bands they divide into.</summary>
    private void MakePrecincts(Resolution res, int r)
    {
        // The count is formed in long so that a huge grid is checked against MaxPrecincts and
        // charged before any array is sized. NextLayer starts at zero for every precinct, so the
        // first packet each precinct expects is layer 0.
        long count = (long)res.PrecinctsAcross * res.PrecinctsDown;
        if (count > MaxPrecincts)
            throw new InvalidDataException("Too many precincts.");
        Charge(count * PrecinctCost);
        res.Precincts = new BandPrecinct[count][];
        res.NextLayer = new int[count];
        for (int py = 0; py < res.PrecinctsDown; py++)
        {
            for (int px = 0; px < res.PrecinctsAcross; px++)
            {
                var bands = new BandPrecinct[res.Bands.Length];
                for (int b = 0; b < bands.Length; b++)
                    bands[b] = MakeBandPrecinct(res, r, b, px, py);
                res.Precincts[py * res.PrecinctsAcross + px] = bands;
            }
        }
    }

    private BandPrecinct MakeBandPrecinct(Resolution res, int r, int b, int px, int py)
    {
        var band = res.Bands[b];
        // Precincts of a band are the resolution's precincts halved, with the lowest
        // resolution sharing the resolution's own grid.
        int pw = res.PrecinctWidthLog2 - (r > 0 ? 1 : 0);
        int ph = res.PrecinctHeightLog2 - (r > 0 ? 1 : 0);
        // The part is cell (PrecinctX0 + px, PrecinctY0 + py) of a 2^pw by 2^ph grid in band
        // coordinates, intersected with the band. An empty intersection leaves the part with no
        // blocks and no tag trees, so ReadContributions reads nothing for it.
        long gx = Math.Max(band.X0, (long)(res.PrecinctX0 + px) << pw);
        long gx1 = Math.Min(band.X1, (long)(res.PrecinctX0 + px + 1) << pw);
        long gy = Math.Max(band.Y0, (long)(res.PrecinctY0 + py) << ph);
        long gy1 = Math.Min(band.Y1, (long)(res.PrecinctY0 + py + 1) << ph);
        var part = new BandPrecinct { Band = b };
        if (gx1 <= gx || gy1 <= gy)
            return part;
        // Code blocks tile the precinct's part of the band and are clipped to it.
        int cw = res.CodeBlockWidthLog2;
        int ch = res.CodeBlockHeightLog2;
        int blocksX0 = (int)(gx >> cw);
        int blocksY0 = (int)(gy >> ch);
        // Blocks lie on an aligned 2^cw grid, clipped to the part. For gx = 5, gx1 = 20 and cw =
        // 3, blocksX0 is 0 and CeilDivPow2(20, 3) is 3, which gives blocks [5,8), [8,16) and
        // [16,20).
        part.BlocksAcross = CeilDivPow2((int)gx1, cw) - blocksX0;
        part.BlocksDown = CeilDivPow2((int)gy1, ch) - blocksY0;
        Charge((long)part.BlocksAcross * part.BlocksDown * CodeBlockCost);
        var blocks = new CodeBlock[part.BlocksAcross * part.BlocksDown];
        for (int by = 0; by < part.BlocksDown; by++)
        {
            for (int bx = 0; bx < part.BlocksAcross; bx++)
            {
                blocks[by * part.BlocksAcross + bx] = new CodeBlock
                {
                    X0 = (int)Math.Max(gx, (long)(blocksX0 + bx) << cw),
                    X1 = (int)Math.Min(gx1, (long)(blocksX0 + bx + 1) << cw),
                    Y0 = (int)Math.Max(gy, (long)(blocksY0 + by) << ch),
                    Y1 = (int)Math.Min(gy1, (long)(blocksY0 + by + 1) << ch),
                };
            }
        }
        part.Blocks = blocks;
        part.Inclusion = new TagTree(part.BlocksAcross, part.BlocksDown);
        part.ZeroBitPlanes = new TagTree(part.BlocksAcross, part.BlocksDown);
        return part;
    }

    /// <summary>The inverse colour transform of the first three components, reversible or irreversible, done in place over the tile plane.</summary>
    private static void InverseComponentTransform(TileComponent[] components)
    {
        var y = components[0].Buffer;
        var cb = components[1].Buffer;
        var cr = components[2].Buffer;
        int n = components[0].Width * components[0].Height;
        if (components[0].Style.Reversible)
        {
            for (int i = 0; i < n; i++)
            {
                float yi = y[i];
                float cbi = cb[i];
                float cri = cr[i];
                // Reversible path: G = Y - floor((Cb + Cr) / 4), then R and B are rebuilt from G.
                // Components 0, 1 and 2 end up holding R, G and B.
                float g = yi - MathF.Floor((cri + cbi) / 4);
                float r = cri + g;
                float b = cbi + g;
                y[i] = r;
                cb[i] = g;
                cr[i] = b;
            }
            return;
        }
        for (int i = 0; i < n; i++)
        {
            float yi = y[i];
            float cbi = cb[i];
            float cri = cr[i];
            // Irreversible path: the inverse YCbCr matrix on zero-centred values, again writing R,
            // G and B into components 0 to 2.
            y[i] = yi + 1.402f * cri;
            cb[i] = yi - 0.344136f * cbi - 0.714136f * cri;
            cr[i] = yi + 1.772f * cbi;
        }
    }

    private static void StoreSamples(TileComponent tc, ImageComponent component, ComponentPlane plane)
    {
        var values = tc.Buffer;
        int width = tc.Width;
        int height = tc.Height;
        if (width <= 0 || height <= 0)
            return;
        // Coefficients are centred on zero, so adding 2^(Precision-1) restores the unsigned range
        // before the clamp to [0, max]. For Precision 12, max is 4095, and a sample of 4095
        // becomes 4095 * 255/4095 + 0.5, stored as 255.
        float bias = 1 << (component.Precision - 1);
        int max = (1 << component.Precision) - 1;
        float scale = 255f / max;
        var target = plane.Samples;
        int pw = plane.Width;
        int left = tc.X0 - plane.X0;
        int top = tc.Y0 - plane.Y0;
        for (int y = 0; y < height; y++)
        {
            int row = top + y;
            // The unsigned compare rejects negative and too-large rows in one test, so any part of
            // a tile outside the plane is dropped.
            if ((uint)row >= (uint)plane.Height)
                continue;
            int at = row * pw;
            for (int x = 0; x < width; x++)
            {
                int column = left + x;
                if ((uint)column >= (uint)pw)
                    continue;
                int v = (int)MathF.Round(values[y * width + x] + bias);
                v = v < 0 ? 0 : v > max ? max : v;
                target[at + column] = component.Precision == 8 ? (byte)v : (byte)(v * scale + 0.5f);
            }
        }
    }
    /// <summary>
    /// A subband. X0 to Y1 are band coordinates, OffsetX and OffsetY place it inside the
    /// component's coefficient buffer, and MakeBand fills MaxBitPlanes and StepSize from the
    /// quantization.
    /// </summary>
    private sealed class Band
    {
        public int Orientation;
        public int X0, Y0, X1, Y1;
        public int OffsetX, OffsetY;
        public int MaxBitPlanes;
        public float StepSize;
    }

    /// <summary>The code blocks one precinct holds in one band, with their coding state.</summary>
    private sealed class BandPrecinct
    {
        public int Band;
        public int BlocksAcross, BlocksDown;
        public CodeBlock[] Blocks = [];
        public TagTree Inclusion = null!, ZeroBitPlanes = null!;
    }

    /// <summary>
    /// A coded code block, with the state that persists across quality layers.
    /// The coded bytes are assembled over several packets, any number of which
    /// may be missing or damaged; whatever arrives is decoded.
    /// </summary>
    private sealed class CodeBlock
    {
        public int X0, Y0, X1, Y1;
        public bool Included;
        public int ZeroBitPlanes;
        public List<CodewordSegment> Segments { get; } = [];
        public int Passes;
        /// <summary>
        /// LengthBits starts at three and only grows, once for each increment bit that
        /// ReadContributions reads in later packets.
        /// </summary>
        public int LengthBits = 3;
        public byte[] Data = [];
        public int DataLength;
    }

    /// <summary>Codeword segments: one run of coded passes with its own decoder start.</summary>
    private sealed class CodewordSegment(int maxPasses)
    {
        /// <summary>
        /// MaxPasses is how many passes this segment may take before ReadSegmentLengths opens a new
        /// one. Length adds up over packets and is cut back when the body runs short.
        /// </summary>
        public int MaxPasses { get; } = maxPasses;
        public int Passes;
        public int Length;
    }
}
