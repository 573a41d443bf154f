using System.Security.Cryptography;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>
/// Writes a document as a linearized file (ISO 32000-1 Annex F): the linearization parameters and the first page's
/// cross-reference section up front, then the catalog, the primary hint stream and everything the first page draws,
/// then every other page's own objects in page order, the objects several later pages share, and the rest, with the
/// main cross-reference section at the end.
/// </summary>
/// <remarks>
/// Objects are renumbered: those after the first page take 1 and up, and the first-page part takes the numbers after
/// them, so the first cross-reference section covers just that part. Offsets that precede what they point to are
/// written as fixed-width numbers and filled in once the layout is known.
/// </remarks>
internal sealed class PdfLinearWriter : PdfObjectWriter
{
    /// <summary>The digits of every offset written before its value is known.</summary>
    private const int OffsetDigits = 10;

    private readonly PdfFile _file;
    private readonly PdfEncryptor? _crypt;
    /// <summary>Old object number to new one; 0 writes the reference as null.</summary>
    private readonly Dictionary<int, int> _map = [];
    /// <summary>The page tree's inner nodes.</summary>
    private readonly HashSet<int> _treeNodes = [];
    /// <summary>Per page, the attributes it inherits from the page tree; they are written into the page itself, so
    /// each page section holds what its page needs.</summary>
    private readonly Dictionary<int, Dictionary<string, PdfObject>> _inherited = [];

    /// <summary>The page attributes a page inherits from its ancestors (ISO 32000-1 7.7.3.4).</summary>
    private static readonly string[] Inheritable = ["Resources", "MediaBox", "CropBox", "Rotate"];

    private PdfLinearWriter(PdfFile file, PdfEncryptor? crypt) : base(PdfObjectSyntax.Linearize)
    {
        _file = file;
        _crypt = crypt;
        Encryption = crypt;
    }

    /// <summary>
    /// The linearized file. <paramref name="id"/> is both halves of the trailer <c>/ID</c>, so the same input gives
    /// the same file. A document without pages has no first page to lead with and is written plainly.
    /// </summary>
    public static ByteBuffer Write(PdfFile file, PdfEncryptor? crypt, byte[] id)
    {
        var writer = new PdfLinearWriter(file, crypt);
        return writer.Run(id) ?? PdfRewriter.Write(file, crypt);
    }

