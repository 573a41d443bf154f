/*
 * Decodes generic and refinement region segments and holds the bitmap decoders that every segment
 * kind calls. These are arithmetic generic decoding with typical prediction and an optional skip
 * mask, MMR decoding through the CCITT decoder, and generic refinement against a reference bitmap.
 * Each decoder allocates through NewBitmap and charges its pixel count to the work counter before
 * decoding. Context arrays come from the caller, so bitmaps decoded with the same array share
 * their adaptive statistics.
 */
using System.Buffers.Binary;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

internal sealed partial class Jbig2Decoder
{
    /// <summary>7.4.3: adaptive pixels read as they stand, or left 0 when the segment doesn't use them.</summary>
    static sbyte[] ReadAdaptivePixels(ref SegmentReader reader, int length, int count)
    {
        // Offsets not read stay 0.
        var pixels = new sbyte[length];
        for (var i = 0; i < count; i++)
            pixels[i] = reader.S8();
        return pixels;
    }

    /// <summary>7.4.1 and 7.4.6: a generic region segment.</summary>
    Region? DecodeGenericRegionSegment(Segment seg)
    {
        var r = seg.Reader();
        var info = RegionInfo.Read(ref r);
        // A region needs at least its flags byte after the region information.
        if (r.Position >= seg.End)
            return null;
        var flags = new GenericRegionFlags(r.U8());
        // Offsets past the segment's end read as 0.
        var at = ReadAdaptivePixels(ref r, 8, flags.AdaptivePixelBytes, seg.End);
        // A height of 0xffffffff, clamped to int.MaxValue, means the height is unknown.
        if (info.H == int.MaxValue)
        {
            var unknown = int.MaxValue;
            // The row count stored after the end marker is the segment's last four bytes.
            if (seg.End - 4 >= r.Position)
                unknown = (int)Math.Min(r.U32At(seg.End - 4), int.MaxValue);
            info = info with { H = unknown };
        }
        if (info.W <= 0 || info.H <= 0)
            return null;
        // Each generic region segment starts from fresh all-zero contexts.
        var bitmap = flags.Mmr
            ? DecodeGenericMmr(seg.Data[..seg.End], r.Position, info.W, info.H, out _)
            : DecodeGenericArith(new MqDecoder(seg.Data, r.Position, seg.End), new byte[GenericContextSize(flags.Template)],
                info.W, info.H, flags.Template, flags.TypicalPrediction, at);
        return new(bitmap, info);
    }

    Region? DecodeRefinementSegment(Segment seg)
    {
        var r = seg.Reader();
        var info = RegionInfo.Read(ref r);
        if (r.Position >= seg.End)
            return null;
        var flags = new RefinementRegionFlags(r.U8());
        // Refinement template 0 carries two adaptive pixel pairs; template 1 has none.
        var at = ReadAdaptivePixels(ref r, 4, flags.Template == 0 ? 4 : 0, seg.End);
        // Taking the region removes it, so one intermediate region can be refined only once.
        var reference = TakeReferredRegion(seg);
        if (reference is null)
        {
            // With no referred region, the page itself is refined.
            if (_page is null)
                return null;
            // The reference is the page area under the region; parts off the page read as 0.
            reference = Crop(_page, info.X, info.Y, info.W, info.H);
        }
        if (info.W <= 0 || info.H <= 0)
            return null;
        var mq = new MqDecoder(seg.Data, r.Position, seg.End);
        // Reference offsets are 0, since the reference already lines up with the region.
        var bitmap = DecodeRefinement(mq, new byte[RefinementContextSize(flags.Template)],
            info.W, info.H, flags.Template, reference,
            0, 0, flags.TypicalPrediction, at);
        return new(bitmap, info);
    }

    /// <summary>The bitmap the first referred-to intermediate region produced; symbol and pattern dictionaries don't count as one.</summary>
    Bitmap? TakeReferredRegion(Segment seg)
    {
        // Refs are tried in order and the first one holding a region is used.
        foreach (var r in seg.Refs)
            if (_regions.Remove(r, out var b))
                return b;
        return null;
    }

    /// <summary>
    /// 16 context bits for template 0, 13 for template 1, 10 for templates 2 and 3.
    /// </summary>
    static int GenericContextSize(int template) => template switch
    {
        0 => 1 << 16,
        1 => 1 << 13,
        _ => 1 << 10,
    };

    /// <summary>The contexts that code the typical-prediction bit, one per template.</summary>
    static readonly int[] TpgdContexts = [0x9B25, 0x0795, 0x00E5, 0x0195];

