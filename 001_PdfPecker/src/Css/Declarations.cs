using PdfPecker.Html;

namespace PdfPecker.Css;

// A declaration: property and value text, kept as given; style resolution turns the value into computed terms.
internal sealed class Declaration
{
    public readonly string Property;
    public readonly string Value;
    public readonly bool Important;

    // Whether the value names a metric unit; never for a custom property.
    public readonly bool MetricUnits;

    /// <summary>
    /// Each cached flag means 0 not yet computed, 1 false, 2 true.
    /// </summary>
    private byte _var;
    private byte _viewportHeight;
    private byte _unitless;

    public Declaration(string property, string value, bool important) {
        Property = property;
        Value = value;
        Important = important;
        MetricUnits = !property.StartsWith("--", StringComparison.Ordinal) && CssUnits.HasMetricUnit(value);
    }

    public bool HasVar {
        get => _var == 0 ? Remember(ref _var, CssParser.HasVar(Value)) : _var == 2;
    }

    // Whether the value may depend on the viewport's height:
    public bool HasViewportHeightUnit {
        get => _viewportHeight == 0
            ? Remember(ref _viewportHeight, ViewportHeightUnit(Value))
            : _viewportHeight == 2;
    }

    // A value that may name a length it spells no unit for, the unit context decides a number's meaning later:

    public bool HasUnitlessLength {
        get => _unitless == 0 ? Remember(ref _unitless, CssUnits.HasUnitlessLength(Property, Value)) : _unitless == 2;
    }

    // One substring search per value answers ever after, instead of one per value per pass the several passes make:
    private static bool Remember(ref byte answer, bool value) {
        answer = value ? (byte)2 : (byte)1;
        return value;
    }

    /// <summary>
    /// This is a plain substring search, so any text containing these letters counts. A var()
    /// counts too, because its value may turn out to be a viewport-height length.
    /// </summary>
    private static bool ViewportHeightUnit(string v) =>
        v.IndexOf("vh", StringComparison.OrdinalIgnoreCase) >= 0
        || v.IndexOf("vb", StringComparison.OrdinalIgnoreCase) >= 0
        || v.IndexOf("vmin", StringComparison.OrdinalIgnoreCase) >= 0
        || v.IndexOf("vmax", StringComparison.OrdinalIgnoreCase) >= 0
        || v.IndexOf("var(", StringComparison.OrdinalIgnoreCase) >= 0;

    public override string ToString() => Property + ": " + Value + (Important ? " !important" : "");
}

// One rule: a selector and the declarations it applies.
internal sealed class StyleRule
{
    public readonly Selector Selector;
    public readonly Declaration[] Declarations;
    public readonly int Order;
    public readonly CascadeLayer Layer;
    public readonly ContainerQuery[] Containers;

    public StyleRule(Selector selector, Declaration[] declarations, int order, CascadeLayer layer = null, ContainerQuery[] containers = null) {
        Selector = selector;
        Declarations = declarations;
        Order = order;
        Layer = layer;
        Containers = containers;
    }
}

// A @layer sub-list, nested like any other cascade layer, ranked in the stylesheet order its names appeared.
internal sealed class CascadeLayer
{
    private const int MaxChildren = 1_000;
    public readonly string Name;
    public int Rank;
    public readonly List<CascadeLayer> Children = [];

    public CascadeLayer(string name) {
        Name = name;
    }

    public CascadeLayer Child(string name) {
        // Names are compared ordinally and case-sensitively, and a repeated name returns the layer
        // already recorded.
        foreach (var c in Children) {
            if (c.Name == name) {
                return c;
            }
        }

        var n = new CascadeLayer(name);
        // Past MaxChildren a new layer is still returned but not recorded. The list never grows
        // beyond 1,000, and a name first seen past that point yields a fresh layer on every call.
        if (Children.Count < MaxChildren) {
            Children.Add(n);
        }

        return n;
    }
}
