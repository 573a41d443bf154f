/*
 * Turns the character codes of PDF simple fonts into glyph names and Unicode characters. ByName
 * picks one of three 256-entry code-to-glyph-name tables from the encoding name a font dictionary
 * gives. A byte code indexes that table, and NameToUnicode turns the glyph name into a code point.
 * NameToUnicode asks the standard font pack's glyph list first and falls back on Hex to parse the
 * uniXXXX and uXXXX[XX] forms. Symbol and ZapfDingbats bypass glyph names through their own
 * code-to-Unicode int tables, and DingbatsNames maps that font's glyph names back to codes. Every
 * table is a static readonly field shared by all callers, so none holds per-font state.
 */
namespace PdfPecker.Rendering.Fonts;

/// <summary>
/// The simple-font encodings a PDF names (StandardEncoding, WinAnsiEncoding, MacRomanEncoding)
/// as code to glyph name tables, the built-in tables of Symbol and ZapfDingbats as code to
/// Unicode, and glyph names to Unicode through the glyph list the standard font pack carries.
/// </summary>
internal static class Encodings
{
	/// <summary>The encoding a PDF names, or null for a name that is none of these.</summary>
	public static string?[]? ByName(string? name) => name switch
	{
		"StandardEncoding" => Standard,
		"WinAnsiEncoding" => WinAnsi,
		"MacRomanEncoding" => MacRoman,
		_ => null,
	};

	/// <summary>
	/// A glyph name's character: the glyph list first, then the uniXXXX and uXXXX[XX] forms.
	/// -1 when the name says nothing.
	/// </summary>
	public static int NameToUnicode(string name)
	{
		// The pack's glyph list is asked before any hex parsing, so a name it knows keeps its
		// listed character even when the name also has the uniXXXX or uXXXX shape. Both hex
		// branches below run only for names the list does not hold.
		if (StandardFontPack.NameToUnicode(name) is int known)
			return known;
		// uniXXXX may carry several characters; the first one counts.
		if (name.Length >= 7 && name.StartsWith("uni", StringComparison.Ordinal) && Hex(name.AsSpan(3, 4)) is var uni and >= 0)
			return uni is >= 0xD800 and <= 0xDFFF ? -1 : uni;
		// After the 'u', a length of 5 to 7 leaves 4 to 6 hex digits, and Hex parses all of them.
		// For "u1F600", Hex("1F600") gives 0x1F600 (128512), which is returned. Six digits can
		// reach 0xFFFFFF, so this branch also rejects values above 0x10FFFF; the uni branch reads
		// only four digits and cannot go past 0xFFFF. A "uni" name whose four digits fail Hex also
		// reaches this branch, but Hex then stops at the 'n' and returns -1. A uni name whose
		// digits parse never gets here, even when it maps to -1 as a surrogate.
		if (name.Length is >= 5 and <= 7 && name[0] == 'u' && Hex(name.AsSpan(1)) is var u and >= 0)
			return u is >= 0xD800 and <= 0xDFFF or > 0x10FFFF ? -1 : u;
		// Names in neither form land here, such as the ZapfDingbats "a1" style names. So do names
		// with lower-case hex digits like "uni00e9", because Hex accepts only 0-9 and A-F.
		return -1;
	}

	/// <summary>Upper-case hexadecimal digits as a number; -1 for anything else.</summary>
	static int Hex(ReadOnlySpan<char> digits)
	{
		// An empty span would give 0 here rather than -1. Both callers in NameToUnicode pass 4 to
		// 6 digits, so that case does not arise from them.
		var value = 0;
		// The digits are read left to right, most significant first. Each step shifts the value so
		// far up one hex place before adding the new digit.
		foreach (var c in digits)
		{
			// Only '0'-'9' and upper-case 'A'-'F' map to 0-15, and every other character,
			// lower-case 'a'-'f' included, becomes -1. The mapping works on the char values
			// directly, with no culture or case folding.
			var d = c is >= '0' and <= '9' ? c - '0' : c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;
			// The first character that is not a digit ends the parse with -1, and no partial value
			// is returned. "uni00G1" therefore fails as a whole rather than yielding 0.
			if (d < 0)
				return -1;
			// For "00B2" the value goes 0, 0, 11, then 11*16+2 = 178. That is the character
			// WinAnsi's "uni00B2" name at code 0xB2 resolves to if the glyph list lacks it. With
			// at most six digits from the callers, the value peaks at 0xFFFFFF and cannot overflow
			// an int.
			value = value * 16 + d;
		}
		// The result is never negative for valid input. That lets the callers' "is var x and >= 0"
		// patterns tell a parsed value from the -1 failure.
		return value;
	}

