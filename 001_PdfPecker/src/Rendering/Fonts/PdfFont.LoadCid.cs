/*
 * Loads a composite (Type0) font. It picks the encoding CMap, then reads default and per-CID
 * horizontal widths and vertical metrics from the first descendant font. It then tries the
 * embedded glyph program and, failing that, substitutes a standard face. `LoadType0` fixes the
 * order, and `_cmap` must be set before `SubstituteCidFont`, whose lookup closure captures it.
 * Each metrics reader stores into a per-CID dictionary under its own entry budget.
 */
namespace PdfPecker.Rendering.Fonts;

using PdfPecker.Rendering.Parsing;

sealed partial class PdfFont
{
	void LoadType0(PdfFile file, PdfDict dict)
	{
		Kind = FontKind.Cid;

		var encoding = file.Resolve(dict["Encoding"]);
		if (encoding is PdfName encName)
		{
			// A predefined CMap name becomes an identity mapping, vertical only when the name ends
			// in "-V", e.g. "Identity-V".
			_cmap = CMap.Identity(encName.Value.EndsWith("-V", StringComparison.Ordinal));
			// Uni*-UCS2 and Uni*-UTF16 encodings carry UTF-16 codes directly.
			_unicodeCodes = encName.Value.StartsWith("Uni", StringComparison.Ordinal)
				? encName.Value.Contains("UCS2") || encName.Value.Contains("UTF16")
				: false;
		}
		else if (encoding is PdfStream encStream)
			_cmap = CMap.Parse(file.DecodeStream(encStream), file) ?? CMap.Identity(false);
		else
			_cmap = CMap.Identity(false);
		Vertical = _cmap.Vertical;

		var descendants = file.GetArray(dict, "DescendantFonts");
		// Only the first descendant is used; when it is missing or not a dictionary, the exception
		// below reaches `Load`'s catch, which substitutes a face.
		var cidFont = descendants is { Count: > 0 } ? file.Resolve(descendants[0]) as PdfDict : null;
		if (cidFont is null)
			throw new PdfFormatException("Type0 font without a descendant font.");

		// The descendant's BaseFont, when present, replaces the outer one.
		BaseFont = StripSubset(file.GetName(cidFont, "BaseFont") ?? BaseFont);
		_defaultWidth = file.GetNumber(cidFont, "DW", 1000);

		var widths = file.GetArray(cidFont, "W");
		if (widths is not null)
			ReadCidWidths(file, widths);

		// Vertical defaults: DW2 is [vertical origin-Y, vertical advance], both in glyph space.
		var dw2 = file.GetNumbers(cidFont, "DW2");
		if (dw2 is { Length: >= 2 })
			(_vDefaultY, _vDefaultW1) = (dw2[0], dw2[1]);

		var w2 = file.GetArray(cidFont, "W2");
		if (w2 is not null)
			ReadVerticalMetrics(file, w2);

		// A parsed embedded program ends loading; substitution runs only when none could be used.
		if (LoadCidProgram(file, cidFont))
			return;

		// No embedded program — pick a face by name and flags and trust the ToUnicode CMap when there is one.
		SubstituteCidFont(file, dict, cidFont);
	}

	bool LoadCidProgram(PdfFile file, PdfDict cidFont)
	{
		var descriptor = file.GetDict(cidFont, "FontDescriptor");
		var ff2 = file.GetStream(descriptor, "FontFile2");
		var ff3 = file.GetStream(descriptor, "FontFile3");
		var ff1 = file.GetStream(descriptor, "FontFile");

		// `&&` binds tighter than `||`, so FontFile2 alone qualifies, while FontFile3 needs the
		// OpenType subtype.
		if (ff2 is not null || ff3 is not null && file.GetName(ff3, "Subtype") == "OpenType")
		{
			var trueType = TrueTypeFont.Parse(file.DecodeStream(ff2 ?? ff3!));
			if (trueType is { HasGlyf: true })
			{
				Source = trueType;
				// A CIDToGIDMap that is not a stream, such as a name, leaves `_cidToGid` null, and
				// `GlyphId` then uses the CID itself as the glyph id.
				if (file.Resolve(cidFont["CIDToGIDMap"]) is PdfStream map)
					_cidToGid = ReadCidToGid(file.DecodeStream(map));
				return true;
			}

			// An OpenType with CFF outlines: use the CFF program inside.
			if (trueType?.CffTable is { } embedded && CffFont.Parse(embedded) is { } openTypeCff)
			{
				UseCff(openTypeCff);
				return true;
			}
		}

		if (ff3 is not null && CffFont.Parse(file.DecodeStream(ff3)) is { } cff)
		{
			UseCff(cff);
			return true;
		}

		if (ff1 is not null
			&& Type1Font.Parse(file.DecodeStream(ff1), file.GetInt(ff1, "Length1")) is { } type1)
		{
			Source = type1;
			return true;
		}

		return false;
	}

	/// <summary>Takes a CFF program, remembering when its glyph numbering is a CID charset rather than an encoding.</summary>
	void UseCff(CffFont cff)
	{
		Source = cff;
		if (cff.IsCid)
			_cidCff = cff;
	}

