using System.IO.Compression;

namespace PdfPecker.Fonts;

/// <summary>
/// Liberation fonts bundled with the library as Brotli-compressed resources, plus an optional
/// symbols font. Each font is decompressed and loaded once, on first use.
/// </summary>
static class BundledFonts
{
    static readonly string[] Names =
    {
        "LiberationSans-Regular", "LiberationSans-Bold", "LiberationSans-Italic", "LiberationSans-BoldItalic",
        "LiberationSerif-Regular", "LiberationSerif-Bold", "LiberationSerif-Italic", "LiberationSerif-BoldItalic",
        "LiberationMono-Regular", "LiberationMono-Bold", "LiberationMono-Italic", "LiberationMono-BoldItalic",
    };

    /// <summary>
    /// Each file is decompressed at most once; a missing resource caches null.
    /// </summary>
    static readonly Lazy<byte[]>[] Files = StandardFont.All.Select(sf => new Lazy<byte[]>(() => Decompress(sf))).ToArray();

    static readonly Lazy<EmbeddedFont?>[] Fonts = StandardFont.All
        .Select(sf => new Lazy<EmbeddedFont?>(() => Load(sf))).ToArray();

    /// <summary>
    /// The font is built once from the cached bytes and shared by all callers.
    /// </summary>
    public static EmbeddedFont? Get(StandardFont font) => Fonts[font.Index].Value;

    public static byte[]? Data(StandardFont font) => Files[font.Index].Value;

    /// <summary>
    /// True when the text holds a character that <see cref="BeyondStandard(char)"/> reports.
    /// Runs of printable ASCII are skipped without a per-character check.
    /// </summary>
    public static bool BeyondStandard(ReadOnlySpan<char> text)
    {
        // IndexOfAnyExceptInRange finds the next character outside ' ' to '~', so plain ASCII runs
        // are skipped in bulk; the span is cut after each checked character.
        for (int i = text.IndexOfAnyExceptInRange(' ', '~'); i >= 0; i = text.IndexOfAnyExceptInRange(' ', '~'))
        {
            if (BeyondStandard(text[i]))
                return true;
            text = text[(i + 1)..];
        }
        return false;
    }

    /// <summary>
    /// True for a non-ASCII character that Windows-1252 does not encode exactly, other than the
    /// general punctuation spaces and format characters and the byte order mark.
    /// </summary>
    public static bool BeyondStandard(char c) => c >= 0x80 && !WinAnsi.IsExact(c)
        && c is not ((>= '\u2000' and <= '\u200F') or (>= '\u2028' and <= '\u202F')
            or (>= '\u205F' and <= '\u206F') or '\uFEFF');

    /// <summary>
    /// The bundled symbols font in the given style, or <c>null</c> when its resource is missing.
    /// </summary>
    public static EmbeddedFont? Symbols(bool bold, bool italic) => SymbolFonts[(bold ? 1 : 0) + (italic ? 2 : 0)].Value;

    /// <summary>
    /// The code point spans the symbols font serves, as first/last pairs.
    /// </summary>
    internal static readonly (int first, int last)[] SymbolRanges =
    {
        (0x2010, 0x2027), (0x2030, 0x205E), (0x2070, 0x20CF), (0x2100, 0x23FF), (0x2460, 0x27BF),
        (0x27F0, 0x27FF), (0x2900, 0x297F), (0x2B00, 0x2BFF),
    };

    static readonly Lazy<FontProgram?> SymbolProgram = new(LoadSymbols);

    static readonly Lazy<EmbeddedFont?>[] SymbolFonts =
        Enumerable.Range(0, 4).Select(i => new Lazy<EmbeddedFont?>(() =>
        {
            FontProgram? p = SymbolProgram.Value;
            // All four styles share one FontProgram; the flags decide the style, and a missing
            // resource gives null for every style.
            return p == null ? null : new EmbeddedFont(p, (i & 1) != 0, (i & 2) != 0);
        })).ToArray();

    static FontProgram? LoadSymbols()
    {
        byte[]? data = Decompress("PdfPeckerSymbols");
        // Only the first font in the resource is used.
        return data == null ? null : FontProgram.Load(data)[0];
    }

    static EmbeddedFont? Load(StandardFont sf)
    {
        byte[]? data = Data(sf);
        return data == null ? null : new(FontProgram.Load(data)[0], false, false, null, sf);
    }

    /// <summary>
    /// Names must list the fonts in StandardFont.Index order, or a style would load the wrong file.
    /// </summary>
    static byte[]? Decompress(StandardFont sf) => Decompress(Names[sf.Index]);

    static byte[]? Decompress(string font)
    {
        string resource = "PdfPecker.Fonts.Bundled." + font + ".ttf.br";
        using Stream? stream = typeof(BundledFonts).Assembly.GetManifestResourceStream(resource);
        if (stream == null)
            return null;
        using BrotliStream br = new(stream, CompressionMode.Decompress);
        using MemoryStream output = new(512 * 1024);
        br.CopyTo(output);
        return output.ToArray();
    }
}