	/// <summary>
	/// Indexed by the byte code 0-255, null where the encoding places no glyph: codes 0-31, 127,
	/// 128-159 and scattered slots above 160. At 0x27 and 0x60 it names "quoteright" and
	/// "quoteleft", where WinAnsi and MacRoman name "quotesingle" and "grave". ByName hands out
	/// this same array instance. Writing into it would change the encoding for every font that uses
	/// it afterwards, so callers treat the contents as read-only.
	/// </summary>
	public static readonly string?[] Standard =
	[
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		"space", "exclam", "quotedbl", "numbersign", "dollar", "percent", "ampersand", "quoteright",
		"parenleft", "parenright", "asterisk", "plus", "comma", "hyphen", "period", "slash",
		"zero", "one", "two", "three", "four", "five", "six", "seven",
		"eight", "nine", "colon", "semicolon", "less", "equal", "greater", "question",
		"at", "A", "B", "C", "D", "E", "F", "G",
		"H", "I", "J", "K", "L", "M", "N", "O",
		"P", "Q", "R", "S", "T", "U", "V", "W",
		"X", "Y", "Z", "bracketleft", "backslash", "bracketright", "asciicircum", "underscore",
		"quoteleft", "a", "b", "c", "d", "e", "f", "g",
		"h", "i", "j", "k", "l", "m", "n", "o",
		"p", "q", "r", "s", "t", "u", "v", "w",
		"x", "y", "z", "braceleft", "bar", "braceright", "asciitilde", null,
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, "exclamdown", "cent", "sterling", "fraction", "yen", "florin", "section",
		"currency", "quotesingle", "quotedblleft", "guillemotleft", "guilsinglleft", "guilsinglright", "fi", "fl",
		null, "endash", "dagger", "daggerdbl", "periodcentered", null, "paragraph", "bullet",
		"quotesinglbase", "quotedblbase", "quotedblright", "guillemotright", "ellipsis", "perthousand", null, "questiondown",
		null, "grave", "acute", "circumflex", "tilde", "macron", "breve", "dotaccent",
		"dieresis", null, "ring", "cedilla", null, "hungarumlaut", "ogonek", "caron",
		"emdash", null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, "AE", null, "ordfeminine", null, null, null, null,
		"Lslash", "Oslash", "OE", "ordmasculine", null, null, null, null,
		null, "ae", null, null, null, "dotlessi", null, null,
		"lslash", "oslash", "oe", "germandbls", null, null, null, null,
	];

