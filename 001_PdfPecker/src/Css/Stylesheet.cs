namespace PdfPecker.Css;

/// <summary>Parsed stylesheet: style rules, page rules, font faces, registered
/// properties, counter styles and cascade layers.</summary>
internal sealed class Stylesheet
{
    public readonly List<StyleRule> Rules = new();
    public readonly List<Declaration> PageDeclarations = new();
    public readonly List<PageRule> PageRules = new();
    public readonly List<List<Declaration>> FontFaces = new();
    public readonly List<RegisteredProperty> RegisteredProperties = new();
    public readonly List<CounterStyleRule> CounterStyles = new();
    public readonly CascadeLayer LayerRoot = new("");
    public MediaContext Media = new();
    public int NextOrder;

    /// <summary>Whether any style rule has a declaration that uses a container
    /// unit. The result is cached until more rules are added.</summary>
    private bool _containerUnits;
    public bool HasContainerUnits
    {
        get
        {
            // Re-scan only when rules have been added since the last check.
            if (_unitsCheckedAt != Rules.Count)
            {
                // Any() would also work here, but Exists keeps the scan on the list and array
                // directly. The cache only notices added rules, so rules edited or removed in
                // place leave a stale result.
                _containerUnits = Rules.Exists(r => Array.Exists(r.Declarations, d =>
                    Css.ContainerQuery.HasContainerUnit(d.Value)));
                _unitsCheckedAt = Rules.Count;
            }
            return _containerUnits;
        }
    }
    /// <summary>
    /// Starts at -1 so the first read always scans, even when there are no rules.
    /// </summary>
    private int _unitsCheckedAt = -1;

    /// <summary>Whether the stylesheet holds rules from @container blocks.</summary>
    public bool HasContainerRules;

    public bool ShareDeclarations;
    internal readonly List<string> ImportChain = new();

    /// <summary>Resolves an @import href to its sheet's text and file extension, or null if it can't be read.</summary>
    public Func<string, string, (string Content, string Ext)?>? ImportLoader;
    /// <summary>Href of the stylesheet currently being parsed, for resolving its nested @imports.</summary>
    internal string? CurrentHref;
    internal int ImportCount;

    /// <summary>Fresh name for an unnamed `@layer { ... }` block - prefixed so it
    /// can never collide with a name a document uses legitimately.</summary>
    internal string AnonymousLayerName() => "\0anon" + _anonymousLayers++;
    private int _anonymousLayers;

    /// <summary>Assigns every layer its rank - its position in the cascade, children
    /// before their parent - and returns the number of ranks.</summary>
    public int RankLayers()
    {
        // Post-order walk: children take lower ranks than their parent, and siblings are ranked in
        // the order they were added.
        int next = 0;
        void Visit(CascadeLayer layer)
        {
            foreach (CascadeLayer child in layer.Children)
                Visit(child);
            // The root holds unlayered rules and gets no rank of its own.
            if (!ReferenceEquals(layer, LayerRoot))
                layer.Rank = Math.Min(next++, MaxLayerRank);
        }
        Visit(LayerRoot);
        _ranked = true;
        return next;
    }

    /// <summary>Whether <see cref="RankLayers"/> has run.</summary>
    public bool LayersRanked => _ranked;
    private bool _ranked;

    /// <summary>Cap on layer ranks. Layers past the cap all get the last rank.</summary>
    public const int MaxLayerRank = 250;
}
