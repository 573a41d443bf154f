using System.Buffers.Binary;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

/// <summary>Decodes JBIG2 image data embedded in PDF, with its optional global segments, into packed rows.</summary>
internal sealed partial class Jbig2Decoder
{
    /// <summary>
    /// Cap on the symbols a single dictionary may export or add; pattern dictionaries also use it
    /// to bound their gray maximum.
    /// </summary>
    const int MaxSymbols = 1 << 20;
    /// <summary>
    /// Referred dictionaries may each export up to the cap, so the pooled input is allowed four
    /// caps before it is refused.
    /// </summary>
    const int MaxInputSymbols = 4 * MaxSymbols;
    const int SymbolReferenceSize = 8;
    // Costs accumulated while decoding: the region buffers are already bounded, but this is what stops a crafted pair of data and globals
    // streams from stringing together thousands of maximal regions and pattern dictionaries.
    const long MaxWork = 1L << 28;
    /// <summary>
    /// Bytes an MQ decoder may invent past its data, or a bit reader may run past its end, before
    /// the stream counts as cut short.
    /// </summary>
    const int MaxFill = 256;
    const int PatternDictionaryHeaderLength = 7;
    const int HalftoneHeaderLength = 21;
    const int TableSegmentHeaderLength = 9;
    const int MaxTableLines = 65536;
    const int RunCodeCount = 35;
    const int RunCodePrefixBits = 4;
    const int RepeatPreviousCode = 32;
    const int ShortZeroRunCode = 33;
    const int MinSegmentHeaderLength = 11;
    const int LongFormReferredCount = 7;
    const uint LongFormCountMask = 0x1fffffff;
    const int MaxReferredSegments = 65536;
    const uint UnknownDataLength = 0xffffffff;
    const int RegionInfoLength = 17;
    const int PageInfoLength = 19;
    const uint UnknownPageHeight = 0xffffffff;
    const int MaxSymbolSize = 65536;
    long _work;
    Bitmap? _page;
    int _pageDefault;
    /// <summary>
    /// The default stays at the largest image Decode accepts; Decode replaces it with the real
    /// width times height.
    /// </summary>
    long _imagePixels = 100_000_000;

    public static byte[]? Decode(byte[] data, byte[]? globals, int width, int height)
    {
        // Over 100 million pixels, or a zero or negative side, yields no image at all instead of a
        // partial one.
        if (width <= 0 || height <= 0 || (long)width * height > 100_000_000)
            return null;
        // The image's own size also bounds the halftone regions decoded into it.
        var decoder = new Jbig2Decoder { _imagePixels = (long)width * height };
        try
        {
            if (globals is not null)
                decoder.Run(globals, height);
            decoder.Run(data, height);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or OverflowException || (e is InvalidDataException && !e.Message.StartsWith("The page", StringComparison.Ordinal)))
        {
            // Damaged data keeps whatever the page holds so far.
        }
        // With no page information segment there is nothing to pack, so the result is null even
        // when segments decoded.
        return decoder._page is { } page ? PackRows(page, width, height) : null;
    }

    /// <summary>Packs the page into rows of bits, black pixels as 0 and everything else as 1.</summary>
    static byte[] PackRows(Bitmap page, int width, int height)
    {
        // Rows are padded to whole bytes; a width of 9 gives 2 bytes per row.
        var rowBytes = (width + 7) / 8;
        var packed = new byte[rowBytes * height];
        // Starting with all bits 1 means any part of the image the page doesn't reach comes out
        // white.
        Array.Fill(packed, (byte)0xff);
        var rows = Math.Min(height, page.H);
        var columns = Math.Min(width, page.W);
        for (var y = 0; y < rows; y++)
        {
            var source = y * page.W;
            var target = y * rowBytes;
            for (var x = 0; x < columns; x++)
                if (page.P[source + x] != 0)
                    packed[target + (x >> 3)] &= (byte)~(0x80 >> (x & 7));
        }
        return packed;
    }

    readonly Dictionary<int, Bitmap[]> _symbols = [];
    readonly Dictionary<int, Bitmap[]> _patterns = [];
    readonly Dictionary<int, HuffTable> _tables = [];
    readonly Dictionary<int, Bitmap> _regions = [];

