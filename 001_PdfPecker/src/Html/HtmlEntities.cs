namespace PdfPecker.Html;

/// <summary>
/// Named character references known to the decoder, plus numeric character references. The
/// table is stored as a space-separated string of name=hex code point pairs and split once.
/// </summary>
static class HtmlEntities
{
    static readonly Dictionary<string, string> Named = Build();

    #region Table
    const string Table =
        "amp=26 lt=3C gt=3E quot=22 apos=27 nbsp=A0 iexcl=A1 cent=A2 pound=A3 curren=A4 yen=A5 "+

        "brvbar=A6 sect=A7 uml=A8 copy=A9 ordf=AA laquo=AB not=AC shy=AD reg=AE macr=AF "+

        "deg=B0 plusmn=B1 sup2=B2 sup3=B3 acute=B4 micro=B5 para=B6 middot=B7 cedil=B8 "+

        "sup1=B9 ordm=BA raquo=BB frac14=BC frac12=BD frac34=BE iquest=BF "+

        "Agrave=C0 Aacute=C1 Acirc=C2 Atilde=C3 Auml=C4 Aring=C5 AElig=C6 Ccedil=C7 "+

        "Egrave=C8 Eacute=C9 Ecirc=CA Euml=CB Igrave=CC Iacute=CD Icirc=CE Iuml=CF "+

        "ETH=D0 Ntilde=D1 Ograve=D2 Oacute=D3 Ocirc=D4 Otilde=D5 Ouml=D6 times=D7 "+

        "Oslash=D8 Ugrave=D9 Uacute=DA Ucirc=DB Uuml=DC Yacute=DD THORN=DE szlig=DF "+

        "agrave=E0 aacute=E1 acirc=E2 atilde=E3 auml=E4 aring=E5 aelig=E6 ccedil=E7 "+

        "egrave=E8 eacute=E9 ecirc=EA euml=EB igrave=EC iacute=ED icirc=EE iuml=EF "+

        "eth=F0 ntilde=F1 ograve=F2 oacute=F3 ocirc=F4 otilde=F5 ouml=F6 divide=F7 "+

        "oslash=F8 ugrave=F9 uacute=FA ucirc=FB uuml=FC yacute=FD thorn=FE yuml=FF "+

        "OElig=152 oelig=153 Scaron=160 scaron=161 Yuml=178 fnof=192 circ=2C6 tilde=2DC "+

        "ensp=2002 emsp=2003 thinsp=2009 zwnj=200C zwj=200D lrm=200E rlm=200F "+

        "ndash=2013 mdash=2014 lsquo=2018 rsquo=2019 sbquo=201A ldquo=201C rdquo=201D "+

        "bdquo=201E dagger=2020 Dagger=2021 bull=2022 hellip=2026 permil=2030 "+

        "prime=2032 Prime=2033 lsaquo=2039 rsaquo=203A euro=20AC trade=2122 "+

        "larr=2190 uarr=2191 rarr=2192 darr=2193 harr=2194 minus=2212 le=2264 ge=2265 "+
        "ne=2260 infin=221E asymp=2248 check=2713 hearts=2665 "+

        "Alpha=391 alpha=3B1 Beta=392 beta=3B2 Gamma=393 gamma=3B3 "+

        "Delta=394 delta=3B4 pi=3C0 Pi=3A0 sigma=3C3 Sigma=3A3 Omega=3A9 omega=3C9 mu=3BC";
    #endregion

    static Dictionary<string, string> Build()
    {
        // Entries are split on single spaces, so the table must never hold a double space or a
        // trailing one; an empty entry has no '=' and would fail to parse.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in Table.Split(' '))
        {
            var eq = e.IndexOf('=');
            // The code point after '=' is parsed as hex, so "amp=26" maps "amp" to U+0026.
            int code = int.Parse(e.AsSpan(eq + 1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture);
            // A later duplicate name overwrites an earlier one instead of throwing.
            map[e[..eq]] = char.ConvertFromUtf32(code);
        }
        return map;
    }

    public static bool TryGetNamed(string name, out string value) => Named.TryGetValue(name, out value!);

    /// <summary>
    /// Replaces character references in running text. HTML5 semicolons are optional, so the
    /// longest name that matches is taken and "&copy2024" comes out as "©2024". Unknown
    /// references stay literal.
    /// </summary>
    public static string Decode(string s)
    {
        int amp = s.IndexOf('&');
        if (amp < 0)
            return s;
        var sb = new System.Text.StringBuilder(s.Length);
        // Text before the first '&' is copied in one call; input with no '&' returns the same
        // string without a builder.
        sb.Append(s, 0, amp);
        int i = amp;
        while (i < s.Length)
        {
            char c = s[i];
            if (c != '&')
            {
                sb.Append(c);
                i++;
                continue;
            }
            switch (TryDecodeAt(s, i, sb))
            {
                // No reference matched, so the '&' stays literal and scanning resumes at the next
                // character.
                case 0:
                    sb.Append('&');
                    i++;
                    break;
                case var n:
                    i += n;
                    break;
            }
        }
        return sb.ToString();
    }

    /// <returns>Length consumed, or 0 on no match.</returns>
    static int TryDecodeAt(string s, int i, System.Text.StringBuilder sb)
    {
        int p = i + 1;
        if (p >= s.Length)
            return 0;
        if (s[p] == '#')
        {
            int q = p + 1;
            // Only an 'x' or 'X' straight after '#' selects hex; "&#x;" then has no digits and
            // stays literal.
            bool hex = q < s.Length && (s[q] == 'x' || s[q] == 'X');
            if (hex)
                q++;
            int digits = q, v = 0;
            // At most eight digits are read, which keeps v inside int range: eight hex digits
            // reach 0xFFFFFFFF, which wraps to a negative value and is then replaced by U+FFFD.
            while (q < s.Length && q - digits < 8)
            {
                int d = HexVal(s[q]);
                // HexVal accepts a-f, so decimal references stop at the first digit above 9;
                // "&#12a" reads 12 and leaves "a" as text.
                if (d < 0 || (!hex && d > 9))
                    break;
                v = v * (hex ? 16 : 10) + d;
                q++;
            }
            if (q == digits)
                return 0;
            if (q < s.Length && s[q] == ';')
                q++;
            // Zero, values above U+10FFFF and surrogates cannot go through ConvertFromUtf32, so
            // they become U+FFFD.
            if (v <= 0 || v > 0x10FFFF || v is >= 0xD800 and <= 0xDFFF)
                v = 0xFFFD;
            // Code points 0x80 to 0x9F are mapped through the Windows-1252 table, so "&#150;" is
            // decoded by WinAnsi rather than as a C1 control.
            if (v is >= 0x80 and <= 0x9F)
                v = PdfPecker.Fonts.WinAnsi.C1ToUnicode(v);
            sb.Append(char.ConvertFromUtf32(v));
            return q - i;
        }
        int e = p;
        // Candidate names are capped at ten letters or digits; a longer table name would never
        // match.
        while (e < s.Length && e - p < 10 && char.IsLetterOrDigit(s[e]))
            e++;
        if (e == p)
            return 0;
        // Prefixes are tried from longest to shortest, down to two characters, so "&copy2024"
        // matches "copy" and leaves "2024" as text.
        for (int len = e - p; len >= 2; len--)
        {
            if (!Named.TryGetValue(s.Substring(p, len), out string? val))
                continue;
            int end = p + len;
            if (end < s.Length && s[end] == ';')
                end++;
            sb.Append(val);
            return end - i;
        }
        return 0;
    }

    static int HexVal(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };
}
