using System.Buffers.Binary;
using System.Globalization;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>Classic xref table and trailer. Shared by writing and repair.</summary>
internal sealed class PdfXref
{
    /// <summary>
    /// Slot 0 is the head of the free list and is never assigned an object offset.
    /// </summary>
    private readonly List<long> _offsets = new() { 0 };

    /// <summary>Object count including slot 0.</summary>
    public int Count => _offsets.Count;

    /// <summary>Opens an indirect object at the current length.</summary>
    public ByteBuffer Begin(ByteBuffer b, int id) => Begin(b, id, b.Length);

    /// <summary>Opens an indirect object recorded at an explicit offset.</summary>
    public ByteBuffer Begin(ByteBuffer b, int id, long position)
    {
        // Skipped ids are padded with 0, which WriteTable and FirstMissing treat as unused.
        while (_offsets.Count <= id)
            _offsets.Add(0);
        _offsets[id] = position;
        return b.Int(id).Ascii(" 0 obj\n");
    }

    /// <summary>First unused id below <paramref name="count"/>, or -1.</summary>
    public int FirstMissing(int count)
    {
        for (int i = 1; i < count; i++)
        {
            // Ids beyond the recorded list also count as missing; id 0 is never returned.
            if (i >= _offsets.Count || _offsets[i] <= 0)
                return i;
        }

        return -1;
    }

    public static void End(ByteBuffer b) => b.Ascii("\nendobj\n");

    /// <summary>The whole cross-reference table, one free-list link (Table 15).</summary>
    public void WriteTable(ByteBuffer b, int count)
    {
        // Entry 0 is free with generation 65535 and links to object 0, so the free list has just
        // this one link.
        b.Ascii("xref\n0 ").Int(count).Ascii("\n0000000000 65535 f \n");
        for (int i = 1; i < count; i++)
        {
            long offset = i < _offsets.Count ? _offsets[i] : 0;
            // A zero offset is written as a free entry, keeping the table dense for count entries.
            if (offset > 0)
                Padded(b, offset, 10).Ascii(" 00000 n \n");
            else
                b.Ascii("0000000000 00000 f \n");
        }
    }

    /// <summary>The document trailer dictionary and the <c>startxref</c> block.</summary>
    public static void WriteTrailer(
        ByteBuffer b, int size, int rootId, int infoId, int encryptId,
        ReadOnlySpan<byte> id0, ReadOnlySpan<byte> id1, bool upperHexId, long startxref)
    {
        b.Ascii("trailer\n<< /Size ").Int(size).Ascii(" /Root ").Int(rootId).Ascii(" 0 R");
        if (infoId != 0)
            b.Ascii(" /Info ").Int(infoId).Ascii(" 0 R");
        if (encryptId != 0)
            b.Ascii(" /Encrypt ").Int(encryptId).Ascii(" 0 R");
        // A missing first ID omits the whole array, and id1 is then not written.
        if (!id0.IsEmpty)
        {
            b.Ascii(" /ID [");
            PdfSyntax.Hex(b, id0, upperHexId);
            PdfSyntax.Hex(b, id1, upperHexId);
            b.Ascii("]");
        }

        b.Ascii(" >>\nstartxref\n").Int(startxref).Ascii("\n%%EOF\n");
    }

    /// <summary>
    /// Writes <paramref name="value"/> in decimal, zero-padded to at least
    /// <paramref name="width"/> digits; a negative value gets a leading minus sign.
    /// </summary>
    public static ByteBuffer Padded(ByteBuffer b, long value, int width)
    {
        if (value < 0)
            b.Byte((byte)'-');
        // Negating as -(value+1)+1 in unsigned arithmetic avoids overflow for long.MinValue.
        ulong raw = value < 0 ? (ulong)-(value + 1) + 1 : (ulong)value;
        Span<byte> digits = stackalloc byte[20];
        int count = 0;
        do
        {
            digits[count++] = (byte)('0' + raw % 10);
            raw /= 10;
        }
        while (raw > 0);
        // Width counts digits only, so a minus sign makes a negative value one character longer.
        for (int i = count; i < width; i++)
            b.Byte((byte)'0');
        while (count > 0)
            b.Byte(digits[--count]);
        return b;
    }
}

/// <summary>
/// Reproducible output (the SOURCE_DATE_EPOCH convention): the same input written
/// twice produces byte-identical files.
/// </summary>
internal static class ReproducibleDate
{
    /// <summary>The SOURCE_DATE_EPOCH environment variable name.</summary>
    public const string EnvironmentVariable = "SOURCE_DATE_EPOCH";

    /// <summary>Explicit date wins, then SOURCE_DATE_EPOCH, otherwise null (use the wall clock).</summary>
    public static DateTime? Resolve(DateTimeOffset? explicitDate = null)
    {
        if (explicitDate.HasValue)
            return TruncateToSeconds(explicitDate.Value.UtcDateTime);
        try
        {
            // The environment lookup can throw SecurityException where access is denied; this is
            // then treated as no epoch.
            return ParseEpoch(Environment.GetEnvironmentVariable(EnvironmentVariable));
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>The value in Unix seconds, UTC; nothing when absent or malformed.</summary>
    public static DateTime? ParseEpoch(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits are
        // accepted.
        if (!long.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                out long seconds))
            return null;
        // Beyond year 9999 the date cannot be written as a PDF date: treat it as wrong.
        return seconds < 0 || seconds > 253402300799L ? null
            : DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
    }

    /// <summary>Rounds down to whole seconds (PDF dates keep seconds, not ticks).</summary>
    public static DateTime TruncateToSeconds(DateTime t) =>
        t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond));

    /// <summary>The trailer ID Table 15 asks for: 32 hex characters built from file content.</summary>
    public static byte[] FileId(ReadOnlySpan<byte> body) =>
        System.Security.Cryptography.SHA256.HashData(body)[..16];
}
