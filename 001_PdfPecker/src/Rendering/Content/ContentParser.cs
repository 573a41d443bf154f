using System;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Content;

/// <summary>Content-stream operand: a number or an already-decoded object value;
/// kind disambiguates.</summary>
internal readonly struct Operand(double n)
{
    /// <summary>
    /// Numeric operands come through the primary constructor and keep Kind Number; the two-argument
    /// constructor replaces Kind and Obj.
    /// </summary>
    public readonly OperandKind Kind = OperandKind.Number;
    public readonly double Num = n;
    public readonly object? Obj = null;
    public Operand(OperandKind kind, object? obj) : this(0) { Kind = kind; Obj = obj; }

    /// <summary>
    /// Each typed accessor returns null when Kind does not match, so a caller can test the kind and
    /// read the value in one step.
    /// </summary>
    public string? Name => Kind == OperandKind.Name ? (string?)Obj : null;
    public byte[]? Bytes => Kind == OperandKind.String ? (byte[]?)Obj : null;
    public PdfArray? Array => Kind == OperandKind.Array ? (PdfArray?)Obj : null;
    public PdfDict? Dict => Kind == OperandKind.Dict ? (PdfDict?)Obj : null;
}

/// <summary>Content-stream parser: tokens from the shared lexer, operands as
/// typed objects. Inline images are skipped by their implied length when
/// unfiltered, otherwise up to the first standalone "EI" followed by
/// content-like bytes.</summary>
internal sealed class ContentParser(byte[] data)
{
    private static readonly NameCache Keywords = new();
    private readonly PdfLexer _lx = new(data);

    public int Start { get; private set; }
    public int End => _lx.Pos;

    public readonly System.Collections.Generic.List<Operand> Operands = new(16);
    public string Op = "";
    public PdfDict? InlineDict;   // for BI: the image dict (abbreviated keys) and data
    public byte[]? InlineData;

    /// <returns>false at end of content.</returns>
    public bool Next()
    {
        // The operand list is reused across calls, so operands from the previous operator are gone
        // once Next runs again.
        Operands.Clear();
        var lx = _lx;
        Start = lx.Pos;
        while (true)
        {
            var t = lx.Next();
            switch (t)
            {
                case TokenKind.Eof:
                    return false;
                case TokenKind.Integer or TokenKind.Real:
                    Add(new Operand(lx.Number));
                    break;
                case TokenKind.Name:
                    Add(new Operand(OperandKind.Name, lx.NameValue));
                    break;
                case TokenKind.String or TokenKind.HexString:
                    Add(new Operand(OperandKind.String, lx.StringValue));
                    break;
                case TokenKind.ArrayStart:
                {
                    PdfObject? arr;
                    // A malformed array becomes an empty one rather than aborting the stream, so
                    // the operator after it is still reached.
                    try { arr = lx.ObjectFromToken(t); } catch (PdfFormatException) { arr = null; }
                    Add(new Operand(OperandKind.Array, arr as PdfArray ?? new PdfArray()));
                    break;
                }
                case TokenKind.DictStart:
                {
                    PdfObject? dict;
                    try { dict = lx.ObjectFromToken(t); } catch (PdfFormatException) { dict = null; }
                    Add(new Operand(OperandKind.Dict, dict as PdfDict ?? new PdfDict()));
                    break;
                }
                case TokenKind.Keyword:
                    var kw = Keywords.Get(lx.Data, lx.TokStart, lx.TokLen);
                    // BI reads through the matching EI before returning, so the inline image
                    // counts as one operator with an empty operand list.
                    if (kw == "BI") { Op = "BI"; ReadInlineImage(); return true; }
                    // The lexer reports true, false and null as keywords, but here they are
                    // operands and must not end the operand run.
                    if (kw == "true") { Add(new Operand(OperandKind.Bool, true)); break; }
                    if (kw == "false") { Add(new Operand(OperandKind.Bool, false)); break; }
                    if (kw == "null") { Add(new Operand(OperandKind.Null, null)); break; }
                    Op = kw;
                    return true;
            }
        }
    }

    /// <summary>
    /// Operands past 4096 are dropped without error; the operator is still returned.
    /// </summary>
    private void Add(in Operand o) { if (Operands.Count < 4096) Operands.Add(o); }

