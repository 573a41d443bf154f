namespace PdfPecker.Rendering.Fonts;

using PdfPecker.Fonts;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

using System.Text;

sealed partial class PdfFont
{
	/// <summary>
	/// Kind is set first, so Load keeps this font as Type3 even if a later step throws.
	/// </summary>
	void LoadType3(PdfFile file, PdfDict dict)
	{
		Kind = FontKind.Type3;
		// Missing FontMatrix defaults to the usual 1/1000 scale.
		FontMatrix = Matrix.FromArray(file.GetNumbers(dict, "FontMatrix") ?? [.001, 0, 0, .001, 0, 0]);
		Type3Resources = file.GetDict(dict, "Resources");

		// A font whose bbox height in text space is far from one unit scales the text size by that height.
		var bbox = file.GetNumbers(dict, "FontBBox");
		if (bbox is { Length: 4 })
		{
			// Height is the bbox height times the length of the matrix's Y column, e.g. bbox
			// 0..1000 with 0.001 gives 1.
			var bboxHeight = Math.Abs(bbox[3] - bbox[1])
				* Math.Sqrt(FontMatrix.C * FontMatrix.C + FontMatrix.D * FontMatrix.D);

			// Only heights outside 0.5 to 2 change the scale; zero, NaN and infinity are ignored.
			if (double.IsFinite(bboxHeight) && bboxHeight > 0 && (bboxHeight < .5 || bboxHeight > 2))
				TextSizeScale = bboxHeight;
		}

		var first = file.GetInt(dict, "FirstChar");
		var widths = file.GetNumbers(dict, "Widths");
		for (var code = 0; code < 256; code++)
		{
			// Codes before FirstChar or past the Widths array get width 0.
			var i = code - first;
			// Widths are in glyph space, so they ride through the font matrix like the outline does.
			_widths[code] = widths is not null && i >= 0 && i < widths.Length ? widths[i] : 0;
		}

		var charProcs = file.GetDict(dict, "CharProcs");
		// Allocated before the early return, so callers always see a 256-entry array.
		Type3Procs = new PdfStream?[256];
		var enc = file.GetDict(dict, "Encoding");
		// Without CharProcs or Differences no code has a glyph program.
		if (charProcs is null || enc is null || file.GetArray(enc, "Differences") is not { } differences)
			return;

		foreach (var (code, name) in Differences(file, differences))
			if (code is >= 0 and < 256)
			{
				Type3Procs[code] = file.Resolve(charProcs[name]) as PdfStream;
				_encNames[code] = name;
			}
	}

	void LoadSimple(PdfFile file, PdfDict dict, string subtype)
	{
		Kind = FontKind.Simple;
		// Reset here, because the squeeze table is only filled on the substitute path.
		Array.Fill(_hScale, 1f);
		var descriptor = file.GetDict(dict, "FontDescriptor");
		var flags = file.GetInt(descriptor, "Flags");
		// Symbolic only when bit 3 is set and bit 6 (nonsymbolic) is clear.
		var symbolic = (flags & SymbolicFlag) != 0 && (flags & NonsymbolicFlag) == 0;

		var haveWidths = ReadSimpleWidths(file, dict, descriptor);

		// Build the code→glyph name table once: the simple encodings first, /Differences on top.
		string[]? baseEncoding = null;
		var differences = new string[256];
		var hasDifferences = false;

		var encoding = file.Resolve(dict["Encoding"]);
		if (encoding is PdfName encName)
			baseEncoding = Encodings.ByName(encName.Value);
		else if (encoding is PdfDict encDict)
		{
			baseEncoding = Encodings.ByName(file.GetName(encDict, "BaseEncoding"));
			var diffs = file.GetArray(encDict, "Differences");
			if (diffs is not null)
				foreach (var (code, name) in Differences(file, diffs))
					if (code is >= 0 and < 256)
					{
						differences[code] = name;
						hasDifferences = true;
					}
		}

		// StandardEncoding fills gaps only for non-symbolic fonts that are neither
		// Symbol/ZapfDingbats nor an unencoded TrueType.
		var useStandard = !symbolic && !(subtype == "TrueType" && encoding is null) && !IsStandardSymbolFont(BaseFont);
		for (var code = 0; code < 256; code++)
			_encNames[code] = differences[code]
				?? (baseEncoding is not null ? baseEncoding[code] : null)
				?? (useStandard ? Encodings.Standard[code] : null);

		// The full differences array goes in even when it is empty; entries left null mean no
		// override.
		if (LoadSimpleProgram(file, descriptor, baseEncoding, differences, symbolic, flags, encoding is not null, haveWidths))
			return;

		// Differences reach the substitute only when at least one entry was set.
		Substitute(file, dict, baseEncoding, hasDifferences ? differences : null);
	}

