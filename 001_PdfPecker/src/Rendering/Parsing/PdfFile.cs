// PDF file model: indexes the header, locates the xref chain (or rebuilds it by scanning),
// and resolves indirect objects into PdfObject values.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace PdfPecker.Rendering.Parsing;

internal sealed partial class PdfFile
{
    // Reference chains longer than this are treated as cyclical.
    private const int MaxReferenceChain = 32;
    // The whole file; scanners and lexers work over spans of it.
    public readonly byte[] Data;
    readonly int _headerOffset;
    Decryptor _decryptor;
    // Whether the xref table was rebuilt by scanning. Set before any rebuild scan, read under _lock.
    private bool _reconstructed;
    private const int MaxObjectsPerStream = 1000000;
    private const int MaxObjectNumberDigits = 10;
    private const int MaxGenerationDigits = 6;
    // Sorted positions of stream-ending keywords and object headers, built the first time a
    // stream's Length cannot be trusted.
    KeywordIndex _keywords;

    // PDF line terminators, lexically and across the scanners below.
    private const byte CarriageReturn = 13;
    private const byte LineFeed = 10;

    // Per-thread decode budget and cancellation of the render scope in progress; see BeginRender.
    [ThreadStatic] private static long t_decodeBudget;
    [ThreadStatic] private static bool t_budgeted;
    [ThreadStatic] private static CancellationToken t_cancel;

    // The decoded bytes one page render may produce across all its streams together.
    public const long MaxDecodedPerPage = 512L << 20;

    // How far from the start the header marker, and from the end the startxref keyword, are searched for.
    private const int HeaderSearchLength = 1024;
    private const int StartxrefSearchLength = 2048;

    // A row of a binary cross-reference stream is a type, a second field and a third. A field
    // wider than eight bytes would overflow the accumulator below.
    private const int MaxXrefFieldWidth = 8;
    // The value of a type field that says an object is stored in a file at an absolute offset,
    // as opposed to a free entry (0) or one stored inside an object stream (2).
    private const int XrefTypeInFile = 1;
    // The value of a type field that says an object is stored inside an object stream.
    private const int XrefTypeInObjectStream = 2;

    public PdfDict Catalog => Resolve(Trailer["Root"]) as PdfDict;

    public PdfDict GetDict(PdfDict d, string key) => d != null ? Resolve(d[key]) as PdfDict : null;
    public PdfArray GetArray(PdfDict d, string key) => d != null ? Resolve(d[key]) as PdfArray : null;
    public PdfStream GetStream(PdfDict d, string key) => d != null ? Resolve(d[key]) as PdfStream : null;
    public string GetName(PdfDict d, string key) => d != null ? (Resolve(d[key]) as PdfName)?.Value : null;

    public int GetInt(PdfDict d, string key, int fallback = 0)
    {
        if (d == null)
            return fallback;
        return Resolve(d[key]) is PdfNumber n ? n.IntValue : fallback;
    }

    public double GetNumber(PdfDict d, string key, double fallback = 0)
    {
        if (d == null)
            return fallback;
        return Resolve(d[key]) is PdfNumber n ? n.Value : fallback;
    }

    public bool GetBool(PdfDict d, string key, bool fallback)
    {
        if (d == null)
            return fallback;
        return Resolve(d[key]) is PdfBool b ? b.Value : fallback;
    }

    public byte[] GetBytes(PdfDict d, string key) => d != null ? (Resolve(d[key]) as PdfString)?.Bytes : null;

    public int GetIntValue(PdfObject o) => Resolve(o) is PdfNumber n ? n.IntValue : 0;

    public double Num(PdfObject o, double fallback = 0) => Resolve(o) is PdfNumber n ? n.Value : fallback;

    public double[] GetNumbers(PdfDict d, string key) => ToNumbers(d == null ? null : Resolve(d[key]) as PdfArray);

    public double[] ToNumbers(PdfArray a)
    {
        if (a == null)
            return null;
        var result = new double[a.Count];
        for (int i = 0; i < result.Length; i++)
            result[i] = Num(a[i]);
        return result;
    }

    public Decryptor Decryptor => _decryptor;
    public long LastXrefOffset => FindStartXref();

    // The highest object number in the cross-reference table; 0 when it holds no objects.
    public int MaxObjectNumber => _xref.Count == 0 ? 0 : _xref.Keys.Max();

    // Object numbers whose current entry does not lie before revisionEnd: objects written at or
    // after it, and, conservatively, every entry that cannot be placed before it.
    public System.Collections.Generic.List<int> ObjectsChangedAfter(long revisionEnd)
    {
        var changed = new System.Collections.Generic.List<int>();
        lock (_lock)
            foreach (var (number, entry) in _xref)
            {
                bool thisRevision;
                switch (entry.Kind)
                {
                    case XrefEntryKind.InFile:
                        // Entry offsets are stored relative to the xref as read. Adding the header
                        // offset places them on the same scale as revisionEnd, which is an
                        // absolute file position.
                        thisRevision = entry.Offset + _headerOffset >= revisionEnd;
                        break;
                    case XrefEntryKind.InObjectStream:
                        // The container decides; a missing container, or one not stored in the
                        // file itself, counts as changed.
                        thisRevision = !_xref.TryGetValue(entry.StreamNumber, out var container)
                            || container.Kind != XrefEntryKind.InFile
                            || container.Offset + _headerOffset >= revisionEnd;
                        break;
                    default:
                        // Free, a reserved value, or anything outside the enum.
                        thisRevision = true;
                        break;
                }
                if (thisRevision)
                    changed.Add(number);
            }
        return changed;
    }

