using System.Globalization;
using System.Text;

namespace PdfPecker.Pdf;

/// <summary>
/// The document information dictionary (ISO 32000-1, 14.3.3).
/// </summary>
internal sealed class DocumentProperties
{
    /// <summary>The standard Info keys: the spellings that may not become custom keys.</summary>
    internal static readonly HashSet<string> StandardKeys =
        new(StringComparer.Ordinal)
        {
            "Title", "Author", "Subject", "Keywords", "Creator", "Producer",
            "CreationDate", "ModDate", "Trapped"
        };

    public string? Title { get; init; }
    public string? Author { get; init; }
    public string? Subject { get; init; }
    public string? Keywords { get; init; }
    public string? Creator { get; init; }

    /// <summary>
    /// Null or empty means: say PdfPecker.
    /// </summary>
    public string? Producer { get; init; }
    /// <summary>
    /// Only null and empty fall back; a value of whitespace is written as given.
    /// </summary>
    public string ProducerOrDefault =>
        Producer is { Length: > 0 } ? Producer : "PdfPecker";

    public IReadOnlyList<KeyValuePair<string, string>> Custom { get; init; }
        = Array.Empty<KeyValuePair<string, string>>();

    /// <summary>
    /// Checked before anything is written, so a bad request never produces partial output:
    /// a key that is empty, and a key that collides with a standard one, which would otherwise
    /// silently replace the caller's Title / Author / Subject with whatever the custom list
    /// carried. Entries without a value are dropped.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Validate(
        IEnumerable<KeyValuePair<string, string>>? custom)
    {
        // A null list means no custom entries, not an error.
        if (custom is null)
        {
            return Array.Empty<KeyValuePair<string, string>>();
        }

        var result = new List<KeyValuePair<string, string>>();
        foreach (var kv in custom)
        {
            if (string.IsNullOrEmpty(kv.Key))
            {
                throw new ArgumentException("A custom property needs a name.", nameof(custom));
            }

            // The comparison is ordinal, so "title" passes as a custom key while "Title" throws.
            if (StandardKeys.Contains(kv.Key))
            {
                throw new ArgumentException(
                    $"\"{kv.Key}\" is a standard property; set it with its own option instead.",
                    nameof(custom));
            }

            // A null value drops the entry without an error, while a null or empty key throws; an
            // empty-string value is kept here and skipped later when written.
            if (kv.Value is not null)
            {
                result.Add(new KeyValuePair<string, string>(kv.Key, kv.Value));
            }
        }

        return result;
    }

    /// <summary>
    /// Apply the three standard properties the output's own options can set. They win over
    /// the generator's defaults, which is what an option means.
    /// </summary>
    public DocumentProperties WithStandard(string? title, string? author, string? subject) => new()
    {
        Title = title,
        Author = author,
        Subject = subject,
        Keywords = Keywords,
        Creator = Creator,
        Producer = Producer,
        Custom = Custom
    };

    /// <summary>
    /// A copy with C0 control characters other than tab, line feed and carriage return
    /// removed from every value. Everything else is kept as given.
    /// </summary>
    public DocumentProperties Cleaned() => new()
    {
        Title = Clean(Title),
        Author = Clean(Author),
        Subject = Clean(Subject),
        Keywords = Clean(Keywords),
        Creator = Clean(Creator),
        Producer = Clean(Producer),
        Custom = Custom.Select(kv => new KeyValuePair<string, string>(kv.Key, Clean(kv.Value)!)).ToList()
    };

    private static string? Clean(string? s)
    {
        if (s is null)
        {
            return null;
        }

        foreach (var c in s)
        {
            // Only C0 controls are dropped; DEL (0x7F) and C1 controls are kept.
            if (c < 0x20 && c is not ('\t' or '\n' or '\r'))
            {
                // Rebuilt only once a disallowed char is found, so a string with nothing to remove
                // is returned as the same instance.
                return new string(s.Where(static x => x >= 0x20 || x is '\t' or '\n' or '\r').ToArray());
            }
        }

        // Tabs and line breaks survive: a multi-line document title is wrong but not broken,
        // and silently rewriting it would be the more surprising behaviour.
        return s;
    }

    /// <summary>
    /// Producer first, then standard properties that are actually set, then custom ones.
    ///
    /// CreationDate is written from *now*; ModDate is only written when *modDate* is set,
    /// and then with the same date.
    /// </summary>
    public void WriteInfo(
        ByteBuffer b,
        DateTime now,
        bool modDate,
        Action<ByteBuffer, string> writeText)
    {
        // The digits are taken from the DateTime as given and marked Z, so they only mean UTC when
        // the caller's value is UTC; e.g. 2:05:09 pm on 3 March 2024 gives D:20240303140509Z.
        var date = "D:" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";

        // Producer is always written, falling back to the default name when unset or empty, so the
        // dictionary never opens with an empty entry.
        b.Ascii("<< /Producer ");
        writeText(b, ProducerOrDefault);

        void Pair(string key, string? value)
        {
            // Empty values are skipped like null ones, so a property set to "" leaves no key at
            // all.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            b.Sp();
            PdfSyntax.Name(b, key);
            b.Sp();
            writeText(b, value);
        }

        Pair("Title", Title);
        Pair("Author", Author);
        Pair("Subject", Subject);
        Pair("Keywords", Keywords);
        Pair("Creator", Creator);
        // Custom keys cannot repeat a standard key only if the list came through Validate; this
        // loop writes whatever the list holds.
        foreach (var (key, value) in Custom)
        {
            Pair(key, value);
        }

        // CreationDate always follows the custom entries, so the same input properties give the
        // same key order.
        b.Ascii(" /CreationDate ");
        writeText(b, date);
        if (modDate)
        {
            b.Ascii(" /ModDate ");
            writeText(b, date);
        }

        b.Ascii(" >>");
    }
}
