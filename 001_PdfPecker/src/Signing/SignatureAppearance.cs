/*
 * Builds the content stream for a signature field's appearance: an optional grey border, then each
 * text line drawn as filled glyph outlines from the bundled "Sans" face, so the stream uses only
 * path operators. One font size is chosen so that every line fits both across and down.
 * FoundSignature carries a parsed signature field's dictionary, name, byte range and contents.
 */
using System.Text;
using PdfPecker.Pdf;
using PdfPecker.Rendering.Fonts;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Signing;

internal static class SignatureAppearanceBuilder
{
    const float Padding = 4, LineSpacing = 1.25f, MaxFontSize = 11;

    /// <summary>Draws lines centred vertically in the box, shrinking the type so they fit without touching the edges.</summary>
    public static byte[] Content(float width, float height, string[] lines, bool border)
    {
        ByteBuffer b = new(4096);
        // The rectangle is inset by half the 0.75 line width, so the stroke stays inside the box.
        if (border && width > 1 && height > 1)
            b.Ascii("0.35 0.35 0.35 RG 0.75 w 0.375 0.375 ").Num(width - .75f).Sp().Num(height - .75f).Ascii(" re S\n");
        PackFace? face = StandardFontPack.Face("Sans");
        // With no face or no lines, only the border (if any) is returned.
        if (face is null || lines.Length == 0) return b.Span.ToArray();
        double unitsPerEm = face.UnitsPerEm;
        double[] widths = new double[lines.Length];
        for (int i = 0; i < lines.Length; i++)
            foreach (int code in CodePoints(lines[i])) widths[i] += Math.Max(0d, face.Advance(Glyph(face, code))) / unitsPerEm;
        // With height 40 and two lines, (40 − 8) / 2.5 = 12.8, which is capped to 11. If the
        // widest line is 10 em and the width is 100, the next line then gives (100 − 8) / 10 =
        // 9.2.
        float size = Math.Min(MaxFontSize, (height - 2 * Padding) / (lines.Length * LineSpacing));
        foreach (double w in widths) if (w > 0) size = (float) Math.Min(size, (width - 2 * Padding) / w);
        // At a size of 0.5 or below, the text is left out and only the border remains.
        if (size <= 0.5f) return b.Span.ToArray();
        double dx0 = size / unitsPerEm;
        float step = size * LineSpacing;
        float block = step * lines.Length;
        // The first baseline sits 0.95 × size below the top of the vertically centred block of
        // lines.
        double y = height - (height - block) / 2 - size * 0.95;
        b.Ascii("0.1 0.1 0.1 rg\n");
        foreach (string line in lines)
        {
            double x = Padding;
            bool any = false;
            foreach (int code in CodePoints(line))
            {
                int gid = Glyph(face, code);
                PathData? outline = face.GetGlyph(gid);
                if (outline is not null && !outline.IsEmpty) { AppendPath(b, outline, x, y, dx0); any = true; }
                x += Math.Max(0d, face.Advance(gid)) * dx0;
            }
            if (any) b.Ascii("f\n");
            y -= step;
        }
        return b.Span.ToArray();
    }

    static int Glyph(PackFace face, int cp)
    {
        if (cp == '\t') cp = ' ';
        int gid = face.Lookup(cp);
        // A missing glyph (id 0) falls back to '?', except for a space.
        return gid == 0 && cp != ' ' ? face.Lookup('?') : gid;
    }

    /// <summary>
    /// s[i++ + 1] reads the low surrogate and also moves i past it.
    /// </summary>
    static IEnumerable<int> CodePoints(string s)
    {
        // A surrogate pair is one code point; an unpaired surrogate is passed on by itself.
        for (int i = 0; i < s.Length; i++)
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) yield return char.ConvertToUtf32(s[i], s[i++ + 1]);
            else yield return s[i];
    }

    static void AppendPath(ByteBuffer b, PathData path, double dx, double dy, double scale)
    {
        int p = 0;
        var pts = path.Points;
        // Points are flat x, y pairs, scaled from font units and offset to the pen position.
        void Pt(int i) => b.Num((float)(dx + pts[i] * scale)).Sp().Num((float)(dy + pts[i + 1] * scale)).Sp();
        // Verbs 0 to 3 are move, line, cubic with three points, and close; any other value writes
        // nothing and consumes no points.
        foreach (byte verb in path.Verbs)
        {
            switch (verb)
            {
                case 0: Pt(p); b.Ascii("m\n"); p += 2; break;
                case 1: Pt(p); b.Ascii("l\n"); p += 2; break;
                case 2: Pt(p); Pt(p + 2); Pt(p + 4); b.Ascii("c\n"); p += 6; break;
                case 3: b.Ascii("h\n"); break;
            }
        }
    }
}

/// <summary>A signature or document-timestamp field as the parser reports it.</summary>
internal sealed class FoundSignature
{
    public PdfDict Dict = null!;
    /// <summary>The field's dotted T path, or empty for a signature no field names.</summary>
    public string FieldName = "";
    /// <summary>The span of the file the signature digests.</summary>
    public long[] ByteRange = [];
    public bool ByteRangeValid;
    public byte[]? Contents;
    public string SubFilter = null!;
    /// <summary>
    /// True only for this exact SubFilter string.
    /// </summary>
    public bool IsDocumentTimestamp => SubFilter == "ETSI.RFC3161";
}