	/// <summary>Symbol and ZapfDingbats keep the standard font's own table unless the PDF calls for another one.</summary>
	static bool IsStandardSymbolFont(string baseFont)
	{
		var name = baseFont.AsSpan();
		// Removes a subset tag of any six characters and a plus, unlike StripSubset, which needs
		// uppercase letters.
		if (name.Length > 7 && name[SubsetTagLength] == '+')
			name = name[7..];
		// Drops a style suffix such as ",Bold" before comparing.
		var comma = name.IndexOf(',');
		if (comma >= 0)
			name = name[..comma];
		return name.SequenceEqual("Symbol") || name.SequenceEqual("ZapfDingbats");
	}

	/// <summary>FirstChar, Widths, MissingWidth. False when Widths is absent or empty.</summary>
	bool ReadSimpleWidths(PdfFile file, PdfDict dict, PdfDict? descriptor)
	{
		var first = file.GetInt(dict, "FirstChar");
		var widths = file.GetNumbers(dict, "Widths");
		var missing = file.GetNumber(descriptor, "MissingWidth");
		var haveWidths = widths is not null && widths.Length > 0;

		for (var code = 0; code < 256; code++)
		{
			var i = code - first;
			// With no usable Widths, every code takes MissingWidth, which defaults to 0 when
			// absent.
			_widths[code] = haveWidths && i >= 0 && i < widths!.Length ? widths[i] : missing;
		}

		return haveWidths;
	}

	/// <summary>Font file search order: FontFile2, FontFile3, FontFile. False when there is nothing usable.</summary>
	bool LoadSimpleProgram(PdfFile file, PdfDict? descriptor, string[]? baseEncoding, string[] differences,
		bool symbolic, int flags, bool hasEncoding, bool haveWidths)
	{
		var ff1 = file.GetStream(descriptor, "FontFile");
		var ff2 = file.GetStream(descriptor, "FontFile2");
		var ff3 = file.GetStream(descriptor, "FontFile3");

		// A TrueType-glyf FontFile3 and an OpenType both route through FontFile2's TrueType reader.
		if (ff2 is not null || ff3 is not null && file.GetName(ff3, "Subtype") == "OpenType")
		{
			var trueType = TrueTypeFont.Parse(file.DecodeStream(ff2 ?? ff3!));
			if (trueType is { HasGlyf: true })
			{
				Source = trueType;
				MapTrueType(trueType, baseEncoding, differences, symbolic, hasEncoding);
				// Runs after the mapping, since advances are read through _codeToGid.
				FillMissingWidths(haveWidths, trueType);
				return true;
			}

			// An OpenType with CFF inside is still a CFF font program.
			if (trueType?.CffTable is { } embedded && CffFont.Parse(embedded) is { } openTypeCff)
			{
				Source = openTypeCff;
				MapCff(openTypeCff, baseEncoding, differences, symbolic);
				FillMissingWidths(haveWidths, openTypeCff);
				return true;
			}
		}

		if (ff3 is not null && CffFont.Parse(file.DecodeStream(ff3)) is { } cff)
		{
			Source = cff;
			MapCff(cff, baseEncoding, differences, symbolic);
			FillMissingWidths(haveWidths, cff);
			return true;
		}

		if (ff1 is not null
			&& Type1Font.Parse(file.DecodeStream(ff1), file.GetInt(ff1, "Length1")) is { } type1)
		{
			Source = type1;
			MapType1(type1, baseEncoding, differences, symbolic);
			FillMissingWidths(haveWidths, type1);
			return true;
		}

		return false;
	}

