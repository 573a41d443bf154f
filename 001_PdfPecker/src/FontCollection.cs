using PdfPecker.Fonts;

namespace PdfPecker;

/// <summary>
/// A mutable registry of font faces that can be passed to rendering.
/// </summary>
public sealed partial class FontCollection
{
    private readonly object _lock = new();
    private readonly List<FontFace> _faces = [];
    /// <summary>
    /// The installed fonts are scanned once per process, on first use, and then shared by every
    /// caller.
    /// </summary>
    private static readonly Lazy<FontCollection> SystemFonts = new(LoadSystemFonts);
    /// <summary>
    /// Volatile so that readers without the lock see a fully built snapshot; it is set to null
    /// after every change and rebuilt when next needed.
    /// </summary>
    private volatile Snapshot? _snapshot;

    /// <summary>Number of registered font faces.</summary>
    public int Count { get { lock (_lock) return _faces.Count; } }

    /// <summary>Registered family names, one per family compared case-insensitively.</summary>
    public IReadOnlyCollection<string> FamilyNames
        => GetSnapshot().ByFamily.Values.Select(l => l[0].Family).ToArray();

    /// <summary>
    /// Adds all usable faces from font data, a single font or a collection.
    /// </summary>
    public FontCollection Add(byte[] fontData, string? familyName = null)
    {
        ArgumentNullException.ThrowIfNull(fontData);
        var programs = FontProgram.Load(fontData);
        // Data that yields no faces throws here, before the lock is taken, so the collection is
        // left unchanged.
        if (programs.Count == 0) throw new FormatException("The font collection contains no usable fonts.");
        lock (_lock)
        {
            foreach (var program in programs)
                AddFaces(program, () => program, familyName);
            // Resetting inside the lock means no snapshot taken before the new faces can be handed
            // out after this point.
            _snapshot = null;
        }
        return this;
    }

    /// <summary>Adds all usable faces from a font file.</summary>
    public FontCollection AddFile(string path, string? familyName = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        return Add(File.ReadAllBytes(path), familyName);
    }

    /// <summary>
    /// Adds all usable faces of the font files (.ttf, .otf, .ttc, .otc, .woff) in a directory,
    /// and in its subdirectories when <paramref name="recursive"/> is set. Files that cannot be
    /// read or hold no usable face are skipped. A face's program is read again from its file
    /// when it is first used.
    /// </summary>
    public FontCollection AddDirectory(string path, bool recursive = false)
    {
        ArgumentNullException.ThrowIfNull(path);
        var files = Directory.EnumerateFiles(path, "*", new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
        });
        foreach (var file in files)
        {
            if (Path.GetExtension(file).ToLowerInvariant() is not (".ttf" or ".otf" or ".ttc" or ".otc" or ".woff"))
                continue;
            List<FontProgram> programs;
            try { programs = FontProgram.Load(File.ReadAllBytes(file)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          || FontProgram.IsFormatError(ex))
            { continue; }
            lock (_lock)
            {
                for (var k = 0; k < programs.Count; k++)
                {
                    var index = k;
                    AddFaces(programs[k], () => FontProgram.Load(File.ReadAllBytes(file))[index], null);
                }
                _snapshot = null;
            }
        }
        return this;
    }

    internal static FontCollection Installed => SystemFonts.Value;

    private static FontCollection LoadSystemFonts()
    {
        var collection = new FontCollection();
        foreach (var directory in SystemFontDirectories())
        {
            try
            {
                if (Directory.Exists(directory))
                    collection.AddDirectory(directory, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return collection;
    }

    /// <summary>Well-known font directories for the current operating system.</summary>
    internal static IEnumerable<string> SystemFontDirectories()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts");
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/System/Library/Fonts";
            yield return "/Library/Fonts";
            if (home.Length > 0) yield return Path.Combine(home, "Library", "Fonts");
        }
        else
        {
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
            // An empty XDG_DATA_HOME counts as unset, so the default under the home directory is
            // used.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(dataHome) && home.Length > 0)
                dataHome = Path.Combine(home, ".local", "share");
            if (!string.IsNullOrEmpty(dataHome)) yield return Path.Combine(dataHome, "fonts");
            if (home.Length > 0) yield return Path.Combine(home, ".fonts");
        }
    }

    private void AddFaces(FontProgram p, Func<FontProgram> load, string? familyName)
    {
        var families = new List<string>(2);
        // An explicit family name replaces both names from the font, so the face is registered
        // under that name alone.
        if (familyName is not null) families.Add(familyName.Trim());
        else
        {
            if (p.TypographicFamily is not null) families.Add(p.TypographicFamily);
            // The font's own family name is added only when it differs case-insensitively from the
            // typographic one, so a face is not listed twice under one family.
            if (!families.Contains(p.FamilyName, StringComparer.OrdinalIgnoreCase))
                families.Add(p.FamilyName);
        }
        // One lazy loader is shared by every family entry of the face, so the program is loaded at
        // most once; load failures give null rather than an exception during rendering.
        var cached = new Lazy<FontProgram?>(() =>
        {
            try { return load(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          || FontProgram.IsFormatError(ex))
            { return null; }
        });
        foreach (var family in families)
        {
            // A weight axis makes the face range- rather than weight-specific;
            // a fixed-weight face is the degenerate single-weight range.
            var minimum = p.WeightClass;
            var maximum = p.WeightClass;
            if (p.Axis(0x77676874u /* 'wght' */) is { } weight)
            {
                // Rounding inward keeps the range within the axis: 99.5 to 900.7 becomes 100 to
                // 900.
                minimum = (int)Math.Ceiling(weight.Min);
                maximum = (int)Math.Floor(weight.Max);
            }
            _faces.Add(new FontFace(family, minimum, maximum, p.IsItalic, null, cached,
                p.FullName, p.PostScriptName, false, 100f, 100f, true));
        }
    }

    internal Snapshot GetSnapshot()
    {
        var s = _snapshot;
        if (s is not null) return s;
        lock (_lock)
        {
            // Checked again under the lock because another thread may have built the snapshot
            // while this one waited.
            if (_snapshot is not null) return _snapshot;
            s = new Snapshot();
            foreach (var f in _faces)
            {
                s.All.Add(f);
                if (!s.ByFamily.TryGetValue(f.Family, out var list)) s.ByFamily[f.Family] = list = [];
                list.Add(f);
            }
            _snapshot = s;
            return s;
        }
    }

    internal sealed class Snapshot
    {
        public readonly Dictionary<string, List<FontFace>> ByFamily = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<FontFace> All = [];
    }
}
