namespace PdfPecker.Fonts;

/// <summary>
/// One of the standard text fonts, with its AFM widths and pair kerning.
/// </summary>
internal sealed class StandardFont : TextFont
{
	/// <summary>
	/// Position in this array must equal Index, since Get computes the index from family, bold and
	/// italic.
	/// </summary>
	public static readonly StandardFont[] All =
	[
		new("Helvetica", 0, StandardFontMetrics.Helvetica),
		new("Helvetica-Bold", 1, StandardFontMetrics.Helvetica_Bold),
		new("Helvetica-Oblique", 2, StandardFontMetrics.Helvetica_Oblique),
		new("Helvetica-BoldOblique", 3, StandardFontMetrics.Helvetica_BoldOblique),

		new("Times-Roman", 4, StandardFontMetrics.Times_Roman),
		new("Times-Bold", 5, StandardFontMetrics.Times_Bold),
		new("Times-Italic", 6, StandardFontMetrics.Times_Italic),
		new("Times-BoldItalic", 7, StandardFontMetrics.Times_BoldItalic),

		new("Courier", 8, StandardFontMetrics.Courier),
		new("Courier-Bold", 9, StandardFontMetrics.Courier_Bold),
		new("Courier-Oblique", 10, StandardFontMetrics.Courier_Oblique),
		new("Courier-BoldOblique", 11, StandardFontMetrics.Courier_BoldOblique),
	];

	private readonly short[] _widths;
	private readonly short[][]? _kerning;
	private StandardFont? _withoutKerning;

	public readonly string BaseFont;
	public readonly int Index;

	/// <summary>
	/// The kerning-free twin of <paramref name="font"/>: same name, widths and vertical metrics, no pairs.
	/// </summary>
	private StandardFont(StandardFont font)
	{
		BaseFont = font.BaseFont;
		Index = font.Index;
		_widths = font._widths;
		Ascent = font.Ascent;
		Descent = font.Descent;
		LineGap = font.LineGap;
	}

	private StandardFont(string baseFont, int index, short[] widths)
	{
		BaseFont = baseFont;
		Index = index;
		_widths = widths;

		// Ascent, descent and line gap per family, in units of a 2048-unit em.
		(int ascent, int descent, int lineGap) = (index / 4) switch
		{
			0 => (1854, 434, 67),     // Helvetica family
			1 => (1825, 443, 87),     // Times family
			_ => (1705, 615, 0),      // Courier family
		};
		Ascent = ascent / 2048f;
		// Descent is stored negative, below the baseline.
		Descent = -descent / 2048f;
		LineGap = lineGap / 2048f;

		// Freeze the pair kerning into a 256×256 table of per-unit adjustments.
		uint[] pairs = StandardFontMetrics.Kerning[index];
		// A font with no pairs keeps a null table, which HasKerning and WithoutKerning rely on.
		if (pairs.Length > 0)
		{
			_kerning = new short[256][];
			foreach (uint p in pairs)
			{
				// Each packed pair holds the left code in the top byte, the right code in the next
				// byte and the signed adjustment in the low 16 bits; rows are allocated only for
				// left codes that have pairs.
				short[]? row = _kerning[p >> 24 & 0xFF] ??= new short[256];
				row[p >> 16 & 0xFF] = (short)(p & 0xFFFF);
			}
		}
	}

	public static StandardFont Get(FontFamily family, bool bold, bool italic)
		=> All[(int)family * 4 + (bold ? 1 : 0) + (italic ? 2 : 0)];

	/// <summary>
	/// Whether WinAnsi reaches the character exactly.
	/// </summary>
	public static bool CanEncode(char c) => WinAnsi.IsExact(c);

	public override int MeasureUnits(string s, int start, int length)
	{
		var widths = _widths;
		int total = 0;
		// Kerning is added only between adjacent characters of the measured range, so the first
		// character gets none.
		int previous = -1;
		for (int i = start, end = start + length; i < end; i++)
		{
			int code = WinAnsi.Encode(s[i]);
			total += widths[code];

			if (_kerning is not null)
			{
				if (previous >= 0 && _kerning[previous] is { } row)
					total += row[code];
				// previous is updated only when a table exists, since it is read only then.
				previous = code;
			}
		}
		return total;
	}

	/// <summary>
	/// Whether this font defines any kerning pair.
	/// </summary>
	public override bool HasKerning => _kerning is not null;

	/// <summary>
	/// This font without its kerning pairs. The twin is cached; a kerning-free font returns itself.
	/// </summary>
	public override TextFont WithoutKerning()
	{
		if (_kerning is null)
			return this;
		// The twin shares the widths array and leaves the kerning table null, so it measures plain
		// advances.
		return _withoutKerning ??= new StandardFont(this);
	}

	/// <summary>
	/// The font's design metrics, as fractions of the em.
	/// </summary>
	public override float Metric(FontMetric metric) => metric switch
	{
		FontMetric.XHeight => (Index / 4) switch
		{
			0 => 0.5283203f,   // Helvetica (Arial)
			1 => 0.45898438f,  // Times (Times New Roman)
			_ => 0.5283203f,   // Courier (Courier New)
		},
		FontMetric.CapHeight => (Index / 4) switch
		{
			0 => 0.6879883f,   // Helvetica (Arial)
			1 => 0.65478516f,  // Times (Times New Roman)
			_ => 0.6586914f,   // Courier (Courier New)
		},
		FontMetric.ZeroWidth => (Index / 4) switch
		{
			0 => 0.556f,       // Helvetica ('0')
			1 => 0.5f,         // Times ('0')
			_ => 0.6f,         // Courier (all digits)
		},
		FontMetric.UnderlinePosition => (Index / 4) switch
		{
			0 => 0.032714844f,    // Helvetica
			1 => 0.060058594f,   // Times
			_ => 0.19189453f,   // Courier
		},
		FontMetric.EmDescent => (Index / 4) switch
		{
			0 => 0.22424558f,    // Helvetica
			1 => 0.23737916f,    // Times
			_ => 0.23522243f,    // Courier
		},
		_ => 0,
	};

	/// <summary>
	/// The raw kerning adjustment (1/1000 em) between two codes — zero when there is no pair table or the
	/// pair is absent; what <see cref="MeasureUnits"/> adds between the two glyphs.
	/// </summary>
	public override int KernUnits(int left, int right)
		=> _kerning is not null && (uint)left < 0x10000 && (uint)right < 0x10000
			&& _kerning[WinAnsi.Encode((char)left)] is { } row
				? row[WinAnsi.Encode((char)right)]
				: 0;

	/// <summary>The glyph's AFM advance, in 1/1000 em.</summary>
	public int CharUnits(char c) => _widths[WinAnsi.Encode(c)];

	/// <summary>The glyph's design advance, in points at <paramref name="size"/>.</summary>
	public override float CharWidth(char c, float size) => _widths[WinAnsi.Encode(c)] * size / 1000f;
}