    private readonly struct XrefEntry
    {
        // Offset and generation for in-file entries; stream number and index for object-stream ones.
        private readonly long location;
        private readonly int ordinal;

        private XrefEntry(XrefEntryKind kind, long location, int ordinal)
        {
            Kind = kind;
            this.location = location;
            this.ordinal = ordinal;
        }

        public XrefEntryKind Kind { get; }
        public long Offset => location;
        public int Generation => ordinal;
        public int StreamNumber => (int)location;
        public int IndexInStream => ordinal;

        public static XrefEntry Free => default;
        public static XrefEntry AtOffset(long offset, int generation) =>
            new(XrefEntryKind.InFile, offset, generation);
        public static XrefEntry InStream(long streamNumber, int index) =>
            new(XrefEntryKind.InObjectStream, streamNumber, index);
    }

    private enum XrefEntryKind : byte
    {
        Free = 0,
        InFile = 1,
        InObjectStream = 2
    }

    Dictionary<int, XrefEntry> _xref = new();
    readonly Dictionary<int, PdfObject> _cache = new();
    readonly Dictionary<int, ObjectStream> _objStreams = new();
    readonly HashSet<int> _loading = new();
    readonly object _lock = new();
    int _encryptObjNum = -1;

    public PdfDict Trailer { get; private set; } = new();

    PdfFile(byte[] data)
    {
        Data = data;
        _headerOffset = FindHeader(data);
    }

    public static PdfFile Open(byte[] data, string password)
    {
        var f = new PdfFile(data);
        f.Load(password);
        return f;
    }

    void Load(string password)
    {
        bool usable = false;
        try
        {
            long xref = FindStartXref();
            if (xref >= 0)
                usable = ReadXrefChain(xref);
        }
        catch (Exception ex) when (IsDamagedObjectError(ex))
        {
            // Corrupt enough to throw while reading the xref chain itself; the scan
            // below covers it.
        }

        // A table that reads but does not reach a catalog is treated as damaged too.
        if (!usable || Trailer["Root"] == null || Resolve(Trailer["Root"]) is not PdfDict)
        {
            // Reconstruct throws PdfFormatException when the scan finds no catalog at all, so Open
            // fails for such files.
            Reconstruct();
        }
        var enc = Trailer["Encrypt"];
        if (enc == null || enc.IsNull)
            return;
        if (enc is PdfRef er)
            _encryptObjNum = er.Num;
        if (Resolve(enc) is not PdfDict encDict)
            return;
        byte[] id = Array.Empty<byte>();
        if (Resolve(Trailer["ID"]) is PdfArray idArr && idArr.Count > 0 &&
            Resolve(idArr[0]) is PdfString idStr)
            id = idStr.Bytes;
        var decryptor = Decryptor.Create(this, encDict, id, password);
        lock (_lock)
        {
            // The encryption dictionary was parsed without decryption and must stay that way.
            // Every other cached object is dropped so it is reparsed through the decryptor.
            var encryptDict = _encryptObjNum >= 0 && _cache.TryGetValue(_encryptObjNum, out var e) ? e : null;
            _cache.Clear();
            _objStreams.Clear();
            if (encryptDict != null)
                _cache[_encryptObjNum] = encryptDict;
            _decryptor = decryptor;
        }
    }

    static bool IsDamagedObjectError(Exception ex)
    {
        return ex is PdfFormatException or IndexOutOfRangeException or ArgumentException
            or InvalidOperationException or OverflowException or NotSupportedException
            or InvalidDataException;
    }

    public PdfObject Resolve(PdfObject o)
    {
        int guard = 0;
        while (o is PdfRef r && guard++ < MaxReferenceChain)
            o = GetObject(r.Num);
        return o is PdfRef ? null : o; // reference loops resolve to nothing
    }

    public PdfObject GetObject(int num)
    {
        lock (_lock)
        {
            if (_cache.TryGetValue(num, out var cached))
                return cached;
            // A number already being loaded means a cycle, such as a stream whose Length refers
            // back into the object being parsed. It yields null, and that null is not cached.
            if (!_loading.Add(num))
                return null;
            try
            {
                var obj = TryLoadObject(num);
                // The rebuild runs at most once per file, because _reconstructed is set before its
                // scan starts. After that, a missing object is cached as PdfNull rather than
                // rescanned.
                if (obj == null && !_reconstructed && _xref.ContainsKey(num))
                {
                    // Fall back to scanning so damaged tables still yield objects. The rebuild
                    // loads every object, this one included, so it leaves the loading guard meanwhile.
                    _loading.Remove(num);
                    // The committed trailer's entries win over the scanned ones while its
                    // catalog still resolves.
                    var previous = Trailer;
                    Reconstruct(opened: true);
                    // Merge lets the committed trailer's entries override the scanned ones, so a
                    // Root that still resolves is kept over whatever the scan found.
                    if (previous["Root"] != null && !ReferenceEquals(Trailer, previous) &&
                        Resolve(previous["Root"]) is PdfDict)
                        Trailer = Merge(Trailer, previous);
                    if (_cache.TryGetValue(num, out cached))
                        return cached;
                    // The rebuild did not cache num, for example because it was absent from the
                    // scanned table. Re-enter the guard before trying the new table directly.
                    _loading.Add(num);
                    obj = TryLoadObject(num);
                }
                // Failures are cached as PdfNull, so later lookups of a broken object return
                // immediately instead of reparsing it.
                obj ??= PdfNull.Instance;
                _cache[num] = obj;
                return obj;
            }
            finally
            {
                _loading.Remove(num);
            }
        }
    }

