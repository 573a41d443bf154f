/*
 * Writes the pages of one input, and the values reached from them, into the merged file while
 * renumbering references. WriteRef gives each source object a new number on first use and queues
 * it for AddFile to write later. A Map entry of 0 marks an object as left out, and it is written
 * as null. WriteValue and WriteEntry replace named destinations with the explicit destination they
 * name. WriteStructKey shifts structure keys by the document's offset. Some helpers point _out at
 * a side buffer for a while, and the finished buffers are spliced into the catalog by Finish.
 */
using System.Security.Cryptography;
using System.Text;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

internal sealed partial class PdfMergeWriter
{
    /// <summary>
    /// Bounds the pages read from a source under a page range, the number tree entries read, and
    /// the structure filter's walk.
    /// </summary>
    private const int MaxSourcePages = 1_000_000;

    /// <summary>
    /// Holds the output bytes not yet flushed to the sink.
    /// </summary>
    private readonly ByteBuffer _main = new(65536);
    private readonly PdfXref _xref = new();
    /// <summary>
    /// Maps a leaf stream's content hash to the output number of its first copy; it is shared by
    /// all inputs.
    /// </summary>
    private readonly Dictionary<string, int> _streams = new(StringComparer.Ordinal);
    /// <summary>
    /// _input and _queue are set only while AddFile writes one input, and WriteValue and WriteRef
    /// rely on them.
    /// </summary>
    private Input? _input;
    private Queue<(int Obj, int Id)>? _queue;
    private readonly List<int> _pageIds = new();
    /// <summary>
    /// These buffers gather entries from every input and are spliced into the catalog by Finish.
    /// </summary>
    private readonly ByteBuffer _ocgs = new(64), _ocgsOff = new(64), _fields = new(64),
                                  _calcOrder = new(64), _formFonts = new(64);
    private readonly HashSet<string> _formFontNames = new(StringComparer.Ordinal);
    private readonly HashSet<string> _fieldNames = new(StringComparer.Ordinal);
    private readonly ByteBuffer _structKids = new(64);
    private readonly ByteBuffer _parentNums = new(64);
    private readonly ByteBuffer _roleMap = new(64), _classMap = new(64);
    private readonly HashSet<string> _roleNames = new(StringComparer.Ordinal);
    private readonly HashSet<string> _classNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts true and is combined with each input's PDF/UA check, so one input without the claim
    /// turns it off.
    /// </summary>
    private bool _allPdfUa = true;
    /// <summary>
    /// One entry per output page, in output order; WritePageLabels compresses them into runs.
    /// </summary>
    private readonly List<(string? Style, PdfString? Prefix, int Start)> _labels = new();
    private readonly List<(byte[] Key, ByteBuffer Spec)> _attachments = new();
    private readonly HashSet<string> _attachmentNames = new(StringComparer.Ordinal);
    /// <summary>
    /// With a single input, messages name "the PDF" rather than a numbered PDF.
    /// </summary>
    private readonly bool _single;

