/*
 * Builds a font file that holds only the glyphs in a GlyphSubset. For a CFF font it keeps the CFF
 * table, subset by CffSubsetter or left as it was when that returns null, and copies a fixed list
 * of other tables. For a TrueType font it adds every component that composite glyphs reference,
 * including nested ones, and numbers each glyph by its position in that list. It then copies the
 * outlines with 4-byte padding, points component references at the new numbers, and rewrites loca,
 * hmtx, head, hhea and maxp to match. Both paths write a post header with no glyph names and pass
 * their table list to SfntBuilder.
 */
using System.Buffers.Binary;

namespace PdfPecker.Fonts;

/// <summary>
/// Subsets a <see cref="FontProgram"/>.  Renumbers glyphs, rewrites the tables that refer to them, and writes the result as an sfnt.
/// </summary>
internal static class FontSubsetter
{
    private static readonly string[] CopiedTrueTypeTables = ["cvt ", "fpgm", "prep", "OS/2"];
    private static readonly string[] CopiedCffTables = ["OS/2", "head", "hhea", "hmtx", "maxp", "VORG"];
    /// <summary>The glyph set as a font file.</summary>
    public static byte[] Build(GlyphSubset subset) =>
        subset.Program.IsCff ? BuildOpenType(subset) : BuildTrueType(subset);

    /// <summary>An OpenType font with a subset CFF table.</summary>
    private static byte[] BuildOpenType(GlyphSubset subset)
    {
        FontProgram font = subset.Program;
        if (font.Table("CFF ") is not { } cff)
        {
            // If the file already starts with the sfnt version this path writes, it is returned
            // unchanged.
            if (font.Data.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(font.Data) == 0x4F54544F)
                return font.Data;
            // Without a CFF table, all tables are written again as an OpenType font
            return SfntBuilder.Build(0x4F54544F,
                font.Tables.Select(t => (t.Tag, font.Data.AsSpan(t.Offset, t.Length).ToArray())).ToList());
        }
        byte[] bytes = font.Data.AsSpan(cff.Offset, cff.Length).ToArray();
        // If CffSubsetter returns null, the whole original CFF table is kept.
        var tables = new List<(uint, byte[])> { (FontProgram.Tag("CFF "), CffSubsetter.Subset(bytes, subset.Glyphs) ?? bytes) };
        foreach (string tag in CopiedCffTables)
            if (font.Table(tag) is (int o, int l)) tables.Add((FontProgram.Tag(tag), font.Data.AsSpan(o, l).ToArray()));
        // post version 3.0: the header only, no glyph names
        var post = new byte[32];
        // Keeps the other header fields from the original post table when it is at least 32 bytes
        // long; otherwise they stay zero.
        if (font.Table("post") is (int p, int pl) && pl >= 32) Buffer.BlockCopy(font.Data, p, post, 0, 32);
        BinaryPrimitives.WriteUInt32BigEndian(post, 0x00030000);
        tables.Add((FontProgram.Tag("post"), post));
        return SfntBuilder.Build(0x4F54544F, tables);
    }