    // A damaged object must degrade to "missing" rather than aborting the whole page render.
    PdfObject TryLoadObject(int num)
    {
        try
        {
            return LoadObject(num);
        }
        catch (Exception ex) when (IsDamagedObjectError(ex))
        {
            return null;
        }
    }

    PdfObject LoadObject(int num)
    {
        if (!_xref.TryGetValue(num, out var entry))
            return null;
        switch (entry.Kind)
        {
            case XrefEntryKind.InFile:
                var obj = TryParseAt(entry.Offset, num);
                // Some damaged files record offsets relative to the header marker rather than the
                // start of the file, so the shifted position is tried second.
                if (obj == null && _headerOffset > 0)
                    obj = TryParseAt(entry.Offset + _headerOffset, num);
                return obj;
            case XrefEntryKind.InObjectStream:
                var os = GetObjectStream(entry.StreamNumber);
                if (!os.TryFindObject(num, entry.IndexInStream, out var start))
                    return null;
                var sub = new PdfLexer(os.Data, start, -1, null);
                return sub.ReadObject(0) ?? PdfNull.Instance;
            default:
                return null; // free entry or unknown kind
        }
    }

    PdfObject TryParseAt(long offset, int expectedNum)
    {
        // Object 0 may legitimately sit at offset 0, where the lexer's start position is.
        if ((offset <= 0 && expectedNum != 0) || offset >= Data.Length)
            return null;
        var lx = new PdfLexer(Data, (int)offset);
        var obj = ParseIndirectAt(lx, out int num, out _, decrypt: true);
        // When the number parsed at the offset differs from the one requested, the entry belongs
        // to another object, and returning that object would alias two numbers.
        return num == expectedNum ? obj : null; // a wrong number means the xref pointed elsewhere
    }

    PdfObject ParseIndirectAt(PdfLexer lx, out int num, out int gen, bool decrypt)
    {
        num = -1;
        gen = 0;
        if (lx.Next() != TokenKind.Integer)
            return null;
        int n = (int)lx.Integer;
        if (lx.Next() != TokenKind.Integer)
            return null;
        gen = (int)lx.Integer;
        if (lx.Next() != TokenKind.Keyword || !lx.KeywordIs("obj"))
            return null;
        num = n;
        var obj = lx.ReadObject(0) ?? PdfNull.Instance;
        if (obj is PdfDict d)
        {
            int save = lx.Pos;
            if (lx.Next() == TokenKind.Keyword && lx.KeywordIs("stream"))
                return ReadStreamBody(lx.Pos, d, num, gen, decrypt);
            lx.Pos = save;
        }
        // The encryption dictionary's own strings are never decrypted, because they are the inputs
        // to the key derivation.
        return decrypt && _decryptor != null && num != _encryptObjNum ? DecryptStrings(obj, num, gen) : obj;
    }

    sealed class ObjectStream
    {
        readonly int[] numbers;
        readonly int[] offsets;
        readonly int first;

        public byte[] Data { get; }

        public ReadOnlySpan<int> Numbers => numbers;

        public ObjectStream(int[] numbers, int[] offsets, byte[] data, int first)
        {
            this.numbers = numbers;
            this.offsets = offsets;
            this.Data = data;
            this.first = first;
        }

        // A damaged table can list the same number twice; the xref says which one was taken.
        public bool TryFindObject(int num, int expectedIndex, out int start)
        {
            int index = expectedIndex;
            // The expected index from the xref is tried first. A linear search is used only when
            // it is out of range or names another object.
            if (index < 0 || index >= numbers.Length || numbers[index] != num)
            {
                index = Array.IndexOf(numbers, num);
                if (index < 0)
                {
                    start = 0;
                    return false;
                }
            }
            start = first + offsets[index];
            // Both the table offset and First can be damaged. A start outside the decoded data is
            // reported as not found rather than lexed.
            return start >= 0 && start < Data.Length;
        }
    }

    ObjectStream GetObjectStream(int streamNum)
    {
        if (_objStreams.TryGetValue(streamNum, out var existing))
            return existing;
        if (GetObject(streamNum) is not PdfStream s)
            throw new PdfFormatException($"Object stream {streamNum} is missing.");

        // N is clamped so that a huge declared count cannot allocate huge number and offset arrays
        // before any data is read.
        int count = Math.Clamp(GetInt(s, "N", 0), 0, MaxObjectsPerStream);
        int first = GetInt(s, "First", 0);
        var data = DecodeStream(s);

        var nums = ReadObjectTable(data, first, count, out var offsets);
        var os = new ObjectStream(nums, offsets, data, first);
        _objStreams[streamNum] = os;
        return os;
    }

    // The number/offset pairs in front of an object stream's contents; stops at the first damaged pair.
    private static int[] ReadObjectTable(byte[] data, int first, int count, out int[] offsets)
    {
        // The table is lexed only up to First, clamped into the data. A First beyond the data
        // limits the table to the whole buffer.
        var lexer = new PdfLexer(data, 0, Math.Clamp(first, 0, data.Length));
        var nums = new int[count];
        offsets = new int[count];
        int read = 0;
        while (read < count)
        {
            if (lexer.Next() != TokenKind.Integer)
                break;
            nums[read] = (int)lexer.Integer;
            if (lexer.Next() != TokenKind.Integer)
                break;
            offsets[read] = (int)lexer.Integer;
            read++;
        }
        // When the pair table stops early, the arrays shrink to the pairs actually read, so
        // Numbers never reports zeroed entries.
        if (read < count)
        {
            Array.Resize(ref nums, read);
            Array.Resize(ref offsets, read);
        }
        return nums;
    }

