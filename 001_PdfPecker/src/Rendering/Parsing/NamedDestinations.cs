/*
 * Builds one lookup from named destinations to their targets. Entries from the catalog's Dests
 * dictionary are read first, then the Names/Dests tree. Because TryAdd keeps the first entry,
 * dictionary entries win over tree entries with the same key.
 */
using System.Text;

namespace PdfPecker.Rendering.Parsing;

internal sealed class NamedDestinations
{
    private readonly PdfFile _file;
    private readonly Dictionary<string, PdfObject> _dests = new(StringComparer.Ordinal);

    public NamedDestinations(PdfFile file)
    {
        _file = file;
        PdfDict catalog = file.Catalog;
        // Keys from this dictionary are stored with a "/" prefix, the form Find builds for name
        // objects.
        if (file.GetDict(catalog, "Dests") is { } legacy)
            foreach (var (name, value) in legacy.Entries)
                _dests.TryAdd("/" + name, value);
        if (file.GetDict(file.GetDict(catalog, "Names"), "Dests") is { } tree)
            WalkNameTree(tree, new HashSet<PdfDict>(ReferenceEqualityComparer.Instance), 0);
    }

    public PdfObject? Find(PdfObject name)
    {
        string key = name is PdfName pdfName ? "/" + pdfName.Value : name is PdfString pdfString ? Encoding.Latin1.GetString(pdfString.Bytes) : "";
        // A name not found in its "/" form falls back to its bare text, which can match a tree
        // string key; any other object type looks up the empty key.
        if (!_dests.TryGetValue(key, out PdfObject? destination) && name is PdfName plain)
            _dests.TryGetValue(plain.Value, out destination);
        destination = _file.Resolve(destination);
        if (destination is PdfDict dict)
            destination = _file.Resolve(dict["D"]);
        return destination is PdfArray ? destination : null;
    }

    private void WalkNameTree(PdfDict node, HashSet<PdfDict> seen, int depth)
    {
        // The depth cap and reference-identity seen set stop deep or cyclic trees. The count is
        // checked only on entering a node, so one node's Names can push it past 100,000.
        if (depth > 32 || !seen.Add(node) || _dests.Count > 100_000) return;
        // Names holds key/value pairs; an unpaired trailing item and any non-string key are
        // skipped.
        if (_file.GetArray(node, "Names") is { } names)
            for (int i = 0; i + 1 < names.Count; i += 2)
                if (_file.Resolve(names[i]) is PdfString key)
                    _dests.TryAdd(Encoding.Latin1.GetString(key.Bytes), names[i + 1]);
        if (_file.GetArray(node, "Kids") is { } kids)
            foreach (PdfObject kid in kids.Items)
                if (_file.Resolve(kid) is PdfDict child) WalkNameTree(child, seen, depth + 1);
    }
}
