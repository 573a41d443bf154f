using System.Text.RegularExpressions;

namespace PdfPecker.Markdown;

// The regular expressions the Markdown pass uses, generated at build time from the patterns below.
internal static partial class MdRegex
{
    // One inline HTML run: an opening tag, a closing tag, a comment, a processing instruction, a declaration, or a CDATA block.
    private const string TagName = @"[A-Za-z][A-Za-z0-9-]*";
    private const string AttributeName = @"[a-zA-Z_:][a-zA-Z0-9_.:-]*";
    private const string AttributeValue = @"(?:[^""'=<>`\x00-\x20]+|'[^']*'|""[^""]*"")";
    private const string Attribute = @"(?:\s+" + AttributeName + @"(?:\s*=\s*" + AttributeValue + @")?)";
    /// <summary>
    /// A tag may close with a slash for a self-closing element, and whitespace is allowed before
    /// the closing bracket.
    /// </summary>
    private const string OpenTag = @"<" + TagName + @"(?:" + Attribute + @")*\s*/?>";
    private const string CloseTag = @"</" + TagName + @"\s*[>]";
    /// <summary>
    /// The comment forms are tried in this order: the empty forms first, then a lazy match to the
    /// first closing marker, so one run never swallows two comments.
    /// </summary>
    private const string HtmlTag = @"(?:" + OpenTag + "|" + CloseTag + "|" + @"<!-->|<!--->|<!--[\s\S]*?-->|[<][?][\s\S]*?[?][>]" + "|" + @"<![A-Za-z]+[^>]*>" + "|" + @"<!\[CDATA\[[\s\S]*?\]\]>" + @")";

    // Inline HTML, anchored at the current search position.
    [System.Text.RegularExpressions.GeneratedRegex(@"\G" + HtmlTag, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial System.Text.RegularExpressions.Regex InlineHtml();

    /// <summary>
    /// A whole line that is nothing but a single open or close tag, with trailing whitespace, opens
    /// this kind of block; any tag name is accepted.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^(?:" + OpenTag + "|" + CloseTag + @")\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial System.Text.RegularExpressions.Regex HtmlBlockOpen7();

    [System.Text.RegularExpressions.GeneratedRegex(@"^<(?:script|pre|textarea|style)(?:\s|>|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial System.Text.RegularExpressions.Regex HtmlBlockOpen1();

    /// <summary>
    /// A listed tag name must be followed by whitespace, the end of the line, or a closing bracket,
    /// so a name that merely starts with a listed one does not match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^</?(?:address|article|aside|base|basefont|blockquote|body|caption|center|col|colgroup|dd|details|dialog|dir|div|dl|dt|fieldset|figcaption|figure|footer|form|frame|frameset|h[123456]|head|header|hr|html|iframe|legend|li|link|main|menu|menuitem|nav|noframes|ol|optgroup|option|p|param|search|section|summary|table|tbody|td|tfoot|th|thead|title|tr|track|ul)(?:\s|/?>|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial System.Text.RegularExpressions.Regex HtmlBlockOpen6();

    /// <summary>
    /// Not anchored: the closing tag may appear anywhere on a line.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"</(?:script|pre|textarea|style)>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial System.Text.RegularExpressions.Regex HtmlBlockClose1();

    // An email autolink.
    [System.Text.RegularExpressions.GeneratedRegex(@"\G<" + "([a-zA-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?(?:\\.[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)*)>", RegexOptions.CultureInvariant)]
    public static partial System.Text.RegularExpressions.Regex EmailAutolink();

    // A URI autolink - a scheme, a colon, then anything but the characters that can't appear inside one.
    [System.Text.RegularExpressions.GeneratedRegex(@"\G<" + "([A-Za-z][A-Za-z0-9.+-]{1,31}:[^<>\\x00-\\x20]*)>", RegexOptions.CultureInvariant)]
    public static partial System.Text.RegularExpressions.Regex UriAutolink();
}
