using System.Security.Cryptography;
using System.Text;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>Byte-level document assembler that never asks the page interpreter to re-emit content.</summary>
/// <remarks>
/// Reachable objects are copied with their dictionaries and streams untouched, so filter data remains raw and edits made in
/// place on the parsed dictionaries survive the rewrite. Indirect targets of direct references arrive on a fixed-point queue.
/// Predecessor revisions, damaged gaps,
/// unreferenced entities and the old descriptive sections are left behind: they were only ever consulted to find the live body,
/// and carrying them along would both grow the output and keep tampered revisions recoverable (forensic confidentiality).
/// </remarks>
internal sealed class PdfRewriter : PdfObjectWriter
{
    private readonly PdfFile _file;
    private readonly PdfEncryptor? _crypt;
    private readonly ByteBuffer _out;
    private readonly bool _reproducible;
    /// <summary>
    /// Old object number to new id. A value of 0 means the object is dropped, so references to it
    /// are written as null.
    /// </summary>
    private readonly Dictionary<int, int> _map = [];
    /// <summary>
    /// Objects that have been numbered on first reference but not yet written. Run drains it until
    /// no new references turn up.
    /// </summary>
    private readonly Queue<(int Old, int New)> _queue = new();
    private readonly PdfXref _xref = new();
    private int _nextId = 1, _rootNum = -1;

    private PdfRewriter(PdfFile file, PdfEncryptor? crypt, bool reproducible)
        : base(PdfObjectSyntax.Rewrite)
    {
        _file = file;
        _crypt = crypt;
        _reproducible = reproducible;
        Encryption = crypt;
        // Capacity guess is the source size plus an eighth, with a 4096-byte floor. For example, a
        // 80000-byte file starts at 90000.
        _out = new(Math.Max(4096, file.Data.Length + file.Data.Length / 8));
    }

    /// <summary>Assemble the traversed document. Version raise, final ID and trailer are relative to its bytes.</summary>
    public static ByteBuffer Write(PdfFile file, PdfEncryptor? crypt, DateTimeOffset? creationDate = null) =>
        new PdfRewriter(file, crypt, crypt == null && ReproducibleDate.Resolve(creationDate) != null).Run();

    private ByteBuffer Run()
    {
        PdfDict trailer = _file.Trailer;

        // The source's protection dictionary is being replaced, not copied.
        if (trailer["Encrypt"] is PdfRef e)
            _map[e.Num] = 0;
        if (trailer["Root"] is PdfRef rootRef)
            _rootNum = rootRef.Num;

        // Encryption needs at least PDF 1.7, so raise the header.
        (int major, int minor) = HeaderVersion(_file.Data);
        if (_crypt != null && (major, minor).CompareTo((1, 7)) < 0)
        {
            major = 1;
            minor = 7;
        }

        _out.Ascii("%PDF-").Int(major).Byte((byte)'.').Int(minor).Ascii("\n%")
            .Bytes([0xE2, 0xE3, 0xCF, 0xD3]).Nl();

        // The catalog takes id 1 because it is numbered before anything else, and Info takes the
        // next id after it.
        int root = TopLevel(trailer["Root"], true);
        int info = _file.Resolve(trailer["Info"]) is PdfDict ? TopLevel(trailer["Info"], false) : 0;

        // Writing an object can enqueue more objects through WriteRef, so the loop runs until
        // every reachable object has been written once.
        while (_queue.Count > 0)
        {
            (int oldNum, int newId) = _queue.Dequeue();
            // Only the source catalog gets the extension marker, even when it is reached through
            // the queue.
            WriteIndirect(newId, _file.GetObject(oldNum) ?? PdfNull.Instance, oldNum == _rootNum);
        }

        // The encryption dictionary is written in the clear.
        int encNum = 0;
        if (_crypt != null)
        {
            // Taken after the queue is empty, so the encryption dictionary is numbered after every
            // copied object.
            encNum = _nextId++;
            Begin(encNum);
            _crypt.WriteDictionary(_out);
            End();
        }

        long xrefAt = _out.Length;
        // Ids run from 1 to _nextId - 1, so the table size is _nextId, which counts entry 0.
        int size = _nextId;
        _xref.WriteTable(_out, size);

        // Reproducible output derives its trailer ID from the assembled body instead of random bytes.
        byte[]? rebuildId = _reproducible ? ReproducibleDate.FileId(_out.Span) : null;
        // The first half of the ID keeps the source's first non-empty ID string. Only when there
        // is none does it fall back to the rebuilt or a random value. The second half is always
        // new.
        byte[] id = _file.Resolve(trailer["ID"]) is PdfArray arr && arr.Count > 0 && _file.Resolve(arr[0]) is PdfString s && s.Bytes is { Length: > 0 } b ? b
            : rebuildId ?? RandomNumberGenerator.GetBytes(16);
        PdfXref.WriteTrailer(_out, size, root, info, encNum, id, rebuildId ?? RandomNumberGenerator.GetBytes(16), false, xrefAt);
        return _out;
    }

