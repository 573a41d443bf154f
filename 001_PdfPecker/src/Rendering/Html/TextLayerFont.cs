using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PdfPecker.Fonts;

namespace PdfPecker.Rendering.Html
{
  /// <summary>
  /// A minimal TrueType font for the HTML text layer. It has three empty
  /// glyphs: .notdef, a one-em advance and a zero-width advance. Combining
  /// marks, format characters and the other invisible code points map to
  /// the zero-width glyph. Everything else is one em wide.
  /// </summary>
  internal static class TextLayerFont
  {
    public const int UnitsPerEm = 1000;

    /// <summary>Ascent as a fraction of the em.</summary>
    public const double Ascent = 0.8;

    /// <summary>
    /// Glyph 0 is .notdef; these ids must match the order of the hmtx entries, GDEF classes and
    /// maxp numGlyphs of 3.
    /// </summary>
    const int WideGlyph = 1, ZeroGlyph = 2;

    static string _dataUri;
    /// <summary>
    /// Built once on first use and cached; a race only builds the same bytes twice.
    /// </summary>
    public static string DataUri =>
      _dataUri ??= "data:font/ttf;base64," + Convert.ToBase64String(Build());

    /// <summary>The number of ems <paramref name="text"/> spans in this
    /// font: one per rune that is not zero-width.</summary>
    public static int Ems(string text)
    {
      // Counts runes rather than chars, so a surrogate pair counts as one em.
      int n = 0;
      foreach (var r in text.EnumerateRunes())
        if (!IsZeroWidth(r.Value)) n++;
      return n;
    }

    /// <summary>
    /// Non-spacing and enclosing marks, format characters, the Hangul
    /// fillers and the U+E0000 block render nothing. Surrogates and values
    /// past U+10FFFF do not count as zero-width.
    /// </summary>
    static bool IsZeroWidth(int cp)
    {
      // Lone surrogates reach here from the cmap loop, which walks every code point; they stay one
      // em wide.
      if (cp is >= 0xD800 and <= 0xDFFF or > 0x10FFFF) return false;
      // These Hangul fillers and the tag/variation-selector block are listed by value because
      // their Unicode category alone would not make them zero-width.
      if (cp is >= 0xE0000 and <= 0xE0FFF or 0x115F or 0x1160 or 0x3164 or 0xFFA0) return true;
      var u = CharUnicodeInfo.GetUnicodeCategory(cp);
      return u is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark
        or UnicodeCategory.Format;
    }

    internal static byte[] Build()
    {
      // Descent is stored positive here; hhea and OS/2 negate it where a signed descender is
      // wanted, so ascent plus descent always spans one em (800 + 200 = 1000).
      short ascent = 800, descent = (short)(UnitsPerEm - ascent);
      // Tables are listed in ascending tag order by byte value, which is why uppercase tags come
      // before lowercase ones.
      var tables = new List<(uint Tag, byte[] Data)>
      {
        (Tag("GDEF"), Gdef()),
        (Tag("GSUB"), Gsub()),
        (Tag("OS/2"), Os2(ascent, descent)),
        (Tag("cmap"), Cmap()),
        (Tag("glyf"), new byte[4]),
        (Tag("head"), Head()),
        (Tag("hhea"), Hhea(ascent, descent)),
        (Tag("hmtx"), new byte[] { 0x03, 0xE8, 0x00, 0x00, 0x03, 0xE8, 0x00, 0x00, 0, 0, 0, 0 }),
        (Tag("loca"), new byte[8]),
        (Tag("maxp"), Maxp()),
        (Tag("name"), Name()),
        (Tag("post"), Post()),
      };
      return SfntBuilder.Build(0x00010000, tables);
    }

    static uint Tag(string tag) =>
      (uint)tag[0] << 24 | (uint)tag[1] << 16 | (uint)tag[2] << 8 | tag[3];