    /// <summary>"BI" then key/value pairs, then "ID", then raw bytes until a
    /// token-standalone "EI". The binary payload is undelimited, so keys are read
    /// explicitly until "ID"; the data end comes from the implied length when the
    /// image is unfiltered, otherwise from scanning.</summary>
    private void ReadInlineImage()
    {
        var lx = _lx;
        var dict = new System.Collections.Generic.Dictionary<string, PdfObject>(System.StringComparer.Ordinal);
        while (true)
        {
            var t = lx.Next();
            // End of content before ID yields the keys read so far and empty data.
            if (t == TokenKind.Eof) { InlineDict = new PdfDict(dict); InlineData = []; return; }
            if (t == TokenKind.Keyword && lx.KeywordIs("ID")) break;
            if (t == TokenKind.Name)
            {
                // Malformed values are dropped, so the keys that follow stay
                // readable.
                var key = lx.NameValue;
                PdfObject? v;
                try { v = lx.ReadObject(); } catch (PdfFormatException) { v = null; }
                if (v != null) dict[key] = v;
            }
        }
        InlineDict = new PdfDict(dict);

        var d = lx.Data;
        int p = lx.Pos;
        // One whitespace byte after ID is the separator and not part of the image data.
        if (p < lx.End && PdfLexer.IsWhite(d[p])) p++;

        int end = -1;
        int expected = ExpectedLength(InlineDict);
        // The implied length is used only if a standalone EI follows it after optional whitespace;
        // otherwise scanning decides the end.
        if (expected > 0 && p + expected <= lx.End)
        {
            int q = p + expected;
            while (q < lx.End && PdfLexer.IsWhite(d[q])) q++;
            if (q + 1 < lx.End && d[q] == (byte)'E' && d[q + 1] == (byte)'I'
                && (q + 2 >= lx.End || !PdfLexer.IsRegular(d[q + 2])))
            { end = p + expected; lx.Pos = q + 2; }
        }
        if (end < 0)
        {
            // Scan for standalone "EI" preceded by whitespace and terminated
            // by a non-regular byte.
            for (int i = p; i + 1 < lx.End; i++)
                if (d[i] == (byte)'E' && d[i + 1] == (byte)'I'
                    && (i <= p || PdfLexer.IsWhite(d[i - 1]))
                    && (i + 2 >= lx.End || !PdfLexer.IsRegular(d[i + 2]))
                    && LooksLikeContentFollows(d, i + 2, lx.End))
                { end = i > p && PdfLexer.IsWhite(d[i - 1]) ? i - 1 : i; lx.Pos = i + 2; break; }
            // With no EI found, the rest of the stream is image data and the next call to Next
            // returns false.
            if (end < 0) { end = lx.End; lx.Pos = lx.End; }
        }
        InlineData = d.AsSpan(p, Math.Max(0, end - p)).ToArray();
    }

    /// <summary>After a candidate EI, the next bytes (up to 32) must be printable
    /// ASCII or whitespace, as content-stream operators are; pixel data rarely
    /// is.</summary>
    private static bool LooksLikeContentFollows(byte[] d, int p, int end)
    {
        for (int n = 0, i = p; i < end && n < 32; i++, n++)
        {
            byte b = d[i];
            // Allowed bytes are 9 to 13 and 32 to 126.
            if (b < 9 || (b > 13 && b < 32) || b > 126) return false;
        }
        return true;
    }

    /// <summary>Length implied by the dictionary, or -1 if a filter makes it
    /// unknowable (then EI must be found by scanning).</summary>
    private static int ExpectedLength(PdfDict dict)
    {
        if (dict["F"] != null || dict["Filter"] != null) return -1;
        int w = (dict["W"] ?? dict["Width"]) is PdfNumber wn ? wn.IntValue : 0;
        int h = (dict["H"] ?? dict["Height"]) is PdfNumber hn ? hn.IntValue : 0;
        bool mask = (dict["IM"] ?? dict["ImageMask"]) is PdfBool mb && mb.Value;
        int bpc = mask ? 1 : ((dict["BPC"] ?? dict["BitsPerComponent"]) is PdfNumber bn ? bn.IntValue : 8);
        int comps = 1;
        if (!mask)
        {
            var cs = dict["CS"] ?? dict["ColorSpace"];
            if (cs is PdfName n)
                comps = n.Value switch { "RGB" or "DeviceRGB" => 3, "CMYK" or "DeviceCMYK" => 4, "I" or "Indexed" => 1, _ => 1 };
            else if (cs is PdfArray) return -1; // conservative
        }
        // A missing or non-positive width, height or depth gives -1, so scanning decides the end.
        if (w <= 0 || h <= 0 || bpc <= 0) return -1;
        // Each row is padded to a whole byte. For example, W 10, RGB and BPC 8 give (240 + 7) / 8
        // = 30 bytes per row, and 150 bytes for H 5.
        return (w * comps * bpc + 7) / 8 * h;
    }
}
