using System.Globalization;
using System.Text;
using PdfPecker.Css;
using PdfPecker.Html;

namespace PdfPecker.Layout;

/// <summary>Collected and hidden <c>footnote</c> bodies plus the area style they typeset in.</summary>
internal sealed class FootnoteSetup(IReadOnlyList<Element> bodies, ComputedStyle area)
{
    public IReadOnlyList<Element> Bodies { get; } = bodies;
    public ComputedStyle Area { get; } = area;

    /// <summary>The internal anchor of a call, preserving empty call text exactly.</summary>
    public static string CallKey(int index) => "\u0001c" +
        index.ToString(CultureInfo.InvariantCulture);

    /// <summary>The internal anchor of one collected body.</summary>
    public static string BodyKey(int index) => "\u0001n" +
        index.ToString(CultureInfo.InvariantCulture);

    /// <summary>Undoes the call key through an ordinary, culture-independent strict integer parse.</summary>
    public static bool TryParseCallKey(string id, out int index)
    {
        index = -1;
        return id.Length > 2 && id[0] == '\u0001' && id[1] == 'c' &&
            int.TryParse(id.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture,
                out index);
    }

    /// <summary>The computed <c>@footnote</c> declaration block, ready to lay out like a box.</summary>
    public static ComputedStyle AreaStyle(IEnumerable<Declaration> declarations,
        ComputedStyle initial, float viewportWidth, float viewportHeight)
    {
        // The declarations are serialised back into an inline style so the ordinary resolver
        // computes them; display:block comes first, so a display declaration in the block can
        // still override it.
        StringBuilder sb = new();
        foreach (Declaration d in declarations)
        {
            sb.Append(d.Property).Append(':').Append(d.Value);
            if (d.Important) sb.Append(" !important");
            sb.Append(';');
        }
        // A throwaway document with an empty stylesheet gives the area no cascade but its own
        // declarations and what it inherits from the initial style.
        Element holder = new("#document");
        Element area = new("div");
        area.AddAttribute("style", "display:block;" + sb);
        holder.AppendChild(area);
        new StyleResolver(new Stylesheet(), viewportWidth, viewportHeight).ResolveTree(holder, initial);
        return area.Style;
    }
}