	/// <summary>With no Widths array, glyph advances stand in for them. A kept Widths wins.</summary>
	void FillMissingWidths(bool haveWidths, IGlyphSource source)
	{
		if (haveWidths)
			return;

		// Converts glyph-space advances to thousandths: with a 1/2048 matrix, an advance of 1024
		// gives 500.
		var scale = source.FontMatrix.A * 1000;
		for (var code = 0; code < 256; code++)
		{
			var advance = source.Advance(_codeToGid[code]);
			// A negative advance means unknown, so the MissingWidth value is kept.
			if (advance >= 0)
				_widths[code] = advance * scale;
		}
	}

	void MapType1(Type1Font type1, string[]? baseEncoding, string[] differences, bool symbolic)
	{
		for (var code = 0; code < 256; code++)
		{
			// In a symbolic font the built-in encoding wins over BaseEncoding, which is then used
			// only as a last resort.
			var name = differences[code]
				?? (baseEncoding is not null && !symbolic ? baseEncoding[code] : null)
				?? type1.BuiltinEncoding[code]
				?? baseEncoding?[code];

			var glyph = name is null ? -1 : type1.GlyphByName(name);
			// Names the program lacks try the built-in name for that code before .notdef.
			if (glyph < 0 && type1.BuiltinEncoding[code] is { } builtinName)
				glyph = type1.GlyphByName(builtinName);

			// Falls back to .notdef, and to glyph 0 when even that is missing.
			_codeToGid[code] = Math.Max(0, glyph < 0 ? type1.GlyphByName(".notdef") : glyph);
			if (name is not null)
				_encNames![code] = name;
		}
	}

	void MapCff(CffFont cff, string[]? baseEncoding, string[] differences, bool symbolic)
	{
		for (var code = 0; code < 256; code++)
		{
			var glyph = -1;
			// Symbolic fonts ignore the base encoding here and try it later, only after the
			// built-in encoding.
			var name = differences[code] ?? (symbolic ? null : baseEncoding?[code]);

			// /Differences by name first — their glyphs may not sit in the program's own encoding.
			if (name is not null)
				glyph = cff.GlyphByName(name);
			// Glyph 0 is .notdef, so it counts as not found.
			if (glyph <= 0)
				glyph = cff.BuiltinEncoding[code];

			// A symbolic font with nothing else to go on still tries the base encoding's name.
			if (glyph <= 0 && name is null && baseEncoding?[code] is { } baseName)
				glyph = cff.GlyphByName(baseName);

			// CID CFF has no meaningful encoding table of its own.
			if (glyph <= 0 && cff.IsCid)
				glyph = cff.GidForCid(code);

			_codeToGid[code] = Math.Max(0, glyph);

			// The font's own glyph name goes into the table so ToUnicode can still find it.
			if (name is null && glyph > 0 && cff.GlyphName(glyph) is { } glyphName)
				_encNames![code] = glyphName;
		}
	}

