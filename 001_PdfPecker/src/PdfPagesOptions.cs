// PdfPagesOptions.cs
//
// A short set of merge settings — one password for encrypted sources, bookmarks, metadata and a
// page cap — turned into PdfMergeOptions when a merge uses them.

namespace PdfPecker;

/// <summary>A short set of merge settings that is turned into <see cref="PdfMergeOptions"/>.</summary>
public sealed class PdfPagesOptions
{
    /// <summary>The password that opens encrypted inputs.</summary>
    public string? Password { get; set; }

    public bool Bookmarks { get; set; } = true;

    /// <summary>The largest number of pages the merged document may reach.</summary>
    public int MaxPages { get; set; } = 100000;

    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }
    public DateTimeOffset? CreationDate { get; set; }

    /// <summary>
    /// The one password is wrapped in an array; a null Password gives an array holding a single
    /// null. Settings not listed keep the PdfMergeOptions defaults.
    /// </summary>
    internal PdfMergeOptions ToMergeOptions() => new()
    {
        Passwords = new[] { Password },
        Bookmarks = Bookmarks,
        MaxPages = MaxPages,
        Title = Title,
        Author = Author,
        Subject = Subject,
        Keywords = Keywords,
        Creator = Creator,
        Producer = Producer,
        CreationDate = CreationDate
    };
}