	static int[] ReadCidToGid(byte[] bytes)
	{
		// Two big-endian bytes per CID, with an odd trailing byte dropped; bytes 01 2C give glyph
		// 300 for CID 0.
		var map = new int[bytes.Length / 2];
		for (var i = 0; i < map.Length; i++)
			map[i] = (bytes[2 * i] << 8) | bytes[2 * i + 1];
		return map;
	}

	/// <summary>
	/// No embedded program: pick a standard face for the document's font family, and keep the
	/// ToUnicode CMap so CIDs still mean the characters they were meant to.
	/// </summary>
	void SubstituteCidFont(PdfFile file, PdfDict dict, PdfDict cidFont)
	{
		var toUnicodeStream = file.GetStream(dict, "ToUnicode");
		var toUnicode = toUnicodeStream is null ? null : CMap.Parse(file.DecodeStream(toUnicodeStream));

		var descriptor = file.GetDict(cidFont, "FontDescriptor");
		var flags = file.GetInt(descriptor, "Flags");
		var name = BaseFont.ToLowerInvariant();

		var mono = name.Contains("mono") || name.Contains("courier") || (flags & FixedPitchFlag) != 0;
		var serif = !mono && ((flags & SerifFlag) != 0
			|| name.Contains("times") || name.Contains("serif") && !name.Contains("sans")
			|| name.Contains("mincho") || name.Contains("song"));
		var bold = name.Contains("bold") || name.Contains("black");
		var italic = name.Contains("italic") || name.Contains("oblique");

		var face = StandardFontPack.Face((mono ? "Mono" : serif ? "Serif" : "Sans")
			+ (bold && italic ? "-BoldItalic" : bold ? "-Bold" : italic ? "-Italic" : ""));
		Source = face;
		if (face is null)
			return;

		// Captured so the closure keeps mapping codes through the encoding CMap.
		var cmap = _cmap!;
		_cidFallbackGid = code =>
		{
			var text = toUnicode?.ToUnicode((uint)code);
			if (text is null or { Length: 0 })
			{
				var cid = cmap.ToCid((uint)code);
				// With no ToUnicode text, CIDs below `LatinCidLimit` are looked up in the face as
				// character values; higher ones give glyph 0.
				return cid >= LatinCidLimit ? 0 : face.Lookup(cid);
			}

			// Only the first code point of the mapped text picks the glyph.
			return face.Lookup(char.ConvertToUtf32(text, 0));
		};
	}

	/// <summary>c [w ...] or c_first c_last w runs.</summary>
	void ReadCidWidths(PdfFile file, PdfArray w)
	{
		var i = 0;
		// Caps the total CIDs written across all runs, so huge or repeated ranges cannot grow the
		// dictionary without bound.
		long budget = MaxCidEntries;

		while (i < w.Count)
		{
			var first = file.GetIntValue(w[i]);
			// A lone trailing number ends parsing.
			if (i + 1 >= w.Count)
				break;

			var second = file.Resolve(w[i + 1]);
			if (second is PdfArray widths)
			{
				// Array form: 10 [500 600] gives CID 10 width 500 and CID 11 width 600, trimmed to
				// the range and budget limits.
				var n = (int)Math.Min(Math.Min(widths.Count, MaxCidRange), budget);
				budget -= n;
				for (var j = 0; j < n; j++)
					_cidWidths[first + j] = file.Num(widths[j]);
				i += 2;
			}
			else
			{
				if (i + 2 >= w.Count)
					break;

				var last = file.GetIntValue(second);
				var width = file.Num(w[i + 2]);
				var span = (long)last - first;
				// Range form: 20 30 500 has span 10 and sets 11 CIDs; reversed or oversized ranges
				// are skipped but still consumed.
				if (span is >= 0 and <= MaxCidRange && span < budget)
				{
					budget -= span + 1;
					for (long cid = first; cid <= last; cid++)
						_cidWidths[(int)cid] = width;
				}

				i += 3;
			}
		}
	}

	/// <summary>W2 runs: c [w1 vx vy ...] or c_first c_last w1 vx vy.</summary>
	void ReadVerticalMetrics(PdfFile file, PdfArray w2)
	{
		var i = 0;
		long budget = MaxCidEntries;

		while (i < w2.Count)
		{
			var first = file.GetIntValue(w2[i]);
			if (i + 1 >= w2.Count)
				break;

			var second = file.Resolve(w2[i + 1]);
			if (second is PdfArray list)
			{
				// Entries come in triples (w1, vx, vy); a partial trailing triple is ignored.
				var n = (int)Math.Min(list.Count / 3, budget);
				budget -= n;
				for (var j = 0; j < n; j++)
					_vMetrics[first + j] = (file.Num(list[3 * j]), file.Num(list[3 * j + 1]), file.Num(list[3 * j + 2]));
				i += 2;
			}
			else
			{
				// The range form needs five elements: first, last, w1, vx, vy.
				if (i + 4 >= w2.Count)
					break;

				var last = file.GetIntValue(second);
				var metrics = (file.Num(w2[i + 2]), file.Num(w2[i + 3]), file.Num(w2[i + 4]));
				var span = (long)last - first;
				if (span is >= 0 and <= MaxCidRange && span < budget)
				{
					budget -= span + 1;
					for (long cid = first; cid <= last; cid++)
						_vMetrics[(int)cid] = metrics;
				}

				i += 5;
			}
		}
	}
}