    Bitmap DecodeGenericArith(MqDecoder mq, byte[] cx, int w, int h, int template, bool tpgdon, sbyte[] at, Bitmap? skip = null)
    {
        // Starts all 0, which typical prediction and skipped pixels rely on.
        var b = NewBitmap(w, h);
        Work((long)w * h);
        // LTP toggles: each decoded bit of 1 flips whether lines are typical.
        var ltp = false;
        // Template 0 with the nominal adaptive pixels goes through the per-row decoder; anything else keeps the
        // general per-pixel neighbourhood.
        var row0 = template == 0 && at.Length >= 8 && NominalTemplate0Pixels.AsSpan(0, 8).SequenceEqual(at.AsSpan(0, 8));
        for (var y = 0; y < h; y++)
        {
            // Stops decoding rows out of filler once the data has run out.
            CheckData(mq);
            if (tpgdon)
            {
                // The TPGD bit uses a fixed context per template, chosen from the same array as
                // the pixels.
                ltp ^= mq.Decode(cx, TpgdContexts[template]) != 0;
                if (ltp)
                {
                    // A typical line repeats the one above; a typical first line stays blank.
                    if (y > 0)
                        Buffer.BlockCopy(b.P, (y - 1) * w, b.P, y * w, w);
                    continue;
                }
            }
            // A skip mask forces the per-pixel path, which is the only one that honours it.
            if (row0 && skip is null)
            {
                DecodeRowTemplate0(mq, cx, b, y);
                continue;
            }
            for (var x = 0; x < w; x++)
            {
                // Skipped pixels stay 0 and decode nothing.
                if (skip is null || skip.P[y * w + x] == 0)
                {
                    var context = template switch
                    {
                        0 => Context0(b, x, y, at),
                        1 => Context1(b, x, y, at),
                        2 => Context2(b, x, y, at),
                        _ => Context3(b, x, y, at),
                    };
                    if (mq.Decode(cx, context) != 0)
                        b.P[y * w + x] = 1;
                }
            }
        }
        return b;
    }

    static readonly sbyte[] NominalTemplate0Pixels = [3, -1, -3, -1, 2, -2, -2, -2];
    Bitmap DecodeGenericMmr(byte[] d, int start, int w, int h, out int end)
    {
        var b = NewBitmap(w, h);
        Work((long)w * h);
        var bits = CcittFaxDecoder.DecodeMmr(d, start, w, h, out end);
        // The MMR decoder returns byte-padded rows, most significant bit first.
        var rowBytes = (w + 7) / 8;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                b.P[y * w + x] = (byte)((bits[y * rowBytes + (x >> 3)] >> (7 - (x & 7))) & 1);
        return b;
    }

    /// <summary>
    /// 13 context bits for template 0, 10 for template 1.
    /// </summary>
    static int RefinementContextSize(int template)
        => template == 0 ? 1 << 13 : 1 << 10;

    /// <summary>
    /// Generic refinement: each pixel coded against its decoded neighbours and the reference shifted by (dx, dy). With
    /// TPGRON, a line marked typical copies every pixel whose 3x3 reference neighbourhood is uniform.
    /// </summary>
    Bitmap DecodeRefinement(MqDecoder mq, byte[] cx, int w, int h, int template,
        Bitmap reference, int dx, int dy, bool tpgron, sbyte[] at)
    {
        var b = NewBitmap(w, h);
        Work((long)w * h * 2);
        // Toggled by each line's TPGRON bit, like LTP in generic decoding.
        var lsltp = false;
        for (var y = 0; y < h; y++)
        {
            CheckData(mq);
            if (tpgron)
                lsltp ^= mq.Decode(cx, template == 0 ? 0x100 : 0x80) != 0;
            for (var x = 0; x < w; x++)
            {
                // Reference pixel matching (x, y); a positive dx moves the reference right.
                var px = x - dx;
                var py = y - dy;
                if (lsltp)
                {
                    var r = reference.Get(px, py);
                    var typical = true;
                    // On a typical line a pixel copies the reference when all nine reference
                    // pixels around it are equal; otherwise it is decoded.
                    for (var dyy = -1; dyy <= 1 && typical; dyy++)
                        for (var dxx = -1; dxx <= 1; dxx++)
                            if (reference.Get(px + dxx, py + dyy) != r)
                            {
                                typical = false;
                                break;
                            }
                    if (typical)
                    {
                        b.P[y * w + x] = (byte)r;
                        continue;
                    }
                }
                int context;
                // Template 0 combines four decoded pixels, one adaptive, with nine reference
                // pixels, one adaptive (13 bits); template 1 uses four plus six (10 bits).
                if (template == 0)
                    context = b.Get(x - 1, y) | b.Get(x + 1, y - 1) << 1 | b.Get(x, y - 1) << 2 | b.Get(x + at[0], y + at[1]) << 3
                        | reference.Get(px + 1, py + 1) << 4 | reference.Get(px, py + 1) << 5 | reference.Get(px - 1, py + 1) << 6
                        | reference.Get(px + 1, py) << 7 | reference.Get(px, py) << 8 | reference.Get(px - 1, py) << 9
                        | reference.Get(px + 1, py - 1) << 10 | reference.Get(px, py - 1) << 11
                        | reference.Get(px + at[2], py + at[3]) << 12;
                else
                    context = b.Get(x - 1, y) | b.Get(x + 1, y - 1) << 1 | b.Get(x, y - 1) << 2 | b.Get(x - 1, y - 1) << 3
                        | reference.Get(px + 1, py + 1) << 4 | reference.Get(px, py + 1) << 5 | reference.Get(px + 1, py) << 6
                        | reference.Get(px, py) << 7 | reference.Get(px - 1, py) << 8 | reference.Get(px, py - 1) << 9;
                if (mq.Decode(cx, context) != 0)
                    b.P[y * w + x] = 1;
            }
        }
        return b;
    }
}
