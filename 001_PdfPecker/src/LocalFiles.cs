namespace PdfPecker;

/// <summary>
/// Local files that a document refers to, such as style sheets and images: whether one may be read at all,
/// where a relative name points to, and its bytes.
/// </summary>
internal static class LocalFiles
{
    /// <summary>
    /// The full path of a local file a document names, or <see langword="null"/> when files may not be read. A
    /// relative path is relative to <paramref name="baseDirectory"/>, or to the current directory without one.
    /// </summary>
    /// <param name="path">The file name as the document gives it, already unescaped.</param>
    /// <param name="baseDirectory">The directory relative names resolve against.</param>
    /// <param name="allowFiles">Whether the host allows reading local files.</param>
    public static string? Resolve(string path, string? baseDirectory, bool allowFiles)
    {
        if (!allowFiles || string.IsNullOrWhiteSpace(path))
            return null;
        return Path.IsPathRooted(path) || string.IsNullOrEmpty(baseDirectory)
            ? Path.GetFullPath(path)
            : Path.GetFullPath(path, Path.GetFullPath(baseDirectory));
    }

    /// <summary>The bytes of a resolved file, or <see langword="null"/> when there is no such file.</summary>
    public static byte[]? Read(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;
}