    // Keywords the recovery scan and the stream-end index look for.
    private static ReadOnlySpan<byte> ObjKeyword => "obj"u8;
    private static ReadOnlySpan<byte> EndobjKeyword => "endobj"u8;
    private static ReadOnlySpan<byte> EndstreamKeyword => "endstream"u8;
    private static ReadOnlySpan<byte> TrailerKeyword => "trailer"u8;

    void Reconstruct(bool opened = false)
    {
        lock (_lock)
        {
            if (_reconstructed)
                return;
            _reconstructed = true;
            // The committed table is kept so that a rebuild triggered after open can be undone
            // when the scan finds no catalog.
            var committed = _xref;
            _xref = ScanObjectHeaders();
            _cache.Clear();
            _objStreams.Clear();
            var trailer = ScanTrailers();

            // The loop iterates over a snapshot, because AddObjectStreamEntries adds keys to _xref
            // during the loop.
            foreach (var (num, _) in _xref.ToArray())
            {
                PdfObject obj;
                // Loading each object fills the cache and finds object streams and xref streams.
                // Objects that fail to parse are skipped.
                try { obj = LoadObject(num); }
                catch (Exception ex) when (IsDamagedObjectError(ex)) { continue; }
                if (obj is PdfStream s)
                {
                    // An xref stream carrying a Root serves as the trailer when no trailer
                    // dictionary was found; object streams get their members registered.
                    string type = GetName(s, "Type");
                    if (type == "XRef" && s["Root"] != null)
                        trailer ??= s;
                    else if (type == "ObjStm")
                        AddObjectStreamEntries(num);
                }
            }

            if (trailer == null || Resolve(trailer["Root"]) is not PdfDict)
                trailer = TrailerFromCatalog(trailer);
            if (trailer == null && opened)
            {
                // The scan found no catalog either; keep the committed table rather than
                // failing a document that is already open.
                _xref = committed;
                _cache.Clear();
                _objStreams.Clear();
                return;
            }
            if (trailer == null)
                throw new PdfFormatException("No document catalog found; the file is not a readable PDF.");
            Trailer = trailer;
        }
    }

    Dictionary<int, XrefEntry> ScanObjectHeaders()
    {
        var entries = new Dictionary<int, XrefEntry>();
        Span<byte> data = Data;
        foreach (int keyword in KeywordPositions(data, ObjKeyword))
        {
            // The byte after "obj" must be a delimiter or whitespace, so "object" or "objstm" text
            // is not taken for a header. "obj" at the very end of the data is skipped.
            if (keyword + ObjKeyword.Length >= data.Length ||
                PdfLexer.IsRegular(data[keyword + ObjKeyword.Length]))
                continue;
            if (TryReadObjectHeader(data, keyword, out var header))
                entries[header.Number] = XrefEntry.AtOffset(header.Start, header.Generation);
        }
        return entries;
    }

    // Walks Data backwards from a keyword to read the header in front of it.
    private ref partial struct BackwardScanner
    {
        private readonly ReadOnlySpan<byte> data;
        public BackwardScanner(ReadOnlySpan<byte> data, int position)
        {
            this.data = data;
            Position = position;
        }

        public int Position { get; private set; }
        public readonly bool AtStart => Position < 0;
        public readonly byte Current => data[Position];

        /// <summary>Moves back over every byte the predicate matches and returns how many there were.</summary>
        public int SkipWhile<T>() where T : IBytePredicate
        {
            int start = Position;
            while (!AtStart && T.Matches(Current)) Position--;
            return start - Position;
        }
    }

    /// <summary>
    ///     An object's place and number, found by reading its header text.
    /// </summary>
    private readonly record struct ObjectHeader(int Start, int Number, int Generation);

    private readonly struct Whitespace : IBytePredicate
    {
        public static bool Matches(byte value) => PdfLexer.IsWhite(value);
    }

    private readonly struct Digit : IBytePredicate
    {
        public static bool Matches(byte value) => value >= '0' && value <= '9';
    }

    // Header shape: NUMBER whitespace GENERATION [whitespace] keyword, with a delimiter or the
    // start of data in front — anything else declines.
    private static bool TryReadObjectHeader(ReadOnlySpan<byte> data, int keyword,
        out ObjectHeader header)
    {
        header = default;
        var scan = new BackwardScanner(data, keyword - 1);
        scan.SkipWhile<Whitespace>();
        int generationDigits = scan.SkipWhile<Digit>();
        // A longer generation is no real header and could overflow the parse below.
        if (generationDigits == 0 || generationDigits > MaxGenerationDigits)
            return false;
        var generationStart = scan.Position + 1;
        scan.SkipWhile<Whitespace>();
        int digits = scan.SkipWhile<Digit>();
        // An object number longer than this cannot be a real one.
        if (digits == 0 || digits > MaxObjectNumberDigits)
            return false;
        var numberStart = scan.Position + 1;
        // A regular character before the number, as in "x12 0 obj", means the digits are the tail
        // of some other token.
        if (!scan.AtStart && PdfLexer.IsRegular(scan.Current))
            return false;
        // Ten digits can still exceed int.MaxValue, so the number uses TryParse. Six generation
        // digits always fit in an int.
        if (!int.TryParse(data.Slice(numberStart, digits), NumberStyles.None, null, out int number))
            return false;
        int generation = int.Parse(data.Slice(generationStart, generationDigits), NumberStyles.None, null);
        header = new ObjectHeader(numberStart, number, generation);
        return true;
    }

    PdfDict ScanTrailers()
    {
        PdfDict found = null;
        foreach (int pos in KeywordPositions(Data, TrailerKeyword))
        {
            int dictStart = pos + TrailerKeyword.Length;
            if (dictStart >= Data.Length)
                continue;
            try
            {
                if (new PdfLexer(Data, dictStart).ReadObject(0) is PdfDict d && d["Root"] != null)
                    found = Merge(found, d);
            }
            catch (PdfFormatException) { }
        }
        return found;
    }