    /// <summary>A TrueType font with the glyphs and the components their composites reference, and rewritten glyf, loca, hmtx, head, hhea, maxp and post tables.</summary>
    private static byte[] BuildTrueType(GlyphSubset subset)
    {
        FontProgram font = subset.Program;
        byte[] data = font.Data;
        (int Offset, int Length) head = font.Table("head")!.Value, loca = font.Table("loca")!.Value, glyf = font.Table("glyf")!.Value;
        bool longLoca = font.S16(head.Offset + 50) != 0;
        int locaCount = longLoca ? loca.Length / 4 : loca.Length / 2;
        (int Offset, int Length) pos(int gid)
        {
            // A font with N glyphs has N+1 loca entries, so glyph gid needs entry gid+1.
            // Out-of-range glyphs, empty glyphs and offsets past the end of glyf all give length
            // 0.
            if (gid < 0 || gid + 1 >= locaCount) return (0, 0);
            int a = longLoca ? (int)font.U32(loca.Offset + gid * 4) : font.U16(loca.Offset + gid * 2) * 2;
            int b = longLoca ? (int)font.U32(loca.Offset + gid * 4 + 4) : font.U16(loca.Offset + gid * 2 + 2) * 2;
            return a < 0 || b <= a || b > glyf.Length ? (0, 0) : (glyf.Offset + a, b - a);
        }
        // The glyphs these composites refer to
        var glyphs = subset.Glyphs.ToList();
        var map = new Dictionary<int, int>(glyphs.Count * 2);
        // TryAdd keeps the first slot when the same glyph ID appears twice.
        for (int i = 0; i < glyphs.Count; i++) map.TryAdd(glyphs[i], i);
        // The loop reads glyphs.Count on every pass, so components added here are scanned too,
        // which handles composites nested in composites.
        for (int i = 0; i < glyphs.Count; i++)
        {
            var g = pos(glyphs[i]);
            // A glyph header is 10 bytes, and a negative contour count marks a composite.
            if (g.Length < 10 || font.S16(g.Offset) >= 0) continue;
            foreach (int o in ComponentIndexOffsets(data, g.Offset, g.Length))
            { int x = font.U16(o); if (x < font.NumGlyphs && !map.ContainsKey(x)) { map[x] = glyphs.Count; glyphs.Add(x); } }
        }
        // Concatenate the glyphs and reference them through the map
        int total = 0;
        // Each glyph is padded to a multiple of 4 bytes; for example, 30 bytes take 32.
        foreach (int g in glyphs) total += (pos(g).Length + 3) & ~3;
        var glyfOut = new byte[Math.Max(total, 4)];
        var locaOut = new byte[(glyphs.Count + 1) * 4];
        int at = 0;
        for (int i = 0; i < glyphs.Count; i++)
        {
            // The offset is written before empty glyphs are skipped, so an empty glyph gets the
            // same offset as the next one and therefore zero length.
            BinaryPrimitives.WriteUInt32BigEndian(locaOut.AsSpan(i * 4), (uint)at);
            var g = pos(glyphs[i]);
            if (g.Length == 0) continue;
            Buffer.BlockCopy(data, g.Offset, glyfOut, at, g.Length);
            if (g.Length >= 10 && font.S16(g.Offset) < 0)
                foreach (int o in ComponentIndexOffsets(data, g.Offset, g.Length))
                {
                    int c = map.TryGetValue(font.U16(o), out int x) ? x : 0;
                    // o - g.Offset is the reference's position inside the glyph, so the same
                    // position is patched in the copy.
                    BinaryPrimitives.WriteUInt16BigEndian(glyfOut.AsSpan(at + o - g.Offset), (ushort)c);
                }
            at += (g.Length + 3) & ~3;
        }
        BinaryPrimitives.WriteUInt32BigEndian(locaOut.AsSpan(glyphs.Count * 4), (uint)at);
        // Horizontal metrics, preserved exactly
        var hmtx = new byte[glyphs.Count * 4];
        for (int i = 0; i < glyphs.Count; i++)
        {
            // One full metric per glyph, so numberOfHMetrics (hhea offset 34) is set to the glyph
            // count.
            BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(i * 4), (ushort)font.Advance(glyphs[i]));
            BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(i * 4 + 2), font.LeftSideBearing(glyphs[i]));
        }
        // head declares long loca offsets
        byte[] headOut = Copy(font, "head");
        BinaryPrimitives.WriteInt16BigEndian(headOut.AsSpan(50), 1);
        byte[] hheaOut = Copy(font, "hhea");
        BinaryPrimitives.WriteUInt16BigEndian(hheaOut.AsSpan(34), (ushort)glyphs.Count);
        byte[] maxpOut = Copy(font, "maxp");
        // numGlyphs in maxp.
        BinaryPrimitives.WriteUInt16BigEndian(maxpOut.AsSpan(4), (ushort)glyphs.Count);
        var post = new byte[32];
        if (font.Table("post") is (int p, int pl) && pl >= 32) Buffer.BlockCopy(data, p, post, 0, 32);
        BinaryPrimitives.WriteUInt32BigEndian(post, 0x00030000);
        var tables = new List<(uint, byte[])>
        {
            (FontProgram.Tag("head"), headOut), (FontProgram.Tag("hhea"), hheaOut), (FontProgram.Tag("maxp"), maxpOut),
            (FontProgram.Tag("hmtx"), hmtx), (FontProgram.Tag("loca"), locaOut), (FontProgram.Tag("glyf"), glyfOut),
            (FontProgram.Tag("post"), post),
        };
        foreach (string tag in CopiedTrueTypeTables)
            if (font.Table(tag) is (int o, int l)) tables.Add((FontProgram.Tag(tag), data.AsSpan(o, l).ToArray()));
        return SfntBuilder.Build(0x00010000, tables);
    }

    /// <summary>A copy of an existing table.</summary>
    private static byte[] Copy(FontProgram font, string tag)
    {
        var t = font.Table(tag)!.Value;
        return font.Data.AsSpan(t.Offset, t.Length).ToArray();
    }

    /// <summary>The byte offset of each component's glyph reference inside a composite glyph.</summary>
    private static List<int> ComponentIndexOffsets(byte[] d, int start, int length)
    {
        var r = new List<int>(4);
        int p = start + 10, end = start + length;
        // Each component has 2 bytes of flags and a 2-byte glyph index, then 2 or 4 bytes of
        // arguments (flag 1), then 2, 4 or 8 bytes of scale (flags 8, 64, 128). For example, flags
        // 0x21 move p by 8 and continue to the next component.
        while (p + 4 <= end)
        {
            int flags = (d[p] << 8) | d[p + 1];
            r.Add(p + 2);
            p += 4;
            p += (flags & 1) != 0 ? 4 : 2;
            if ((flags & 8) != 0) p += 2;
            else if ((flags & 64) != 0) p += 4;
            else if ((flags & 128) != 0) p += 8;
            // Flag 32 means more components follow.
            if ((flags & 32) == 0) break;
        }
        return r;
    }
}
