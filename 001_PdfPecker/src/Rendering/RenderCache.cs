using System.Collections.Concurrent;
using PdfPecker.Rendering.Fonts;
using PdfPecker.Rendering.Images;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering;

internal readonly record struct GlyphKey(object Source, int Gid, int A, int B, int C, int D, byte Fx, byte Fy);

// Coverage mask for one rasterized glyph: 8-bit coverage at an integer origin, reused
// wherever the same glyph key recurs.
internal sealed class GlyphBitmap
{
    public int X0, Y0, Width, Height;
    public byte[] Coverage = [];
}

// Repeated resources: fonts, images and glyph masks are decoded once and shared.
// Fonts and images are keyed by dictionary instance — reference identity is the resource identity.
internal sealed class RenderCache
{
    /// <summary>
    /// Two equal-valued dictionaries are still different resources here; only the same instance
    /// hits the cache.
    /// </summary>
    private readonly Dictionary<PdfDict, PdfFont> _fonts = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PdfDict, DecodedImage?> _images = new(ReferenceEqualityComparer.Instance);
    private readonly ConcurrentDictionary<GlyphKey, GlyphBitmap> _glyphs = new();
    private long _imageBytes;
    private int _glyphCount;

    // Caps on cached image bytes and on cached glyphs; the glyph cache is cleared when full.
    private const long ImageBudget = 512L << 20;
    private const int GlyphLimit = 50_000;

    public PdfFont GetFont(PdfFile file, PdfDict dict)
    {
        // This is the fast path; a hit returns without loading anything.
        lock (_fonts)
            if (_fonts.TryGetValue(dict, out var cached))
                return cached;

        // Load outside the lock so one font miss does not block every other lookup.
        var font = PdfFont.Load(file, dict);

        lock (_fonts)
        {
            // Another worker may have loaded the same font meanwhile; the first one stored wins.
            if (_fonts.TryGetValue(dict, out var raced))
                return raced;

            // On a miss race, more than one worker may call PdfFont.Load for the same dict. Only
            // the first stored font is kept.
            _fonts[dict] = font;
            return font;
        }
    }

    public DecodedImage? GetImage(PdfStream stream, Func<DecodedImage?> decode)
    {
        lock (_images)
            if (_images.TryGetValue(stream, out var cached))
                return cached;

        // Same shape as GetFont: decoding outside the lock keeps other readers moving.
        // Losers of a race decode a second time and return the winner's result.
        var image = decode();

        lock (_images)
        {
            if (_images.TryGetValue(stream, out var raced))
                return raced;

            // A null decode result is cached too, at zero cost, so a failing image is not decoded
            // again.
            var size = image?.ByteSize ?? 0;
            // An image that would exceed the budget is still returned but not cached, so the next
            // request decodes it again. Cached images are never evicted.
            if (_imageBytes + size <= ImageBudget)
            {
                _images[stream] = image;
                _imageBytes += size;
            }

            return image;
        }
    }

    public bool TryGetGlyph(in GlyphKey key, out GlyphBitmap bmp) => _glyphs.TryGetValue(key, out bmp!);

    // Once the glyph count passes its limit the whole glyph cache starts over.
    public void AddGlyph(in GlyphKey key, GlyphBitmap bmp)
    {
        // The counter counts every add, including overwrites of an existing key, so clearing can
        // happen before there are 50,000 distinct glyphs.
        if (Interlocked.Increment(ref _glyphCount) > GlyphLimit)
        {
            _glyphs.Clear();
            Interlocked.Exchange(ref _glyphCount, 0);
        }
        // The entry is stored after any clear, so the glyph just added survives the reset.
        _glyphs[key] = bmp;
    }
}
