using PdfPecker.Rendering.Parsing;
using System.Security.Cryptography;

namespace PdfPecker.Signing;

// Locates signature fields the way validators (pyhanko, Acrobat) do: walk the AcroForm field
// tree in document order, find /FT /Sig values, read /V's ByteRange and Contents. Structural
// checks only here.
internal static class SignatureScanner
{
    private const int MaxSignatures = 1000;     // /Kids trees can fan out; cap work and output.
    private const int MaxFields = 100000;       // Total fields visited (a cyclic tree can't loop).
    private const int MaxFieldNameChars = 8388608; // 8 M chars of field-name text; beyond that it's abuse.
    // No real signature fills anywhere near this (16 MB of hex ≈ an 8 MB raw DER token).
    // Unbounded, a crafted file makes the content hash allocate gigabytes of hex text.
    private const long MaxContentsHexLength = 16L * 1024 * 1024;

    public static List<FoundSignature> Find(PdfFile file)
    {
        var sigs = new List<FoundSignature>();
        var fields = file.GetArray(file.GetDict(file.Catalog, "AcroForm"), "Fields");
        if (fields == null)
            return sigs;

        var visited = new HashSet<PdfDict>(ReferenceEqualityComparer.Instance);
        var sigDicts = new HashSet<PdfDict>(ReferenceEqualityComparer.Instance);
        long nameChars = 0;
        var stack = new Stack<(PdfObject obj, string prefix, string? inheritedType, int depth)>();
        // Pushing in reverse makes the first field pop first, giving document order.
        for (int i = fields.Count - 1; i >= 0; i--)
            stack.Push((fields[i], "", null, 0));

        while (stack.Count > 0 && visited.Count < MaxFields && sigs.Count < MaxSignatures)
        {
            var (obj, prefix, inherited, depth) = stack.Pop();
            // A field reached a second time through shared /Kids is skipped, so a cyclic tree
            // ends; depth past 32 is dropped rather than followed.
            if (depth > 32 || file.Resolve(obj) is not PdfDict field || !visited.Add(field))
                continue;

            string name = prefix;
            if (file.Resolve(field["T"]) is PdfString t)
            {
                // The count includes the prefix and separator, so deep chains of long names are
                // charged for every copy they build, not just the new segment.
                nameChars += prefix.Length + 1 + t.Text.Length;
                if (nameChars > MaxFieldNameChars)
                    break;
                name = prefix.Length == 0 ? t.Text : prefix + "." + t.Text;
            }
            // /FT is inheritable: a terminal widget without its own /FT takes the type from the
            // nearest ancestor that set one.
            string? type = file.GetName(field, "FT") ?? inherited;

            if (type == "Sig" && file.Resolve(field["V"]) is PdfDict sig &&
                file.GetArray(sig, "ByteRange") != null)
            {
                // Two Sig *fields* may legally share one /V (PDF 2.0 signature groups).
                // Walk it once; the byte-range CMS check catches duplicate *signatures*.
                if (!sigDicts.Add(sig))
                    continue;
                sigs.Add(Locate(file, sig, name));
                continue;
            }
            // Signature fields stop descent; their /Kids are only widgets and are never walked.
            if (file.GetArray(field, "Kids") is { } kids)
                for (int i = kids.Count - 1; i >= 0; i--)
                    stack.Push((kids[i], name, type, depth + 1));
        }

        // Document byte order: pushing kids in reverse preserves order per level, but siblings
        // and nesting can still interleave slightly; final sort by byte offset is authoritative.
        sigs.Sort((a, b) => End(a).CompareTo(End(b)));
        return sigs;
    }

    /// <summary>
    /// A signature without a four-entry ByteRange sorts last.
    /// </summary>
    private static long End(FoundSignature s) =>
        s.ByteRange.Length == 4 ? s.ByteRange[2] + s.ByteRange[3] : long.MaxValue;