    void AddObjectStreamEntries(int streamNum)
    {
        try
        {
            var os = GetObjectStream(streamNum);
            var numbers = os.Numbers;
            for (int i = 0; i < numbers.Length; i++)
            {
                // Object headers found in the file take precedence over entries listed inside
                // object streams.
                if (!_xref.ContainsKey(numbers[i]))
                    _xref[numbers[i]] = XrefEntry.InStream(streamNum, i);
            }
        }
        catch (Exception ex) when (ex is PdfFormatException or IndexOutOfRangeException
            or ArgumentException or NotSupportedException or InvalidDataException) { }
    }

    // When no trailer names a usable catalog, one is built around the first Catalog object found.
    PdfDict TrailerFromCatalog(PdfDict trailer)
    {
        foreach (int num in _xref.Keys.ToArray())
        {
            if (GetObject(num) is PdfDict d && d is not PdfStream && GetName(d, "Type") == "Catalog")
            {
                // The Root is built with generation 0 because GetObject looks objects up by number
                // only.
                var synthesized = new PdfDict();
                if (trailer != null)
                    foreach (var kv in trailer.Entries)
                        synthesized.Entries[kv.Key] = kv.Value;
                synthesized.Entries["Root"] = new PdfRef(num, 0);
                return synthesized;
            }
        }
        return trailer;
    }

    static PdfDict Merge(PdfDict older, PdfDict newer)
    {
        if (older == null)
            return newer;
        var merged = new PdfDict();
        foreach (var kv in older.Entries)
            merged.Entries[kv.Key] = kv.Value;
        foreach (var kv in newer.Entries)
            merged.Entries[kv.Key] = kv.Value;
        return merged;
    }

    private static int[] KeywordPositions(ReadOnlySpan<byte> data, ReadOnlySpan<byte> keyword)
    {
        var positions = new List<int>();
        int start = 0;
        while (true)
        {
            int pos = data[start..].IndexOf(keyword);
            if (pos < 0)
                break;
            positions.Add(start + pos);
            // The search resumes after the match, so overlapping occurrences are not reported. The
            // result is sorted ascending, which the binary search in KeywordIndex depends on.
            start += pos + keyword.Length;
        }
        return positions.ToArray();
    }

    int FindEndstream(int from)
    {
        KeywordIndex index;
        lock (_lock)
            index = _keywords ??= new KeywordIndex(Data);
        return index.StreamEnd(from, Data.Length);
    }

    // A stream without a usable Length ends at the first endstream, endobj or object header after it.
    private sealed class KeywordIndex
    {
        private readonly int[] endstreams;
        private readonly int[] endobjs;
        private readonly int[] headers;

        public KeywordIndex(byte[] data)
        {
            endstreams = KeywordPositions(data, EndstreamKeyword);
            endobjs = KeywordPositions(data, EndobjKeyword);
            headers = ObjectHeaderStarts(data);
        }

        public int StreamEnd(int from, int dataLength)
        {
            int end = NextAtOrAfter(endstreams, from);
            int endobj = NextAtOrAfter(endobjs, from);
            int header = NextAtOrAfter(headers, from);
            // The earliest of the three boundaries wins. When none follows, the stream runs to the
            // end of the data.
            if (end < 0 || (endobj >= 0 && endobj < end))
                end = endobj;
            if (end < 0 || (header >= 0 && header < end))
                end = header;
            return end >= 0 ? end : dataLength;
        }

        private static int NextAtOrAfter(int[] sorted, int from)
        {
            int index = Array.BinarySearch(sorted, from);
            if (index < 0)
                index = ~index;
            return index < sorted.Length ? sorted[index] : -1;
        }

        private static int[] ObjectHeaderStarts(ReadOnlySpan<byte> data)
        {
            var starts = new List<int>();
            foreach (int keyword in KeywordPositions(data, ObjKeyword))
            {
                var scan = new BackwardScanner(data, keyword - 1);
                // Only the shape "digits whitespace digits whitespace obj" is recorded. Unlike
                // TryReadObjectHeader, it does not check digit counts or the byte before the
                // number.
                if (scan.SkipWhile<Whitespace>() != 0 && scan.SkipWhile<Digit>() != 0 &&
                    scan.SkipWhile<Whitespace>() != 0 && scan.SkipWhile<Digit>() != 0)
                    starts.Add(scan.Position + 1);
            }
            return starts.ToArray();
        }
    }

    private static ReadOnlySpan<byte> EndstreamStart => "endst"u8;

    PdfStream ReadStreamBody(int afterKeyword, PdfDict dict, int num, int gen, bool decrypt)
    {
        var scanner = new ByteScanner(Data, afterKeyword);
        // The single EOL after "stream" may be CR LF, LF or a lone CR, and it is not part of the
        // data.
        scanner.TryConsume(CarriageReturn);
        scanner.TryConsume(LineFeed);
        int dataStart = scanner.Position;

        PdfObject lenObj = dict["Length"];
        if (lenObj is PdfRef lr)
            lenObj = lr.Num == num ? null : GetObject(lr.Num); // self-referencing lengths are useless
        int declaredLen = GetIntValue(lenObj);

        // The Length is checked against the remaining bytes first, so that dataStart + declaredLen
        // cannot run past the data.
        bool lengthUsable = declaredLen >= 0 && declaredLen <= Data.Length - dataStart
            && EndstreamFollows(dataStart + declaredLen);
        int end;
        if (lengthUsable)
        {
            end = dataStart + declaredLen;
        }
        else
        {
            end = FindEndstream(dataStart);
            // The EOL in front of endstream is trimmed, LF first and then CR, so that a CR LF pair
            // is fully removed.
            if (end > dataStart && Data[end - 1] == LineFeed) end--;
            if (end > dataStart && Data[end - 1] == CarriageReturn) end--;
        }

        byte[] raw = Data.AsSpan(dataStart, Math.Max(0, end - dataStart)).ToArray();

        bool cryptable = decrypt && _decryptor != null && num != _encryptObjNum;
        if (cryptable && StreamIsEncrypted(dict))
            raw = _decryptor.DecryptStream(raw, num, gen);
        var stream = new PdfStream(dict.Entries, raw) { ObjectNumber = num };
        if (cryptable)
            DecryptStrings(stream, num, gen);
        return stream;
    }