	/// <summary>
	/// Indexed by byte code like Standard, but 128-159 are mostly filled, with null left at 0x81,
	/// 0x8D, 0x8F, 0x90 and 0x9D. The same name can sit at two codes: "space" at 0x20 and 0xA0,
	/// "hyphen" at 0x2D and 0xAD. A reverse lookup from glyph name to code is therefore not unique.
	/// Three slots use uni names ("uni00B2", "uni00B3", "uni00B9"), which NameToUnicode can resolve
	/// through its uniXXXX branch if the glyph list does not know them.
	/// </summary>
	public static readonly string?[] WinAnsi =
	[
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		"space", "exclam", "quotedbl", "numbersign", "dollar", "percent", "ampersand", "quotesingle",
		"parenleft", "parenright", "asterisk", "plus", "comma", "hyphen", "period", "slash",
		"zero", "one", "two", "three", "four", "five", "six", "seven",
		"eight", "nine", "colon", "semicolon", "less", "equal", "greater", "question",
		"at", "A", "B", "C", "D", "E", "F", "G",
		"H", "I", "J", "K", "L", "M", "N", "O",
		"P", "Q", "R", "S", "T", "U", "V", "W",
		"X", "Y", "Z", "bracketleft", "backslash", "bracketright", "asciicircum", "underscore",
		"grave", "a", "b", "c", "d", "e", "f", "g",
		"h", "i", "j", "k", "l", "m", "n", "o",
		"p", "q", "r", "s", "t", "u", "v", "w",
		"x", "y", "z", "braceleft", "bar", "braceright", "asciitilde", null,
		"Euro", null, "quotesinglbase", "florin", "quotedblbase", "ellipsis", "dagger", "daggerdbl",
		"circumflex", "perthousand", "Scaron", "guilsinglleft", "OE", null, "Zcaron", null,
		null, "quoteleft", "quoteright", "quotedblleft", "quotedblright", "bullet", "endash", "emdash",
		"tilde", "trademark", "scaron", "guilsinglright", "oe", null, "zcaron", "Ydieresis",
		"space", "exclamdown", "cent", "sterling", "currency", "yen", "brokenbar", "section",
		"dieresis", "copyright", "ordfeminine", "guillemotleft", "logicalnot", "hyphen", "registered", "macron",
		"degree", "plusminus", "uni00B2", "uni00B3", "acute", "mu", "paragraph", "periodcentered",
		"cedilla", "uni00B9", "ordmasculine", "guillemotright", "onequarter", "onehalf", "threequarters", "questiondown",
		"Agrave", "Aacute", "Acircumflex", "Atilde", "Adieresis", "Aring", "AE", "Ccedilla",
		"Egrave", "Eacute", "Ecircumflex", "Edieresis", "Igrave", "Iacute", "Icircumflex", "Idieresis",
		"Eth", "Ntilde", "Ograve", "Oacute", "Ocircumflex", "Otilde", "Odieresis", "multiply",
		"Oslash", "Ugrave", "Uacute", "Ucircumflex", "Udieresis", "Yacute", "Thorn", "germandbls",
		"agrave", "aacute", "acircumflex", "atilde", "adieresis", "aring", "ae", "ccedilla",
		"egrave", "eacute", "ecircumflex", "edieresis", "igrave", "iacute", "icircumflex", "idieresis",
		"eth", "ntilde", "ograve", "oacute", "ocircumflex", "otilde", "odieresis", "divide",
		"oslash", "ugrave", "uacute", "ucircumflex", "udieresis", "yacute", "thorn", "ydieresis",
	];

