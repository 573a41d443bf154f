namespace PdfPecker.Fonts;

/// <summary>
/// Immutable parsed faces keyed by the complete referenced font file, bounded by content bytes.
/// Tables built after parsing are part of the immutable value and are charged with that entry.
/// </summary>
internal static class LoadedFontCache
{
    /// <summary>
    /// Entry count and byte ceilings for reusable parsed-font files.
    /// </summary>
    const int MaxEntries = 32;
    const long MaxBytes = 64L << 20;

    /// <summary>
    /// Largest byte charge a single file may have and still be cached.
    /// </summary>
    const long MaxEntryBytes = 16L << 20;

    /// <summary>
    /// Non-data charge for shared tables that may be built after parsing.
    /// </summary>
    const int TableBytes = 256 << 10;

    static readonly LinkedList<Entry> Entries = [];
    static long _bytes;

    /// <summary>
    /// Returns copies of a private parsed file, retaining un-mutated per-face tables.
    /// </summary>
    public static List<FontProgram> Load(byte[] data)
    {
        lock (Entries)
        {
            // Lookup compares full file contents, so identical bytes from different arrays share
            // one entry.
            for (var node = Entries.First; node != null; node = node.Next)
                if (node.Value.File.AsSpan().SequenceEqual(data))
                {
                    // Moving the hit to the front keeps the list in most-recently-used order, so
                    // eviction from the end drops the least recently used.
                    Entries.Remove(node);
                    Entries.AddFirst(node);
                    return Copies(node.Value.Fonts);
                }
        }
        // A private copy is cached so later changes to the caller's array cannot alter cached
        // entries.
        var owned = data.ToArray();
        var fonts = FontProgram.Load(owned);
        var size = (long)owned.Length;
        foreach (var font in fonts)
        {
            font.BuildSharedTables();
            // Collection faces borrow the complete file buffer.
            size += (font.Data == owned ? 0 : (long)font.Data.Length) + TableBytes;
        }
        // Files too large to cache are returned uncopied, since no cached original needs
        // protecting.
        if (fonts.Count == 0 || size > MaxEntryBytes)
            return fonts;
        lock (Entries)
        {
            Entries.AddFirst(new Entry {File = owned, Fonts = fonts, Size = size});
            _bytes += size;
            // The new entry is at the front, so eviction only removes it once it alone exceeds the
            // limits, which MaxEntryBytes rules out.
            while (Entries.Count > MaxEntries || _bytes > MaxBytes)
            {
                _bytes -= Entries.Last!.Value.Size;
                Entries.RemoveLast();
            }
        }
        return Copies(fonts);
    }

    /// <summary>
    /// Copies each referenced face into a list the caller mutates (variation instances,
    /// bundled fallback merges), leaving the cached originals untouched.
    /// </summary>
    static List<FontProgram> Copies(List<FontProgram> fonts)
    {
        var result = new List<FontProgram>(fonts.Count);
        foreach (var font in fonts)
            result.Add(font.Copy());
        return result;
    }

    /// <summary>
    /// Complete referenced font file and its parsed faces together with the byte charge.
    /// </summary>
    sealed class Entry
    {
        public required byte[] File;
        public required List<FontProgram> Fonts;
        public required long Size;
    }
}