    private ByteBuffer? Run(byte[] id)
    {
        PdfDict trailer = _file.Trailer;
        if (trailer["Root"] is not PdfRef rootRef || _file.Resolve(rootRef) is not PdfDict)
            return null;
        // The source's own protection is replaced, never copied.
        if (trailer["Encrypt"] is PdfRef encrypt)
            _map[encrypt.Num] = 0;

        // ---- the pages, and the objects each one reaches
        var treeNodes = _treeNodes;
        var pages = new List<int>();
        CollectPages(_file.GetDict(_file.Catalog, "Pages") is not null ? _file.Catalog["Pages"] : null, treeNodes, pages, 0, []);
        if (pages.Count == 0)
            return null;
        var pageSet = new HashSet<int>(pages);
        var users = new Dictionary<int, List<int>>();
        var pageObjects = new List<List<int>>();
        for (int p = 0; p < pages.Count; p++)
        {
            var reached = Reach(pages[p], pageSet, treeNodes);
            pageObjects.Add(reached);
            foreach (int num in reached)
            {
                if (!users.TryGetValue(num, out var list))
                    users[num] = list = [];
                if (list.Count == 0 || list[^1] != p)
                    list.Add(p);
            }
        }

        // ---- the parts, in file order
        var firstPage = new List<int>(pageObjects[0]);
        var ownObjects = new List<List<int>> { firstPage };
        var shared = new List<int>();
        for (int p = 1; p < pages.Count; p++)
        {
            var own = new List<int> { pages[p] };
            foreach (int num in pageObjects[p])
            {
                if (num == pages[p]) continue;
                var u = users[num];
                if (u[0] != p) continue;                // the first page or an earlier one holds it
                if (u.Count == 1) own.Add(num);
                else shared.Add(num);
            }
            ownObjects.Add(own);
        }
        var placed = new HashSet<int>(users.Keys) { rootRef.Num };
        foreach (int page in pages) placed.Add(page);
        var other = new List<int>();
        var pending = new Stack<int>();
        void Collect()
        {
            while (pending.Count > 0)
            {
                int num = pending.Pop();
                if (_map.ContainsKey(num) && _map[num] == 0 || !placed.Add(num)) continue;
                PdfObject? o = _file.GetObject(num);
                if (o is null || o.IsNull) continue;
                other.Add(num);
                Children(WrittenForm(num, o), pending);
            }
        }
        // The outline items first, as one run the outline hint table points to; then everything else the catalog
        // and the Info dictionary reach: the page tree, names, forms.
        Children(_file.Catalog["Outlines"], pending);
        Collect();
        var outlines = other.ToList();
        // A document that opens on its outline has it in the first page's section (Annex F.3.6).
        bool outlinesFirst = _file.GetName(_file.Catalog, "PageMode") == "UseOutlines";
        if (outlinesFirst)
        {
            firstPage.AddRange(outlines);
            other.Clear();
        }
        foreach (PdfObject? o in new[] { _file.Resolve(rootRef) as PdfObject, trailer["Info"] })
            Children(o, pending);
        foreach (int page in pages)
            Children((_file.GetObject(page) as PdfDict)?["Thumb"], pending);
        Collect();
        // Direct Info dictionaries and dangling references are not objects of their own.
        bool hasInfo = trailer["Info"] is PdfRef infoRef && _file.GetObject(infoRef.Num) is PdfDict;

        // ---- numbering: the pages after the first, the shared objects and the rest take 1 and up
        var main = new List<int>();
        for (int p = 1; p < pages.Count; p++) main.AddRange(ownObjects[p]);
        main.AddRange(shared);
        main.AddRange(other);
        int next = 1;
        foreach (int num in main) _map[num] = next++;
        int mainCount = next;                           // the main section covers 0 .. mainCount - 1
        int linearId = next++;
        _map[rootRef.Num] = next++;
        int catalogId = _map[rootRef.Num];
        int encryptId = _crypt != null ? next++ : 0;
        int hintId = next++;
        foreach (int num in firstPage) _map[num] = next++;
        int size = next;

        // ---- the objects, each on its own
        var body = new Dictionary<int, byte[]>();
        foreach (int num in main) body[num] = Serialize(_map[num], num);
        foreach (int num in firstPage) body[num] = Serialize(_map[num], num);
        byte[] catalog = Serialize(catalogId, rootRef.Num);
        byte[] encryptDict = [];
        if (_crypt != null)
        {
            var b = new ByteBuffer(512);
            b.Int(encryptId).Ascii(" 0 obj\n");
            _crypt.WriteDictionary(b);
            PdfXref.End(b);
            encryptDict = b.Span.ToArray();
        }

        // ---- the layout; the hint stream's size does not depend on the offsets it records
        (int major, int minor) = PdfRewriter.HeaderVersion(_file.Data);
        if (_crypt != null && (major, minor).CompareTo((1, 7)) < 0)
            (major, minor) = (1, 7);
        var header = new ByteBuffer(32);
        header.Ascii("%PDF-").Int(major).Byte((byte)'.').Int(minor).Ascii("\n%").Bytes([0xE2, 0xE3, 0xCF, 0xD3]).Nl();
        int firstCount = size - linearId;
        var layout = new Layout(this, pageObjects, ownObjects, shared, outlines, outlinesFirst, body, hintId);

        byte[] linear = LinearizationDict(linearId, 0, 0, 0, _map[pages[0]], 0, pages.Count, 0);
        byte[] firstXref = FirstXref(linearId, firstCount, new long[firstCount], size, 0, catalogId,
            hasInfo ? _map[((PdfRef)trailer["Info"]).Num] : 0, encryptId, id);
        long catalogAt = header.Length + linear.Length + firstXref.Length;
        long hintAt = catalogAt + catalog.Length + encryptDict.Length;
        byte[] hint = layout.HintStream(0, _crypt);
        long firstPageAt = hintAt + hint.Length;
        layout.Place(firstPageAt);
        hint = layout.HintStream(hint.Length, _crypt);
        long endOfFirstPage = layout.EndOfFirstPage;

        // The main objects follow the first page in part order.
        var offsets = new Dictionary<int, long>();
        foreach (var (num, at) in layout.Offsets) offsets[num] = at;
        long position = endOfFirstPage;
        foreach (int num in main)
        {
            offsets[num] = position;
            position += body[num].Length;
        }
        long mainXrefAt = position;
        var mainXref = new ByteBuffer(32 + mainCount * 20);
        mainXref.Ascii("xref\n0 ").Int(mainCount).Nl();
        long firstEntryAt = mainXrefAt + mainXref.Length;
        mainXref.Ascii("0000000000 65535 f \n");
        foreach (int num in main)
            PdfXref.Padded(mainXref, offsets[num], OffsetDigits).Ascii(" 00000 n \n");
        long firstXrefAt = header.Length + linear.Length;
        mainXref.Ascii("trailer\n<< /Size ").Int(mainCount).Ascii(" >>\nstartxref\n").Int(firstXrefAt).Ascii("\n%%EOF\n");
        long length = mainXrefAt + mainXref.Length;

        // ---- the first part, now that every offset is known
        var firstOffsets = new long[firstCount];
        firstOffsets[0] = header.Length;
        firstOffsets[catalogId - linearId] = catalogAt;
        if (encryptId != 0) firstOffsets[encryptId - linearId] = catalogAt + catalog.Length;
        firstOffsets[hintId - linearId] = hintAt;
        foreach (int num in firstPage) firstOffsets[_map[num] - linearId] = offsets[num];
        linear = LinearizationDict(linearId, length, hintAt, hint.Length, _map[pages[0]], endOfFirstPage, pages.Count, firstEntryAt - 1);
        firstXref = FirstXref(linearId, firstCount, firstOffsets, size, mainXrefAt, catalogId,
            hasInfo ? _map[((PdfRef)trailer["Info"]).Num] : 0, encryptId, id);

        var output = new ByteBuffer((int)Math.Min(int.MaxValue, length));
        output.Bytes(header.Span).Bytes(linear).Bytes(firstXref).Bytes(catalog).Bytes(encryptDict).Bytes(hint);
        foreach (int num in firstPage) output.Bytes(body[num]);
        foreach (int num in main) output.Bytes(body[num]);
        output.Bytes(mainXref.Span);
        return output;
    }