    private static FoundSignature Locate(PdfFile file, PdfDict sig, string name)
    {
        var fs = new FoundSignature { FieldName = name, Dict = sig, SubFilter = file.GetName(sig, "SubFilter") };
        var brArr = file.GetArray(sig, "ByteRange");
        if (brArr == null || brArr.Count != 4)
            return fs;
        var br = new long[4];
        for (int i = 0; i < 4; i++)
        {
            // The long.MaxValue / 4 limit keeps br[0] + br[1] and br[2] + br[3] from overflowing,
            // since each addend is non-negative and bounded.
            if (file.Resolve(brArr[i]) is not PdfNumber n || !n.IsInteger || n.Value < 0 || n.Value > long.MaxValue / 4)
                return fs;
            br[i] = (long)n.Value;
        }
        fs.ByteRange = br;

        var data = file.Data;
        long hexStart = br[0] + br[1];
        long hexEnd = br[2];
        // ByteRange must start at 0 with the hex token filling exactly the gap, e.g. [0, 100,
        // 1150, 50]: the token runs from byte 100 to 1149 and '<' is at 100, '>' at 1149.
        if (br[0] != 0 || br[1] < 1 || hexEnd <= hexStart + 1 || br[2] + br[3] > data.Length ||
            hexEnd - hexStart > MaxContentsHexLength || data[hexStart] != '<' || data[hexEnd - 1] != '>')
            return fs;

        var token = ReadHex(data, hexStart + 1, hexEnd - 1);
        if (token == null)
            return fs;
        fs.Contents = token;
        // The parser decodes Contents as a string; if it is missing or disagrees with the hex in
        // the file (e.g. the gap held a balanced extra brace), the byte range isn't trusted.
        // Skipped on an encrypted file, where the parsed string is the decrypted value.
        if (file.Decryptor == null && (file.Resolve(sig["Contents"]) is not PdfString c ||
            !c.Bytes.AsSpan().SequenceEqual(token)))
            return fs;

        fs.ByteRangeValid = true;
        return fs;
    }

    // Strict hex: only whitespace may deviate from [0-9A-Fa-f]; an odd count means the last
    // digit pairs with an implicit trailing 0 (PDF 7.3.4.3).
    //
    // Whitespace is the PDF 7.2.3 set: NUL, HT, LF, FF, CR, SP. Not every `char.IsWhiteSpace`
    // character counts.
    private static byte[]? ReadHex(byte[] data, long start, long end)
    {
        // Sized for the worst case with no whitespace; five digits need three bytes, the last
        // padded with a low 0 nibble.
        var output = new byte[(end - start + 1) / 2];
        int o = 0, pending = -1;
        for (long p = start; p < end; p++)
        {
            byte b = data[p];
            int v = b is >= (byte)'0' and <= (byte)'9' ? b - '0'
                : b is >= (byte)'A' and <= (byte)'F' ? b - 'A' + 10
                : b is >= (byte)'a' and <= (byte)'f' ? b - 'a' + 10 : -1;
            if (v < 0)
            {
                if (b is not (0 or 9 or 10 or 12 or 13 or 32))
                    return null;
                continue;
            }
            if (pending < 0) pending = v;
            else { output[o++] = (byte)(pending << 4 | v); pending = -1; }
        }
        // A leftover digit becomes the high nibble, e.g. "ABC" yields AB C0.
        if (pending >= 0) output[o++] = (byte)(pending << 4);
        // Whitespace shrinks the result below the worst-case size, so trim to the bytes actually
        // written.
        Array.Resize(ref output, o);
        return output;
    }

    public static byte[] HashRanges(byte[] data, long[] r, HashAlgorithmName hash)
    {
        using var inc = IncrementalHash.CreateHash(hash);
        // The casts assume offsets fit in an int; the ranges come from Locate, which checked them
        // against data.Length.
        inc.AppendData(data, (int)r[0], (int)r[1]);
        inc.AppendData(data, (int)r[2], (int)r[3]);
        return inc.GetHashAndReset();
    }

    // Revisions appended after a signature are commonly other signatures or LTV/DSS data, but an
    // incremental update after the signed one can rewrite anything. Counting %%EOF gives the caller
    // a precise, measurable observation instead of a generic "later revision" claim.
    public static int UpdatesAfter(byte[] data, long offset)
    {
        int count = 0;
        ReadOnlySpan<byte> eof = "%%EOF"u8;
        // An offset past the end leaves an empty span and a count of 0.
        var rest = data.AsSpan((int)Math.Min(offset, data.Length));
        int hit;
        while ((hit = rest.IndexOf(eof)) >= 0)
        {
            count++;
            // The search resumes after each marker, so overlapping or repeated markers are each
            // counted once.
            rest = rest[(hit + eof.Length)..];
        }
        return count;
    }
}
