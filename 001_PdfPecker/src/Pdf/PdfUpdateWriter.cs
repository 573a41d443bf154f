/*
 * Appends objects after an existing PDF's bytes and closes them with a cross-reference section and
 * trailer that chain back to the earlier one through Prev. The constructor copies the old bytes.
 * Begin, WriteObject and WriteStream then add objects, each recording its byte offset under its
 * object number. Finish is called last and emits either a classic table or an xref stream,
 * matching whichever form sits at the file's previous startxref offset.
 */
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>Writes changed objects and their cross-reference as an incremental update.</summary>
internal sealed class PdfUpdateWriter
{
    private readonly PdfFile _file;
    private readonly bool _reproducible;
    private readonly SortedDictionary<int, (long Offset, int Gen)> _offsets = new();

    public PdfUpdateWriter(PdfFile file, byte[] pdf, int extra, DateTimeOffset? creationDate = null)
    {
        _file = file;
        // True when an explicit date or a valid SOURCE_DATE_EPOCH exists; Finish then derives a
        // missing file ID from the output bytes instead of random bytes.
        _reproducible = ReproducibleDate.Resolve(creationDate).HasValue;
        Objects = new PdfObjectWriter(PdfObjectSyntax.Update, file.Decryptor);
        Output = new ByteBuffer(pdf.Length + extra);
        Output.Bytes(pdf);
        // Makes the first appended object start on its own line; an empty input also gets a
        // leading newline.
        if (pdf.Length == 0 || pdf[pdf.Length - 1] != '\n')
            Output.Nl();
    }

    public ByteBuffer Output { get; }
    public PdfObjectWriter Objects { get; }

    public ByteBuffer Begin(int num, int gen)
    {
        // The offset is taken before the header is written. Writing the same number twice
        // overwrites the entry, so only the later copy is referenced. The sorted map keeps numbers
        // ascending for Collect.
        _offsets[num] = (Output.Length, gen);
        Objects.ObjectNumber = num;
        Objects.Generation = gen;
        return Output.Int(num).Sp().Int(gen).Ascii(" obj\n");
    }

    public void WriteObject(int num, int gen, PdfObject obj)
    {
        Begin(num, gen);
        Objects.WriteObject(Output, obj, 0);
        Output.Ascii("\nendobj\n");
    }

    public void WriteStream(int num, int gen, Dictionary<string, PdfObject> entries, byte[] data)
    {
        // Encrypting before setting Length makes Length count the encrypted bytes actually
        // written.
        if (Objects.Encryption != null)
            data = Objects.Encryption.EncryptStream(data, num, gen);
        entries["Length"] = PdfNumber.Int(data.Length);
        Begin(num, gen);
        Objects.WriteObject(Output, new PdfDict(entries), 0);
        Output.Ascii("\nstream\n").Bytes(data).Ascii("\nendstream\nendobj\n");
    }

