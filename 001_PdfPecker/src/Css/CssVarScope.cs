using System.Diagnostics.CodeAnalysis;

namespace PdfPecker.Css;

/// <summary>The CSS custom properties in effect at one element: a variable scope.
///
/// A lookup walks from this scope up through its parents and stops at the first scope that declares
/// the name.</summary>
internal sealed class CssVarScope
{
    /// <summary>
    /// Null at the root scope; lookups stop there.
    /// </summary>
    private readonly CssVarScope? _parent;

    /// <summary>Declarations made at this scope, last one wins, mirroring the cascade. A null value is
    /// a name to stop at: declared at this scope with nothing holding (reset to `initial`, or an
    /// invalid reference): frames above it are shadowed.</summary>
    private readonly Dictionary<string, string?> _own = new(StringComparer.Ordinal);
    public CssVarScope(CssVarScope? parent)
    {
        _parent = parent;
    }

    public void Set(string name, string? value) => _own[name] = value;

    public bool TryGetValue(string name, [NotNullWhen(true)] out string? value)
    {
        for (CssVarScope? s = this; s is not null; s = s._parent)
            if (s._own.TryGetValue(name, out string? v)) { value = v; return v is not null; }
        value = null;
        return false;
    }
}
