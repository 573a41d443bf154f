using System.Buffers;
using PdfPecker.Html;
using PdfPecker.Text;

namespace PdfPecker.Css;

// Rules indexed by their subject's id, first class or tag, so finding an element's rules reads the lists for its
// id, its classes and its tag instead of every rule there is; rules for a pseudo-element go in an index of their own.
internal sealed class RuleIndex
{
    /// <summary>
    /// Stays null when the sheet has no pseudo-element rules.
    /// </summary>
    public readonly RuleIndex PseudoElements;

    public RuleIndex(Stylesheet sheet) : this(sheet.Rules, false) {
    }

    public readonly Dictionary<string, List<StyleRule>> ById = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<StyleRule>> ByClass = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<StyleRule>> ByTag = new(StringComparer.Ordinal);
    public readonly List<StyleRule> Universal = [];

    private RuleIndex(IEnumerable<StyleRule> rules, bool pseudo) {
        List<StyleRule> pseudos = null;
        foreach (var r in rules) {
            // Pseudo-element rules are diverted only at the top level. Inside their own index they
            // are filed by subject like any other rule.
            if (!pseudo && r.Selector.PseudoElement != PseudoElement.None) {
                (pseudos ??= []).Add(r);
                continue;
            }

            // Each rule goes into exactly one list, keyed by the most selective part: id, then
            // first class, then tag.
            var c = r.Selector.Subject;
            if (c.Id != null) {
                Add(ById, c.Id, r);
            } else if (c.Classes != null) {
                // The first class is enough, since an element matching the rule must carry every
                // class the rule names.
                Add(ByClass, c.Classes[0], r);
            } else if (c.Tag != null) {
                Add(ByTag, c.Tag, r);
            } else {
                Universal.Add(r);
            }
        }

        if (pseudos != null) {
            PseudoElements = new RuleIndex(pseudos, true);
        }
    }

    private static void Add(Dictionary<string, List<StyleRule>> d, string key, StyleRule r) {
        if (!d.TryGetValue(key, out var l)) {
            // A key's list is created on its first rule. Each list keeps rules in the order the
            // sheet gave them.
            d[key] = l = [];
        }

        l.Add(r);
    }
}