    // A declared Length is only trusted if the endstream keyword follows it.
    bool EndstreamFollows(int position)
    {
        var scanner = new ByteScanner(Data, position);
        scanner.SkipWhile<Whitespace>();
        if (scanner.AtEnd)
            return false;
        var rest = scanner.Rest;
        // The full keyword length is required, but only "endst" is compared, so a truncated or
        // garbled tail after "endst" is still accepted.
        return rest.Length >= EndstreamKeyword.Length && rest.StartsWith(EndstreamStart);
    }

    bool StreamIsEncrypted(PdfDict dict)
    {
        string type = GetName(dict, "Type");
        // XRef streams are never encrypted (they hold the encryption dictionary); metadata honours EncryptMetadata.
        if (type == "XRef" || (type == "Metadata" && !_decryptor.EncryptMetadata))
            return false;
        var filter = dict["Filter"];
        var parms = dict["DecodeParms"];
        if (filter is PdfArray fa && fa.Count > 0)
        {
            filter = fa[0];
            parms = parms is PdfArray pa && pa.Count > 0 ? pa[0] : null;
        }
        // A stream without a Crypt filter first uses the document's default stream encryption.
        if (filter is not PdfName { Value: "Crypt" })
            return true;
        // With Crypt first, the stream is decrypted only when the filter names a crypt filter
        // other than Identity. A Crypt filter without a Name counts as Identity.
        if (parms is PdfDict pd && pd["Name"] is PdfName nm)
            return nm.Value != "Identity";
        return false;
    }

    PdfObject DecryptStrings(PdfObject o, int num, int gen)
    {
        switch (o)
        {
            case PdfString s:
                s.Bytes = _decryptor.DecryptString(s.Bytes, num, gen);
                return s;
            case PdfArray a:
                foreach (var item in a.Items)
                    DecryptStrings(item, num, gen);
                return a;
            case PdfDict d:
                foreach (var v in d.Entries.Values)
                    DecryptStrings(v, num, gen);
                return d;
            default:
                return o;
        }
    }

    // The remaining decode budget, so filter decoders can pre-size their output buffers
    // without asking for more than the budget allows.
    internal static long DecodeLimit => t_budgeted ? Math.Max(0, t_decodeBudget) : long.MaxValue;

    public readonly struct RenderScope : IDisposable
    {
        public void Dispose()
        {
            // The budget and token live in thread-static fields. Disposing on another thread than
            // BeginRender leaves the starting thread's scope open.
            t_budgeted = false;
            t_cancel = default;
        }
    }

    public static RenderScope BeginRender(CancellationToken cancel, long budget = MaxDecodedPerPage)
    {
        t_budgeted = true;
        t_decodeBudget = budget;
        t_cancel = cancel;
        // Scopes do not nest: a second BeginRender replaces the budget and token, and the first
        // Dispose ends both.
        return default;
    }

    // Charges decoded bytes against the render scope's budget and honours its cancellation.
    internal static void ChargeDecoded(long bytes)
    {
        // Cancellation is honoured even outside a budgeted scope, because t_cancel is checked
        // before the budget flag.
        t_cancel.ThrowIfCancellationRequested();
        if (!t_budgeted)
            return;
        // The budget is charged after each filter's output, so one decode can exceed it by up to
        // that output's size before the check throws.
        if ((t_decodeBudget -= bytes) < 0)
            throw BudgetExceeded();
    }

    // Whether a budgeted render is in progress, and its cancel token.
    internal static bool InRenderScope => t_budgeted;
    internal static CancellationToken CurrentCancellation => t_cancel;

    // A cancelled render must stop where it is, not after the decode currently in flight.
    internal static void CheckCancel() => t_cancel.ThrowIfCancellationRequested();

    static InvalidDataException BudgetExceeded() =>
        new("The page decodes to more data than allowed.");

    /// <summary>
    ///     The stream's data with all its filters decoded; an image filter is refused.
    /// </summary>
    public byte[] DecodeStream(PdfStream s)
    {
        return DecodeStream(s, false, out _, out _);
    }

    /// <summary>
    ///     Decodes the stream; with stopAtImageFilter, decoding halts at the first image
    ///     filter and returns the still-encoded data with that filter and its parameters in
    ///     the out parameters. Without it, an image filter throws NotSupportedException.
    /// </summary>
    public byte[] DecodeStream(PdfStream s, bool stopAtImageFilter, out string imageFilter, out PdfDict imageParms)
    {
        imageFilter = null;
        imageParms = null;
        // F and DP are the abbreviated keys, as used in inline images.
        PdfObject filterObj = Resolve(s["Filter"] ?? s["F"]);
        PdfObject parmsObj = Resolve(s["DecodeParms"] ?? s["DP"]);
        byte[] data = s.RawData;
        if (filterObj == null || filterObj.IsNull)
            return data;
        foreach (var (name, parms) in FilterChain(filterObj, parmsObj))
        {
            if (Filters.IsImageFilter(name))
            {
                if (!stopAtImageFilter) throw new NotSupportedException("Image filter " + name + " in a non-image stream.");
                imageFilter = name;
                imageParms = parms;
                return data;
            }
            t_cancel.ThrowIfCancellationRequested();
            // Stop consuming input the budget already refused.
            if (t_budgeted && t_decodeBudget <= 0)
                throw BudgetExceeded();
            data = Filters.Decode(name, data, parms, this);
            ChargeDecoded(data.Length);
        }
        return data;
    }