    public void Finish(PdfRef rootRef, int next)
    {
        PdfDict old = _file.Trailer;
        long prev = _file.LastXrefOffset;
        // With no known previous cross-reference (prev below zero), a classic table is written.
        bool classic = prev < 0 || StartsWithXrefKeyword(_file.Data, prev);
        ByteBuffer b = Output;
        PdfObjectWriter trailerWriter = new(PdfObjectSyntax.Update, null);
        PdfDict trailer = new();
        trailer.Entries["Root"] = rootRef;
        if (old["Info"] is PdfRef info)
            trailer.Entries["Info"] = info;
        PdfObject? encrypt = old["Encrypt"];
        if (encrypt != null && !encrypt.IsNull)
            trailer.Entries["Encrypt"] = encrypt;
        // An existing two-element ID is kept; otherwise both halves get the same new 16 bytes.
        if (_file.Resolve(old["ID"]) is PdfArray id && id.Count == 2)
            trailer.Entries["ID"] = id;
        else
        {
            PdfString random = new(_reproducible
                ? ReproducibleDate.FileId(b.Span)
                : System.Security.Cryptography.RandomNumberGenerator.GetBytes(16), true);
            trailer.Entries["ID"] = new PdfArray(new List<PdfObject> { random, random });
        }

        if (prev >= 0)
            trailer.Entries["Prev"] = PdfNumber.Int(prev);

        List<(int, List<(long, int)>)> runs = new();
        // Groups consecutive object numbers into subsections: offsets for 5, 6, 7 and 12 give runs
        // (5, three entries) and (12, one entry).
        void Collect()
        {
            runs.Clear();
            foreach ((int number, (long offset, int generation)) in _offsets)
            {
                if (runs.Count > 0 && runs[^1].Item1 + runs[^1].Item2.Count == number)
                    runs[^1].Item2.Add((offset, generation));
                else
                    runs.Add((number, new List<(long, int)> { (offset, generation) }));
            }
        }

        long start = b.Length;
        if (classic)
        {
            // Preserve the structure the document was opened with: a version-1.4 file
            // keeps its classic cross-reference table rather than silently becoming 1.5.
            Collect();
            b.Ascii("xref\n");
            foreach ((int first, List<(long Offset, int Gen)> section) in runs)
            {
                b.Int(first).Sp().Int(section.Count).Nl();
                foreach ((long offset, int generation) in section)
                    PdfXref.Padded(PdfXref.Padded(b, offset, 10).Sp(), generation, 5)
                        .Ascii(" n\r\n");
            }

            trailer.Entries["Size"] = PdfNumber.Int(next);
            b.Ascii("trailer\n");
            trailerWriter.WriteObject(b, trailer, 0);
        }
        else
        {
            // The previous cross-reference is a stream: write a stream with it.
            int xrefNumber = next++;
            // The xref stream records its own offset before Collect, so it lists itself among the
            // entries.
            _offsets[xrefNumber] = (start, 0);
            Collect();
            List<byte> data = new();
            List<PdfObject> index = new();
            foreach ((int first, List<(long, int)> section) in runs)
            {
                index.Add(PdfNumber.Int(first));
                index.Add(PdfNumber.Int(section.Count));
                foreach ((long offset, int generation) in section)
                {
                    // Each entry has type 1, then a 5-byte big-endian offset, then a 2-byte
                    // generation, matching W [1 5 2]; offset 1000 becomes 00 00 00 03 E8.
                    data.Add(1);
                    for (int s = 32; s >= 0; s -= 8)
                        data.Add((byte)(offset >> s));
                    data.Add((byte)(generation >> 8));
                    data.Add((byte)generation);
                }
            }

            trailer.Entries["Type"] = PdfName.Get("XRef");
            // next was already incremented past the xref stream's number, so Size covers it.
            trailer.Entries["Size"] = PdfNumber.Int(next);
            trailer.Entries["W"] = new PdfArray(new List<PdfObject>
            {
                PdfNumber.Int(1), PdfNumber.Int(5), PdfNumber.Int(2)
            });
            trailer.Entries["Index"] = new PdfArray(index);
            trailer.Entries["Length"] = PdfNumber.Int(data.Count);
            b.Int(xrefNumber).Ascii(" 0 obj\n");
            trailerWriter.WriteObject(b, trailer, 0);
            b.Ascii("\nstream\n").Bytes(data.ToArray()).Ascii("\nendstream\nendobj");
        }

        // start is where the xref keyword or the xref stream object begins.
        b.Ascii("\nstartxref\n").Int(start).Ascii("\n%%EOF\n");
    }

    /// <summary>
    /// True when <paramref name="offset"/> points at a classic cross-reference table
    /// (the keyword behind any leading whitespace), false for an
    /// xref-stream object definition.
    /// </summary>
    private static bool StartsWithXrefKeyword(byte[] data, long offset)
    {
        long p = offset;
        while (p < data.Length
               && (data[p] == ' ' || data[p] == '\r' || data[p] == '\n' || data[p] == '\t'))
            p++;
        // All four keyword bytes must lie inside the data; an offset at or near the end returns
        // false.
        return p + 4 <= data.Length && data[p] == 'x' && data[p + 1] == 'r'
                                    && data[p + 2] == 'e' && data[p + 3] == 'f';
    }
}
