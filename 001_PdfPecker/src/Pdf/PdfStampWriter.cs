using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PdfPecker.Rendering.Content;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>
/// Copies a PDF into a new file and draws one or more other PDFs over or under pages.
/// The stamp pages are copied as form XObjects. A signed document is refused
/// unless invalidation is allowed.
/// </summary>
internal sealed class PdfStampWriter : PdfObjectWriter {
    private const int MaxStampContent = 64 << 20;
    private readonly ByteBuffer _out = new(1 << 16);
    private readonly PdfXref _xref = new();
    private readonly PdfStampOptions _options;
    private readonly CancellationToken _cancel;
    private readonly Source _target;
    private readonly Dictionary<PdfFile, Source> _stamps = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<(Source, int), int> _forms = new();
    private readonly Queue<(int id, Source source, int pageIndex)> _pendingForms = new();
    private readonly bool _tagged;
    private readonly Dictionary<string, int> _contentStreams = new(StringComparer.Ordinal);
    private readonly List<(int id, byte[] data)> _pendingStreams = [];
    private readonly Dictionary<int, PageInfo> _stamped = new();
    private PdfEncryptor? _crypt;
    private int _nextId = 1;
    private int _gsId;
    private Source _source;

    public bool NeedsEmbeddedFonts { get; }

    public PdfStampWriter(byte[] pdf, PdfStampOptions options, CancellationToken cancel)
        : base(PdfObjectSyntax.Stamp) {
        _options = options;
        _cancel = cancel;
        if (options.StampPage < 0) {
            throw new ArgumentOutOfRangeException(nameof(options),
                "PdfStampOptions.StampPage cannot be negative.");
        }
        if (!(options.Opacity >= 0 && options.Opacity <= 1)) {
            throw new ArgumentOutOfRangeException(nameof(options),
                "PdfStampOptions.Opacity must be between 0 and 1.");
        }
        if (!(options.Scale >= 0 && options.Scale <= 1000)) {
            throw new ArgumentOutOfRangeException(nameof(options),
                "PdfStampOptions.Scale must be between 0 and 1000.");
        }
        if (!float.IsFinite(options.OffsetX) || !float.IsFinite(options.OffsetY)
            || Math.Abs(options.OffsetX) > 1e6 || Math.Abs(options.OffsetY) > 1e6) {
            throw new ArgumentOutOfRangeException(nameof(options),
                "PdfStampOptions.OffsetX and OffsetY must be finite and within a million points.");
        }
        using var scope = PdfFile.BeginRender(cancel, 512 << 20);
        PdfFile source;
        try { source = PdfFile.Open(pdf, options.Password); }
        catch (PdfFormatException e) {
            throw new InvalidDataException("The PDF is not readable: " + e.Message, e);
        }

        _target = new Source(source);
        var catalog = source.Catalog
            ?? throw new InvalidDataException("The PDF has no document catalog.");
        if (!options.InvalidateSignatures && IsSigned(source, catalog)) {
            throw new InvalidOperationException(
                "The PDF is digitally signed, and stamping it would invalidate the signatures. " +
                "Stamp it before signing, or set PdfStampOptions.InvalidateSignatures to stamp it anyway.");
        }
        if (source.Trailer["Encrypt"] is PdfRef er) {
            _target.Map[er.Num] = 0;
        }
        CollectPages(_target, catalog["Pages"]);
        if (_target.Pages.Count == 0) {
            throw new InvalidDataException("The PDF has no pages.");
        }
        _tagged = source.GetDict(catalog, "StructTreeRoot") != null;
        NeedsEmbeddedFonts = _tagged || EmbeddedFiles.PdfAPart(source) > 0;
    }

    public static PdfFile OpenStamp(byte[] pdf, string? password, CancellationToken cancel) {
        using var scope = PdfFile.BeginRender(cancel, 512 << 20);
        try { return PdfFile.Open(pdf, password); }
        catch (PdfFormatException e) {
            throw new InvalidDataException("The stamp PDF is not readable: " + e.Message, e);
        }
        catch (PdfPasswordException e) { throw new PdfPasswordException("The stamp PDF: " + e.Message); }
    }

    public (double width, double height) DisplaySize(int pageIndex)
    {
        var page = _target.Pages[pageIndex];
        var width = page.Box[2] - page.Box[0];
        var height = page.Box[3] - page.Box[1];
        return page.Rotate == 90 || page.Rotate == 270 ? (height, width) : (width, height);
    }

