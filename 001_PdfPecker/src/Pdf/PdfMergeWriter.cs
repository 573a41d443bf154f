/*
 * Drives the merge: the constructor sets up the output, Add runs once per input, and Finish writes
 * the shared objects. Numbers 1 to 3 are reserved for the catalog, page tree and info, so new
 * numbers start at 4. AddFile first collects and filters, then writes pages, side buffers and
 * outline items, and then drains the queue of referenced objects until it is empty. Finish writes
 * the page tree, info, outlines, structure root, optional XMP, catalog, cross-reference table and
 * trailer. The file ID comes from a content hash when a fixed creation date is set.
 */
using System.Security.Cryptography;
using System.Text;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>Copies objects from parsed documents into one file without recompressing streams or recoding fonts.</summary>
internal sealed partial class PdfMergeWriter : PdfObjectWriter
{
    private readonly PdfMergeOptions _options;
    private readonly DateTime? _fixedDate;
    /// <summary>
    /// With a fixed creation date, every output byte is hashed so the file ID depends only on the
    /// content.
    /// </summary>
    private IncrementalHash? _hash;
    private CancellationToken _cancel;
    private readonly Stream? _sink;
    /// <summary>
    /// The current write target; it is _main except while a helper writes into a side buffer.
    /// </summary>
    private ByteBuffer _out;
    /// <summary>
    /// Bytes already written to the sink, used in Position.
    /// </summary>
    private long _flushed;
    private int _nextId;
    private int NewId() => _nextId++;
    private const int CatalogId = 1, PagesId = 2, InfoId = 3;
    private const int FlushSize = 1048576;

    public PdfMergeWriter(PdfMergeOptions options, CancellationToken cancel, Stream? sink = null,
                          bool single = false) : base(PdfObjectSyntax.Rewrite)
    {
        _options = options;
        _cancel = cancel;
        _sink = sink;
        _single = single;
        _out = _main;
        // Numbers 1 to 3 are reserved for the catalog, page tree and info.
        _nextId = 4;
        _fixedDate = ReproducibleDate.Resolve(options.CreationDate);
        if (_fixedDate != null)
            _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    }

    public int InputCount => _inputs;
    public int PageCount => _pageCount;

    public CancellationToken Cancellation { set => _cancel = value; }

    /// <summary>
    /// Adds every input whole, then finishes and returns the unflushed bytes.
    /// </summary>
    public byte[] Merge(List<byte[]> data)
    {
        foreach (var pdf in data)
            Add(pdf);
        Finish();
        return ToArray();
    }

    public void Add(byte[] data, PageSpec? spec = null)
    {
        _cancel.ThrowIfCancellationRequested();
        int n = _inputs++;
        // Passwords are matched to inputs by position; inputs past the list get none.
        string? password = _options.Passwords is { } p && n < p.Count ? p[n] : null;
        using var scope = PdfFile.BeginRender(_cancel, 512L << 20);
        // Labels are used in error messages only when there are several inputs.
        AddFile(Open(data, password, _single ? null : $"PDF {n + 1}"), n, spec);
    }

    /// <summary>Adds a document that is already open, with its own page selection.</summary>
    public void Add(PdfFile file, PageSpec spec)
    {
        _cancel.ThrowIfCancellationRequested();
        int n = _inputs++;
        using var scope = PdfFile.BeginRender(_cancel, 512L << 20);
        AddFile(file, n, spec);
    }

    /// <summary>
    /// Format errors become InvalidDataException naming the input, and password errors are
    /// relabeled when a label is given.
    /// </summary>
    public static PdfFile Open(byte[] data, string? password, string? label = null)
    {
        try
        {
            return PdfFile.Open(data, password);
        }
        catch (PdfFormatException e)
        {
            throw new InvalidDataException(
                (label ?? "The PDF") + " is not readable: " + e.Message, e);
        }
        catch (PdfPasswordException e) when (label != null)
        {
            throw new PdfPasswordException(label + ": " + e.Message);
        }
    }