	void MapTrueType(TrueTypeFont trueType, string[]? baseEncoding, string[] differences, bool symbolic, bool hasEncoding)
	{
		// Unicode cmap order: Microsoft Unicode first, then the Unicode-platform subtables.
		var unicodeMap = trueType.GetCmap(3, 1) ?? trueType.GetCmap(0, 3)
			?? trueType.GetCmap(0, 4) ?? trueType.GetCmap(0, 1) ?? trueType.GetCmap(0, 0);
		var symbolMap = trueType.GetCmap(3, 0);
		var macMap = trueType.GetCmap(1, 0);
		// A non-symbolic font with no encoding names its codes through StandardEncoding.
		var base_ = baseEncoding ?? (symbolic ? null : Encodings.Standard);

		for (var code = 0; code < 256; code++)
		{
			var gid = 0;
			var name = differences[code] ?? base_?[code];

			// Symbolic fonts live in the 3,0 table, where a code may also sit at 0xF000 and
			// the blocks above it.
			if (symbolic && (symbolMap is not null || macMap is not null && unicodeMap is null))
			{
				if (symbolMap is not null)
					gid = LookupWithPrefixes(symbolMap, code, SymbolPrefixesCodeFirst);
				if (gid == 0 && macMap is not null && macMap.TryGetValue(code, out var mac))
					gid = mac;
			}

			// /Differences by name beats the font's own table, symbolic or not.
			if (gid == 0 && (!symbolic || differences[code] is not null) && name is not null)
				gid = GlyphByName(trueType, unicodeMap, macMap, name);

			// The same 0xF000 blocks are tried for any code still unmapped, plain code first.
			if (gid == 0 && symbolMap is not null)
				gid = LookupWithPrefixes(symbolMap, code, SymbolPrefixesPlainFirst);

			if (gid == 0 && macMap is not null && macMap.TryGetValue(code, out var m))
				gid = m;

			// The font's own Unicode table by code, for symbolic fonts or when there is no encoding.
			if (gid == 0 && unicodeMap is not null && (symbolic || !hasEncoding) && unicodeMap.TryGetValue(code, out var unicode))
				gid = unicode;

			// No Microsoft or Mac tables at all: take whatever cmap the font has.
			if (gid == 0 && unicodeMap is null && symbolMap is null && macMap is null
				&& trueType.AnyCmap() is { } any && any.TryGetValue(code, out var other))
				gid = other;

			// No cmap at all: the code is the glyph id.
			if (gid == 0 && !trueType.HasAnyCmap)
				gid = code;

			_codeToGid[code] = gid;
		}
	}

	/// <summary>A glyph name resolved through Unicode, Mac Roman, then the font's own post table.</summary>
	static int GlyphByName(TrueTypeFont trueType, Dictionary<int, int>? unicodeMap, Dictionary<int, int>? macMap, string name)
	{
		var gid = 0;
		if (unicodeMap is not null)
		{
			var unicode = Encodings.NameToUnicode(name);
			if (unicode >= 0 && unicodeMap.TryGetValue(unicode, out var g))
				gid = g;
		}

		// The name's position in the Mac Roman table is its Mac code.
		if (gid == 0 && macMap is not null && Array.IndexOf(Encodings.MacRoman, name) is var mac and >= 0 && macMap.TryGetValue(mac, out var mg))
			gid = mg;
		if (gid == 0)
		{
			var named = trueType.GlyphByName(name);
			if (named > 0)
				gid = named;
		}

		return gid;
	}

	/// <summary>0xF000-based symbol-cmap lookup, tried in the prefix order the caller needs.</summary>
	static int LookupWithPrefixes(Dictionary<int, int> map, int code, int[] prefixes)
	{
		foreach (var prefix in prefixes)
			if (map.TryGetValue(prefix + code, out var gid))
				return gid;
		return 0;
	}

	/// <summary>
	/// 0xF000, 0xF100 and 0xF200 plus the code, e.g. code 0x41 tries 0xF041 then 0x41, then 0xF141
	/// and 0xF241.
	/// </summary>
	static readonly int[] SymbolPrefixesCodeFirst = [0xF000, 0, 0xF000 | 0x100, 0xF000 | 0x200];
	static readonly int[] SymbolPrefixesPlainFirst = [0, 0xF000, 0xF000 | 0x100, 0xF000 | 0x200];