	/// <summary>
	/// Indexed by byte code, with every slot from 128 to 255 holding a name, so only 0-31 and 127
	/// are null. Most ASCII-range names match WinAnsi, including "quotesingle" at 0x27 and "grave"
	/// at 0x60. Above 127 the order differs completely, for example "Adieresis" at 0x80 and
	/// "dagger" at 0xA0. Entries such as "nbspace" and "apple" reach Unicode only if the font
	/// pack's glyph list knows them, because neither has a uni or u hex form.
	/// </summary>
	public static readonly string?[] MacRoman =
	[
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		null, null, null, null, null, null, null, null,
		"space", "exclam", "quotedbl", "numbersign", "dollar", "percent", "ampersand", "quotesingle",
		"parenleft", "parenright", "asterisk", "plus", "comma", "hyphen", "period", "slash",
		"zero", "one", "two", "three", "four", "five", "six", "seven",
		"eight", "nine", "colon", "semicolon", "less", "equal", "greater", "question",
		"at", "A", "B", "C", "D", "E", "F", "G",
		"H", "I", "J", "K", "L", "M", "N", "O",
		"P", "Q", "R", "S", "T", "U", "V", "W",
		"X", "Y", "Z", "bracketleft", "backslash", "bracketright", "asciicircum", "underscore",
		"grave", "a", "b", "c", "d", "e", "f", "g",
		"h", "i", "j", "k", "l", "m", "n", "o",
		"p", "q", "r", "s", "t", "u", "v", "w",
		"x", "y", "z", "braceleft", "bar", "braceright", "asciitilde", null,
		"Adieresis", "Aring", "Ccedilla", "Eacute", "Ntilde", "Odieresis", "Udieresis", "aacute",
		"agrave", "acircumflex", "adieresis", "atilde", "aring", "ccedilla", "eacute", "egrave",
		"ecircumflex", "edieresis", "iacute", "igrave", "icircumflex", "idieresis", "ntilde", "oacute",
		"ograve", "ocircumflex", "odieresis", "otilde", "uacute", "ugrave", "ucircumflex", "udieresis",
		"dagger", "degree", "cent", "sterling", "section", "bullet", "paragraph", "germandbls",
		"registered", "copyright", "trademark", "acute", "dieresis", "notequal", "AE", "Oslash",
		"infinity", "plusminus", "lessequal", "greaterequal", "yen", "mu", "partialdiff", "summation",
		"product", "pi", "integral", "ordfeminine", "ordmasculine", "Omega", "ae", "oslash",
		"questiondown", "exclamdown", "logicalnot", "radical", "florin", "approxequal", "Delta", "guillemotleft",
		"guillemotright", "ellipsis", "nbspace", "Agrave", "Atilde", "Otilde", "OE", "oe",
		"endash", "emdash", "quotedblleft", "quotedblright", "quoteleft", "quoteright", "divide", "lozenge",
		"ydieresis", "Ydieresis", "fraction", "currency", "guilsinglleft", "guilsinglright", "fi", "fl",
		"daggerdbl", "periodcentered", "quotesinglbase", "quotedblbase", "perthousand", "Acircumflex", "Ecircumflex", "Aacute",
		"Edieresis", "Egrave", "Iacute", "Icircumflex", "Idieresis", "Igrave", "Oacute", "Ocircumflex",
		"apple", "Ograve", "Uacute", "Ucircumflex", "Ugrave", "dotlessi", "circumflex", "tilde",
		"macron", "breve", "dotaccent", "ring", "cedilla", "hungarumlaut", "ogonek", "caron",
	];

	/// <summary>The Symbol font's built-in encoding, code to Unicode; -1 where no glyph sits.</summary>
	public static readonly int[] SymbolUnicode =
	[
		-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
		-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
		-1, -1, -1, -1, -1, -1, -1, -1, 0x0020, 0x0021, 0x2200, 0x0023,
		0x2203, 0x0025, 0x0026, 0x220B, 0x0028, 0x0029, 0x2217, 0x002B, 0x002C, 0x2212, 0x002E, 0x002F,
		0x0030, 0x0031, 0x0032, 0x0033, 0x0034, 0x0035, 0x0036, 0x0037, 0x0038, 0x0039, 0x003A, 0x003B,
		0x003C, 0x003D, 0x003E, 0x003F, 0x2245, 0x0391, 0x0392, 0x03A7, 0x2206, 0x0395, 0x03A6, 0x0393,
		0x0397, 0x0399, 0x03D1, 0x039A, 0x039B, 0x039C, 0x039D, 0x039F, 0x03A0, 0x0398, 0x03A1, 0x03A3,
		0x03A4, 0x03A5, 0x03C2, 0x2126, 0x039E, 0x03A8, 0x0396, 0x005B, 0x2234, 0x005D, 0x22A5, 0x005F,
		0xF8E5, 0x03B1, 0x03B2, 0x03C7, 0x03B4, 0x03B5, 0x03C6, 0x03B3, 0x03B7, 0x03B9, 0x03D5, 0x03BA,
		0x03BB, 0x00B5, 0x03BD, 0x03BF, 0x03C0, 0x03B8, 0x03C1, 0x03C3, 0x03C4, 0x03C5, 0x03D6, 0x03C9,
		0x03BE, 0x03C8, 0x03B6, 0x007B, 0x007C, 0x007D, 0x223C, -1, 0xF8FF, -1, -1, -1,
		-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
		-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
		-1, -1, -1, -1, 0x20AC, 0x03D2, 0x2032, 0x2264, 0x2044, 0x221E, 0x0192, 0x2663,
		0x2666, 0x2665, 0x2660, 0x2194, 0x2190, 0x2191, 0x2192, 0x2193, 0x00B0, 0x00B1, 0x2033, 0x2265,
		0x00D7, 0x221D, 0x2202, 0x2022, 0x00F7, 0x2260, 0x2261, 0x2248, 0x2026, 0xF8E6, 0xF8E7, 0x21B5,
		0x2135, 0x2111, 0x211C, 0x2118, 0x2297, 0x2295, 0x2205, 0x2229, 0x222A, 0x2283, 0x2287, 0x2284,
		0x2282, 0x2286, 0x2208, 0x2209, 0x2220, 0x2207, 0xF6DA, 0xF6D9, 0xF6DB, 0x220F, 0x221A, 0x22C5,
		0x00AC, 0x2227, 0x2228, 0x21D4, 0x21D0, 0x21D1, 0x21D2, 0x21D3, 0x25CA, 0x2329, 0xF8E8, 0xF8E9,
		0xF8EA, 0x2211, 0xF8EB, 0xF8EC, 0xF8ED, 0xF8EE, 0xF8EF, 0xF8F0, 0xF8F1, 0xF8F2, 0xF8F3, 0xF8F4,
		-1, 0x232A, 0x222B, 0x2320, 0xF8F5, 0x2321, 0xF8F6, 0xF8F7, 0xF8F8, 0xF8F9, 0xF8FA, 0xF8FB,
		0xF8FC, 0xF8FD, 0xF8FE, -1,
	];