    private void AddFile(PdfFile file, int index, PageSpec? spec)
    {
        // The header is written once, before the first input's objects.
        if (index == 0)
            _out.Ascii("%PDF-1.7\n%")
                .Bytes(new byte[] { 0xE2, 0xE3, 0xCF, 0xD3 })
                .Nl();

        var input = new Input { File = file };
        int maxPages = Math.Max(1, _options.MaxPages);
        var catalog = input.File.Catalog;
        // The source catalog and encryption dictionary map to 0; the merged file writes its own
        // catalog.
        if (input.File.Trailer["Root"] is PdfRef root)
            input.Map[root.Num] = 0;
        if (input.File.Trailer["Encrypt"] is PdfRef encrypt)
            input.Map[encrypt.Num] = 0;
        // With a page range, the source may be larger than the output limit. With MaxPages 500, an
        // unranged 600-page source fails while its pages are collected, but the same source with
        // pages 1 to 10 passes.
        bool ranged = spec?.Pages != null;
        var tree = catalog?["Pages"];
        if (tree != null)
            CollectPages(input, tree, null, null, null, null, new HashSet<PdfDict>(ReferenceEqualityComparer.Instance), 0,
                ranged ? Math.Max(maxPages, MaxSourcePages) : maxPages,
                ranged ? Label(index) + " has" : "The merged document has");
        SelectPages(input, spec, index, maxPages);
        _pageCount += input.Out.Count;
        if (_pageCount > maxPages)
            throw new PdfLimitException($"The merged document has more than {maxPages} pages (PdfMergeOptions.MaxPages).");
        // Filtering needs the Map entries set by SelectPages, and the later collectors read the
        // filtered state.
        if (input.Partial)
            FilterAnnotations(input);
        if (_options.Bookmarks)
            CollectOutline(input, catalog);
        CollectFields(input, catalog, _fieldNames, ref _formDA);
        CollectStructure(input, catalog);
        CollectLabels(input, catalog);
        // Document properties come from the first input only.
        if (index == 0)
            _props = Properties(input.File);
        _needAppearances |= input.NeedAppearances;

        var queue = new Queue<(int Obj, int Id)>();
        // _input and _queue must be set before any value is written, because WriteValue and
        // WriteRef read them.
        _input = input;
        _queue = queue;
        foreach (var po in input.Out)
        {
            WritePage(input, po, queue);
            _pageIds.Add(po.Id);
        }

        var ocDict = input.File.GetDict(input.File.Catalog, "OCProperties");
        if (ocDict != null)
        {
            WriteItemsTo(_ocgs, input, input.File.GetArray(ocDict, "OCGs"));
            WriteItemsTo(_ocgsOff, input, input.File.GetArray(input.File.GetDict(ocDict, "D"), "OFF"));
        }
        if (input.Fields.Count > 0)
        {
            var acroForm = input.File.GetDict(input.File.Catalog, "AcroForm");
            // Field numbers pass through WriteItemsTo, which skips fields mapped to 0.
            WriteItemsTo(_fields, input, new PdfArray(input.Fields.Select(n => (PdfObject)new PdfRef(n, 0)).ToList()));
            WriteItemsTo(_calcOrder, input, input.File.GetArray(acroForm, "CO"));
            if (input.File.GetDict(input.File.GetDict(acroForm, "DR"), "Font") is { } dr)
            {
                _out = _formFonts;
                try
                {
                    foreach (var (key, value) in dr.Entries)
                    {
                        // The first input to use a font resource name keeps it.
                        if (!_formFontNames.Add(key)) continue;
                        PdfSyntax.RawName(_out, key);
                        _out.Sp();
                        WriteValue(_out, value, 1);
                        _out.Sp();
                    }
                }
                finally
                {
                    _out = _main;
                }
            }
        }

        if (input.StructOffset >= 0)
            WriteStructure(input);
        CopyAttachments(input, catalog);

        if (input.TopOutline.Count > 0 && _outlinesId == 0)
            _outlinesId = NewId();
        // The outline chain spans inputs. With items a1 and a2 from input A and b1 from B, a1 is
        // written with next a2, a2 waits until b1's number is known, and b1 waits for Finish.
        for (int i = 0; i < input.TopOutline.Count; i++)
        {
            int obj = input.TopOutline[i];
            int id = input.Map[obj];
            if (_pendingOutline is { } prev)
            {
                WriteOutlineItem(prev.Id, prev.Prev, id, prev.Body);
                _pendingOutline = null;
            }
            if (_firstOutline == 0) _firstOutline = id;
            var body = OutlineItemBody(input, obj);
            if (i + 1 < input.TopOutline.Count)
                WriteOutlineItem(id, _lastOutline, input.Map[input.TopOutline[i + 1]], body);
            else
                _pendingOutline = (id, _lastOutline, body);
            _lastOutline = id;
            _outlineCount++;
        }

        // Writing queued objects can queue more through WriteRef, so this loop runs until every
        // reachable object is written.
        while (queue.Count > 0)
        {
            _cancel.ThrowIfCancellationRequested();
            var (obj, id) = queue.Dequeue();
            var value = input.File.GetObject(obj) ?? PdfNull.Instance;
            Begin(id);
            if (value is PdfStream s)
                WriteStream(_out, input.File, s);
            else if (value is PdfDict ovr && (input.Overrides.ContainsKey(obj) || input.IdOverrides.ContainsKey(id)))
                WriteDict(_out, Overridden(input, ovr, obj, id), 0);
            else
                WriteObject(_out, value);
            End();
        }

        // Cleared so that nothing written outside AddFile uses this input's map.
        _input = null;
        _queue = null;
    }

