using System;
using System.Globalization;
using System.Net;
using System.Text;
using PdfPecker.Html;

namespace PdfPecker.Markdown;

// Character classes, case folding, and the decoding of backslash escapes, character references and link destinations, the building blocks the block and inline passes share.
internal static class MdUtil
{
    // Whether a character is a space or a tab - the indentation characters.
    public static bool IsSpaceOrTab(char c) => c == ' ' || c == '\t';

    // Whether a character is an ASCII punctuation mark - the characters a backslash escape covers and the delimiter runs are built around.
    public static bool IsAsciiPunctuation(char c)
        => c is (>= '!'
            and <= '/') or (>= ':' and <= '@') or (>= '[' and <= '`') or (>= '{'
            and <= '~');

    // Markdown's definition of punctuation, which runs the Unicode P and S categories and the ASCII punctuation together.
    public static bool IsPunctuation(char c)
    {
        if (c < 128)
        {
            return IsAsciiPunctuation(c);
        }

        UnicodeCategory cat = char.GetUnicodeCategory(c);
        return cat is UnicodeCategory.ConnectorPunctuation ||
            cat is UnicodeCategory.DashPunctuation || cat is UnicodeCategory.ClosePunctuation || cat is UnicodeCategory.FinalQuotePunctuation ||
            cat is UnicodeCategory.InitialQuotePunctuation || cat is UnicodeCategory.OtherPunctuation || cat is UnicodeCategory.OpenPunctuation ||
            cat is UnicodeCategory.MathSymbol || cat is UnicodeCategory.CurrencySymbol || cat is UnicodeCategory.ModifierSymbol || cat is UnicodeCategory.OtherSymbol;
    }

    // Whether a character counts as whitespace for these purposes - a space or a tab, a line end, or a space of another kind.
    public static bool IsUnicodeWhitespace(char c)
        => c is ' ' or '\t' or '\n' or '\f' or '\r' || (c > 127 && char.GetUnicodeCategory(c) is UnicodeCategory.SpaceSeparator);

    // Whether the part of a string from a point to its end is blank, holding nothing but spaces, tabs, and line ends.
    public static bool IsBlank(string s, int start = 0)
    {
        for (int i = start; i < s.Length; i++)
        {
            if (!IsSpaceOrTab(s[i]) && s[i] != '\n' && s[i] != '\r')
            {
                return false;
            }
        }

        return true;
    }

    // A footnote's label from what was written inside the brackets, normalized the way a reference's is.
    public static string NormalizeFootnoteLabel(ReadOnlySpan<char> label) => NormalizeReference(string.Concat("[", label, "]"));

    // A reference's label from what was written between its brackets: spaces, tabs, and line ends at the ends and any run of them inside folded to one, case folded.
    public static string NormalizeReference(string label)
    {
        // The label comes with its enclosing brackets, so one character is cut off each end before
        // trimming; a string shorter than two characters throws.
        ReadOnlySpan<char> inner = label.AsSpan(1, label.Length - 2).Trim(" \t\r\n");
        StringBuilder sb = new(inner.Length);
        bool pending = false;
        foreach (char c in inner)
        {
            if (c is ' ' or '\t' or '\n' or '\r')
            {
                pending = true;
                continue;
            }

            // Whitespace at the start was trimmed already, and the check on the builder keeps a
            // leading space out all the same; a run of whitespace within becomes one space only
            // once text follows it.
            if (pending && sb.Length != 0)
            {
                sb.Append(' ');
            }

            pending = false;
            sb.Append(c);
        }

        // Case-fold without the tables culture comparisons use: a locale folding I to dotless ı would read two spellings of one label as different reference definitions.
        return sb.ToString()
            .ToLowerInvariant()
            .ToUpperInvariant()
            .Replace("ẞ", "SS")
            .Replace("ß", "SS");
    }