	/// <summary>The ZapfDingbats font's built-in encoding, code to Unicode; -1 where no glyph sits.</summary>
	public static readonly int[] DingbatsUnicode =
	[
		-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
		-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
		-1, -1, -1, -1, -1, -1, -1, -1, 0x0020, 0x2701, 0x2702, 0x2703,
		0x2704, 0x260E, 0x2706, 0x2707, 0x2708, 0x2709, 0x261B, 0x261E, 0x270C, 0x270D, 0x270E, 0x270F,
		0x2710, 0x2711, 0x2712, 0x2713, 0x2714, 0x2715, 0x2716, 0x2717, 0x2718, 0x2719, 0x271A, 0x271B,
		0x271C, 0x271D, 0x271E, 0x271F, 0x2720, 0x2721, 0x2722, 0x2723, 0x2724, 0x2725, 0x2726, 0x2727,
		0x2605, 0x2729, 0x272A, 0x272B, 0x272C, 0x272D, 0x272E, 0x272F, 0x2730, 0x2731, 0x2732, 0x2733,
		0x2734, 0x2735, 0x2736, 0x2737, 0x2738, 0x2739, 0x273A, 0x273B, 0x273C, 0x273D, 0x273E, 0x273F,
		0x2740, 0x2741, 0x2742, 0x2743, 0x2744, 0x2745, 0x2746, 0x2747, 0x2748, 0x2749, 0x274A, 0x274B,
		0x25CF, 0x274D, 0x25A0, 0x274F, 0x2750, 0x2751, 0x2752, 0x25B2, 0x25BC, 0x25C6, 0x2756, 0x25D7,
		0x2758, 0x2759, 0x275A, 0x275B, 0x275C, 0x275D, 0x275E, -1, 0x2768, 0x2769, 0x276A, 0x276B,
		0x276C, 0x276D, 0x276E, 0x276F, 0x2770, 0x2771, 0x2772, 0x2773, 0x2774, 0x2775, -1, -1,
		-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
		-1, -1, -1, -1, -1, 0x2761, 0x2762, 0x2763, 0x2764, 0x2765, 0x2766, 0x2767,
		0x2663, 0x2666, 0x2665, 0x2660, 0x2460, 0x2461, 0x2462, 0x2463, 0x2464, 0x2465, 0x2466, 0x2467,
		0x2468, 0x2469, 0x2776, 0x2777, 0x2778, 0x2779, 0x277A, 0x277B, 0x277C, 0x277D, 0x277E, 0x277F,
		0x2780, 0x2781, 0x2782, 0x2783, 0x2784, 0x2785, 0x2786, 0x2787, 0x2788, 0x2789, 0x278A, 0x278B,
		0x278C, 0x278D, 0x278E, 0x278F, 0x2790, 0x2791, 0x2792, 0x2793, 0x2794, 0x2192, 0x2194, 0x2195,
		0x2798, 0x2799, 0x279A, 0x279B, 0x279C, 0x279D, 0x279E, 0x279F, 0x27A0, 0x27A1, 0x27A2, 0x27A3,
		0x27A4, 0x27A5, 0x27A6, 0x27A7, 0x27A8, 0x27A9, 0x27AA, 0x27AB, 0x27AC, 0x27AD, 0x27AE, 0x27AF,
		-1, 0x27B1, 0x27B2, 0x27B3, 0x27B4, 0x27B5, 0x27B6, 0x27B7, 0x27B8, 0x27B9, 0x27BA, 0x27BB,
		0x27BC, 0x27BD, 0x27BE, -1,
	];

