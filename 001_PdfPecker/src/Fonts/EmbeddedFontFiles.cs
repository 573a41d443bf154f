using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PdfPecker.Fonts;

/// <summary>Subsetted font files, cached by the glyph set.</summary>
internal static class EmbeddedFontFiles
{
    // Entries kept per font program.
    private const int EntriesPerFont = 4;

    // Files larger than this are not cached.
    private const int MaxKeptLength = 2 * 1024 * 1024;

    // Below this, flate's header and check value cost more than it saves.
    private const int MinCompressedLength = 65;

    /// <summary>A font file body, deflated when <c>Deflated</c> is set; <c>Length</c> is the uncompressed size.</summary>
    internal readonly record struct File(byte[] Body, bool Deflated, int Length);

    /// <summary>One cached subset of a font program.</summary>
    internal sealed class Entry(int[] glyphs, CompressionLevel level, EmbeddedFontFiles.File file)
    {
        public readonly int[] Glyphs = glyphs;
        public readonly CompressionLevel Level = level;
        public readonly EmbeddedFontFiles.File File = file;
    }

    public static File Get(GlyphSubset subset, CompressionLevel level)
    {
        LinkedList<Entry> list = subset.Program.EmbeddedFiles;
        Span<int> glyphs = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(subset.Glyphs);
        // The list belongs to the font program and is shared between threads, so every read and
        // write holds its lock.
        lock (list)
        {
            for (LinkedListNode<Entry>? node = list.First; node != null; node = node.Next)
            {
                Entry entry = node.Value;
                if (entry.Level == level && entry.Glyphs.AsSpan().SequenceEqual(glyphs))
                {
                    // A hit moves to the front, so eviction from the tail drops the least recently
                    // used entry.
                    list.Remove(node);
                    list.AddFirst(node);
                    return entry.File;
                }
            }
        }

        // The subset is built outside the lock, so two threads may build the same one; both
        // results are valid.
        byte[] subsetted = FontSubsetter.Build(subset);
        var compressed = subsetted.Length < MinCompressedLength
            ? new File(subsetted, false, subsetted.Length) : new File(Deflate(subsetted, level), true, subsetted.Length);
        if (compressed.Body.Length <= MaxKeptLength)
        {
            lock (list)
            {
                // The glyph list is copied because the subset's list may change after this call.
                list.AddFirst(new Entry(glyphs.ToArray(), level, compressed));
                while (list.Count > EntriesPerFont)
                    list.RemoveLast();
            }
        }
        return compressed;
    }

    private static byte[] Deflate(byte[] data, CompressionLevel level)
    {
        // The starting capacity assumes output about three quarters of the input size plus room
        // for the header.
        using var ms = new MemoryStream(data.Length * 3 / 4 + 64);
        // leaveOpen keeps the memory stream readable after the zlib stream is disposed, which is
        // what writes the final block and check value.
        using (var z = new ZLibStream(ms, level, leaveOpen: true))
            z.Write(data);
        return ms.ToArray();
    }
}