    // A character reference at a position: out through value what it stands for and through length how many characters long the reference was. Named references are looked up in the HTML entity table.
    public static bool TryDecodeEntity(string s, int pos, out string value, out int length)
    {
        value = "";
        length = 0;
        int i = pos + 1; // position after the '&'
        if (i >= s.Length)
        {
            return false;
        }

        if (s[i] == '#')
        {
            i++;
            bool hex = i < s.Length && (s[i] == 'x' || s[i] == 'X');
            if (hex)
            {
                i++;
            }

            int start = i;
            // The digit cap keeps the value from overflowing: six hex digits or seven decimal ones
            // stay far below the integer limit.
            int maxDigits = hex ? 6 : 7;
            int code = 0;
            while (i < s.Length && i - start < maxDigits)
            {
                char c = s[i];
                int digit = c is >= '0' and <= '9' ? c - '0' : hex && c is >= 'a' and <= 'f' ? c - 'a' + 10 : hex && c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;
                if (digit < 0)
                {
                    break;
                }

                code = (code * (hex ? 16 : 10)) + digit;
                i++;
            }

            // A reference without digits, or one with no semicolon right after them, including one
            // with more digits than the cap allows, is not a reference at all.
            if (i == start || i >= s.Length || s[i] != ';')
            {
                return false;
            }

            // Zero, a value past the Unicode range, and a surrogate code point all decode to the
            // replacement character, since ConvertFromUtf32 would throw on them.
            if (code == 0 || code > 0x10FFFF || code is >= 0xD800 and <= 0xDFFF)
            {
                code = 0xFFFD;
            }

            value = char.ConvertFromUtf32(code);
            length = i + 1 - pos;
            return true;
        }
        else
        {
            int start = i;
            if (i >= s.Length || !char.IsAsciiLetter(s[i]))
            {
                return false;
            }

            // A name runs from 2 to 32 letters or digits and must start with a letter; a longer
            // run stops at the cap and then fails on the semicolon check.
            while (i < s.Length && i - start < 32 && char.IsAsciiLetterOrDigit(s[i]))
            {
                i++;
            }

            if (i >= s.Length || s[i] != ';' || i - start < 2)
            {
                return false;
            }

            string name = s.Substring(start, i - start);
            if (!HtmlEntities.TryGetNamed(name, out value!))
            {
                // A name outside the table is tried against the framework's HTML decoding; if that leaves it unchanged it is not a reference.
                string reference = "&" + name + ";";
                string decoded = WebUtility.HtmlDecode(reference);
                if (decoded == reference)
                {
                    return false;
                }

                value = decoded;
            }

            length = i + 1 - pos;
            return true;
        }
    }

    // Backslash escapes and character references resolved the way inline text is: an escaped punctuation character is taken as itself, a reference replaced by its decoding. Link destinations and titles are read this way.
    public static string Unescape(string s)
    {
        // Most destinations and titles carry no escape or reference: give back the string itself rather than copying it out.
        if (s.IndexOf('\\') < 0 && s.IndexOf('&') < 0)
        {
            return s;
        }

        StringBuilder sb = new(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length && IsAsciiPunctuation(s[i + 1]))
            {
                sb.Append(s[++i]);
            }
            else if (c == '&' && TryDecodeEntity(s, i, out string decoded, out int consumed))
            {
                sb.Append(decoded);
                // The loop adds one more, so this leaves the index on the last character of the
                // reference.
                i += consumed - 1;
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    // A destination with every character outside the safe set percent-encoded as UTF-8, spaces and non-ASCII text in particular. Existing percent escapes pass through untouched.
    public static string NormalizeUri(string uri)
    {
        StringBuilder? sb = null;
        Span<byte> utf8 = stackalloc byte[4];
        for (int i = 0; i < uri.Length; i++)
        {
            char c = uri[i];
            // A percent sign is kept only when two hex digits follow it; otherwise it is escaped
            // itself as %25.
            if (IsUriSafe(c) || (c == '%' && i + 2 < uri.Length && char.IsAsciiHexDigit(uri[i + 1]) && char.IsAsciiHexDigit(uri[i + 2])))
            {
                sb?.Append(c);
                continue;
            }

            // The builder is made only at the first character that needs escaping and starts with
            // the text before it, so a string needing nothing comes back as the same instance.
            sb ??= new StringBuilder(uri, 0, i, uri.Length + 16);
            int len;
            if (char.IsHighSurrogate(c) && i + 1 < uri.Length && char.IsLowSurrogate(uri[i + 1]))
            {
                // A surrogate pair is encoded together as one four-byte sequence and its second
                // half skipped.
                len = Encoding.UTF8.GetBytes(uri.AsSpan(i, 2), utf8);
                i++;
            }
            else if (char.IsSurrogate(c))
            {
                len = Encoding.UTF8.GetBytes("�".AsSpan(), utf8); // a lone surrogate has no encoding; it becomes the replacement character
            }
            else
            {
                len = Encoding.UTF8.GetBytes(uri.AsSpan(i, 1), utf8);
            }

            for (int b = 0; b < len; b++)
            {
                sb.Append('%');
                // Each byte is written as two upper-case hex digits, for example a space as %20.
                sb.Append("0123456789ABCDEF"[utf8[b] >> 4]);
                sb.Append("0123456789ABCDEF"[utf8[b] & 15]);
            }
        }

        return sb?.ToString() ?? uri;
    }

    // Characters a destination passes without being escaped - ASCII letters and digits, the unreserved characters, and the reserved delimiters a written URL carries.
    private static bool IsUriSafe(char c)
        => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~' or '!' or '*' or '\'' or '(' or ')' or ';' or ':' or '@' or '&' or '=' or '+' or '$' or ',' or '/' or '?' or '#';

    // Replace markup's own characters with their entities.
    public static void EscapeHtml(StringBuilder sb, string s)
    {
        int last = 0;
        for (int i = 0; i < s.Length; i++)
        {
            string? rep = s[i] switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                _ => null,
            };
            if (rep is not null)
            {
                sb.Append(s, last, i - last).Append(rep);
                last = i + 1;
            }
        }

        // The text after the last replaced character is copied in one piece; a string needing
        // nothing is appended whole.
        sb.Append(s, last, s.Length - last);
    }
}