    public byte[] Write(Func<int, PdfFile> stampFor) {
        for (var i = 0; i < _target.Pages.Count; i++) {
            _cancel.ThrowIfCancellationRequested();
            var page = _target.Pages[i];
            if (page.Num == 0 || (_options.Pages != null && !_options.Pages(i))) {
                continue;
            }
            var source = StampSource(stampFor(i));
            var count = source.Pages.Count;
            var page2 = _options.MatchPages ? Math.Min(i, count - 1) : _options.StampPage;
            if (page2 >= count) {
                throw new ArgumentOutOfRangeException("options",
                    $"PdfStampOptions.StampPage is {page2}, but the stamp PDF has {count} page(s).");
            }
            page.Stamp = (source, page2);
            _stamped[page.Num] = page;
        }
        if (_options.Security != null) {
            Encryption = _crypt = new PdfEncryptor(_options.Security);
        }

        try {
            var source = _target.File;
            var pdf2 = source.Data.Length >= 8
                && Encoding.ASCII.GetString(source.Data, 0, 8) == "%PDF-2.0";
            _out.Ascii(pdf2 ? "%PDF-2.0\n%" : "%PDF-1.7\n%")
                .Bytes([0xE2, 0xE3, 0xCF, 0xD3]).Nl();
            var root = IdFor(_target, source.Trailer["Root"]);
            var info = source.Trailer["Info"] is PdfObject io && source.Resolve(io) is PdfDict
                ? IdFor(_target, io) : 0;
            if (_options.Opacity < 1
                && _target.Pages.Any(p => p.Stamp != null)) {
                _gsId = NewId();
                Begin(_gsId).Ascii("<< /Type /ExtGState /CA ").Ascii(Num(_options.Opacity))
                    .Ascii(" /ca ").Ascii(Num(_options.Opacity)).Ascii(" >>");
                End();
            }
            Drain();
            var encrypt = 0;
            if (_crypt != null) {
                encrypt = NewId();
                Begin(encrypt);
                _crypt.WriteDictionary(_out);
                End();
            }
            var xrefOffset = _out.Length;
            var size = _nextId;
            _xref.WriteTable(_out, size);
            var reproducible = _crypt == null
                && ReproducibleDate.Resolve(_options.CreationDate) != null;
            var reproduciblePath = reproducible
                ? ReproducibleDate.FileId(_out.Span) : RandomNumberGenerator.GetBytes(16);
            byte[] id;
            if (source.Resolve(source.Trailer["ID"]) is PdfArray ids && ids.Count > 0
                && source.Resolve(ids[0]) is PdfString s && s.Bytes.Length is > 0 and <= 64) {
                id = s.Bytes;
            } else if (reproducible) {
                id = reproduciblePath;
            } else {
                id = RandomNumberGenerator.GetBytes(16);
            }
            PdfXref.WriteTrailer(_out, size, root, info, encrypt, id,
                reproduciblePath, true, xrefOffset);
            return _out.Span.ToArray();
        } finally {
            _crypt?.Dispose();
        }
    }

    private Source StampSource(PdfFile source) {
        if (_stamps.TryGetValue(source, out var existing)) {
            return existing;
        }
        var stamp = new Source(source, true);
        using (PdfFile.BeginRender(_cancel, 512 << 20)) {
            var root = source.Catalog;
            if (source.Trailer["Root"] is PdfRef r) {
                stamp.Map[r.Num] = 0;
            }
            if (source.Trailer["Encrypt"] is PdfRef e) {
                stamp.Map[e.Num] = 0;
            }
            if (root?["StructTreeRoot"] is PdfRef t) {
                stamp.Map[t.Num] = 0;
            }
            CollectPages(stamp, root?["Pages"]);
        }
        if (stamp.Pages.Count == 0) {
            throw new InvalidDataException("The stamp PDF has no pages.");
        }
        foreach (var page in stamp.Pages) {
            if (page.Num != 0) {
                stamp.Map[page.Num] = 0;
            }
        }
        _stamps[source] = stamp;
        return stamp;
    }