    void Run(byte[] data, int pdfHeight)
    {
        var position = 0;
        // Decoding stops quietly at the end of file segment or at the first header that cannot be
        // read in full.
        while (TryReadSegment(data, ref position, out var segment) && segment.Type != SegmentType.EndOfFile)
            ProcessSegment(segment, pdfHeight);
    }

    void ProcessSegment(Segment seg, int pdfHeight)
    {
        // Cancellation is checked once per segment, on top of the checks in Work.
        PdfFile.CheckCancel();
        switch (seg.Type)
        {
            case SegmentType.SymbolDictionary:
                _symbols[seg.Number] = DecodeSymbolDictionary(seg);
                break;
            case SegmentType.IntermediateTextRegion or SegmentType.ImmediateTextRegion or SegmentType.ImmediateLosslessTextRegion:
                PlaceRegion(seg, DecodeTextRegionSegment(seg));
                break;
            case SegmentType.PatternDictionary:
                _patterns[seg.Number] = DecodePatternDictionary(seg);
                break;
            case SegmentType.IntermediateHalftoneRegion or SegmentType.ImmediateHalftoneRegion or SegmentType.ImmediateLosslessHalftoneRegion:
                PlaceRegion(seg, DecodeHalftoneRegion(seg));
                break;
            case SegmentType.IntermediateGenericRegion or SegmentType.ImmediateGenericRegion or SegmentType.ImmediateLosslessGenericRegion:
                PlaceRegion(seg, DecodeGenericRegionSegment(seg));
                break;
            case SegmentType.IntermediateRefinementRegion or SegmentType.ImmediateRefinementRegion or SegmentType.ImmediateLosslessRefinementRegion:
                PlaceRegion(seg, DecodeRefinementSegment(seg));
                break;
            case SegmentType.PageInformation:
                PageInfo(seg, pdfHeight);
                break;
            case SegmentType.Tables:
                _tables[seg.Number] = ReadTableSegment(seg);
                break;
        }
    }

    void PlaceRegion(Segment seg, Region? decoded)
    {
        // A region that decoded to nothing (null) is skipped without touching the page.
        if (decoded is not (var bitmap, var info))
            return;
        // Intermediate regions are not drawn; they wait in _regions until a refinement segment
        // takes them.
        if (seg.IsIntermediateRegion)
        {
            _regions[seg.Number] = bitmap;
            return;
        }
        // An immediate region that comes before any page information has nowhere to go and is
        // dropped.
        if (_page is null)
            return;
        // Composing costs one pass over the region.
        Work((long)bitmap.W * bitmap.H);
        _page.Compose(bitmap, info.X, info.Y, info.Op);
    }

    /// <summary>Counts decoding work and gives up on a stream that takes too much of it.</summary>
    void Work(long n)
    {
        _work += n;
        if (_work > MaxWork)
            throw new InvalidDataException("JBIG2 image takes too much work to decode.");
        // Poll for cancellation about once every million units of work.
        if ((_work & ((1 << 20) - 1)) < n)
            PdfFile.CheckCancel();
    }

    /// <summary>The decoders read past the end of their data as filler; too much of it means the stream is broken.</summary>
    static void CheckData(MqDecoder? mq, BitReader? br = null)
    {
        if ((mq is not null && mq.FillBytes > MaxFill) || (br is not null && br.Position > br.End + MaxFill))
            throw new InvalidDataException("JBIG2 data ended early.");
    }

    /// <summary>Every bitmap the segments build goes through here, so the work counter sees them too.</summary>
    Bitmap NewBitmap(int w, int h)
    {
        Work(BitmapWork(w, h));
        return new Bitmap(w, h);
    }

    Bitmap Crop(Bitmap b, int x, int y, int w, int h)
    {
        Work(BitmapWork(w, h));
        return b.Crop(x, y, w, h);
    }

    /// <summary>
    /// The row and constant terms charge a bitmap even with zero area, so many empty bitmaps still
    /// add up.
    /// </summary>
    static long BitmapWork(int w, int h) => (long)w * h + h + 16;

    static sbyte[] ReadAdaptivePixels(ref SegmentReader reader, int length, int count, int end)
    {
        var pixels = new sbyte[length];
        for (var i = 0; i < count; i++)
            pixels[i] = reader.S8Before(end);
        return pixels;
    }
}