	/// <summary>ZapfDingbats glyph names and the codes they sit at.</summary>
	public static readonly Dictionary<string, int> DingbatsNames = new(StringComparer.Ordinal)
	{
		["space"] = 0x20, ["a1"] = 0x21, ["a2"] = 0x22, ["a202"] = 0x23, ["a3"] = 0x24, ["a4"] = 0x25,
		["a5"] = 0x26, ["a119"] = 0x27, ["a118"] = 0x28, ["a117"] = 0x29, ["a11"] = 0x2A, ["a12"] = 0x2B,
		["a13"] = 0x2C, ["a14"] = 0x2D, ["a15"] = 0x2E, ["a16"] = 0x2F, ["a105"] = 0x30, ["a17"] = 0x31,
		["a18"] = 0x32, ["a19"] = 0x33, ["a20"] = 0x34, ["a21"] = 0x35, ["a22"] = 0x36, ["a23"] = 0x37,
		["a24"] = 0x38, ["a25"] = 0x39, ["a26"] = 0x3A, ["a27"] = 0x3B, ["a28"] = 0x3C, ["a6"] = 0x3D,
		["a7"] = 0x3E, ["a8"] = 0x3F, ["a9"] = 0x40, ["a10"] = 0x41, ["a29"] = 0x42, ["a30"] = 0x43,
		["a31"] = 0x44, ["a32"] = 0x45, ["a33"] = 0x46, ["a34"] = 0x47, ["a35"] = 0x48, ["a36"] = 0x49,
		["a37"] = 0x4A, ["a38"] = 0x4B, ["a39"] = 0x4C, ["a40"] = 0x4D, ["a41"] = 0x4E, ["a42"] = 0x4F,
		["a43"] = 0x50, ["a44"] = 0x51, ["a45"] = 0x52, ["a46"] = 0x53, ["a47"] = 0x54, ["a48"] = 0x55,
		["a49"] = 0x56, ["a50"] = 0x57, ["a51"] = 0x58, ["a52"] = 0x59, ["a53"] = 0x5A, ["a54"] = 0x5B,
		["a55"] = 0x5C, ["a56"] = 0x5D, ["a57"] = 0x5E, ["a58"] = 0x5F, ["a59"] = 0x60, ["a60"] = 0x61,
		["a61"] = 0x62, ["a62"] = 0x63, ["a63"] = 0x64, ["a64"] = 0x65, ["a65"] = 0x66, ["a66"] = 0x67,
		["a67"] = 0x68, ["a68"] = 0x69, ["a69"] = 0x6A, ["a70"] = 0x6B, ["a71"] = 0x6C, ["a72"] = 0x6D,
		["a73"] = 0x6E, ["a74"] = 0x6F, ["a203"] = 0x70, ["a75"] = 0x71, ["a204"] = 0x72, ["a76"] = 0x73,
		["a77"] = 0x74, ["a78"] = 0x75, ["a79"] = 0x76, ["a81"] = 0x77, ["a82"] = 0x78, ["a83"] = 0x79,
		["a84"] = 0x7A, ["a97"] = 0x7B, ["a98"] = 0x7C, ["a99"] = 0x7D, ["a100"] = 0x7E, ["a89"] = 0x80,
		["a90"] = 0x81, ["a93"] = 0x82, ["a94"] = 0x83, ["a91"] = 0x84, ["a92"] = 0x85, ["a205"] = 0x86,
		["a85"] = 0x87, ["a206"] = 0x88, ["a86"] = 0x89, ["a87"] = 0x8A, ["a88"] = 0x8B, ["a95"] = 0x8C,
		["a96"] = 0x8D, ["a101"] = 0xA1, ["a102"] = 0xA2, ["a103"] = 0xA3, ["a104"] = 0xA4, ["a106"] = 0xA5,
		["a107"] = 0xA6, ["a108"] = 0xA7, ["a112"] = 0xA8, ["a111"] = 0xA9, ["a110"] = 0xAA, ["a109"] = 0xAB,
		["a120"] = 0xAC, ["a121"] = 0xAD, ["a122"] = 0xAE, ["a123"] = 0xAF, ["a124"] = 0xB0, ["a125"] = 0xB1,
		["a126"] = 0xB2, ["a127"] = 0xB3, ["a128"] = 0xB4, ["a129"] = 0xB5, ["a130"] = 0xB6, ["a131"] = 0xB7,
		["a132"] = 0xB8, ["a133"] = 0xB9, ["a134"] = 0xBA, ["a135"] = 0xBB, ["a136"] = 0xBC, ["a137"] = 0xBD,
		["a138"] = 0xBE, ["a139"] = 0xBF, ["a140"] = 0xC0, ["a141"] = 0xC1, ["a142"] = 0xC2, ["a143"] = 0xC3,
		["a144"] = 0xC4, ["a145"] = 0xC5, ["a146"] = 0xC6, ["a147"] = 0xC7, ["a148"] = 0xC8, ["a149"] = 0xC9,
		["a150"] = 0xCA, ["a151"] = 0xCB, ["a152"] = 0xCC, ["a153"] = 0xCD, ["a154"] = 0xCE, ["a155"] = 0xCF,
		["a156"] = 0xD0, ["a157"] = 0xD1, ["a158"] = 0xD2, ["a159"] = 0xD3, ["a160"] = 0xD4, ["a161"] = 0xD5,
		["a163"] = 0xD6, ["a164"] = 0xD7, ["a196"] = 0xD8, ["a165"] = 0xD9, ["a192"] = 0xDA, ["a166"] = 0xDB,
		["a167"] = 0xDC, ["a168"] = 0xDD, ["a169"] = 0xDE, ["a170"] = 0xDF, ["a171"] = 0xE0, ["a172"] = 0xE1,
		["a173"] = 0xE2, ["a162"] = 0xE3, ["a174"] = 0xE4, ["a175"] = 0xE5, ["a176"] = 0xE6, ["a177"] = 0xE7,
		["a178"] = 0xE8, ["a179"] = 0xE9, ["a193"] = 0xEA, ["a180"] = 0xEB, ["a199"] = 0xEC, ["a181"] = 0xED,
		["a200"] = 0xEE, ["a182"] = 0xEF, ["a201"] = 0xF1, ["a183"] = 0xF2, ["a184"] = 0xF3, ["a197"] = 0xF4,
		["a185"] = 0xF5, ["a194"] = 0xF6, ["a198"] = 0xF7, ["a186"] = 0xF8, ["a195"] = 0xF9, ["a187"] = 0xFA,
		["a188"] = 0xFB, ["a189"] = 0xFC, ["a190"] = 0xFD, ["a191"] = 0xFE,
	};
}
