namespace PdfPecker.Fonts;

/// <summary>
/// Single notification path for a non-generic family reference that does not resolve
/// to an installed file, bundled face, standard alias, or builtin Latin face (one callback
/// per distinct family). Consumers forward it to a debug event.
/// </summary>
internal sealed class MissingFontReport
{
    readonly Action<string> _callback;
    readonly HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _checkedLists = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates a reporter with the given callback.
    /// </summary>
    public MissingFontReport(Action<string> callback) => _callback = callback;

    /// <summary>
    /// Reports a family (if non-generic and not already reported).
    /// </summary>
    public void Missing(string family)
    {
        if (family.Length == 0 || IsGeneric(family))
            return;
        bool first;
        // The reported set is shared across threads; the callback runs outside the lock.
        lock (_reported)
            first = _reported.Add(family);
        if (first)
            _callback(family);
    }

    /// <summary>
    /// Checks a font-family list: non-generic families are reported only when the list
    /// does not name a standard family (the builtin Latin fallback covers the list then).
    /// Only the first occurrence of each distinct family list runs the check.
    /// </summary>
    public void CheckStandardOnly(string familyList)
    {
        if (string.IsNullOrEmpty(familyList))
            return;
        // The list check and the family set share one lock.
        lock (_reported)
            if (!_checkedLists.Add(familyList))
                return;
        foreach (var part in familyList.Split(','))
        {
            var name = FontResolver.Unquote(part);
            if (name.Length == 0)
                continue;
            // A standard family anywhere in the list stops the check, but families named before it
            // have already been reported.
            if (FontResolver.StandardFamily(name) != null)
                return;
            Missing(name);
        }
    }

    static bool IsGeneric(string name) => name.ToLowerInvariant() switch
    {
        "serif" or "sans-serif" or "monospace" or "system-ui" or "ui-serif"
            or "ui-sans-serif" or "ui-monospace" or "ui-rounded" or "cursive"
            or "fantasy" or "emoji" or "math" or "fangsong"
            or "inherit" or "initial" or "revert" or "revert-layer" or "unset" => true,
        _ => false
    };
}
