using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfPecker.Images;

/// <summary>
/// LRU cache of decoded images, bounded by both entry count and decoded bytes. Document loaders read the same logo
/// from every page, so entries are the decoded <see cref="PdfImage"/> itself, keyed on a copy of the untouched file
/// bytes. A failed decode caches nothing.
/// </summary>
internal static class DecodedImageCache
{
    /// <summary>Entry count, chosen to cover a document's worth of repeats while staying small next to the byte bound.</summary>
    private const int MaxEntries = 64;

    /// <summary>Bytes kept across all entries.</summary>
    private const long MaxBytes = 16 * 1024 * 1024;

    /// <summary>Most recently used first; every access takes this lock, which is never held across a decode.</summary>
    private static readonly LinkedList<Entry> Entries = new();

    /// <summary>Live bytes held, so the bound compares against actual ownership rather than a per-entry estimate.</summary>
    private static long _bytes;

    /// <summary>
    /// The decoded image for these bytes, from cache when seen before; the caller owns what comes back (see
    /// <see cref="PdfImage.Copy"/>). Decoding runs outside the lock, so two threads racing on the same new image may
    /// both decode it, which is harmless and far better than serializing every decode behind one image.
    /// </summary>
    public static PdfImage? Decode(byte[] data)
    {
        // Lookups compare whole files byte for byte against at most 64 entries, so a lookup costs
        // more as files get larger.
        lock (Entries)
        {
            for (LinkedListNode<Entry>? node = Entries.First; node is not null; node = node.Next)
            {
                if (node.Value.File.AsSpan().SequenceEqual(data))
                {
                    // A hit moves to the front, so eviction from the back drops the least recently
                    // used entry. The caller gets a copy, so the cached image itself is never
                    // handed out.
                    Entries.Remove(node);
                    Entries.AddFirst(node);
                    return node.Value.Image.Copy();
                }
            }
        }

        PdfImage? image = PdfImage.FromBytes(data, false);
        if (image is null)
        {
            return null;
        }

        // This counts the key copy, the pixel data and any soft mask. With MaxBytes at 16 MiB,
        // anything over 4 MiB is returned without being cached.
        long size = data.Length + image.Data.Length + (image.SMask?.Data.Length ?? 0);
        if (size > MaxBytes / 4)
        {
            // Larger than a quarter of the cache, so caching it would just evict most else for one image.
            return image;
        }

        lock (Entries)
        {
            // The key and the image are both stored as copies, so neither the caller's array nor
            // the image returned below can change a cached entry.
            Entries.AddFirst(new Entry { File = data.ToArray(), Image = image.Copy(), Size = size });
            _bytes += size;

            // A new entry is at most a quarter of MaxBytes, so eviction from the tail stops before
            // it reaches that entry. Two threads that decoded the same image each add an entry;
            // lookup finds the front one and the other ages out.
            while (Entries.Count > MaxEntries || _bytes > MaxBytes)
            {
                _bytes -= Entries.Last!.Value.Size;
                Entries.RemoveLast();
            }
        }

        return image;
    }

    /// <summary>One cached decode: a private copy of its input bytes and the image derived from them.</summary>
    private sealed class Entry
    {
        public required byte[] File;
        public required PdfImage Image;
        public required long Size;
    }
}
