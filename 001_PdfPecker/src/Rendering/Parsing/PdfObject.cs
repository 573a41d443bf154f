/*
 * Value types for parsed PDF objects, which PdfLexer.ObjectFromToken builds from tokens. PdfObject
 * is the base type, and IsNull lets callers recognise the single PdfNull without a type test.
 * PdfNull, the two PdfBool values and integers from -1 to 255 are shared instances, and names are
 * interned through a static table. Strings, arrays and dictionaries wrap the buffers they are
 * given. PdfStream is a dictionary plus its raw bytes, and PdfRef compares by value.
 */
namespace PdfPecker.Rendering.Parsing;

internal abstract class PdfObject
{
    public virtual bool IsNull => false;
}

internal sealed class PdfNull : PdfObject
{
    public static readonly PdfNull Instance = new();
    private PdfNull() { }
    public override bool IsNull => true;
    public override string ToString() => "null";
}

internal sealed class PdfBool : PdfObject
{
    public static readonly PdfBool True = new(true);
    public static readonly PdfBool False = new(false);
    public readonly bool Value;
    private PdfBool(bool v) { Value = v; }
    public override string ToString() => Value ? "true" : "false";
}

internal sealed class PdfNumber : PdfObject
{
    private static PdfNumber[] CreateSmall()
    {
        var result = new PdfNumber[257]; // -1 .. 255
        for (int i = 0; i < result.Length; i++)
            result[i] = new PdfNumber(i - 1, true);
        return result;
    }

    private static readonly PdfNumber[] Small = CreateSmall();

    public readonly double Value;
    public readonly bool IsInteger;

    private PdfNumber(double v, bool isInt) { Value = v; IsInteger = isInt; }

    /// <summary>
    /// Small holds value i-1 at index i, so Int(-1) returns Small[0] and Int(255) returns
    /// Small[256]; every caller asking for a value in that range receives the same instance.
    /// </summary>
    public static PdfNumber Int(long v) => (v is >= -1 and <= 255) ? Small[v + 1] : new PdfNumber(v, true);
    public static PdfNumber Real(double v) => new(v, false);

    /// <summary>
    /// Out-of-range values saturate, so 3e9 gives int.MaxValue; in-range values truncate toward
    /// zero, so 2.7 gives 2 and -2.7 gives -2.
    /// </summary>
    public int IntValue => Value >= int.MaxValue
        ? int.MaxValue
        : Value <= int.MinValue ? int.MinValue : (int)Value;

    /// <summary>
    /// Culture-invariant: PDF numeric syntax is locale-independent, and serializing with
    /// a German culture would emit <c>0,5</c> — invalid PDF syntax.
    /// </summary>
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

internal sealed class PdfString : PdfObject
{
    public byte[] Bytes;
    public readonly bool IsHex;
    public PdfString(byte[] bytes, bool hex = false) { Bytes = bytes; IsHex = hex; }

    public string Text
    {
        get
        {
            var b = Bytes;
            // The leading bytes choose the decoding, and the marker itself is dropped. FE FF 00 41
            // decodes as UTF-16 big-endian to "A", an EF BB BF prefix means UTF-8, and anything
            // else maps one byte to one Latin-1 character.
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
                return System.Text.Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return System.Text.Encoding.UTF8.GetString(b, 3, b.Length - 3);
            return System.Text.Encoding.Latin1.GetString(b);
        }
    }

    public override string ToString() => $"({Text})";
}

internal sealed class PdfName : PdfObject
{
    public readonly string Value;
    private PdfName(string v) { Value = v; }

    private static readonly Dictionary<string, PdfName> Interned = new(StringComparer.Ordinal);
    private const int MaxInternedLength = 127;

    public static PdfName Get(string v)
    {
        // Long names, and new names once the table reaches 100000 entries, get a fresh instance on
        // every call, so two PdfName objects with equal text are not always the same reference.
        if (v.Length > MaxInternedLength)
            return new PdfName(v);

        // The table is static and shared by every caller, so both the lookup and the insert happen
        // under this lock.
        lock (Interned)
        {
            if (!Interned.TryGetValue(v, out var n))
            {
                n = new PdfName(v);
                if (Interned.Count < 100000) // keep the table bounded
                    Interned[v] = n;
            }

            return n;
        }
    }

    public override string ToString() => "/" + Value;
}

internal sealed class PdfArray : PdfObject
{
    public readonly List<PdfObject?> Items;
    public PdfArray() { Items = new(); }
    public PdfArray(List<PdfObject?> items) { Items = items; }
    public int Count => Items.Count;
    public PdfObject? this[int i] => Items[i];
    public override string ToString() => "[" + string.Join(" ", Items) + "]";
}

internal class PdfDict : PdfObject
{
    public readonly Dictionary<string, PdfObject> Entries;
    public PdfDict() { Entries = new(StringComparer.Ordinal); }
    public PdfDict(Dictionary<string, PdfObject> entries) { Entries = entries; }

    /// <summary>
    /// A missing key reads as null rather than throwing.
    /// </summary>
    public PdfObject? this[string key] => Entries.TryGetValue(key, out var v) ? v : null;
    public bool ContainsKey(string key) => Entries.ContainsKey(key);

    public override string ToString() =>
        "<<" + string.Join(" ", Entries.Select(e => "/" + e.Key + " " + e.Value)) + ">>";
}

internal sealed class PdfStream : PdfDict
{
    public byte[] RawData;
    public int ObjectNumber;

    public PdfStream(Dictionary<string, PdfObject> entries, byte[] data) : base(entries)
    {
        RawData = data;
    }

    public override string ToString() => "stream" + base.ToString();
}

internal sealed class PdfRef : PdfObject, IEquatable<PdfRef>
{
    public readonly int Num;
    public readonly int Gen;
    public PdfRef(int num, int gen) { Num = num; Gen = gen; }
    /// <summary>
    /// Equality uses the number and generation pair, so separate instances such as two parsed "5 0
    /// R" references match as dictionary keys. Their hash is Num*31+Gen.
    /// </summary>
    public bool Equals(PdfRef? other) => other != null && other.Num == Num && other.Gen == Gen;
    public override bool Equals(object? obj) => obj is PdfRef r && Equals(r);
    public override int GetHashCode() => Num * 31 + Gen;
    public override string ToString() => $"{Num} {Gen} R";
}

internal sealed class PdfFormatException : Exception
{
    public PdfFormatException(string message) : base(message) { }
}
