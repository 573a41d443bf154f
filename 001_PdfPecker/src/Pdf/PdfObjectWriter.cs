/*
 * Serialises parsed PDF values into a ByteBuffer according to a PdfObjectSyntax, encrypting
 * strings and stream data when Encryption is set. Set ObjectNumber and Generation before writing
 * each object, because the encryption uses them. WriteObject dispatches on the value's type and
 * recurses through arrays and dictionaries, counting depth. Dictionary entries and references go
 * through virtual hooks so that a subclass can renumber objects. WriteStream rebuilds the stream
 * dictionary without Length or a Crypt filter, then appends the data with a fresh Length.
 */
using System.Globalization;
using System.Text;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>Object syntax plus the encryption context for writing one indirect object.</summary>
/// <remarks>
/// Direct-object serialisation shared by the PDF writers. Indirect references
/// are file-specific, so writers that renumber objects override how they are written.
/// </remarks>
internal class PdfObjectWriter
{
    protected readonly PdfObjectSyntax Syntax;

    /// <summary>The destination's protection. The Encrypt dictionary and document identifier it relies on live elsewhere.</summary>
    public IPdfObjectEncryption? Encryption { get; set; }
    /// <summary>Number of the indirect object whose strings and streams are being written.</summary>
    public int ObjectNumber { get; set; }
    /// <summary>Generation of the indirect object whose strings and streams are being written.</summary>
    public int Generation { get; set; }

    public PdfObjectWriter(PdfObjectSyntax syntax, IPdfObjectEncryption? encryption = null)
    {
        Syntax = syntax;
        Encryption = encryption;
    }

    public void WriteObject(ByteBuffer b, PdfObject o, int depth = 0)
    {
        // Values that don't begin with a delimiter may need a separating space. For example, a
        // name followed by true must become "/Type true", not "/Typetrue". Strings, names, arrays
        // and dictionaries all start with a delimiter, so they need none.
        if (Syntax.Minimal && o is not (PdfString or PdfName or PdfArray or PdfDict))
            Separate(b);
        // Past the depth cap the value becomes null instead of an exception, so deep nesting still
        // yields parseable output.
        if (depth > Syntax.MaxDepth)
        {
            b.Ascii("null");
            return;
        }
        switch (o)
        {
            case PdfBool bo:
                b.Ascii(bo.Value ? "true" : "false");
                break;
            case PdfNumber n:
                WriteNumber(b, n);
                break;
            case PdfString s:
                WriteString(b, s.Bytes);
                break;
            case PdfName nm:
                WriteName(b, nm.Value);
                break;
            case PdfRef r:
                WriteRef(b, r);
                break;
            case PdfArray arr:
                b.Byte((byte)'[');
                for (int i = 0; i < arr.Count; i++)
                {
                    // In minimal mode, spaces between elements come only from Separate inside the
                    // recursive call.
                    if (i > 0 && !Syntax.Minimal)
                        b.Sp();
                    WriteObject(b, arr[i], depth + 1);
                }
                b.Byte((byte)']');
                break;
            case PdfStream:
                // A stream must be indirect.
                if (Syntax.ThrowOnDirectStream)
                    throw new PdfSignatureException("A stream cannot be written inline.");
                // Without the throwing option, a direct stream degrades to null.
                b.Ascii("null");
                break;
            case PdfDict dict:
                WriteDict(b, dict, depth);
                break;
            default:
                b.Ascii("null");
                break;
        }
    }

    public void WriteDict(ByteBuffer b, PdfDict d, int depth)
    {
        b.Ascii("<<");
        foreach ((string k, PdfObject v) in d.Entries)
            WriteEntry(b, d, k, v, depth);
        // The default layout writes a space before each key, so one is added before >>. Compact
        // mode has already written one after each value.
        b.Ascii(Syntax.CompactDictionaries || Syntax.Minimal ? ">>" : " >>");
    }

    protected static void Separate(ByteBuffer b)
    {
        // A space is needed only after a regular character. After whitespace or a delimiter such
        // as ], the next token can follow directly.
        if (b.Length > 0 && IsRegular(b.Span[b.Length - 1]))
            b.Sp();
    }