	/// <summary>The nearest freely-available face, keeping the metrics so the run spacing does not shift.</summary>
	void Substitute(PdfFile file, PdfDict dict, string[]? baseEncoding, string[]? differences)
	{
		// Called after a failed load too, so everything a partial load set must be overwritten
		// here.
		Kind = FontKind.Simple;
		Array.Fill(_hScale, 1f);
		var descriptor = file.GetDict(dict, "FontDescriptor");
		var (name, builtin, standard14) = ChooseFace(file, descriptor, BaseFont);
		// Sans is the last fallback; Source stays null only when no face exists at all.
		var face = StandardFontPack.Face(name) ?? StandardFontPack.Face("Sans");
		Source = face;
		if (face is null)
			return;

		// The character behind each code, kept for text extraction.
		_substUnicode = new int[256];

		// With no base encoding, a face with a built-in table uses it; others fall back to StandardEncoding.
		var baseNames = baseEncoding ?? (builtin is not null ? null : Encodings.Standard);

		var takeWidths = file.GetArray(dict, "Widths") is not null;
		// Scales face units to thousandths, e.g. 2048 units per em gives about 0.488 per unit.
		var scale = 1000.0 / face.UnitsPerEm;

		for (var code = 0; code < 256; code++)
		{
			var glyphName = differences?[code] ?? baseNames?[code];
			var fromDifferences = differences?[code] is not null;
			var unicode = CharacterOf(code, glyphName, fromDifferences, noEncoding: baseNames is null, builtin);

			var gid = unicode < 0 ? 0 : face.Lookup(unicode);
			_substUnicode[code] = unicode;
			_codeToGid[code] = gid;

			// Without Widths, take the Standard 14 width or the face's own advance; with Widths,
			// squeeze the substitute glyph toward the declared width.
			var advance = face.Advance(gid) * scale;
			if (!takeWidths)
			{
				// Standard 14 widths apply only to text faces; Symbol and Dingbats have a built-in
				// table and use their own advance.
				var afm = standard14 && builtin is null && unicode >= 0 ? AfmWidth(name, unicode) : -1;
				_widths[code] = afm >= 0 ? afm : Math.Max(0, advance);
			}
			else if (!standard14 && advance > 0 && _widths[code] > 0)
				_hScale[code] = (float)Math.Clamp(_widths[code] / advance, MinHScale, MaxHScale);
		}
	}

	/// <summary>
	/// The character a simple-font code means: ZapfDingbats names go through its own table,
	/// other glyph names through the glyph list, then the face's built-in table, and a font
	/// with no encoding falls back onto its own codes.
	/// </summary>
	static int CharacterOf(int code, string? glyphName, bool fromDifferences, bool noEncoding, int[]? builtin)
	{
		var unicode = -1;
		// Dingbat glyph names index the built-in table rather than the general glyph list.
		if (glyphName is not null && builtin == Encodings.DingbatsUnicode
			&& Encodings.DingbatsNames.TryGetValue(glyphName, out var z))
			unicode = builtin[z];
		else if (glyphName is not null)
			unicode = Encodings.NameToUnicode(glyphName);

		// The built-in table by code is skipped when a Differences name failed, since the code no
		// longer means its built-in glyph.
		if (unicode < 0 && builtin is not null && !fromDifferences)
			unicode = builtin[code];
		// An unencoded code with no name stands for its own character.
		if (unicode < 0 && glyphName is null && noEncoding)
			unicode = code;
		return unicode;
	}

	/// <summary>
	/// A substitute face: its name, the built-in Unicode table of Symbol or ZapfDingbats, and
	/// whether it is one of the Standard 14 (whose AFM widths remain available).
	/// </summary>
	private readonly record struct Substitute14(string FaceName, int[]? BuiltinUnicode, bool Standard14);