    /// <summary>Number a top-level object, assigning it the next id before its contents are walked.</summary>
    private int TopLevel(PdfObject o, bool isRoot)
    {
        // A direct catalog or Info value is written as its own new indirect object.
        if (o is not PdfRef r)
        {
            int id = _nextId++;
            WriteIndirect(id, o ?? PdfNull.Instance, isRoot);
            return id;
        }
        if (_map.TryGetValue(r.Num, out int done))
            return done;
        int newId = _nextId++;
        // Claim the id before walking the contents so cycles resolve to it.
        _map[r.Num] = newId;
        WriteIndirect(newId, _file.GetObject(r.Num) ?? PdfNull.Instance, isRoot);
        return newId;
    }

    /// <summary>The header line, skipping junk before it. 1.4 when no readable header is found.</summary>
    internal static (int Major, int Minor) HeaderVersion(byte[] d)
    {
        // Eight bytes are needed for "%PDF-x.y", and the scan covers only the first 1024 bytes. A
        // file shorter than 9 bytes makes the limit zero or negative, so the scan is skipped.
        int limit = Math.Min(d.Length - 8, 1024);
        for (int i = 0; i < limit; i++)
        {
            if (d[i] != '%' || d[i + 1] != 'P' || d[i + 2] != 'D' || d[i + 3] != 'F' || d[i + 4] != '-')
                continue;
            byte maj = d[i + 5];
            // Only major versions 1 and 2 are accepted. Any other digit keeps the scan going.
            if (maj is < (byte)'1' or > (byte)'2' || d[i + 6] != '.')
                continue;
            byte min = d[i + 7];
            if (min is >= (byte)'0' and <= (byte)'9')
                return (d[i + 5] - '0', d[i + 7] - '0');
        }
        return (1, 4);
    }

    private ByteBuffer Begin(int id) => _xref.Begin(_out, id);
    private void End() => PdfXref.End(_out);

    private void WriteIndirect(int id, PdfObject obj, bool isRoot)
    {
        // Checked once per written object so that a long rewrite can be stopped part way through.
        PdfFile.CheckCancel();
        Begin(id);
        if (obj is PdfStream st)
            WriteStream(_out, _file, st);
        else if (isRoot && _crypt != null && obj is PdfDict dict)
            WriteDict(_out, WithExtensionLevel(_file, dict), 0);
        else
            WriteObject(_out, obj);
        End();
    }

    /// <summary>The copied catalog, marked with <c>/Extensions /ADBE</c> (BaseVersion 1.7, ExtensionLevel 8). An existing entry at level 8 or above is kept.</summary>
    internal static PdfDict WithExtensionLevel(PdfFile file, PdfDict catalog)
    {
        // Copies are made so the parsed catalog and its Extensions dictionary are never modified.
        Dictionary<string, PdfObject> entries = new(catalog.Entries, StringComparer.Ordinal);
        Dictionary<string, PdfObject> extensions = file.Resolve(catalog["Extensions"]) is PdfDict x
            ? new(x.Entries, StringComparer.Ordinal)
            : new(StringComparer.Ordinal);
        // A missing, non-dictionary or lower-level ADBE entry is replaced. Other developer
        // extensions are kept.
        if (file.Resolve(extensions.GetValueOrDefault("ADBE")) is not PdfDict { } ours
            || file.GetInt(ours, "ExtensionLevel", 0) < 8)
            extensions["ADBE"] = new PdfDict(new Dictionary<string, PdfObject>(StringComparer.Ordinal)
            {
                ["BaseVersion"] = PdfName.Get("1.7"),
                ["ExtensionLevel"] = PdfNumber.Int(8),
            });
        entries["Extensions"] = new PdfDict(extensions);
        return new(entries);
    }

    protected override void WriteRef(ByteBuffer b, PdfRef r)
    {
        if (!_map.TryGetValue(r.Num, out int id))
        {
            PdfObject? o = _file.GetObject(r.Num);
            // Nothing at a number means null.
            if (o is null || o.IsNull)
                id = 0;
            else
            {
                // The id is reserved now and the body is written later from the queue. This keeps
                // nested and cyclic references shallow.
                id = _nextId++;
                _queue.Enqueue((r.Num, id));
            }
            _map[r.Num] = id;
        }
        if (id == 0)
            b.Ascii("null");
        else
            b.Int(id).Ascii(" 0 R");
    }
}