    /// <summary>The leaves of the page tree in order, and the tree's inner nodes; a node seen twice is not followed again.</summary>
    private void CollectPages(PdfObject? node, HashSet<int> treeNodes, List<int> pages, int depth,
        Dictionary<string, PdfObject> inherited)
    {
        if (node is not PdfRef r || depth > 64 || treeNodes.Contains(r.Num) || pages.Contains(r.Num))
            return;
        if (_file.Resolve(r) is not PdfDict dict)
            return;
        if (_file.GetArray(dict, "Kids") is { } kids && _file.GetName(dict, "Type") != "Page")
        {
            treeNodes.Add(r.Num);
            var passed = new Dictionary<string, PdfObject>(inherited, StringComparer.Ordinal);
            foreach (string key in Inheritable)
                if (dict.Entries.TryGetValue(key, out var value))
                    passed[key] = value;
            foreach (PdfObject? kid in kids.Items)
                CollectPages(kid, treeNodes, pages, depth + 1, passed);
        }
        else
        {
            pages.Add(r.Num);
            var missing = inherited.Where(kv => !dict.Entries.ContainsKey(kv.Key)).ToDictionary(StringComparer.Ordinal);
            if (missing.Count > 0)
                _inherited[r.Num] = missing;
        }
    }

    /// <summary>The objects a page reaches, the page first, in the order they are met; the walk stops at the page
    /// tree (<c>/Parent</c>) and at other pages, such as the targets of links.</summary>
    private List<int> Reach(int page, HashSet<int> pages, HashSet<int> treeNodes)
    {
        var result = new List<int> { page };
        var seen = new HashSet<int> { page };
        var queue = new Queue<int>();
        queue.Enqueue(page);
        var children = new Stack<int>();
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            PdfObject? o = WrittenForm(current, _file.GetObject(current));
            if (o is PdfDict d && d.Entries.TryGetValue("Parent", out var parent) && parent is PdfRef pr && treeNodes.Contains(pr.Num))
            {
                var rest = new Dictionary<string, PdfObject>(d.Entries, StringComparer.Ordinal);
                rest.Remove("Parent");
                // A page's thumbnail image is not needed to show it (Annex F): it goes with the other objects.
                if (current == page) rest.Remove("Thumb");
                o = new PdfDict(rest);
            }
            Children(o, children);
            // The stack gives the children back to front; they are met in document order.
            var found = new List<int>();
            while (children.Count > 0) found.Add(children.Pop());
            found.Reverse();
            foreach (int num in found)
            {
                if (pages.Contains(num) || treeNodes.Contains(num) || _map.TryGetValue(num, out int dropped) && dropped == 0)
                    continue;
                if (!seen.Add(num)) continue;
                PdfObject? target = _file.GetObject(num);
                if (target is null || target.IsNull) continue;
                result.Add(num);
                queue.Enqueue(num);
            }
        }
        return result;
    }

    /// <summary>Pushes the object numbers a value refers to, through its direct arrays and dictionaries.</summary>
    private static void Children(PdfObject? o, Stack<int> into, int depth = 0)
    {
        if (depth > 256) return;
        switch (o)
        {
            case PdfRef r:
                into.Push(r.Num);
                break;
            case PdfArray a:
                foreach (PdfObject? item in a.Items) Children(item, into, depth + 1);
                break;
            case PdfDict d:
                // A stream's /Length is written directly, so an indirect length is not carried over.
                foreach (var (key, value) in d.Entries)
                    if (!(d is PdfStream && key == "Length")) Children(value, into, depth + 1);
                break;
        }
    }

    /// <summary>One indirect object under its new number, strings and streams encrypted for that number.</summary>
    private byte[] Serialize(int id, int oldNum)
    {
        PdfFile.CheckCancel();
        var b = new ByteBuffer(256);
        ObjectNumber = id;
        Generation = 0;
        b.Int(id).Ascii(" 0 obj\n");
        PdfObject obj = WrittenForm(oldNum, _file.GetObject(oldNum)) ?? PdfNull.Instance;
        if (obj is PdfStream st)
            WriteStream(b, _file, st);
        else if (oldNum == (_file.Trailer["Root"] as PdfRef)?.Num && _crypt != null && obj is PdfDict dict)
            WriteDict(b, PdfRewriter.WithExtensionLevel(_file, dict), 0);
        else
            WriteObject(b, obj);
        PdfXref.End(b);
        return b.Span.ToArray();
    }

    /// <summary>An object as it is written: a page with the attributes it inherits, a page tree node without them.</summary>
    private PdfObject? WrittenForm(int num, PdfObject? o)
    {
        if (o is not PdfDict d || o is PdfStream)
            return o;
        if (_inherited.TryGetValue(num, out var extra))
        {
            var entries = new Dictionary<string, PdfObject>(d.Entries, StringComparer.Ordinal);
            foreach (var (key, value) in extra) entries[key] = value;
            return new PdfDict(entries);
        }
        if (_treeNodes.Contains(num) && Inheritable.Any(d.Entries.ContainsKey))
        {
            var entries = new Dictionary<string, PdfObject>(d.Entries, StringComparer.Ordinal);
            foreach (string key in Inheritable) entries.Remove(key);
            return new PdfDict(entries);
        }
        return o;
    }

    protected override void WriteRef(ByteBuffer b, PdfRef r)
    {
        if (_map.TryGetValue(r.Num, out int id) && id != 0)
            b.Int(id).Ascii(" 0 R");
        else
            b.Ascii("null");
    }

    /// <summary>The linearization parameter dictionary (Table F.1), its offsets fixed-width so its size never changes.</summary>
    private static byte[] LinearizationDict(int id, long length, long hintAt, long hintLength, int firstPageId,
        long endOfFirstPage, int pageCount, long mainXrefEntries)
    {
        var b = new ByteBuffer(200);
        b.Int(id).Ascii(" 0 obj\n<< /Linearized 1 /L ");
        PdfXref.Padded(b, length, OffsetDigits).Ascii(" /H [ ");
        PdfXref.Padded(b, hintAt, OffsetDigits).Sp();
        PdfXref.Padded(b, hintLength, OffsetDigits).Ascii(" ] /O ").Int(firstPageId).Ascii(" /E ");
        PdfXref.Padded(b, endOfFirstPage, OffsetDigits).Ascii(" /N ").Int(pageCount).Ascii(" /T ");
        PdfXref.Padded(b, mainXrefEntries, OffsetDigits).Ascii(" >>");
        PdfXref.End(b);
        return b.Span.ToArray();
    }

    /// <summary>The first-page cross-reference section and its trailer, which points on to the main section.</summary>
    private static byte[] FirstXref(int first, int count, long[] offsets, int size, long mainXrefAt,
        int catalogId, int infoId, int encryptId, byte[] id)
    {
        var b = new ByteBuffer(64 + count * 20 + 200);
        b.Ascii("xref\n").Int(first).Sp().Int(count).Nl();
        foreach (long offset in offsets)
            PdfXref.Padded(b, offset, OffsetDigits).Ascii(" 00000 n \n");
        b.Ascii("trailer\n<< /Size ").Int(size).Ascii(" /Prev ");
        PdfXref.Padded(b, mainXrefAt, OffsetDigits).Ascii(" /Root ").Int(catalogId).Ascii(" 0 R");
        if (infoId != 0) b.Ascii(" /Info ").Int(infoId).Ascii(" 0 R");
        if (encryptId != 0) b.Ascii(" /Encrypt ").Int(encryptId).Ascii(" 0 R");
        b.Ascii(" /ID [");
        PdfSyntax.Hex(b, id, true);
        PdfSyntax.Hex(b, id, true);
        b.Ascii("] >>\nstartxref\n0\n%%EOF\n");
        return b.Span.ToArray();
    }

    /// <summary>Where the page sections and shared objects fall, and the primary hint stream that tells a viewer so
    /// (Annex F.4: the page offset hint table, then the shared object hint table).</summary>
    private sealed class Layout(PdfLinearWriter writer, List<List<int>> reached, List<List<int>> own, List<int> shared,
        List<int> outlines, bool outlinesFirst, Dictionary<int, byte[]> body, int hintId)
    {
        private long _firstPageAt;

        public List<(int Num, long At)> Offsets { get; } = [];
        public long EndOfFirstPage { get; private set; }

        /// <summary>Places the first page's section at <paramref name="at"/>; the main objects follow it.</summary>
        public void Place(long at)
        {
            _firstPageAt = at;
            Offsets.Clear();
            foreach (int num in own[0])
            {
                Offsets.Add((num, at));
                at += body[num].Length;
            }
            EndOfFirstPage = at;
        }

        /// <summary>The hint stream object. Its length depends only on the sizes of the objects, never on where they
        /// are, so a first call with no placement gives the final length. The offsets it records leave the hint
        /// stream itself out (Annex F.4): those past it are less its <paramref name="hintLength"/>.</summary>
        public byte[] HintStream(long hintLength, PdfEncryptor? crypt)
        {
            // Page sections: the first page's section, then each later page's own objects; their byte lengths.
            int n = reached.Count;
            var objects = new long[n];
            var lengths = new long[n];
            for (int p = 0; p < n; p++)
            {
                objects[p] = own[p].Count;
                foreach (int num in own[p]) lengths[p] += body[num].Length;
            }
            // Shared object groups, one object each: every object of the first page's section, then the shared section.
            var sharedIndex = new Dictionary<int, int>();
            var groups = new List<long>();
            foreach (int num in own[0]) { sharedIndex[num] = groups.Count; groups.Add(body[num].Length); }
            foreach (int num in shared) { sharedIndex[num] = groups.Count; groups.Add(body[num].Length); }
            var refs = new List<int>[n];
            refs[0] = [];
            var ownSets = own.Select(o => o.ToHashSet()).ToList();
            for (int p = 1; p < n; p++)
            {
                refs[p] = [];
                foreach (int num in reached[p])
                    if (!ownSets[p].Contains(num) && sharedIndex.TryGetValue(num, out int index))
                        refs[p].Add(index);
            }

            var bits = new BitWriter();
            long minObjects = objects.Min(), minLength = lengths.Min();
            int objectBits = Bits(objects.Max() - minObjects), lengthBits = Bits(lengths.Max() - minLength);
            int refBits = Bits(refs.Max(r => r.Count)), idBits = Bits(Math.Max(0, groups.Count - 1));
            bits.Write(minObjects, 32);
            bits.Write(Math.Max(0, _firstPageAt - hintLength), 32);
            bits.Write(objectBits, 16);
            bits.Write(minLength, 32);
            bits.Write(lengthBits, 16);
            bits.Write(0, 32);                          // least content stream offset in its page
            bits.Write(0, 16);
            bits.Write(minLength, 32);                  // least content stream length: taken as the page's
            bits.Write(lengthBits, 16);
            bits.Write(refBits, 16);
            bits.Write(idBits, 16);
            bits.Write(0, 16);                          // no fractional positions
            bits.Write(1, 16);
            foreach (long count in objects) bits.Write(count - minObjects, objectBits);
            bits.Align();
            foreach (long length in lengths) bits.Write(length - minLength, lengthBits);
            bits.Align();
            foreach (var r in refs) bits.Write(r.Count, refBits);
            bits.Align();
            foreach (var r in refs) foreach (int index in r) bits.Write(index, idBits);
            bits.Align();
            // Fractional positions and content offsets take no bits; content lengths are the page lengths.
            foreach (long length in lengths) bits.Write(length - minLength, lengthBits);
            bits.Align();

            int sharedTableAt = bits.Length;
            long sharedAt = EndOfFirstPage;
            for (int p = 1; p < n; p++) foreach (int num in own[p]) sharedAt += body[num].Length;
            long minGroup = groups.Count > 0 ? groups.Min() : 0;
            int groupBits = groups.Count > 0 ? Bits(groups.Max() - minGroup) : 0;
            bits.Write(shared.Count > 0 ? writer._map[shared[0]] : 0, 32);
            bits.Write(shared.Count > 0 ? sharedAt - hintLength : 0, 32);
            bits.Write(own[0].Count, 32);
            bits.Write(groups.Count, 32);
            bits.Write(0, 16);                          // one object per group
            bits.Write(minGroup, 32);
            bits.Write(groupBits, 16);
            foreach (long group in groups) bits.Write(group - minGroup, groupBits);
            bits.Align();
            foreach (var _ in groups) bits.Write(0, 1);   // no MD5 signatures
            bits.Align();

            // The outline hint table (F.4.4 generic hint table): the outline items as one group, at the end of the
            // first page's section or after the shared section.
            int outlineTableAt = bits.Length;
            if (outlines.Count > 0)
            {
                long outlinesAt = sharedAt;
                foreach (int num in shared) outlinesAt += body[num].Length;
                if (outlinesFirst)
                    outlinesAt = Offsets.FirstOrDefault(o => o.Num == outlines[0]).At;
                long outlinesLength = 0;
                foreach (int num in outlines) outlinesLength += body[num].Length;
                bits.Write(writer._map[outlines[0]], 32);
                bits.Write(outlinesAt - hintLength, 32);
                bits.Write(outlines.Count, 32);
                bits.Write(outlinesLength, 32);
            }

            byte[] data = bits.ToArray();
            if (crypt != null) data = ((IPdfObjectEncryption)crypt).EncryptStream(data, hintId, 0);
            var b = new ByteBuffer(data.Length + 96);
            b.Int(hintId).Ascii(" 0 obj\n<< /Length ").Int(data.Length).Ascii(" /S ").Int(sharedTableAt);
            if (outlines.Count > 0) b.Ascii(" /O ").Int(outlineTableAt);
            b.Ascii(" >>\nstream\n").Bytes(data).Ascii("\nendstream");
            PdfXref.End(b);
            return b.Span.ToArray();
        }

        /// <summary>The bits a value of at most <paramref name="max"/> needs.</summary>
        private static int Bits(long max) => max <= 0 ? 0 : 64 - System.Numerics.BitOperations.LeadingZeroCount((ulong)max);
    }

    /// <summary>Bit fields, most significant bit first.</summary>
    private sealed class BitWriter
    {
        private readonly List<byte> _bytes = [];
        private int _used;

        /// <summary>The bytes written so far, a partial last byte included.</summary>
        public int Length => _bytes.Count;

        public void Write(long value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                if (_used == 0) _bytes.Add(0);
                if ((value >> i & 1) != 0) _bytes[^1] |= (byte)(0x80 >> _used);
                _used = (_used + 1) & 7;
            }
        }

        /// <summary>Pads to the next whole byte.</summary>
        public void Align() => _used = 0;

        public byte[] ToArray() => [.. _bytes];
    }
}