	/// <summary>The closest standard face, with the encoding the substitute font uses natively.</summary>
	static Substitute14 ChooseFace(PdfFile file, PdfDict? descriptor, string name)
	{
		var flags = file.GetInt(descriptor, "Flags");
		var n = name.ToLowerInvariant();
		if (n.Contains("symbol") && !n.Contains("wingding"))
			return new("Symbol", Encodings.SymbolUnicode, n == "symbol");
		if (n.Contains("dingbat"))
			return new("Dingbats", Encodings.DingbatsUnicode, true);

		// Mono wins over serif; bold also follows bit 19 (ForceBold) or FontWeight of 600 and
		// above.
		var mono = n.Contains("courier") || n.Contains("mono") || n.Contains("consol") || (flags & FixedPitchFlag) != 0;
		var serif = !mono && (n.Contains("times") || n.Contains("serif") && !n.Contains("sans") || n.Contains("roman")
			|| n.Contains("georgia") || n.Contains("garamond") || n.Contains("cambria")
			|| n.Contains("book") || n.Contains("palatino") || n.Contains("minion")
			|| n.Contains("century") || (flags & SerifFlag) != 0 && !n.Contains("arial")
			&& !n.Contains("helvetica") && !n.Contains("sans"));
		var bold = n.Contains("bold") || n.Contains("black") || n.Contains("heavy")
			|| n.Contains("semibold") || n.Contains("demi") || (flags & ForceBoldFlag) != 0
			|| file.GetNumber(descriptor, "FontWeight", 400) >= BoldWeightThreshold;
		var italic = n.Contains("italic") || n.Contains("oblique") || (flags & ItalicFlag) != 0
			|| Math.Abs(file.GetNumber(descriptor, "ItalicAngle")) > ItalicAngleThreshold;

		var standard = n.StartsWith("helvetica", StringComparison.Ordinal) || n.StartsWith("times", StringComparison.Ordinal)
			|| n.StartsWith("courier", StringComparison.Ordinal) || n.StartsWith("arial", StringComparison.Ordinal)
			|| n.StartsWith("liberation", StringComparison.Ordinal);

		var faceName = (mono ? "Mono" : serif ? "Serif" : "Sans") + (bold && italic ? "-BoldItalic" : bold ? "-Bold" : italic ? "-Italic" : "");
		return new(faceName, null, standard);
	}

	static string FaceName(bool mono, bool serif, bool bold, bool italic) =>
		(mono ? "Mono" : serif ? "Serif" : "Sans") + (bold && italic ? "-BoldItalic" : bold ? "-Bold" : italic ? "-Italic" : "");

	/// <summary>
	/// The Standard 14's own advance for a substituted character, used when the font has no Widths.
	/// -1 when the character is outside WinAnsi.
	/// </summary>
	static double AfmWidth(string faceName, int unicode)
	{
		if (unicode > 0xFFFF)
			return -1;
		var code = WinAnsi.Encode((char)unicode);
		// WinAnsi.Encode returns '?' for a character it cannot encode, so a '?' is taken as real
		// only for '?' itself.
		if (code == '?' && unicode != '?')
			return -1;

		var family = faceName.StartsWith("Mono", StringComparison.Ordinal) ? FontFamily.Courier
			: faceName.StartsWith("Serif", StringComparison.Ordinal) ? FontFamily.Times : FontFamily.Helvetica;
		var font = StandardFont.Get(family, faceName.Contains("Bold"), faceName.Contains("Italic"));
		// Asks for the width at size 1000, so the result is already in thousandths.
		return font.CharWidth((char)unicode, 1000);
	}

	/// <summary>The ToUnicode CMap, and a reverse cmap for fonts that ended up with glyph ids.</summary>
	void LoadUnicode(PdfFile file, PdfDict dict)
	{
		try
		{
			var toUnicode = file.GetStream(dict, "ToUnicode");
			if (toUnicode is not null)
				_toUnicode = CMap.Parse(file.DecodeStream(toUnicode));
		}
		catch (Exception ex) when (ex is PdfFormatException or System.IO.InvalidDataException or NotSupportedException or IndexOutOfRangeException) { }

		// Built lazily: walking the whole font cmap is too costly to do for every font.
		var source = Source;
		_gidToUnicode = new(() => ReverseCmap(source));
	}

