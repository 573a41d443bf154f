using System.Buffers;
using System.Text;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Svg;

namespace PdfPecker.Images;

// Image loading, caching and source resolution. The loader decodes raster images via <see
// cref="DecodedImageCache.Decode"/>, and parses SVG via the separate SVG implementation, sharing one cache.
internal sealed class ImageLoader
{
    private readonly string _baseDirectory;
    private readonly Func<string, byte[]>? _resolver;
    private readonly bool _allowFiles;
    /// <summary>
    /// Keyed by the trimmed source text compared ordinally; a null entry records a failed load, so
    /// a broken source is fetched and decoded only once.
    /// </summary>
    private readonly Dictionary<string, object?> _cache = new(StringComparer.Ordinal);
    private readonly HashSet<string> _loading = new(StringComparer.Ordinal);   // Sources currently being loaded, against recursion.
    public readonly Dictionary<Element, SvgImage> Svgs = new();
    public readonly Dictionary<Element, (string Src, float Density)> Chosen = new();
    public readonly SvgBudget SvgBudget = new();
    public FontResolver? Fonts;
    private readonly Dictionary<(PdfImage, string), PdfImage[]> _slices = new();

    public ImageLoader(string baseDirectory, Func<string, byte[]>? resolver, bool allowFiles = false)
    { _allowFiles = allowFiles; _baseDirectory = baseDirectory; _resolver = resolver; }

    /// <summary>The given rectangles as sub-images of <paramref name="image"/>, cut once per image and set of
    /// rectangles and reused after that.</summary>
    public PdfImage[] Slices(PdfImage image, (int, int, int, int)[] rects)
    {
        // Rectangles are joined into one string for the key, so an equal set listed in the same
        // order reuses the cut slices.
        var key = (image, string.Join(";", rects));
        return _slices.TryGetValue(key, out var s) ? s : _slices[key] = image.Cut(rects);
    }

    /// <summary>The source element was resolved to, after <c>srcset</c> and <c>picture</c>.</summary>
    public string SourceOf(Element img) => Chosen.TryGetValue(img, out var c) ? c.Src : img.GetAttribute("src");
    /// <summary>Its device pixel ratio.</summary>
    public float DensityOf(Element img) => Chosen.TryGetValue(img, out var c) ? c.Density : 1f;

    /// <summary>The raster image at <paramref name="src"/>, or its stored form when <paramref name="asStored"/> is set.</summary>
    public PdfImage? Load(string src, bool asStored = false)
    {
        if (LoadAny(src) is not PdfImage image) return null;
        // Falls back to the decoded image when no stored form exists.
        return !asStored ? image : image.AsStored ?? image;
    }

    public SvgImage? LoadSvg(string src) => LoadAny(src) as SvgImage;

    public object? LoadAny(string src)
    {
        if (string.IsNullOrWhiteSpace(src)) return null;
        src = src.Trim();
        if (_cache.TryGetValue(src, out var hit)) return hit;
        // A source already being loaded is reached again only through an SVG embedding itself;
        // that inner request returns null instead of recursing.
        if (!_loading.Add(src)) return null;
        object? loaded = null;
        try
        {
            var data = Fetch(src);
            if (data is not null)
                // A raster format is tried first; anything it does not decode is parsed as SVG.
                loaded = (object?)DecodedImageCache.Decode(data)
                       ?? SvgImage.FromFile(data, Fonts, SvgBudget, LoadEmbedded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException
            or ArgumentException or NotSupportedException or InvalidDataException or OverflowException or IndexOutOfRangeException)
        { loaded = null; }
        finally { _loading.Remove(src); }
        // Failures are cached too, and the source has already left the loading set, so a later
        // call returns the cached null at once.
        _cache[src] = loaded;
        return loaded;
    }

    // The loader for an element embedded in an SVG: only an inline `data:` URI. The SVG is itself a document the
    // outside world supplied, and what it points at should be nothing but what the document already carries.
    public object? LoadEmbedded(string src)
        => src.TrimStart().StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? LoadAny(src) : null;

    // An `<img>` element sourced from an SVG document, which may carry its own internal stylesheet and fonts.
    public SvgImage? ParseSvg(byte[]? data) => SvgImage.FromFile(data, Fonts, SvgBudget, LoadEmbedded);

    // The contents of a `data:` URI: the payload is base64 or percent-encoded.
    internal static byte[]? DecodeDataUri(string src)
    {
        var comma = src.IndexOf(',');
        // A data URI with no comma has no payload and yields null.
        if (comma < 0) return null;
        // Skips the five characters of "data:"; the head holds the media type and parameters up to
        // the first comma.
        var head = src[5..comma];
        var body = src[(comma + 1)..];
        if (head.EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            if (body.Contains('%')) body = Uri.UnescapeDataString(body);   // base64 that was itself percent-encoded
            // Line breaks and spaces are stripped because the base64 decoder rejects them;
            // malformed input throws FormatException, which the loader catches.
            return Convert.FromBase64String(body.Replace("\n", "").Replace("\r", "").Replace(" ", ""));
        }
        // Without the base64 marker the payload is percent-decoded text, stored as UTF-8 bytes.
        return Encoding.UTF8.GetBytes(Uri.UnescapeDataString(body));
    }

    // The characters that end the path part of a URL: a query or a fragment. They are cut before the path is
    // unescaped, so an escaped `?` or `#` stays part of the file name.
    private static readonly SearchValues<char> QueryOrFragment = SearchValues.Create("?#");

    public byte[]? Fetch(string src)
    {
        if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return DecodeDataUri(src);
        // The host's resolver is asked first; only when it supplies nothing is a local file read, and only under
        // the host's own policy.
        if (_resolver is { } supplied && supplied(src) is { } provided) return provided;

        string path;
        // Web addresses are never fetched here, only through the resolver above.
        if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;                              // downloading images from the network is not a core feature
        path = src;
        if (src.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(src, UriKind.Absolute, out var u))
            path = u.LocalPath;
        else
        {
            // Only what precedes a query or fragment names the file; the rest is dropped before unescaping.
            var cut = path.AsSpan().IndexOfAny(QueryOrFragment);
            if (cut >= 0) path = path[..cut];
            path = Uri.UnescapeDataString(path);
        }

        // Whether and where a local file may be read is decided by the base directory and the
        // allow-files flag; a null result means refused.
        var resolved = LocalFiles.Resolve(path, _baseDirectory, _allowFiles);
        if (resolved is null) return null;
        return LocalFiles.Read(resolved);
    }

}
