using System.Collections.Generic;

namespace PdfPecker.Fonts;

// WinAnsiEncoding, Unicode -> code byte. Printable ASCII and 0xA0–0xFF map to themselves,
// controls below 0x20 read as space, the characters of the 0x80–0x9F row map to their codes,
// and a few look-alike characters (dashes, spaces, primes, bullets, arrows, comparison signs)
// fold onto near glyphs. Anything else encodes as '?'.
internal static class WinAnsi
{
    // Unicode values of codes 0x80–0x9F; zero marks the five undefined codes (0x81, 0x8D,
    // 0x8F, 0x90, 0x9D).
    private static readonly ushort[] C1 =
        [0x20AC, 0, 0x201A, 0x0192, 0x201E, 0x2026, 0x2020, 0x2021, 0x02C6, 0x2030, 0x0160, 0x2039,
         0x0152, 0, 0x017D, 0, 0, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013, 0x2014, 0x02DC, 0x2122, 0x0161, 0x203A, 0x0153, 0, 0x017E, 0x0178];

    // The Unicode value of a code in 0x80–0x9F; an undefined code answers itself.
    public static int C1ToUnicode(int value) { int u = C1[value - 0x80]; return u != 0 ? u : value; }

    /// <summary>
    /// Fold targets, then the 0x80-0x9F row characters added last so they win over any fold.
    /// </summary>
    private static Dictionary<char, byte> BuildExtra()
    {
        Dictionary<char, byte> extra = new()
        {
            ['−'] = 0x2D, ['‐'] = 0x2D, ['‑'] = 0x2D, ['‒'] = 0x96, ['―'] = 0x97,
            ['\u2002'] = 0x20, ['\u2003'] = 0x20, ['\u2009'] = 0x20, ['\u200A'] = 0x20, ['\u202F'] = 0xA0,
            ['′'] = (byte)'\'', ['″'] = (byte)'"', ['⁄'] = (byte)'/', ['∙'] = 0x95, ['●'] = 0x95,
            ['✓'] = (byte)'v', ['←'] = (byte)'<', ['→'] = (byte)'>', ['≤'] = (byte)'<', ['≥'] = (byte)'>',
        };
        // Zero marks undefined codes, which get no reverse mapping.
        for (int i = 0; i < C1.Length; i++)
            if (C1[i] != 0) extra[(char)C1[i]] = (byte)(0x80 + i);
        return extra;
    }

    /// <summary>Whether the character encodes as itself: printable ASCII, Latin-1, or a
    /// character of the 0x80–0x9F row.</summary>
    public static bool IsExact(char c) =>
        c is >= (char)0x20 and < '\x7F' or >= '\xA0' and <= '\xFF'
        || c >= '\x80' && Table[c] is >= 0x80 and < 0xA0 && C1[Table[c] - 0x80] == c;

    /// <summary>
    /// Total over char: the table holds every UTF-16 unit, so no lookup can miss.
    /// </summary>
    public static byte Encode(char c) => Table[c];

    /// <summary>
    /// Built once, covering all 65536 units; unmapped ones become '?'.
    /// </summary>
    private static byte[] BuildTable()
    {
        var t = new byte[65536];
        for (int c = 0; c < t.Length; c++)
            t[c] = c is < 128 ? (c >= 32 ? (byte)c : (byte)0x20)
                : c is >= 160 and <= 255 ? (byte)c
                : Extra.TryGetValue((char)c, out byte b) ? b : (byte)'?';
        return t;
    }

    /// <summary>
    /// Must be declared before Table: static initializers run in text order and BuildTable reads
    /// Extra.
    /// </summary>
    private static readonly Dictionary<char, byte> Extra = BuildExtra();
    private static readonly byte[] Table = BuildTable();
}