    // Pairs each filter with its decode parameters.
    List<(string Name, PdfDict Parms)> FilterChain(PdfObject filterObject, PdfObject parmsObject)
    {
        var chain = new List<(string, PdfDict)>();
        switch (filterObject)
        {
            case PdfName n:
                // A single filter name paired with a DecodeParms array takes the array's first
                // dictionary.
                chain.Add((Filters.Canonical(n.Value), (parmsObject as PdfDict) ?? (parmsObject is PdfArray parmsArray && parmsArray.Count > 0 ? Resolve(parmsArray[0]) as PdfDict : null)));
                break;
            case PdfArray a:
                for (int i = 0; i < a.Count; i++)
                {
                    // Entries that do not resolve to a name are skipped, but i still advances, so
                    // later filters keep their own parameter positions.
                    if (Resolve(a[i]) is PdfName n)
                    {
                        // Null entries pad DecodeParms positions in the pad form filter arrays can use.
                        var parms = parmsObject is PdfArray pa
                            ? (i < pa.Count ? Resolve(pa[i]) as PdfDict : null)
                            : (i == 0 ? parmsObject as PdfDict : null);
                        chain.Add((Filters.Canonical(n.Value), parms));
                    }
                }
                break;
        }
        return chain;
    }

    // The header marker may sit anywhere in the first HeaderSearchLength bytes; offsets in
    // damaged files are sometimes relative to it.
    private static ReadOnlySpan<byte> HeaderMarker => "%PDF-"u8;
    private static ReadOnlySpan<byte> StartxrefKeyword => "startxref"u8;

    private static int FindHeader(byte[] data)
    {
        // The search window stops one byte short of the data's end and is at most
        // HeaderSearchLength plus the marker's length minus one. A missing marker gives offset 0.
        var boundary = Math.Clamp(data.Length - 1, 0, HeaderSearchLength + HeaderMarker.Length - 1);
        return Math.Max(0, data.AsSpan(0, boundary).IndexOf(HeaderMarker));
    }

    /// <summary>"1.4" from the header; null when unreadable.</summary>
    public string HeaderVersion
    {
        get
        {
            var header = Data.AsSpan(_headerOffset);
            if (!header.StartsWith(HeaderMarker))
                return null;
            header = header[HeaderMarker.Length..];
            return header.Length >= 3 && char.IsAsciiDigit((char)header[0]) && header[1] == '.' &&
                   char.IsAsciiDigit((char)header[2])
                ? Encoding.ASCII.GetString(header[..3])
                : null;
        }
    }

    /// <summary>True when the first object declares a /Linearized whose /L names this file's length.</summary>
    public bool IsLinearized
    {
        get
        {
            try
            {
                // The linearization dictionary must start at the header, and it is read only
                // within HeaderSearchLength bytes of it.
                var lx = new PdfLexer(Data, _headerOffset, Math.Min(Data.Length, _headerOffset + HeaderSearchLength));
                if (lx.Next() != TokenKind.Integer || lx.Next() != TokenKind.Integer ||
                    lx.Next() != TokenKind.Keyword || !lx.KeywordIs("obj"))
                    return false;
                return lx.ReadObject(0) is PdfDict d && d["Linearized"] is PdfNumber &&
                                   d["L"] is PdfNumber l && l.Value == Data.Length;
            }
            catch (Exception ex) when (IsDamagedObjectError(ex))
            {
                return false;
            }
        }
    }

    // The offset named by the last startxref in the file's tail; -1 when there is none.
    private long FindStartXref()
    {
        // Only the last StartxrefSearchLength bytes are searched, and LastIndexOf picks the final
        // startxref when several updates each appended one.
        int tailStart = Math.Max(0, Data.Length - StartxrefSearchLength);
        int rel = Data.AsSpan(tailStart).LastIndexOf(StartxrefKeyword);
        if (rel < 0)
            return -1;
        var lx = new PdfLexer(Data, tailStart + rel + StartxrefKeyword.Length);
        return lx.Next() == TokenKind.Integer ? lx.Integer : -1;
    }

    bool ReadXrefChain(long offset)
    {
        var seen = new HashSet<long>();
        PdfDict trailer = null;
        // The seen set ends Prev chains that loop back to an offset already read.
        while (offset >= 0 && seen.Add(offset))
        {
            // Damaged but still plausible files place an xref section at the recorded offset,
            // the raw offset, or the other side of the header — try both header alignments.
            var sectionTrailer = ReadXrefSection(offset) ?? ReadXrefSection(offset + _headerOffset);
            if (sectionTrailer == null)
                return false;
            // The first section read is the newest revision, so its trailer becomes the document
            // trailer.
            trailer ??= sectionTrailer;
            // A hybrid-reference file points at a companion stream that carries objects otherwise
            // absent from the table.
            if (sectionTrailer["XRefStm"] is PdfNumber xs && seen.Add((long)xs.Value))
                ReadXrefSection((long)xs.Value);
            if (sectionTrailer["Prev"] is not PdfNumber prev)
                break;
            offset = (long)prev.Value;
        }
        if (trailer == null)
            return false;
        Trailer = trailer;
        return true;
    }

