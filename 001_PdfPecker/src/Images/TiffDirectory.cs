/*
 * Parses TIFF image file directories held in a byte array and reads typed tag values from them.
 * Read follows the chain of next-directory offsets from the header to reach a page, then ReadAt
 * records each 12-byte entry's type, count and the position of its value field. The accessors
 * resolve that position later: values that fit in four bytes sit inline, larger ones are reached
 * through the offset stored there. Byte order comes from the first header byte on each read, and
 * most out-of-range reads give 0 or an empty result instead of throwing.
 */
using System.Buffers.Binary;

namespace PdfPecker.Images;

internal sealed class TiffDirectory
{
    private const int FirstDirectoryOffset = 4;
    private const int HeaderLength = 8;
    private const int EntryLength = 12;
    /// <summary>
    /// Caps the entry count accepted by Values and Rationals, so a corrupt count cannot request a
    /// huge array.
    /// </summary>
    private const int MaxValues = 1_048_576;
    /// <summary>
    /// Bounds the directory walk however large the requested page is.
    /// </summary>
    private const int MaxDirectorySkips = 65_536;

    private readonly byte[] data;
    private readonly Dictionary<int, Entry> entries;

    private TiffDirectory(byte[] data, Dictionary<int, Entry> entries)
    {
        this.data = data;
        this.entries = entries;
    }

    public bool LittleEndian => IsLittleEndian(data);

    public static TiffDirectory? Read(byte[] data, int page)
    {
        var offset = ReadUInt32(data, FirstDirectoryOffset);
        // Page 0 is the first directory; page 2 follows two next-directory links.
        for (var index = 0; index < page && index < MaxDirectorySkips; index++)
        {
            if (!StartsDirectory(data, offset))
            {
                return null;
            }

            var count = ReadUInt16(data, offset);
            // The next-directory offset follows the entries: a directory at 8 with 10 entries has
            // it at 8 + 2 + 120 = 130. The long cast keeps the product from overflowing.
            offset = ReadUInt32(data, offset + 2 + (long)count * EntryLength);
        }

        return ReadAt(data, offset);
    }

    public static TiffDirectory? ReadAt(byte[] data, long offset)
    {
        if (!StartsDirectory(data, offset))
        {
            return null;
        }

        var count = ReadUInt16(data, offset);
        var entries = new Dictionary<int, Entry>();
        for (var index = 0; index < count; index++)
        {
            var entryOffset = offset + 2 + index * (long)EntryLength;
            // An entry cut off by the end of the data ends parsing, dropping it and all later
            // entries.
            if (entryOffset + EntryLength > data.Length)
            {
                break;
            }

            var tag = ReadUInt16(data, entryOffset);
            // A repeated tag keeps the last entry read.
            entries[tag] = new Entry(
                ReadUInt16(data, entryOffset + 2),
                ReadUInt32(data, entryOffset + 4),
                entryOffset + 8);
        }

        return new TiffDirectory(data, entries);
    }

    public bool Contains(int tag) => entries.ContainsKey(tag);

    public long Single(int tag, long fallback = 0)
    {
        // ReadValues with a limit of 1 returns empty for larger counts, so a tag with three values
        // yields the fallback.
        return entries.TryGetValue(tag, out var entry)
               && ReadValues(entry, 1) is [var value]
            ? value
            : fallback;
    }

    public long[] Values(int tag)
    {
        return entries.TryGetValue(tag, out var entry)
            ? ReadValues(entry, MaxValues)
            : [];
    }

    public byte[]? Bytes(int tag)
    {
        if (!entries.TryGetValue(tag, out var entry))
        {
            return null;
        }

        // The count is taken as a byte length whatever the entry type.
        if (entry.Count <= 0 || entry.Count > data.Length)
        {
            return [];
        }

        var offset = entry.Count <= 4 ? entry.ValueOffset : ReadUInt32(data, entry.ValueOffset);
        return offset >= 0 && offset + entry.Count <= data.Length
            ? data.AsSpan((int)offset, (int)entry.Count).ToArray()
            : [];
    }

    public double[] Rationals(int tag)
    {
        if (!entries.TryGetValue(tag, out var entry)
            || entry.Type != 5
            || entry.Count <= 0
            || entry.Count > MaxValues)
        {
            return [];
        }

        // Each rational takes 8 bytes, so it never fits inline and is always read through the
        // pointer; offsets below 8 would point into the header.
        var offset = ReadUInt32(data, entry.ValueOffset);
        if (offset < 8 || offset + 8 * entry.Count > data.Length)
        {
            return [];
        }

        var values = new double[entry.Count];
        for (var index = 0; index < values.Length; index++)
        {
            var numerator = ReadUInt32(data, offset + index * 8);
            var denominator = ReadUInt32(data, offset + index * 8 + 4);
            // A zero denominator gives NaN rather than an exception.
            values[index] = denominator == 0
                ? double.NaN
                : numerator / (double)denominator;
        }

        return values;
    }

    public static int ReadUInt16(byte[] data, long offset)
    {
        if (offset + 2 > data.Length)
        {
            return 0;
        }

        var span = data.AsSpan((int)offset, 2);
        return IsLittleEndian(data)
            ? BinaryPrimitives.ReadUInt16LittleEndian(span)
            : BinaryPrimitives.ReadUInt16BigEndian(span);
    }

    public static long ReadUInt32(byte[] data, long offset)
    {
        if (offset + 4 > data.Length)
        {
            return 0;
        }

        var span = data.AsSpan((int)offset, 4);
        return IsLittleEndian(data)
            ? BinaryPrimitives.ReadUInt32LittleEndian(span)
            : BinaryPrimitives.ReadUInt32BigEndian(span);
    }

    /// <summary>
    /// "II" marks little-endian; any other first byte is read as big-endian.
    /// </summary>
    private static bool IsLittleEndian(byte[] data) => data[0] == (byte)'I';

    /// <summary>
    /// A directory cannot start inside the 8-byte header and needs room for its 2-byte count.
    /// </summary>
    private static bool StartsDirectory(byte[] data, long offset) =>
        offset >= HeaderLength && offset + 2 <= data.Length;

    private long[] ReadValues(Entry entry, int maxCount)
    {
        var width = entry.Type switch
        {
            1 or 2 or 6 or 7 => 1, // BYTE, ASCII, SBYTE, UNDEFINED
            3 or 8 => 2,            // SHORT, SSHORT
            4 or 9 => 4,            // LONG, SLONG
            _ => 0
        };
        if (width == 0 || entry.Count <= 0 || entry.Count > maxCount)
        {
            return [];
        }

        // Two SHORTs (4 bytes) are inline; three SHORTs (6 bytes) are read through the pointer.
        var offset = width * entry.Count <= 4 ? entry.ValueOffset : ReadUInt32(data, entry.ValueOffset);
        if (offset < 0 || offset + width * entry.Count > data.Length)
        {
            return [];
        }

        var values = new long[entry.Count];
        for (var index = 0; index < values.Length; index++)
        {
            // Signed types are read as unsigned values here.
            values[index] = width switch
            {
                1 => data[offset + index],
                2 => ReadUInt16(data, offset + index * 2),
                _ => ReadUInt32(data, offset + index * 4)
            };
        }

        return values;
    }

    private readonly record struct Entry(int Type, long Count, long ValueOffset);
}