    /// <summary>
    /// Whether the document has certification permissions, or a signed field
    /// anywhere in the AcroForm field tree.
    /// </summary>
    private static bool IsSigned(PdfFile file, PdfDict catalog) {
        if (file.GetDict(catalog, "Perms") is { Entries.Count: > 0 }) {
            return true;
        }
        var forms = file.GetDict(catalog, "AcroForm");
        if (file.GetArray(forms, "Fields") is not { } fields) {
            return false;
        }
        var stack = new Stack<(PdfObject node, int depth)>(
            fields.Items.Select(f => (f, 0)));
        var visited = new HashSet<PdfDict>(ReferenceEqualityComparer.Instance);
        while (stack.Count > 0 && visited.Count < 100_000) {
            var (o, depth) = stack.Pop();
            if (depth > 32 || file.Resolve(o) is not PdfDict d || !visited.Add(d)) {
                continue;
            }
            if (file.GetDict(d, "V") is { } v && v["ByteRange"] != null) {
                return true;
            }
            if (file.GetArray(d, "Kids") is { } kids) {
                foreach (var k in kids.Items) {
                    stack.Push((k, depth + 1));
                }
            }
        }
        return false;
    }

    private static void CollectPages(Source source, PdfObject? root) {
        var file = source.File;
        var seen = new HashSet<PdfDict>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(PdfObject? node, PdfObject? resources, PdfObject? media,
            PdfObject? crop, PdfObject? rotate, int depth)>();
        if (root != null) {
            stack.Push((root, null, null, null, null, 0));
        }
        while (stack.Count > 0) {
            var (o, inherited, media, crop, rotate, depth) = stack.Pop();
            if (depth > 64 || file.Resolve(o) is not PdfDict node || !seen.Add(node)) {
                continue;
            }
            inherited = node["Resources"] ?? inherited;
            media = node["MediaBox"] ?? media;
            crop = node["CropBox"] ?? crop;
            rotate = node["Rotate"] ?? rotate;
            if (file.GetArray(node, "Kids") is { } kids && file.GetName(node, "Type") != "Page") {
                if (source.IsStamp && o is PdfRef intermediate) {
                    source.Map[intermediate.Num] = 0;
                }
                for (var j = kids.Count - 1; j >= 0; j--) {
                    stack.Push((kids[j], inherited, media, crop, rotate, depth + 1));
                }
                continue;
            }
            if (source.Pages.Count >= 1_000_000) {
                throw new PdfLimitException("The PDF has more than 1,000,000 pages.");
            }
            source.Pages.Add(new PageInfo {
                Dict = node,
                Num = o is PdfRef r ? r.Num : 0,
                Resources = inherited,
                Box = VisibleBox(file, media, crop),
                Rotate = ((int)Math.Round(file.Num(rotate) / 90) % 4 + 4) % 4 * 90,
            });
        }
        var seenPages = new HashSet<int>();
        foreach (var p in source.Pages) {
            if (p.Num != 0 && !seenPages.Add(p.Num)) {
                p.Num = 0;
            }
        }
    }

    private static double[] VisibleBox(PdfFile file, PdfObject? media, PdfObject? crop) {
        var box = Rect(file, media) ?? [0, 0, 612, 792];
        if (Rect(file, crop) is { } c) {
            var visible = new[] {
                Math.Max(box[0], c[0]), Math.Max(box[1], c[1]),
                Math.Min(box[2], c[2]), Math.Min(box[3], c[3])
            };
            if (visible[2] - visible[0] > .01 && visible[3] - visible[1] > .01) {
                return visible;
            }
        }
        return box;
    }