    static byte[] Head()
    {
      var d = new byte[54];
      var s = d.AsSpan();
      BinaryPrimitives.WriteUInt32BigEndian(s, 0x00010000);
      BinaryPrimitives.WriteUInt32BigEndian(s[4..], 0x00010000);
      // The fixed magic number the TrueType head table requires.
      BinaryPrimitives.WriteUInt32BigEndian(s[12..], 0x5F0F3CF5);
      BinaryPrimitives.WriteUInt16BigEndian(s[16..], 0x000B);
      // Must agree with the 1000-unit advance in hmtx and with Ems, which assumes one em per
      // visible rune.
      BinaryPrimitives.WriteUInt16BigEndian(s[18..], UnitsPerEm);
      // Index-to-loc format 0 (short offsets); with all glyphs empty, loca is four zero offsets.
      BinaryPrimitives.WriteUInt16BigEndian(s[46..], 8);
      BinaryPrimitives.WriteInt16BigEndian(s[48..], 2);
      return d;
    }

    static byte[] Hhea(short ascent, short descent)
    {
      var d = new byte[36];
      var s = d.AsSpan();
      BinaryPrimitives.WriteUInt32BigEndian(s, 0x00010000);
      BinaryPrimitives.WriteInt16BigEndian(s[4..], ascent);
      BinaryPrimitives.WriteInt16BigEndian(s[6..], (short)-descent);
      BinaryPrimitives.WriteUInt16BigEndian(s[10..], UnitsPerEm);
      BinaryPrimitives.WriteInt16BigEndian(s[18..], 1);
      // numberOfHMetrics 3: hmtx holds a full advance/bearing pair for each glyph, 1000 for
      // .notdef and the wide glyph, 0 for the zero-width one.
      BinaryPrimitives.WriteUInt16BigEndian(s[34..], 3);
      return d;
    }

    static byte[] Maxp()
    {
      var d = new byte[32];
      var s = d.AsSpan();
      BinaryPrimitives.WriteUInt32BigEndian(s, 0x00010000);
      // numGlyphs; must match the glyph count in hmtx and loca.
      BinaryPrimitives.WriteUInt16BigEndian(s[4..], 3);
      BinaryPrimitives.WriteUInt16BigEndian(s[14..], 1);
      return d;
    }

    // fsSelection 0x00C0: regular, use typo metrics.
    static byte[] Os2(short ascent, short descent)
    {
      var d = new byte[96];
      var s = d.AsSpan();
      BinaryPrimitives.WriteUInt16BigEndian(s, 4); // version
      BinaryPrimitives.WriteInt16BigEndian(s[2..], UnitsPerEm); // avgCharWidth
      BinaryPrimitives.WriteUInt16BigEndian(s[4..], 400); // usWeightClass
      BinaryPrimitives.WriteUInt16BigEndian(s[6..], 5); // usWidthClass
      "PDPK"u8.CopyTo(s[58..]); // achVendID
      BinaryPrimitives.WriteUInt16BigEndian(s[62..], 0x00C0); // fsSelection
      // First and last char index cover the whole BMP range the OS/2 fields can express.
      BinaryPrimitives.WriteUInt16BigEndian(s[64..], 0);
      BinaryPrimitives.WriteUInt16BigEndian(s[66..], 0xFFFF);
      BinaryPrimitives.WriteInt16BigEndian(s[68..], ascent); // sTypoAscender
      BinaryPrimitives.WriteInt16BigEndian(s[70..], (short)-descent);
      BinaryPrimitives.WriteUInt16BigEndian(s[74..], (ushort)ascent);
      BinaryPrimitives.WriteUInt16BigEndian(s[76..], (ushort)descent);
      BinaryPrimitives.WriteUInt32BigEndian(s[78..], 1); // ulCodePageRange1: Latin 1
      BinaryPrimitives.WriteUInt16BigEndian(s[92..], 0x0020); // usBreakChar
      return d;
    }