    /// <summary>Records for each output page the label style, prefix and number it had in its source
    /// document; pages of a document without labels are numbered in decimal from their source position.</summary>
    private void CollectLabels(Input input, PdfDict? catalog)
    {
        var file = input.File;
        SortedDictionary<int, PdfObject>? nums = null;
        var dict = file.GetDict(catalog, "PageLabels");
        if (dict != null)
        {
            nums = new SortedDictionary<int, PdfObject>();
            CollectNums(file, dict, nums, new HashSet<PdfDict>(ReferenceEqualityComparer.Instance), 0);
            if (nums.Count == 0) nums = null;
        }
        _anyLabels |= nums != null;
        var keys = nums?.Keys.ToArray();
        foreach (var outPage in input.Out)
        {
            // A binary search finds the label run that starts at or before the source page. With
            // keys [0, 4] and Src 6 the search misses and gives ~2, so run = 1, the run starting
            // at 4. With keys [3] and Src 2 it gives -1, and the decimal default is used.
            int run = keys == null ? -1 : Array.BinarySearch(keys, outPage.Src);
            if (run < 0 && keys != null) run = ~run - 1;
            if (run < 0)
            {
                // Gives source position plus one, in decimal, so source page index 4 becomes 5.
                _labels.Add(("D", null, outPage.Src + 1));
                continue;
            }
            var label = file.Resolve(nums![keys![run]]) as PdfDict;
            string? st = file.GetName(label, "S");
            // Only the five standard numbering styles are kept; any other or missing /S leaves the
            // page with a prefix only.
            string? style = st is "D" or "R" or "r" or "A" or "a" ? file.GetName(label, "S") : null;
            // A /St below 1, or a missing one, becomes 1.
            long st0 = Math.Max(1, file.GetInt(label, "St", 1));
            // The number is the run's start plus the offset into the run, clamped to int.MaxValue.
            // With /St 1, a run starting at key 4 and Src 6, the number is 3.
            _labels.Add((style, file.Resolve(label?["P"]) as PdfString,
                         (int)Math.Min(int.MaxValue, st0 + outPage.Src - keys[run])));
        }
    }

    private void WritePageLabels()
    {
        // Writes into the open catalog dictionary; Finish calls this only when some input had
        // labels and no labels were given in the options.
        _out.Ascii(" /PageLabels << /Nums [");
        for (int i = 0; i < _labels.Count; i++)
        {
            var (style, prefix, start) = _labels[i];
            // Each page runs on from the one before it with the next number, so only write where
            // something changes: the style, the prefix, or the numbering.
            if (i > 0)
            {
                var (ps, pp, pStart) = _labels[i - 1];
                bool samePrefix = prefix == null ? pp == null
                                                 : pp != null && prefix.Bytes.SequenceEqual(pp.Bytes);
                // A page is folded into the previous entry when style and prefix match and its
                // number follows on; with no style the number is never shown, so only the prefix
                // matters. Decimal 5 then 6 folds, but 5 then 1 at the start of the next document
                // opens a new entry.
                if (ps == style && samePrefix && (style == null || start == pStart + 1))
                    continue;
            }
            // The entry's key is the output page index.
            _out.Int(i).Ascii(" <<");
            if (style != null)
            {
                _out.Ascii(" /S ");
                PdfSyntax.RawName(_out, style);
            }
            if (prefix != null)
            {
                _out.Ascii(" /P ");
                PdfSyntax.HexString(_out, prefix.Bytes);
            }
            // /St is omitted when it is 1, the default.
            if (style != null && start != 1)
                _out.Ascii(" /St ").Int(start);
            _out.Ascii(" >> ");
        }
        _out.Ascii("] >>");
    }

    /// <summary>Whether the document has a structure tree and its XMP metadata claims PDF/UA-1.</summary>
    private static bool ClaimsPdfUa(PdfFile file, PdfDict? catalog)
    {
        if (file.GetDict(catalog, "StructTreeRoot") == null ||
            file.Resolve(catalog?["Metadata"]) is not PdfStream md)
            return false;
        try
        {
            string text = Encoding.UTF8.GetString(file.DecodeStream(md));
            // Requires the PDF/UA identification namespace and a part value of 1, written either
            // as element content or as an attribute.
            return text.Contains("http://www.aiim.org/pdfua/ns/id/", StringComparison.Ordinal) &&
                   System.Text.RegularExpressions.Regex.IsMatch(text, "pdfuaid:part\\s*(>\\s*|=\\s*[\"'])1\\b");
        }
        catch (PdfFormatException)
        {
            // Metadata that cannot be decoded counts as no claim.
            return false;
        }
    }