    private static bool IsRegular(byte c) => c is not (0 or 9 or 10 or 12 or 13 or 32 or (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}');

    /// <summary>
    /// Minimal mode writes the key and value back to back. Compact mode writes "key value " and the
    /// default mode writes " key value".
    /// </summary>
    protected virtual void WriteEntry(ByteBuffer b, PdfDict owner, string key, PdfObject value, int depth)
    {
        if (Syntax.Minimal)
        {
            WriteName(b, key);
            WriteObject(b, value, depth + 1);
            return;
        }
        if (Syntax.CompactDictionaries)
        {
            WriteName(b, key);
            b.Sp();
            WriteObject(b, value, depth + 1);
            b.Sp();
            return;
        }
        b.Sp();
        WriteName(b, key);
        b.Sp();
        WriteObject(b, value, depth + 1);
    }

    protected virtual void WriteRef(ByteBuffer b, PdfRef r) => b.Int(r.Num).Sp().Int(r.Gen).Ascii(" R");

    public void WriteNumber(ByteBuffer b, PdfNumber n)
    {
        double v = n.Value;
        // The 1e15 bound keeps the long cast exact. For example, 3.0 becomes 3 while 2.5 stays a
        // real.
        if (n.IsInteger || (Syntax.IntegralRealsAsIntegers && v == Math.Floor(v) && Math.Abs(v) < 1e15))
            b.Int((long)v);
        else
        {
            // NaN and infinities have no PDF spelling, so they become 0. At most ten decimals are
            // kept, so 1/3 becomes 0.3333333333.
            if (!double.IsFinite(v))
                b.Byte((byte)'0');
            else if (Syntax.Minimal)
                b.Ascii(MinimalReal(v));
            else
                b.Ascii(v.ToString("0.##########", CultureInfo.InvariantCulture));
        }
    }

    private static string MinimalReal(double v)
    {
        string s = v.ToString("0.##########", CultureInfo.InvariantCulture);
        // Drops the leading zero: "0.5" becomes ".5" and "-0.25" becomes "-.25".
        return s.StartsWith("0.", StringComparison.Ordinal) ? s[1..]
            : s.StartsWith("-0.", StringComparison.Ordinal) ? "-" + s[2..]
            : s;
    }

    public void WriteString(ByteBuffer b, byte[] bytes)
    {
        // Encrypted strings are always written as hex. Their key depends on ObjectNumber and
        // Generation.
        if (Encryption != null)
            PdfSyntax.Hex(b, Encryption.EncryptString(bytes, ObjectNumber, Generation), Syntax.UpperHexEncryptedStrings);
        else if (Syntax.Minimal || Syntax.LiteralStrings)
            PdfSyntax.LiteralString(b, bytes);
        else
            PdfSyntax.Hex(b, bytes, Syntax.UpperHexStrings);
    }

    public static void WriteName(ByteBuffer b, string name)
    {
        // Names containing any character above U+00FF are written from their UTF-8 bytes. All
        // others go to RawName unchanged.
        if (!IsLatin1(name))
            PdfSyntax.Name(b, Encoding.UTF8.GetBytes(name));
        else
            PdfSyntax.RawName(b, name);
    }

    public void WriteStream(ByteBuffer b, PdfFile file, PdfStream s)
    {
        // /Length must name the number of emitted bytes, not the source object.
        Dictionary<string, PdfObject> entries = new(s.Entries, StringComparer.Ordinal);
        entries.Remove("Length");
        RemoveCryptFilter(file, entries);
        // Stream data uses the same object number and generation as the object's strings.
        byte[] data = Encryption is { } crypt
            ? crypt.EncryptStream(s.RawData, ObjectNumber, Generation)
            : s.RawData;
        b.Ascii("<<");
        foreach ((string k, PdfObject v) in entries)
            WriteEntry(b, null!, k, v, 0);
        // Length is appended last, so it counts the bytes actually emitted after any encryption.
        b.Ascii(" /Length ").Int(data.Length).Ascii(" >>\nstream\n").Bytes(data).Ascii("\nendstream");
    }

    /// <summary>The destination carries the one security handler, so a stream's own Crypt filter cannot be carried across.</summary>
    public static void RemoveCryptFilter(PdfFile file, Dictionary<string, PdfObject> entries)
    {
        // Filter may be indirect, so it is resolved first. A lone Crypt name removes both Filter
        // and DecodeParms.
        PdfObject? filter = file.Resolve(entries.GetValueOrDefault("Filter"));
        if (filter is PdfName { Value: "Crypt" })
        {
            entries.Remove("Filter");
            entries.Remove("DecodeParms");
            return;
        }
        // A filter array with no Crypt entry is left as it was.
        if (filter is not PdfArray { } arr || !arr.Items.Any(f => file.Resolve(f) is PdfName { Value: "Crypt" }))
            return;
        PdfArray? parms = file.Resolve(entries.GetValueOrDefault("DecodeParms")) as PdfArray;
        List<PdfObject> items = [], kept = [];
        for (int i = 0; i < arr.Count; i++)
            if (file.Resolve(arr[i]) is not PdfName { Value: "Crypt" })
            {
                items.Add(arr[i]);
                // Parameters stay aligned with their filters by index, and a missing slot becomes
                // null. For example, [/FlateDecode /Crypt] with parameters [null <<...>>] becomes
                // [/FlateDecode] with [null].
                kept.Add(parms != null && i < parms.Count ? parms[i] : PdfNull.Instance);
            }
        entries["Filter"] = new PdfArray(items);
        // Only a parameter array is rebuilt here.
        if (parms != null)
            entries["DecodeParms"] = new PdfArray(kept);
    }

    private static bool IsLatin1(string s)
    {
        foreach (char c in s)
            if (c > 255) return false;
        return true;
    }
}
