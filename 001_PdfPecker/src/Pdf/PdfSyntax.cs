using System.Text;

namespace PdfPecker.Pdf;

/// <summary>
/// The lexical layer: the few places a name or a string is escaped, so no generator has to
/// reason about escaping on its own.
///
/// Everything here writes bytes.
/// </summary>
internal static class PdfSyntax
{
    private static ReadOnlySpan<byte> UpperDigits => "0123456789ABCDEF"u8;
    private static ReadOnlySpan<byte> LowerDigits => "0123456789abcdef"u8;

    /// <summary>A name key, from the UTF-8 bytes of *name*, escaped where needed.</summary>
    public static void Name(ByteBuffer b, string name) => Name(b, Encoding.UTF8.GetBytes(name));

    public static void Name(ByteBuffer b, ReadOnlySpan<byte> name)
    {
        b.Byte((byte)'/');
        foreach (var c in name)
        {
            NameByte(b, c);
        }
    }

    /// <summary>
    /// A name key whose characters are taken as single bytes (the low byte of each char)
    /// instead of being transcoded to UTF-8; each byte is escaped like in <see cref="Name(ByteBuffer, string)"/>.
    /// </summary>
    public static void RawName(ByteBuffer b, string name)
    {
        b.Byte((byte)'/');
        foreach (var c in name)
        {
            // Casting drops the high byte, so a char above 0xFF does not keep its value here,
            // unlike the UTF-8 overload.
            NameByte(b, (byte)c);
        }
    }

    private static void NameByte(ByteBuffer b, byte c)
    {
        // Bytes outside the regular range and delimiters are written as #xx; everything else
        // is written as is.
        if (c is < 0x21 or > 0x7e || c is (byte)'#' or (byte)'%' or (byte)'(' or (byte)')'
               or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}')
        {
            // High nibble then low nibble in uppercase, e.g. a space (0x20) becomes #20 and '#'
            // becomes #23.
            b.Byte((byte)'#').Byte(UpperDigits[c >> 4]).Byte(UpperDigits[c & 0xf]);
            return;
        }

        b.Byte(c);
    }

    /// <summary>
    /// A text string by its standard form: parenthesised ASCII where that is possible (and
    /// <c>)</c>, <c>(</c> and <c>\</c> escaped), otherwise BOM-prefixed UTF-16BE as a hex
    /// string, so Unicode text survives the round trip, which no single-byte encoding would.
    ///
    /// Which form is chosen is a function of the content, so the same text is byte-identical
    /// in every output that writes it this way.
    /// </summary>
    public static void TextString(ByteBuffer b, string s)
    {
        // Only printable ASCII takes the literal form; any control character, tab or non-ASCII
        // char sends the whole string to the UTF-16BE hex form.
        if (s.All(static c => c is >= (char)0x20 and <= (char)0x7e))
        {
            b.Byte((byte)'(');
            foreach (var c in s)
            {
                // Escaping every parenthesis keeps the literal balanced no matter how the text
                // pairs them, e.g. "a)b" is written as (a\)b).
                if (c is '(' or ')' or '\\')
                {
                    b.Byte((byte)'\\');
                }

                b.Byte((byte)c);
            }

            b.Byte((byte)')');
            return;
        }

        // Two bytes per UTF-16 code unit plus the two-byte FE FF byte order mark, e.g. "é" becomes
        // 4 bytes, written as <feff00e9>. Surrogate pairs pass through as their two units.
        var wide = new byte[2 + s.Length * 2];
        wide[0] = 0xfe;
        wide[1] = 0xff;
        for (var i = 0; i < s.Length; i++)
        {
            wide[2 + i * 2] = (byte)(s[i] >> 8);
            wide[3 + i * 2] = (byte)s[i];
        }

        HexString(b, wide);
    }

    /// <summary><c>&lt;4865&gt;</c> - a hex string with lowercase digits.</summary>
    public static void HexString(ByteBuffer b, ReadOnlySpan<byte> bytes) => Hex(b, bytes, false);

    /// <summary>
    /// A single-byte <b>literal</b> string (ISO 32000-1, 7.3.4.2): <c>(...)</c> with only
    /// <c>(</c>, <c>)</c> and <c>\</c> escaped, and a raw CR written as <c>\r</c> - a raw CR
    /// in the middle of a literal string is read back as an EOL marker, so it is not "the
    /// same bytes", it is a different text. Everything else passes through.
    /// </summary>
    public static void LiteralString(ByteBuffer b, ReadOnlySpan<byte> bytes)
    {
        b.Byte((byte)'(');
        foreach (var c in bytes)
        {
            // CR is tested before the delimiter check; a raw 0x0d would be read back as a line
            // end, not as the byte itself.
            if (c == 0x0d)
            {
                b.Ascii(@"\r");
                continue;
            }

            if (c is (byte)'(' or (byte)')' or (byte)'\\')
            {
                b.Byte((byte)'\\').Byte(c);
            }
            else
            {
                b.Byte(c);
            }
        }

        b.Byte((byte)')');
    }

    public static void Hex(ByteBuffer b, ReadOnlySpan<byte> bytes, bool upper)
    {
        var digits = upper ? UpperDigits : LowerDigits;
        b.Byte((byte)'<');
        foreach (var c in bytes)
        {
            // Two digits per byte, high nibble first, so a string is always twice its byte count
            // plus the two brackets.
            b.Byte(digits[c >> 4]).Byte(digits[c & 0xf]);
        }

        b.Byte((byte)'>');
    }
}