    private static bool IsSignatureField(PdfFile file, PdfDict annot)
    {
        if (file.GetName(annot, "Subtype") != "Widget") return false;
        int depth = 0;
        // Walks up /Parent at most 32 levels; the nearest /FT decides, because field type is
        // inherited from parent fields.
        for (var node = annot; node != null && depth < 32; node = file.GetDict(node, "Parent"), depth++)
        {
            if (file.GetName(node, "FT") is { } ft) return ft == "Sig";
        }
        return false;
    }

    /// <summary>
    /// Returns the original object rather than the resolved one, so a dictionary kid given by
    /// reference is still written by reference; an integer or missing /K gives nothing.
    /// </summary>
    private static IEnumerable<PdfObject> KidsOf(PdfFile file, PdfObject? k) =>
        file.Resolve(k) switch
        {
            PdfArray a => a.Items,
            PdfDict => new[] { k! },
            _ => Array.Empty<PdfObject>(),
        };

    /// <summary>Reads a number tree, following both /Nums and /Kids of every node.</summary>
    private static void CollectNums(PdfFile file, PdfDict? node, SortedDictionary<int, PdfObject> into,
                                    HashSet<PdfDict> seen, int depth)
    {
        // Cycles are stopped by reference identity of node dictionaries, and reading stops once
        // more than MaxSourcePages entries have been gathered.
        if (node == null || depth > 32 || !seen.Add(node) || into.Count > MaxSourcePages)
            return;
        var nums = file.GetArray(node, "Nums");
        if (nums != null)
            for (int i = 0; i + 1 < nums.Count; i += 2)
                if (file.Resolve(nums[i]) is PdfNumber { IsInteger: true } n &&
                    n.Value is >= 0 and < 1073741823)
                    into.TryAdd((int)n.Value, nums[i + 1]);
        foreach (var k in file.GetArray(node, "Kids")?.Items ?? new List<PdfObject>())
            CollectNums(file, file.Resolve(k) as PdfDict, into, seen, depth + 1);
    }

