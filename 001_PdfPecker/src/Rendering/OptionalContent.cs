using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering;

/// <summary>
/// Optional content (PDF 32000-1 §8.11). Layers are OCGs (dicts with /Type /OCG); the catalog's
/// /OCProperties /D configuration names which are visible by default.
///
/// Visibility = base state (ON, or OFF when /BaseState /OFF with /ON overriding the listed groups to visible;
/// otherwise /OFF lists the hidden groups), then OCMD /P policy. The default configuration is taken as given,
/// so /AS is never evaluated, and /Usage categories are not honoured.
/// </summary>
internal sealed class OptionalContent
{
    private readonly PdfFile _file;
    private readonly bool _baseOff;               // /D /BaseState /OFF
    /// <summary>
    /// Groups are matched by object identity, so two distinct dicts with equal contents count as
    /// different layers.
    /// </summary>
    private readonly HashSet<PdfDict> _off = new(ReferenceEqualityComparer.Instance); // /D /OFF
    private readonly HashSet<PdfDict> _on = new(ReferenceEqualityComparer.Instance);  // /D /ON

    private OptionalContent(PdfFile file, bool baseOff) { _file = file; _baseOff = baseOff; }

    /// <summary>Null when the catalog has no /OCProperties /D configuration.</summary>
    public static OptionalContent Create(PdfFile file)
    {
        var ocp = file.GetDict(file.Catalog, "OCProperties");
        var d = file.GetDict(ocp, "D");
        // A missing /OCProperties or /D yields no manager at all rather than one that shows
        // everything.
        if (d == null) return null;
        var oc = new OptionalContent(file, file.GetName(d, "BaseState") == "OFF");
        if (file.GetArray(d, "OFF") is { } off)
            foreach (var o in off.Items)
                if (file.Resolve(o) is PdfDict g) oc._off.Add(g);
        if (file.GetArray(d, "ON") is { } on)
            foreach (var o in on.Items)
                if (file.Resolve(o) is PdfDict g) oc._on.Add(g);
        return oc;
    }

    /// <summary>
    /// With /BaseState /OFF only the /ON list matters; otherwise only the /OFF list matters, so a
    /// group in both lists follows the base state's list.
    /// </summary>
    private bool GroupOn(PdfDict g) => _baseOff ? _on.Contains(g) : !_off.Contains(g);

    public bool IsVisible(PdfObject obj)
    {
        // Anything that is not a dictionary, including null, leaves content visible.
        if (obj is not PdfDict d) return true;
        if (_file.GetName(d, "Type") == "OCMD")
        {
            var ocgs = _file.Resolve(d["OCGs"]);
            var groups = new List<PdfDict>();
            if (ocgs is PdfDict one) groups.Add(one);
            else if (ocgs is PdfArray arr)
                foreach (var o in arr.Items)
                    if (_file.Resolve(o) is PdfDict g) groups.Add(g);
            // An OCMD with no usable groups never hides content.
            if (groups.Count == 0) return true;
            // A missing or unknown /P falls back to AnyOn.
            return _file.GetName(d, "P") switch
            {
                "AllOn" => groups.All(GroupOn),
                "AnyOff" => groups.Any(g => !GroupOn(g)),
                "AllOff" => groups.All(g => !GroupOn(g)),
                _ => groups.Any(GroupOn),
            };
        }
        return GroupOn(d);
    }
}
