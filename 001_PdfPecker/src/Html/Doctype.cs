/*
 * Decides quirks versus standards mode from the text after "doctype". It reads a name, then an
 * optional PUBLIC or SYSTEM keyword with quoted identifiers, and matches those identifiers against
 * fixed tables. IsQuirks passes one cursor by reference through SkipSpace and Quoted, so each
 * helper continues where the previous one stopped. All comparisons ignore case. A missing or
 * unclosed quote, or an unknown keyword, yields quirks.
 */
namespace PdfPecker.Html;

/// <summary>
/// Reads a doctype the way the HTML parsing rules do, to tell whether it puts the document in
/// quirks mode. Limited-quirks doctypes count as standards mode here.
/// </summary>
internal static class Doctype
{
    /// <summary>
    /// Whether the doctype selects quirks mode. `text` is what follows the word "doctype", up to
    /// (not including) the closing '&gt;'.
    /// </summary>
    public static bool IsQuirks(ReadOnlySpan<char> text)
    {
        // The name runs from the first non-space character to the next space or to the end; for
        // "html PUBLIC ..." it is "html".
        int i = 0;
        SkipSpace(text, ref i);
        int nameStart = i;
        while (i < text.Length && !IsSpace(text[i])) i++;
        // A missing name forces quirks, as does any name but html.
        if (!text[nameStart..i].Equals("html", StringComparison.OrdinalIgnoreCase)) return true;
        SkipSpace(text, ref i);
        // A bare name with nothing after it, as in "<!doctype html>", gives standards mode.
        if (i >= text.Length) return false;

        string? publicId = null, systemId = null;
        var rest = text[i..];
        if (rest.StartsWith("public", StringComparison.OrdinalIgnoreCase))
        {
            // Steps past the six letters of the keyword; the identifier may follow with or without
            // white space, since Quoted skips white space first.
            i += 6;
            if (!Quoted(text, ref i, out publicId)) return true;
            SkipSpace(text, ref i);
            // The system identifier after a public one is optional, but anything present that is
            // not a quoted string makes it quirks; text after the identifiers is not examined.
            if (i < text.Length && !Quoted(text, ref i, out systemId)) return true;
        }
        else if (rest.StartsWith("system", StringComparison.OrdinalIgnoreCase))
        {
            i += 6;
            if (!Quoted(text, ref i, out systemId)) return true;
        }
        else
        {
            // Anything else after the name is a bogus doctype, which forces quirks.
            return true;
        }

        // One specific system identifier forces quirks whatever the public identifier says.
        if (systemId is not null
            && systemId.Equals("http://www.ibm.com/data/dtd/v11/ibmxhtml1-transitional.dtd", StringComparison.OrdinalIgnoreCase))
            return true;
        // With no public identifier, and the system identifier not that one, the doctype is
        // standards mode.
        if (publicId is null) return false;
        foreach (var id in QuirksPublicIds)
            if (publicId.Equals(id, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var prefix in QuirksPublicPrefixes)
            if (publicId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        // These two prefixes force quirks only when no system identifier follows: PUBLIC
        // "-//W3C//DTD HTML 4.01 Transitional//EN" alone is quirks, but followed by another quoted
        // system identifier the method returns false.
        if (systemId is null)
            foreach (var prefix in QuirksWithoutSystemId)
                if (publicId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // A single- or double-quoted identifier after optional white space; false when the quote is
    // missing or never closed.
    private static bool Quoted(ReadOnlySpan<char> text, ref int i, out string? value)
    {
        value = null;
        SkipSpace(text, ref i);
        // Fails when the text ends here or the next character is not a quote, so an unquoted
        // identifier counts as malformed.
        if (i >= text.Length || text[i] is not ('"' or '\'')) return false;
        char quote = text[i++];
        // The closing quote must match the opening one, so the other quote character may appear
        // inside the value.
        int end = text[i..].IndexOf(quote);
        if (end < 0) return false;
        value = text.Slice(i, end).ToString();
        // Leaves the cursor just past the closing quote; an empty pair of quotes yields an empty
        // string, not null.
        i += end + 1;
        return true;
    }

    /// <summary>
    /// Only these five characters count as white space; any other character, a non-breaking space
    /// included, belongs to the name.
    /// </summary>
    private static bool IsSpace(char c) => c is ' ' or '\t' or '\n' or '\r' or '\f';

    private static void SkipSpace(ReadOnlySpan<char> text, ref int i)
    {
        while (i < text.Length && IsSpace(text[i])) i++;
    }

    /// <summary>
    /// Whole public identifiers that force quirks, compared in full rather than as prefixes.
    /// </summary>
    private static readonly string[] QuirksPublicIds =
    [
        "-//W3O//DTD W3 HTML Strict 3.0//EN//",
        "-/W3C/DTD HTML 4.0 Transitional/EN",
        "HTML",
    ];

    private static readonly string[] QuirksWithoutSystemId =
    [
        "-//W3C//DTD HTML 4.01 Frameset//",
        "-//W3C//DTD HTML 4.01 Transitional//",
    ];

    /// <summary>
    /// Public identifier prefixes that force quirks whatever the system identifier is.
    /// </summary>
    private static readonly string[] QuirksPublicPrefixes =
    [
        "+//Silmaril//dtd html Pro v0r11 19970101//",
        "-//AS//DTD HTML 3.0 asWedit + extensions//",
        "-//AdvaSoft Ltd//DTD HTML 3.0 asWedit + extensions//",
        "-//IETF//DTD HTML 2.0 Level 1//",
        "-//IETF//DTD HTML 2.0 Level 2//",
        "-//IETF//DTD HTML 2.0 Strict Level 1//",
        "-//IETF//DTD HTML 2.0 Strict Level 2//",
        "-//IETF//DTD HTML 2.0 Strict//",
        "-//IETF//DTD HTML 2.0//",
        "-//IETF//DTD HTML 2.1E//",
        "-//IETF//DTD HTML 3.0//",
        "-//IETF//DTD HTML 3.2 Final//",
        "-//IETF//DTD HTML 3.2//",
        "-//IETF//DTD HTML 3//",
        "-//IETF//DTD HTML Level 0//",
        "-//IETF//DTD HTML Level 1//",
        "-//IETF//DTD HTML Level 2//",
        "-//IETF//DTD HTML Level 3//",
        "-//IETF//DTD HTML Strict Level 0//",
        "-//IETF//DTD HTML Strict Level 1//",
        "-//IETF//DTD HTML Strict Level 2//",
        "-//IETF//DTD HTML Strict Level 3//",
        "-//IETF//DTD HTML Strict//",
        "-//IETF//DTD HTML//",
        "-//Metrius//DTD Metrius Presentational//",
        "-//Microsoft//DTD Internet Explorer 2.0 HTML Strict//",
        "-//Microsoft//DTD Internet Explorer 2.0 HTML//",
        "-//Microsoft//DTD Internet Explorer 2.0 Tables//",
        "-//Microsoft//DTD Internet Explorer 3.0 HTML Strict//",
        "-//Microsoft//DTD Internet Explorer 3.0 HTML//",
        "-//Microsoft//DTD Internet Explorer 3.0 Tables//",
        "-//Netscape Comm. Corp.//DTD HTML//",
        "-//Netscape Comm. Corp.//DTD Strict HTML//",
        "-//O'Reilly and Associates//DTD HTML 2.0//",
        "-//O'Reilly and Associates//DTD HTML Extended 1.0//",
        "-//O'Reilly and Associates//DTD HTML Extended Relaxed 1.0//",
        "-//SQ//DTD HTML 2.0 HoTMetaL + extensions//",
        "-//SoftQuad Software//DTD HoTMetaL PRO 6.0::19990601::extensions to HTML 4.0//",
        "-//SoftQuad//DTD HoTMetaL PRO 4.0::19971010::extensions to HTML 4.0//",
        "-//Spyglass//DTD HTML 2.0 Extended//",
        "-//Sun Microsystems Corp.//DTD HotJava HTML//",
        "-//Sun Microsystems Corp.//DTD HotJava Strict HTML//",
        "-//W3C//DTD HTML 3 1995-03-24//",
        "-//W3C//DTD HTML 3.2 Draft//",
        "-//W3C//DTD HTML 3.2 Final//",
        "-//W3C//DTD HTML 3.2//",
        "-//W3C//DTD HTML 3.2S Draft//",
        "-//W3C//DTD HTML 4.0 Frameset//",
        "-//W3C//DTD HTML 4.0 Transitional//",
        "-//W3C//DTD HTML Experimental 19960712//",
        "-//W3C//DTD HTML Experimental 970421//",
        "-//W3C//DTD W3 HTML//",
        "-//W3O//DTD W3 HTML 3.0//",
        "-//WebTechs//DTD Mozilla HTML 2.0//",
        "-//WebTechs//DTD Mozilla HTML//",
    ];
}