	/// <summary>A glyph-id → Unicode map; the lowest code point wins. For embedded fonts with no ToUnicode.</summary>
	static Dictionary<int, int>? ReverseCmap(IGlyphSource? source)
	{
		if (source is not TrueTypeFont trueType)
			return null;

		// The UCS-4 table (3,10) is tried first, so characters outside the BMP are recovered.
		var cmap = trueType.GetCmap(3, 10) ?? trueType.GetCmap(3, 1) ?? trueType.GetCmap(0, 4) ?? trueType.GetCmap(0, 3);
		if (cmap is null)
			return null;

		var map = new Dictionary<int, int>();
		foreach (var (codePoint, glyph) in cmap)
			if (glyph > 0 && (!map.TryGetValue(glyph, out var existing) || codePoint < existing))
				map[glyph] = codePoint;
		return map;
	}

	/// <summary>The character a glyph draws, or null when nothing recovers it.</summary>
	public string? Unicode(int code)
	{
		// A ToUnicode entry always comes first, for every font kind.
		var mapped = _toUnicode?.ToUnicode((uint)code);
		if (mapped is not null)
			return mapped;

		// Simple and Type3 fonts: the encoding already named the glyphs.
		if (Kind != FontKind.Cid)
		{
			var masked = code & 0xFF;
			var name = _encNames![masked];
			if (name is not null && NameToText(name) is { } fromName)
				return fromName;
			// Zero or -1 means the substitute found no character.
			if (_substUnicode is not null && _substUnicode[masked] > 0)
				return FromCodePoint(_substUnicode[masked]);
			return Kind == FontKind.Simple
				? GlyphText(_codeToGid[masked])
				: masked > 0x20 && masked < 127 ? ((char)masked).ToString() : null;
		}

		// A CID font nothing else could name may still carry a TrueType cmap — with no ToUnicode
		// it is the only way the run says anything at all.
		if (_unicodeCodes)
			return code is > 0 and <= 0xFFFF && !char.IsSurrogate((char)code) ? ((char)code).ToString() : null;
		// A name-keyed CFF program in a CID font can still give text through its glyph names.
		if (Source is CffFont cff && !cff.IsCid && GlyphId(code) is var psGid)
		{
			var psName = cff.GlyphName(psGid);
			if (psName is not null)
				return NameToText(psName);
		}

		return GlyphText(GlyphId(code));
	}

	/// <summary>The character a glyph names, found through the glyph list's standard spellings.</summary>
	internal static string? NameToText(string name)
	{
		var known = Encodings.NameToUnicode(name);
		if (known >= 0)
			return FromCodePoint(known);

		// Drop a ".suffix"; only ligature names, joined by underscores, go further.
		var suffix = name.IndexOf('.');
		var key = suffix > 0 ? name[..suffix] : name;
		// A leading underscore, or none at all, means the name is not a ligature.
		if (key.IndexOf('_') <= 0)
			return null;

		// Ligature components, separated by underscores.
		var sb = new StringBuilder();
		foreach (var part in key.Split('_'))
		{
			var code = Encodings.NameToUnicode(part);
			var text = code >= 0 ? FromCodePoint(code) : null;
			// One unknown component makes the whole ligature unknown.
			if (text is null)
				return null;
			sb.Append(text);
		}

		return sb.ToString();
	}

	static string? FromCodePoint(int u) =>
		u is > 0 and < 0xD800 or > 0xDFFF and <= 0x10FFFF ? char.ConvertFromUtf32(u) : null;

	/// <summary>The glyph's own Unicode cmap entry — the fallback for codes nothing else describes.</summary>
	string? GlyphText(int gid)
	{
		// Glyph 0 is never looked up, since it draws .notdef.
		if (gid > 0 && _gidToUnicode?.Value is { } map && map.TryGetValue(gid, out var code))
			return FromCodePoint(code);
		return null;
	}
}