    static byte[] Cmap()
    {
      // Format 13: consecutive code points that share a glyph collapse
      // into one group.
      var segments = new List<(int Lo, int Hi, int Glyph)>();
      // The loop walks all 1,114,112 code points, so this runs once per process through the
      // DataUri cache. Alternating zero-width and wide runs give a few hundred groups rather than
      // one per character.
      for (int cp = 0; cp <= 0x10FFFF; cp++)
      {
        int g = IsZeroWidth(cp) ? ZeroGlyph : WideGlyph;
        if (segments.Count > 0 && segments[^1].Glyph == g)
          segments[^1] = (segments[^1].Lo, cp, g);
        else
          segments.Add((cp, cp, g));
      }
      // Format 13 header is 16 bytes and each group 12; the 20 bytes in front are the cmap header
      // plus two 8-byte encoding records.
      int subLen = 16 + 12 * segments.Count;
      var d = new byte[20 + subLen];
      var s = d.AsSpan();
      BinaryPrimitives.WriteUInt16BigEndian(s[2..], 2);
      BinaryPrimitives.WriteUInt16BigEndian(s[4..], 0); // platform Unicode
      BinaryPrimitives.WriteUInt16BigEndian(s[6..], 6); // full repertoire
      // Both encoding records point at offset 20, so the Unicode and Windows entries share one
      // subtable.
      BinaryPrimitives.WriteUInt32BigEndian(s[8..], 20);
      BinaryPrimitives.WriteUInt16BigEndian(s[12..], 3); // platform Windows
      BinaryPrimitives.WriteUInt16BigEndian(s[14..], 10); // full repertoire
      BinaryPrimitives.WriteUInt32BigEndian(s[16..], 20);
      var u = s[20..];
      // Format 13 maps every code point in a group to the same glyph id, unlike format 12, which
      // increments the id across the group.
      BinaryPrimitives.WriteUInt16BigEndian(u, 13);
      BinaryPrimitives.WriteUInt32BigEndian(u[4..], (uint)subLen);
      BinaryPrimitives.WriteUInt32BigEndian(u[12..], (uint)segments.Count);
      for (int i = 0; i < segments.Count; i++)
      {
        // Glyph-id groups: (startChar, endChar, glyphID).
        var g = u[(16 + 12 * i)..];
        BinaryPrimitives.WriteUInt32BigEndian(g, (uint)segments[i].Lo);
        BinaryPrimitives.WriteUInt32BigEndian(g[4..], (uint)segments[i].Hi);
        BinaryPrimitives.WriteUInt32BigEndian(g[8..], (uint)segments[i].Glyph);
      }
      return d;
    }

    // Glyph classes: the one-em glyph is a base, the zero-width glyph a mark.
    static byte[] Gdef()
    {
      var d = new byte[22];
      var s = d.AsSpan();
      BinaryPrimitives.WriteUInt32BigEndian(s, 0x00010000);
      BinaryPrimitives.WriteUInt16BigEndian(s[4..], 12); // glyphClassDef at 12
      var c = s[12..];
      BinaryPrimitives.WriteUInt16BigEndian(c, 1); // format 1
      BinaryPrimitives.WriteUInt16BigEndian(c[2..], 1); // startGlyphID
      BinaryPrimitives.WriteUInt16BigEndian(c[4..], 2); // glyphCount
      BinaryPrimitives.WriteUInt16BigEndian(c[6..], 1); // base
      BinaryPrimitives.WriteUInt16BigEndian(c[8..], 3); // mark
      return d;
    }