    private string? Label(int index) => _single ? "The PDF" : $"PDF {index + 1}";

    /// <summary>
    /// Builds a copy of the dictionary; null values remove keys, and changes keyed by fresh number
    /// are applied last, so they win.
    /// </summary>
    private static PdfDict Overridden(Input input, PdfDict d, int num, int id)
    {
        var entries = new Dictionary<string, PdfObject>(d.Entries, StringComparer.Ordinal);
        static void Apply(Dictionary<string, PdfObject> into, Dictionary<string, PdfObject> set)
        {
            foreach (var (key, value) in set)
            {
                if (value.IsNull)
                    into.Remove(key);
                else
                    into[key] = value;
            }
        }
        if (num != 0 && input.Overrides.TryGetValue(num, out var o)) Apply(entries, o);
        if (id != 0 && input.IdOverrides.TryGetValue(id, out var imported)) Apply(entries, imported);
        return new PdfDict(entries);
    }

    /// <summary>
    /// A later value for the same key replaces the earlier one.
    /// </summary>
    private static void SetOverride(Input input, int num, string key, PdfObject value)
    {
        if (!input.Overrides.TryGetValue(num, out var o))
            input.Overrides[num] = o = new Dictionary<string, PdfObject>(StringComparer.Ordinal);
        o[key] = value;
    }