    private static double[]? Rect(PdfFile file, PdfObject? o) {
        if (file.ToNumbers(file.Resolve(o) as PdfArray) is not ({ Length: >= 4 } rect)
            || rect.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1e7)) {
            return null;
        }
        var r = new[] { Math.Min(rect[0], rect[2]), Math.Min(rect[1], rect[3]),
            Math.Max(rect[0], rect[2]), Math.Max(rect[1], rect[3]) };
        return r[2] - r[0] > .01 && r[3] - r[1] > .01 ? r : null;
    }

    private int NewId() => _nextId++;
    private ByteBuffer Begin(int id) => _xref.Begin(_out, id);
    private void End() => PdfXref.End(_out);

    private int IdFor(Source source, PdfObject? o) {
        if (o is PdfRef r) {
            if (!source.Map.TryGetValue(r.Num, out var id)) {
                id = NewId();
                source.Map[r.Num] = id;
                source.Queue.Enqueue((r.Num, id));
            }
            return id;
        }
        var id2 = NewId();
        Begin(id2);
        WriteObject(source, source.File.Resolve(o) ?? new PdfDict());
        End();
        return id2;
    }

    private void Drain() {
        for (; ; ) {
            _cancel.ThrowIfCancellationRequested();
            var from = _target.Queue.Count > 0 ? _target
                : _stamps.Values.FirstOrDefault(s => s.Queue.Count > 0);
            if (from != null) {
                var (num, id) = from.Queue.Dequeue();
                using (PdfFile.BeginRender(_cancel, 512 << 20)) {
                    var value = from.File.GetObject(num) ?? PdfNull.Instance;
                    Begin(id);
                    if (ReferenceEquals(from, _target) && _stamped.TryGetValue(num, out var drawn)) {
                        WriteStampedPage(drawn);
                    } else if (value is PdfStream s) {
                        _source = from;
                        WriteStream(_out, from.File, s);
                    } else {
                        WriteObject(from, value);
                    }
                    End();
                }
                foreach (var (id2, data) in _pendingStreams) {
                    WriteContentStream(id2, data, false);
                }
                _pendingStreams.Clear();
                continue;
            }
            if (_pendingForms.Count > 0) {
                var (id, src, pi) = _pendingForms.Dequeue();
                WriteForm(id, src, src.Pages[pi]);
                continue;
            }
            break;
        }
    }

    private void WriteStampedPage(PageInfo page) {
        var file = _target.File;
        var (src, pi) = page.Stamp!.Value;
        if (!_forms.TryGetValue((src, pi), out var id)) {
            id = NewId();
            _forms[(src, pi)] = id;
            _pendingForms.Enqueue((id, src, pi));
        }
        var res = file.Resolve(page.Resources) as PdfDict ?? new PdfDict();
        var xobjects = file.GetDict(res, "XObject") ?? new PdfDict();
        var extGs = file.GetDict(res, "ExtGState") ?? new PdfDict();
        var xName = FreeName(xobjects, "Stamp");
        var gsName = FreeName(extGs, "StampGS");

        _out.Ascii("<<");
        foreach (var (key, value) in page.Dict.Entries) {
            if (key is "Contents" or "Resources") {
                continue;
            }
            WriteEntry(_target, key, value);
        }
        _out.Ascii(" /Resources <<");
        foreach (var (key, value) in res.Entries) {
            if (key is "XObject" or "ExtGState") {
                continue;
            }
            WriteEntry(_target, key, value, 2);
        }
        _out.Ascii(" /XObject <<");
        foreach (var (key, value) in xobjects.Entries) {
            WriteEntry(_target, key, value, 3);
        }
        _out.Sp(); PdfSyntax.RawName(_out, xName); _out.Sp().Int(id).Ascii(" 0 R >>");
        if (_gsId != 0 || extGs.Entries.Count > 0) {
            _out.Ascii(" /ExtGState <<");
            foreach (var (key, value) in extGs.Entries) {
                WriteEntry(_target, key, value, 3);
            }
            if (_gsId != 0) {
                _out.Sp(); PdfSyntax.RawName(_out, gsName); _out.Sp().Int(_gsId).Ascii(" 0 R");
            }
            _out.Ascii(" >>");
        }
        _out.Ascii(" >>");

        var stream = new StringBuilder();
        if (_tagged) {
            stream.Append("/Artifact BMC\n");
        }
        stream.Append("q\n")
            .Append(MatrixOps(Placement(page, src.Pages[pi]))).Append(" cm\n");
        if (_gsId != 0) {
            stream.Append('/').Append(NameText(gsName)).Append(" gs\n");
        }
        stream.Append('/').Append(NameText(xName)).Append(" Do\nQ\n");
        if (_tagged) {
            stream.Append("EMC\n");
        }
        var contents = ContentItems(file, page.Dict["Contents"]);
        _out.Ascii(" /Contents [");
        if (_options.Underlay) {
            _out.Int(ContentStream(stream.ToString())).Ascii(" 0 R");
            foreach (var c in contents) {
                _out.Sp();
                WriteObject(_target, c, 2);
            }
        } else {
            var (open, close) = SaveDepth(file, contents);
            _out.Int(ContentStream(string.Concat(Enumerable.Repeat("q\n", 1 + open))))
                .Ascii(" 0 R");
            foreach (var c in contents) {
                _out.Sp();
                WriteObject(_target, c, 2);
            }
            _out.Sp().Int(ContentStream("\n" + string.Concat(Enumerable.Repeat("Q\n", 1 + close))
                + stream));
            _out.Ascii(" 0 R");
        }
        _out.Ascii("] >>");
    }

    private static List<PdfObject> ContentItems(PdfFile file, PdfObject? contents) {
        var o = file.Resolve(contents);
        if (o is PdfStream) {
            return [contents!];
        }
        if (o is PdfArray a) {
            return a.Items.Where(i => file.Resolve(i) is PdfStream).Take(100_000).ToList();
        }
        return [];
    }

    private static (int leaked, int unbalanced) SaveDepth(PdfFile file, List<PdfObject> contents) {
        var depth = 0;
        var minimum = 0;
        try {
            foreach (var c in contents) {
                if (file.Resolve(c) is not PdfStream s) {
                    continue;
                }
                var p = new ContentParser(file.DecodeStream(s));
                while (p.Next()) {
                    if (p.Op == "q") {
                        depth++;
                    } else if (p.Op == "Q" && --depth < minimum) {
                        minimum = depth;
                    }
                }
            }
        }
        catch (Exception e) when (e is PdfFormatException or InvalidDataException
            or NotSupportedException or IndexOutOfRangeException or ArgumentException
            or OverflowException) {
            return (0, 0);
        }
        return (Math.Min(-minimum, 10_000), Math.Min(depth - minimum, 10_000));
    }

    private Matrix Placement(PageInfo page, PageInfo stamp) {
        var (w, h) = Display(page);
        var (sw, sh) = Display(stamp);
        var scale = _options.Scale > 0 ? _options.Scale : Math.Min(w / sw, h / sh);
        var sw2 = sw * scale;
        var sh2 = sh * scale;
        var x = _options.Position is PdfStampPosition.Left or PdfStampPosition.TopLeft or PdfStampPosition.BottomLeft
            ? 0 : _options.Position is PdfStampPosition.Right or PdfStampPosition.TopRight or PdfStampPosition.BottomRight
                ? w - sw2 : (w - sw2) / 2;
        var y = _options.Position is PdfStampPosition.Bottom or PdfStampPosition.BottomLeft or PdfStampPosition.BottomRight
            ? 0 : _options.Position is PdfStampPosition.Top or PdfStampPosition.TopLeft or PdfStampPosition.TopRight
                ? h - sh2 : (h - sh2) / 2;
        x += _options.OffsetX;
        y -= _options.OffsetY;
        var matrix = new Matrix(scale, 0, 0, scale, x, y);
        return matrix.Multiply(DisplayToUser(page));
    }

    private static (double width, double height) Display(PageInfo p) {
        var width = p.Box[2] - p.Box[0];
        var height = p.Box[3] - p.Box[1];
        return p.Rotate is 90 or 270 ? (height, width) : (width, height);
    }

    private static Matrix DisplayToUser(PageInfo p) {
        var (left, bottom) = (p.Box[0], p.Box[1]);
        var (width, height) = (p.Box[2] - left, p.Box[3] - bottom);
        return p.Rotate switch {
            90 => new Matrix(0, 1, -1, 0, left + width, bottom),
            180 => new Matrix(-1, 0, 0, -1, left + width, bottom + height),
            270 => new Matrix(0, -1, 1, 0, left, bottom + height),
            _ => new Matrix(1, 0, 0, 1, left, bottom),
        };
    }

    private void WriteForm(int id, Source stamp, PageInfo page) {
        var file = stamp.File;
        byte[] content;
        using (PdfFile.BeginRender(_cancel, 512 << 20)) {
            var combined = new MemoryStream();
            try {
                foreach (var c in ContentItems(file, page.Dict["Contents"])) {
                    combined.Write(file.DecodeStream((PdfStream)file.Resolve(c)!));
                    combined.WriteByte(10);
                    if (combined.Length > MaxStampContent) {
                        throw new InvalidDataException(
                            "The stamp page's content is larger than 64 MB.");
                    }
                }
            }
            catch (Exception e) when (e is PdfFormatException or NotSupportedException
                or IndexOutOfRangeException or ArgumentException or OverflowException) {
                throw new InvalidDataException(
                    "The stamp page's content cannot be read: " + e.Message, e);
            }
            content = WithoutMarkedContentIds(combined.ToArray());
        }
        DisplayToUser(page).TryInvert(out var inverse);
        var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true)) {
            z.Write(content);
        }
        var stream = compressed.ToArray();
        if (_crypt != null) {
            stream = _crypt.Encrypt(stream);
        }
        Begin(id).Ascii("<< /Type /XObject /Subtype /Form /BBox [")
            .Ascii(string.Join(" ", page.Box.Select(Num))).Ascii("] /Matrix [")
            .Ascii(MatrixOps(inverse)).Ascii("] /Resources ");
        WriteObject(stamp, file.Resolve(page.Resources) as PdfDict ?? new PdfDict(), 1);
        if (page.Dict["Group"] is { } group) {
            _out.Ascii(" /Group ");
            WriteObject(stamp, group, 1);
        }
        _out.Ascii(" /Filter /FlateDecode /Length ").Int(stream.Length)
            .Ascii(" >>\nstream\n").Bytes(stream).Ascii("\nendstream");
        End();
    }

    // Turns marked-content operators whose inline properties carry an /MCID key
    // into plain BMC. Those keys refer to the stamp document's structure tree,
    // which is not copied, and would dangle inside the wrapped stamp form.
    private static byte[] WithoutMarkedContentIds(byte[] content) {
        var parser = new ContentParser(content);
        var result = new MemoryStream();
        var copied = 0;
        while (parser.Next()) {
            if (parser.Op != "BDC" || parser.Operands.Count != 2
                || parser.Operands[0].Name is not { } tag
                || parser.Operands[1].Dict is not { } props || !props.ContainsKey("MCID")) {
                continue;
            }
            result.Write(content, copied, parser.Start - copied);
            var op = new ByteBuffer(64);
            op.Nl();
            PdfSyntax.RawName(op, tag);
            op.Ascii(" BMC");
            result.Write(op.Span);
            copied = parser.End;
        }
        return copied == 0 ? content : [.. result.ToArray(), .. content[copied..]];
    }

    private int ContentStream(string text) {
        if (_contentStreams.TryGetValue(text, out var id)) {
            return id;
        }
        id = NewId();
        _contentStreams[text] = id;
        _pendingStreams.Add((id, Encoding.Latin1.GetBytes(text)));
        return id;
    }

    private void WriteContentStream(int id, byte[] data, bool compressed) {
        if (_crypt != null) {
            data = _crypt.Encrypt(data);
        }
        Begin(id).Ascii("<< /Length ").Int(data.Length)
            .Ascii(compressed ? " /Filter /FlateDecode" : "").Ascii(" >>\nstream\n")
            .Bytes(data).Ascii("\nendstream");
        End();
    }

    private static string FreeName(PdfDict names, string stem) {
        if (!names.ContainsKey(stem)) {
            return stem;
        }
        for (var i = 1; ; i++) {
            var name = stem + i;
            if (!names.ContainsKey(name)) {
                return name;
            }
        }
    }

    private static string NameText(string name) {
        var b = new ByteBuffer(32);
        PdfSyntax.RawName(b, name);
        return Encoding.Latin1.GetString(b.Span)[1..];
    }

    private static string MatrixOps(Matrix m) => string.Join(" ",
        new[] { m.A, m.B, m.C, m.D, m.E, m.F }.Select(Num));

    private static string Num(double v) {
        if (!double.IsFinite(v)) {
            return "0";
        }
        var s = Math.Round(v, 6).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    private static string Num(float v) => Num((double)v);

    private void WriteEntry(Source source, string key, PdfObject value, int depth = 1) {
        _source = source;
        WriteEntry(_out, null, key, value, depth);
    }

    private void WriteObject(Source source, PdfObject o, int depth = 0) {
        _source = source;
        WriteObject(_out, o, depth);
    }

    // Objects copied from a stamp drop StructParent and StructParents: they
    // point into the stamp document's structure tree, which is not copied.
    protected override void WriteEntry(ByteBuffer b, PdfDict? owner, string key,
        PdfObject value, int depth) {
        if (_source.IsStamp && key is "StructParent" or "StructParents") {
            return;
        }
        base.WriteEntry(b, owner, key, value, depth);
    }

    protected override void WriteRef(ByteBuffer b, PdfRef r) {
        var source = _source;
        if (!source.Map.TryGetValue(r.Num, out var id)) {
            var target = source.File.GetObject(r.Num);
            if (target == null || target.IsNull) {
                id = 0;
            } else {
                id = NewId();
                source.Queue.Enqueue((r.Num, id));
            }
            source.Map[r.Num] = id;
        }
        if (id == 0) {
            b.Ascii("null");
            return;
        }
        b.Int(id).Ascii(" 0 R");
    }

    private sealed class Source(PdfFile file, bool isStamp = false) {
        public readonly PdfFile File = file;
        public readonly bool IsStamp = isStamp;
        public readonly Dictionary<int, int> Map = [];
        public readonly Queue<(int num, int id)> Queue = new();
        public readonly List<PageInfo> Pages = [];
    }

    private sealed class PageInfo {
        public PdfDict? Dict;
        public int Num;
        public PdfObject? Resources;
        public double[]? Box;
        public int Rotate;
        public (Source source, int pageIndex)? Stamp;
    }
}