    PdfDict ReadXrefSection(long offset)
    {
        if (offset < 0 || offset >= Data.Length)
            return null;
        var lx = new PdfLexer(Data, (int)offset);
        var kind = lx.Next();
        if (kind == TokenKind.Keyword && lx.KeywordIs("xref"))
            return ReadXrefTable(lx);
        if (kind == TokenKind.Integer)
        {
            lx.Pos = (int)offset;
            var obj = ParseIndirectAt(lx, out int num, out _, decrypt: false);
            if (obj is not PdfStream s || GetName(s, "Type") != "XRef")
                return null;
            // The xref stream is cached undecrypted, since xref streams are never encrypted. This
            // saves reparsing it when it is looked up as an object.
            if (!_cache.ContainsKey(num))
                _cache[num] = s;
            ReadXrefStream(s);
            return s;
        }
        return null;
    }

    PdfDict ReadXrefTable(PdfLexer lx)
    {
        while (true)
        {
            int save = lx.Pos;
            var kind = lx.Next();
            if (kind == TokenKind.Keyword && lx.KeywordIs("trailer"))
                return lx.ReadObject(0) as PdfDict;
            if (kind != TokenKind.Integer)
            {
                lx.Pos = save;
                break;
            }
            long firstNumber = lx.Integer;
            if (lx.Next() != TokenKind.Integer)
                return null;
            long count = lx.Integer;
            if (!ReadXrefSubsection(lx, firstNumber, count))
                return null;
        }
        return lx.ReadObject(0) as PdfDict;
    }

    bool ReadXrefSubsection(PdfLexer lx, long firstNumber, long count)
    {
        for (long i = 0; i < count; i++)
        {
            if (lx.Next() != TokenKind.Integer)
                return false;
            long off = lx.Integer;
            if (lx.Next() != TokenKind.Integer)
                return false;
            long gen = lx.Integer;
            if (lx.Next() != TokenKind.Keyword)
                return false;
            bool inUse = lx.KeywordIs("n");
            int num = (int)(firstNumber + i);
            // Sections are read newest first along the Prev chain, so the first entry seen for a
            // number is the current one.
            if (!_xref.ContainsKey(num)) // entries from the latest revision win
                _xref[num] = inUse && off > 0 ? XrefEntry.AtOffset(off, (int)gen) : XrefEntry.Free;
        }
        return true;
    }

    private readonly record struct XrefRowLayout(int TypeWidth, int SecondWidth, int ThirdWidth)
    {
        public int RowLength => TypeWidth + SecondWidth + ThirdWidth;

        // A width outside [0, 8] would overflow the accumulator in ReadBigEndian.
        public bool IsValid =>
            TypeWidth >= 0 && SecondWidth >= 0 && ThirdWidth >= 0 &&
            TypeWidth <= MaxXrefFieldWidth && SecondWidth <= MaxXrefFieldWidth &&
            ThirdWidth <= MaxXrefFieldWidth;
    }

    void ReadXrefStream(PdfStream stream)
    {
        if (Resolve(stream["W"]) is not PdfArray widths || widths.Count < 3)
            return;
        var layout = new XrefRowLayout(GetIntValue(widths[0]), GetIntValue(widths[1]), GetIntValue(widths[2]));
        if (!layout.IsValid)
            return;

        int size = GetInt(stream, "Size", 0);
        var subsections = new List<(int first, int count)>();
        if (Resolve(stream["Index"]) is PdfArray index)
        {
            for (int i = 0; i + 1 < index.Count; i += 2)
                subsections.Add((GetIntValue(index[i]), GetIntValue(index[i + 1])));
        }
        else
        {
            // Without Index, a single subsection covers objects 0 through Size − 1.
            subsections.Add((0, size));
        }

        byte[] data = DecodeStream(stream);
        int rowLen = layout.RowLength;
        if (rowLen == 0)
            return;
        int pos = 0;
        foreach (var (first, count) in subsections)
        {
            // Rows stop at the end of the decoded data, even when the subsection declares more.
            for (int row = 0; row < count && pos + rowLen <= data.Length; row++, pos += rowLen)
            {
                int num = first + row;
                var entryValue = ReadXrefRow(data.AsSpan(pos, rowLen), layout);
                if (!_xref.ContainsKey(num))
                    _xref[num] = entryValue;
            }
        }
    }

    private static XrefEntry ReadXrefRow(ReadOnlySpan<byte> entry, XrefRowLayout layout)
    {
        // A type width of 0 means every row is type 1. For example, W [0 3 1] has 4-byte rows
        // holding a 3-byte offset and a 1-byte generation.
        long type = layout.TypeWidth == 0 ? 1 : ReadBigEndian(entry[..layout.TypeWidth]);
        long f2 = ReadBigEndian(entry.Slice(layout.TypeWidth, layout.SecondWidth));
        long f3 = ReadBigEndian(entry.Slice(layout.TypeWidth + layout.SecondWidth, layout.ThirdWidth));
        return type switch
        {
            XrefTypeInFile => XrefEntry.AtOffset(f2, (int)f3),
            XrefTypeInObjectStream => XrefEntry.InStream(f2, (int)f3),
            _ => XrefEntry.Free,
        };
    }

    private static long ReadBigEndian(ReadOnlySpan<byte> field)
    {
        long value = 0;
        // For example, bytes 01 02 read as 0x0102, which is 258.
        foreach (var b in field)
            value = (value << 8) | b;
        return value;
    }
}