    // Scripts and features without any lookups: every script shares one
    // LangSys that lists all features, and every feature points at the
    // same empty feature table.
    static byte[] Gsub()
    {
      string[] features = { "fina", "init", "isol", "medi", "rlig" };
      string[] scripts = { "DFLT", "arab", "lao ", "thai" };
      // lookup holds the LangSys size: 6 bytes of header plus 2 per feature index. langSys is the
      // whole ScriptList: count, 6-byte script records, one 4-byte Script table, then that
      // LangSys.
      int lookup = 6 + 2 * features.Length, langSys = 2 + 6 * scripts.Length + 4 + lookup;
      int featureSize = 2 + 6 * features.Length + 4;
      // With 4 scripts and 5 features: ScriptList at 10 is 2 + 24 + 4 + 16 = 46 bytes, FeatureList
      // at 56 is 36 bytes, LookupList at 92 with a zero count.
      int scriptList = 10, featureList = scriptList + langSys, lookupList = featureList + featureSize;
      var d = new byte[lookupList + 2];
      var s = d.AsSpan();
      BinaryPrimitives.WriteUInt32BigEndian(s, 0x00010000);
      BinaryPrimitives.WriteUInt16BigEndian(s[4..], (ushort)scriptList);
      BinaryPrimitives.WriteUInt16BigEndian(s[6..], (ushort)featureList);
      BinaryPrimitives.WriteUInt16BigEndian(s[8..], (ushort)lookupList);
      // ScriptList
      var sl = s[scriptList..];
      BinaryPrimitives.WriteUInt16BigEndian(sl, (ushort)scripts.Length);
      // Every script record points at the same Script table, so all scripts share one default
      // LangSys.
      int langAt = 2 + 6 * scripts.Length;
      for (int i = 0; i < scripts.Length; i++)
      {
        Encoding.ASCII.GetBytes(scripts[i]).CopyTo(sl[(2 + 6 * i)..]);
        BinaryPrimitives.WriteUInt16BigEndian(sl[(6 + 6 * i)..], (ushort)langAt);
      }
      // The default LangSys offset is 4, relative to the Script table, placing it straight after
      // the table's 4-byte header.
      BinaryPrimitives.WriteUInt16BigEndian(sl[langAt..], 4); // LangSys
      var ls = sl[(langAt + 4)..];
      BinaryPrimitives.WriteUInt16BigEndian(ls[2..], 0xFFFF); // required feature
      BinaryPrimitives.WriteUInt16BigEndian(ls[4..], (ushort)features.Length);
      for (int i = 0; i < features.Length; i++)
        BinaryPrimitives.WriteUInt16BigEndian(ls[(6 + 2 * i)..], (ushort)i);
      // FeatureList
      var fl = s[featureList..];
      BinaryPrimitives.WriteUInt16BigEndian(fl, (ushort)features.Length);
      // Every feature record points past the records at one shared 4-byte empty feature table with
      // no lookups; the zero bytes from allocation fill it.
      int ftAt = 2 + 6 * features.Length;
      for (int i = 0; i < features.Length; i++)
      {
        Encoding.ASCII.GetBytes(features[i]).CopyTo(fl[(2 + 6 * i)..]);
        BinaryPrimitives.WriteUInt16BigEndian(fl[(6 + 6 * i)..], (ushort)ftAt);
      }
      return d;
    }

    static byte[] Name()
    {
      // family, subfamily, unique id, full name, PostScript name
      string[] vals = { "PdfPecker Text Layer", "Regular", "PdfPecker Text Layer",
                        "PdfPecker Text Layer", "PdfPeckerTextLayer" };
      int[] ids = { 1, 2, 3, 4, 6 };
      var utf16 = Array.ConvertAll(vals, v => System.Text.Encoding.BigEndianUnicode.GetBytes(v));
      // String storage starts after the 6-byte header and a 12-byte record per name.
      int storage = 6 + 12 * vals.Length;
      var d = new byte[storage + Array.ConvertAll(utf16, x => x.Length).Sum()];
      var s = d.AsSpan();
      BinaryPrimitives.WriteUInt16BigEndian(s[2..], (ushort)vals.Length);
      BinaryPrimitives.WriteUInt16BigEndian(s[4..], (ushort)storage);
      int off = 0;
      for (int i = 0; i < vals.Length; i++)
      {
        var r = s[(6 + 12 * i)..];
        BinaryPrimitives.WriteUInt16BigEndian(r, 3); // platform Windows
        BinaryPrimitives.WriteUInt16BigEndian(r[2..], 1); // encoding Unicode
        BinaryPrimitives.WriteUInt16BigEndian(r[4..], 0x0409); // language en-US
        BinaryPrimitives.WriteUInt16BigEndian(r[6..], (ushort)ids[i]);
        BinaryPrimitives.WriteUInt16BigEndian(r[8..], (ushort)utf16[i].Length);
        BinaryPrimitives.WriteUInt16BigEndian(r[10..], (ushort)off);
        utf16[i].CopyTo(d, storage + off);
        off += utf16[i].Length;
      }
      return d;
    }

    static byte[] Post()
    {
      var d = new byte[32];
      BinaryPrimitives.WriteUInt32BigEndian(d, 0x00030000); // format 3.0
      return d;
    }
  }
}