    /// <summary>Text string: printable ASCII stays as is, any other text becomes UTF-16 with a byte order mark.</summary>
    private static byte[] TextStringBytes(string s)
    {
        // One character outside space through tilde switches the whole string to UTF-16BE with a
        // FE FF mark; "Name_2" stays ASCII, while a name with an accented letter becomes UTF-16.
        foreach (char c in s)
            if (c is > '~' or < ' ')
                return new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes(s)).ToArray();
        return Encoding.ASCII.GetBytes(s);
    }

    private DocumentProperties Properties(PdfFile first)
    {
        string? title = null, author = null, subject = null, keywords = null, creator = null;
        var custom = new List<KeyValuePair<string, string>>();
        // Only string values in the first input's Info dictionary are read; other value types are
        // skipped.
        if (first.Resolve(first.Trailer["Info"]) is PdfDict info)
            foreach (var (key, value) in info.Entries)
            {
                if (first.Resolve(value) is not PdfString s) continue;
                string text = s.Text;
                switch (key)
                {
                    case "Title": title = text; break;
                    case "Author": author = text; break;
                    case "Subject": subject = text; break;
                    case "Keywords": keywords = text; break;
                    case "Creator": creator = text; break;
                    default:
                        // Non-standard keys become custom properties, their Latin-1 bytes re-read
                        // as UTF-8.
                        if (!DocumentProperties.StandardKeys.Contains(key) && key.Length > 0)
                            custom.Add(new KeyValuePair<string, string>(
                                Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(key)), text));
                        break;
                }
            }
        // A custom property from the options replaces any source entry with the same key.
        foreach (var kv in DocumentProperties.Validate(_options.CustomProperties))
        {
            custom.RemoveAll(c => c.Key == kv.Key);
            custom.Add(kv);
        }
        // Each option value wins over the source value; Producer comes only from the options.
        return new DocumentProperties
        {
            Title = _options.Title ?? title,
            Author = _options.Author ?? author,
            Subject = _options.Subject ?? subject,
            Keywords = _options.Keywords ?? keywords,
            Creator = _options.Creator ?? creator,
            Producer = _options.Producer,
            Custom = custom,
        };
    }

    /// <summary>
    /// Passes the absolute position, flushed bytes included, so cross-reference offsets stay right
    /// after earlier flushes.
    /// </summary>
    private ByteBuffer Begin(int id) => _xref.Begin(_out, id, Position);

    private void End()
    {
        PdfXref.End(_out);
        // Flushes only after a whole object once a sink is set and the buffer has reached 1 MiB.
        if (_sink != null && _main.Length >= FlushSize)
            Flush(_sink);
    }

    private void WritePage(Input input, OutPage o, Queue<(int Obj, int Id)> queue)
    {
        _cancel.ThrowIfCancellationRequested();
        var file = input.File;
        var sp = input.Source[o.Src];
        // Every page's /Parent is the single merged Pages node.
        Begin(o.Id).Ascii("<< /Type /Page /Parent ").Int(PagesId).Ascii(" 0 R");
        foreach (var (key, value) in sp.Page.Entries)
        {
            // These keys are written below from inherited or filtered values, or not at all: /Type
            // and /Parent are fixed, /Annots is filtered, /B is dropped, and /Resources,
            // /MediaBox, /CropBox and /Rotate come from SourcePage, which holds the inherited
            // values.
            if (key is "Type" or "Parent" or "Annots" or "Rotate" or "B" or "Resources" or "MediaBox" or "CropBox")
                continue;
            // A repeated copy drops its structure keys, since the parent tree entries belong to
            // the first copy.
            if (o.Repeat && key is "StructParents" or "StructParent")
                continue;
            if (!WriteStructKey(_out, input, key, value))
            {
                _out.Sp();
                PdfSyntax.RawName(_out, key);
                _out.Sp();
                WriteValue(_out, value, 0, key);
            }
        }
        _out.Ascii(" /Resources ");
        // A page without inherited resources gets an empty dictionary, and one without a media box
        // gets 612 by 792.
        WriteValue(_out, sp.Resources ?? new PdfDict(), 0);
        _out.Ascii(" /MediaBox ");
        if (sp.MediaBox != null) WriteValue(_out, sp.MediaBox, 0);
        else _out.Ascii("[0 0 612 792]");
        if (sp.CropBox != null)
        {
            _out.Ascii(" /CropBox ");
            WriteValue(_out, sp.CropBox, 0);
        }
        if (o.Turn != 0)
        {
            // The source /Rotate is cut down to a multiple of 90, then the turn is added and the
            // result brought into 0 to 359. For example, 270 plus a turn of 90 gives 0, and -90
            // plus 90 gives 0.
            int r = ((file.GetIntValue(sp.Rotate) / 90 * 90 + o.Turn) % 360 + 360) % 360;
            _out.Ascii(" /Rotate ").Int(r);
        }
        else if (sp.Rotate != null)
        {
            _out.Ascii(" /Rotate ");
            WriteValue(_out, sp.Rotate, 0);
        }
        var annots = file.GetArray(sp.Page, "Annots");
        if (annots != null)
        {
            _out.Ascii(" /Annots [");
            foreach (var a in annots.Items)
            {
                // Signature widgets are left out of the page's annotation list.
                if (file.Resolve(a) is not PdfDict d || IsSignatureField(file, d)) continue;
                if (a is PdfRef ar && IsDropped(input, ar.Num)) continue;
                // A direct link to a dropped page is skipped here, because FilterAnnotations only
                // sees referenced annotations.
                if (input.Partial && a is not PdfRef && file.GetName(d, "Subtype") == "Link" &&
                    IsLeftOut(input, DestPage(input, d)))
                    continue;
                if (!o.Repeat)
                {
                    // The first copy of a page writes each annotation as it is; references go
                    // through WriteRef and are queued.
                    WriteValue(_out, a, 1);
                    _out.Sp();
                    continue;
                }
                // On a repeated page, widgets and popups are left out; other annotations are copied
                // without their page, structure key and popup.
                var subtype = file.GetName(d, "Subtype");
                if (subtype is "Widget" or "Popup") continue;
                // Null values in an override mean removal when Overridden applies them.
                var drop = new Dictionary<string, PdfObject>(StringComparer.Ordinal)
                {
                    ["P"] = PdfNull.Instance, ["StructParent"] = PdfNull.Instance,
                    ["Popup"] = PdfNull.Instance,
                };
                if (a is PdfRef original)
                {
                    // A referenced annotation gets a fresh number and is written from the queue
                    // with these keys removed.
                    int copy = NewId();
                    // These overrides are keyed by the new number, because the same source object
                    // may also be written under its own number for the first copy of the page.
                    input.IdOverrides[copy] = drop;
                    queue.Enqueue((original.Num, copy));
                    _out.Int(copy).Ascii(" 0 R ");
                }
                else
                {
                    // A direct annotation is copied inline without the removed keys.
                    WriteDict(_out, Without(d, drop.Keys), 1);
                    _out.Sp();
                }
            }
            _out.Ascii("]");
        }
        _out.Ascii(" >>");
        End();

        PdfDict Without(PdfDict d, IEnumerable<string> keys)
        {
            var e = new Dictionary<string, PdfObject>(d.Entries, StringComparer.Ordinal);
            foreach (string k in keys) e.Remove(k);
            return new PdfDict(e);
        }
    }

    /// <summary>Writes a StructParent or StructParents key shifted by the document's offset and returns
    /// true; other keys return false. Out-of-range values, and keys of documents whose structure is not
    /// kept, are dropped.</summary>
    private static bool WriteStructKey(ByteBuffer b, Input input, string key, PdfObject value)
    {
        if (key != "StructParent" && key != "StructParents")
            return false;
        // A StructOffset of -1 means the structure was not kept. The method still returns true
        // then, so the caller neither writes the key itself nor copies it raw.
        if (input.StructOffset >= 0 &&
            input.File.Resolve(value) is PdfNumber { IsInteger: true } n &&
            n.Value >= 0 && n.Value < 1073741823)
        {
            b.Sp();
            PdfSyntax.RawName(b, key);
            // Shifted in long arithmetic: with offset 10, a value of 3 becomes 13.
            b.Sp().Int((long)n.Value + input.StructOffset);
        }
        return true;
    }

    private void CopyAttachments(Input input, PdfDict? catalog)
    {
        foreach (var (key, value) in EmbeddedFiles.NameTree(input.File, catalog))
        {
            string text = key.Text;
            if (!_attachmentNames.Add(text))
            {
                // Names stay unique across the merge.
                string b = Path.GetFileNameWithoutExtension(text), ext = Path.GetExtension(text);
                int n = 2;
                while (!_attachmentNames.Add(text = $"{b} ({n}){ext}")) n++;
            }
            var spec = new ByteBuffer(32);
            var save = _out;
            // The file spec goes into its own buffer, and referenced objects are queued as usual;
            // _out is restored even if writing throws.
            _out = spec;
            try { WriteValue(_out, value, 1); }
            finally { _out = save; }
            // Collected here and sorted by key bytes in Finish.
            _attachments.Add((EmbeddedFiles.KeyBytes(text), spec));
        }
    }

    /// <summary>Appends the references of an array that point at kept objects to a collected array.</summary>
    private void WriteItemsTo(ByteBuffer target, Input input, PdfArray? items)
    {
        if (items == null) return;
        var save = _out;
        _out = target;
        try
        {
            foreach (var item in items.Items)
            {
                // Only references are copied: direct items are dropped, references to left-out
                // objects are skipped, and unseen ones get new numbers from WriteRef.
                if (item is PdfRef r && !IsDropped(input, r.Num))
                {
                    WriteValue(_out, item, 1);
                    _out.Sp();
                }
            }
        }
        finally
        {
            _out = save;
        }
    }

    private ByteBuffer OutlineItemBody(Input input, int num)
    {
        // Applies the changes made by FilterOutlineLevel, such as new /First, /Last and /Count
        // values or removed destinations.
        var d = input.File.GetObject(num) as PdfDict ?? new PdfDict();
        if (input.Overrides.ContainsKey(num)) d = Overridden(input, d, num, 0);
        var save = _out;
        var b = new ByteBuffer(256);
        _out = b;
        try
        {
            foreach (var (key, value) in d.Entries)
            {
                // /Parent, /Prev and /Next are left to WriteOutlineItem, because the top level is
                // chained across all inputs.
                if (key is "Parent" or "Prev" or "Next") continue;
                _out.Sp();
                PdfSyntax.RawName(_out, key);
                _out.Sp();
                WriteValue(_out, value, 1, key);
            }
        }
        finally
        {
            _out = save;
        }
        return b;
    }

    private void WriteOutlineItem(int id, int prev, int next, ByteBuffer body)
    {
        // Each top-level item gets the merged Outlines node as its parent; a 0 for prev or next
        // means no link.
        Begin(id).Ascii("<< /Parent ").Int(_outlinesId).Ascii(" 0 R");
        if (prev != 0) _out.Ascii(" /Prev ").Int(prev).Ascii(" 0 R");
        if (next != 0) _out.Ascii(" /Next ").Int(next).Ascii(" 0 R");
        _out.Bytes(body.Span).Ascii(" >>");
        End();
    }

    /// <summary>Writes a value; a named /Dest is replaced by the destination it names in the source.</summary>
    private void WriteValue(ByteBuffer b, PdfObject o, int depth, string? key = null)
    {
        var input = _input!;
        // A /Dest given as a name or string becomes the explicit destination it names, or null
        // when the name is not found.
        if (key == "Dest")
        {
            if (o is PdfString or PdfName)
            {
                WriteObject(b, NamedDest(input, o) ?? PdfNull.Instance, depth + 1);
                return;
            }
            // A /Dest reference not yet mapped, whose target is a name or string, is resolved
            // inline as well.
            if (o is PdfRef ddr && !input.Map.ContainsKey(ddr.Num))
            {
                var target = input.File.GetObject(ddr.Num);
                if (target is PdfString or PdfName)
                {
                    WriteObject(b, NamedDest(input, target) ?? PdfNull.Instance, 1);
                    return;
                }
            }
        }
        WriteObject(b, o, depth);
    }

    protected override void WriteEntry(ByteBuffer b, PdfDict? owner, string key,
                                       PdfObject value, int depth)
    {
        var input = _input!;
        // Structure keys are handled first so they get the document's offset.
        if (WriteStructKey(b, input, key, value)) return;
        b.Sp();
        PdfSyntax.RawName(b, key);
        b.Sp();
        var file = input.File;
        // A named destination in a GoTo: the name is looked up in that document's own destinations
        // and written out as what it points to, so the name itself never has to be merged.
        if (owner != null && key == "D" && file.Resolve(value) is PdfString or PdfName &&
            file.GetName(owner, "S") == "GoTo")
        {
            // An unknown name is written as null.
            WriteObject(b, NamedDest(input, file.Resolve(value)) ?? PdfNull.Instance, depth + 1);
            return;
        }
        WriteValue(b, value, depth + 1, key);
    }

    protected override void WriteRef(ByteBuffer b, PdfRef r)
    {
        var input = _input!;
        // The first time a source number is met it is given an output number, and the object is
        // queued.
        if (!input.Map.TryGetValue(r.Num, out int id))
        {
            var v = input.File.GetObject(r.Num);
            // Missing and null objects are mapped to 0 so later references are written as null
            // too.
            if (v == null || v.IsNull)
            {
                input.Map[r.Num] = 0;
                b.Ascii("null");
                return;
            }
            // Identical leaf streams, such as a form repeated in every input, are written once.
            var leaf = v is PdfStream s ? LeafStreamHash(input.File, s) : null;
            // A hash match reuses the output number of an identical stream from this input or an
            // earlier one.
            if (leaf != null && _streams.TryGetValue(leaf, out id))
                input.Map[r.Num] = id;
            else
            {
                id = NewId();
                input.Map[r.Num] = id;
                _queue!.Enqueue((r.Num, id));
                if (leaf != null) _streams[leaf] = id;
            }
        }
        // Left-out objects are written as null.
        if (id == 0) { b.Ascii("null"); return; }
        b.Int(id).Ascii(" 0 R");
    }

    /// <summary>A hash of a stream of at least 256 bytes whose dictionary holds no references: its sorted
    /// entries without /Length and crypt filter, and its raw bytes. Null for any other stream.</summary>
    private static string? LeafStreamHash(PdfFile file, PdfStream s)
    {
        // Streams under 256 bytes, streams whose dictionary holds a reference, and streams with
        // /StructParents, whose value is shifted per document, are not shared.
        if (s.RawData.Length < 256 ||
            s.Entries.Values.Any(HasRef) || s.Entries.ContainsKey("StructParents"))
            return null;
        var entries = new Dictionary<string, PdfObject>(s.Entries, StringComparer.Ordinal);
        entries.Remove("Length");
        // /Length and the crypt filter entries take no part in the comparison.
        PdfObjectWriter.RemoveCryptFilter(file, entries);
        var b = new ByteBuffer(256);
        foreach (var (key, value) in entries.OrderBy(e => e.Key, StringComparer.Ordinal))
        {
            PdfSyntax.RawName(b, key);
            b.Sp();
            WriteLeaf(b, value);
            b.Sp();
        }
        // SHA-256 is taken over the sorted dictionary text and then the raw bytes, and its base64
        // form is the lookup key.
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(b.Span);
        h.AppendData(s.RawData);
        return Convert.ToBase64String(h.GetHashAndReset());

        static bool HasRef(PdfObject o) => o switch
        {
            PdfRef => true,
            PdfArray a => a.Items.Any(HasRef),
            PdfDict d => d.Entries.Values.Any(HasRef),
            _ => false,
        };
    }

    /// <summary>Writes a reference-free value in a fixed form for hashing, dictionaries sorted by key.</summary>
    private static void WriteLeaf(ByteBuffer b, PdfObject o)
    {
        switch (o)
        {
            case PdfBool bo: b.Ascii(bo.Value ? "true" : "false"); break;
            // Round-trip formatting in the invariant culture makes equal numbers give equal text.
            case PdfNumber n: b.Ascii(n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); break;
            case PdfString s: PdfSyntax.HexString(b, s.Bytes); break;
            case PdfName n2: PdfSyntax.RawName(b, n2.Value); break;
            case PdfArray a:
                b.Byte((byte)'[');
                foreach (var el in a.Items)
                {
                    WriteLeaf(b, el);
                    b.Sp();
                }
                b.Byte((byte)']');
                break;
            case PdfDict d:
                b.Ascii("<<");
                foreach (var (key, value) in d.Entries.OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    PdfSyntax.RawName(b, key);
                    b.Sp();
                    WriteLeaf(b, value);
                    b.Sp();
                }
                b.Ascii(">>");
                break;
            // Anything else, null included, is written as null; references cannot reach here
            // because LeafStreamHash rejects them.
            default: b.Ascii("null"); break;
        }
    }

    /// <summary>
    /// The named destinations of each input are read once, on first use, and then reused.
    /// </summary>
    private static PdfObject? NamedDest(Input input, PdfObject? name) =>
        (input.NamedDests ??= new NamedDestinations(input.File)).Find(name);
}