    public void Finish()
    {
        if (_pageCount == 0)
            throw new InvalidDataException("None of the PDFs has any pages.");
        // The last top-level item gets no /Next.
        if (_pendingOutline is { } last)
        {
            WriteOutlineItem(last.Id, last.Prev, 0, last.Body);
            _pendingOutline = null;
        }
        Begin(PagesId).Ascii("<< /Type /Pages /Count ").Int(_pageCount).Ascii(" /Kids [");
        foreach (int p in _pageIds) _out.Int(p).Ascii(" 0 R ");
        _out.Ascii("] >>");
        End();
        // The creation date is either the fixed date or the current time cut to whole seconds.
        DateTime creation = _fixedDate ?? ReproducibleDate.TruncateToSeconds(DateTime.UtcNow);
        Begin(InfoId);
        _props.WriteInfo(_out, creation, true, PdfSyntax.TextString);
        End();

        if (_outlinesId != 0)
        {
            Begin(_outlinesId).Ascii("<< /Type /Outlines /First ").Int(_firstOutline)
                .Ascii(" 0 R /Last ").Int(_lastOutline).Ascii(" 0 R /Count ").Int(_outlineCount).Ascii(" >>");
            End();
        }
        if (_structRootId != 0)
        {
            // The parent tree gets its number only here, after every input's keys are known.
            int treeId = NewId();
            Begin(_structRootId).Ascii("<< /Type /StructTreeRoot /K [")
                .Bytes(_structKids.Span).Ascii("] /ParentTree ").Int(treeId)
                .Ascii(" 0 R /ParentTreeNextKey ").Int(_parentTreeNext);
            if (_roleMap.Length > 0)
                _out.Ascii(" /RoleMap << ").Bytes(_roleMap.Span).Ascii(">>");
            if (_classMap.Length > 0)
                _out.Ascii(" /ClassMap << ").Bytes(_classMap.Span).Ascii(">>");
            _out.Ascii(" >>");
            End();
            Begin(treeId).Ascii("<< /Nums [").Bytes(_parentNums.Span).Ascii("] >>");
            End();
        }

        int metaId = 0;
        // XMP with the PDF/UA claim is written only when every input claimed it, no page repeats,
        // and a structure tree exists.
        if (_allPdfUa && _structRootId != 0)
        {
            var xmp = PdfA.Xmp(0, null, _props, creation, null, 1);
            metaId = NewId();
            Begin(metaId).Ascii("<< /Type /Metadata /Subtype /XML /Length ").Int(xmp.Length).Ascii(" >>\nstream\n")
                .Bytes(xmp).Ascii("\nendstream");
            End();
        }

        Begin(CatalogId).Ascii("<< /Type /Catalog /Pages ").Int(PagesId).Ascii(" 0 R");
        if (metaId != 0) _out.Ascii(" /Metadata ").Int(metaId).Ascii(" 0 R");
        if (_outlinesId != 0) _out.Ascii(" /Outlines ").Int(_outlinesId).Ascii(" 0 R");
        if (_structRootId != 0)
            _out.Ascii(" /MarkInfo << /Marked true >> /StructTreeRoot ").Int(_structRootId).Ascii(" 0 R");
        ViewerCatalog.Write(_out, _options.Viewer, _structRootId != 0 && !string.IsNullOrEmpty(_props.Title),
                            false, _pageIds);
        if (_lang != null)
        {
            _out.Ascii(" /Lang ");
            PdfSyntax.HexString(_out, _lang.Bytes);
        }
        // Labels given in the options replace the copied ones.
        if (_options.PageLabels is { Count: > 0 } labels)
            ViewerCatalog.WriteLabels(_out, labels, _pageCount, PdfSyntax.TextString);
        else if (_anyLabels)
            WritePageLabels();
        if (_attachments.Count > 0)
        {
            // Name tree keys are sorted bytewise.
            _attachments.Sort((x, y) => ((ReadOnlySpan<byte>)x.Key).SequenceCompareTo(y.Key));
            _out.Ascii(" /Names << /EmbeddedFiles << /Names [");
            foreach (var (key, specValue) in _attachments)
            {
                PdfSyntax.HexString(_out, key);
                _out.Sp().Bytes(specValue.Span).Sp();
            }
            _out.Ascii("] >> >>");
        }
        if (_ocgs.Length > 0)
        {
            // The display order lists the same groups as /OCGs.
            _out.Ascii(" /OCProperties << /OCGs [").Bytes(_ocgs.Span).Ascii("] /D << /Order [")
                .Bytes(_ocgs.Span).Ascii("]");
            if (_ocgsOff.Length > 0)
                _out.Ascii(" /OFF [").Bytes(_ocgsOff.Span).Ascii("]");
            _out.Ascii(" >> >>");
        }
        if (_fields.Length > 0)
        {
            _out.Ascii(" /AcroForm << /Fields [").Bytes(_fields.Span).Ascii("]");
            if (_calcOrder.Length > 0)
                _out.Ascii(" /CO [").Bytes(_calcOrder.Span).Ascii("]");
            if (_formFonts.Length > 0)
                _out.Ascii(" /DR << /Font << ").Bytes(_formFonts.Span).Ascii(">> >>");
            if (_formDA != null)
            {
                _out.Ascii(" /DA ");
                PdfSyntax.HexString(_out, _formDA.Bytes);
            }
            if (_needAppearances)
                _out.Ascii(" /NeedAppearances true");
            _out.Ascii(" >>");
        }
        _out.Ascii(" >>");
        End();

        long xrefPos = Position;
        // The table size is the next unused number.
        int size = _nextId;
        _xref.WriteTable(_out, size);
        byte[] id;
        if (_hash != null)
        {
            // Flush already hashed the earlier bytes, and the first 16 bytes of the SHA-256 become
            // the ID.
            _hash.AppendData(_main.Span);
            id = _hash.GetHashAndReset()[..16];
            _hash.Dispose();
            _hash = null;
        }
        else
        {
            // Without a fixed date, the ID is random.
            id = RandomNumberGenerator.GetBytes(16);
        }
        // Both halves of the file ID are the same.
        PdfXref.WriteTrailer(_out, size, CatalogId, InfoId, 0, id, id, false, xrefPos);
    }

    /// <summary>
    /// Returns only bytes not yet flushed, which is the whole file when no sink is used.
    /// </summary>
    public byte[] ToArray() => _main.Span.ToArray();

    public void Flush(Stream output)
    {
        // Hashing before clearing keeps the content hash over every byte.
        _hash?.AppendData(_main.Span);
        output.Write(_main.Span);
        _flushed += _main.Length;
        _main.Clear();
    }

    public async Task FlushAsync(Stream output, CancellationToken cancellationToken)
    {
        _hash?.AppendData(_main.Span);
        await output.WriteAsync(_main.RawBuffer.AsMemory(0, _main.Length), cancellationToken)
            .ConfigureAwait(false);
        _flushed += _main.Length;
        _main.Clear();
    }

    /// <summary>
    /// The absolute offset in the output: flushed bytes plus the buffered ones.
    /// </summary>
    private long Position => _flushed + _main.Length;
}
