namespace PdfPecker.Rendering.Fonts;

using PdfPecker.Fonts;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

using System.Text;

/// <summary>A loaded PDF font: how codes in a string become width and an outline.</summary>
internal sealed partial class PdfFont
{
	/// <summary>The base font name with any subset prefix removed.</summary>
	public string BaseFont { get; private set; } = "";

	/// <summary>
	/// Simple after any load failure other than Type3, so every later lookup takes the byte-table
	/// path.
	/// </summary>
	public FontKind Kind { get; private set; }

	/// <summary>The glyph program, null when none could be loaded or substituted.</summary>
	public IGlyphSource? Source { get; private set; }

	/// <summary>
	/// Taken from the encoding CMap; only Type0 fonts set it.
	/// </summary>
	public bool Vertical { get; private set; }

	/// <summary>The Type3 font matrix; a 1/1000 scale for other kinds.</summary>
	public Matrix FontMatrix { get; private set; } = Matrix.Scale(.001, .001);

	/// <summary>Extra text-size factor for Type3 fonts with an unusual glyph space; 1 everywhere else.</summary>
	public double TextSizeScale { get; private set; } = 1;

	/// <summary>The Type3 glyph programs, by byte code.</summary>
	public PdfStream?[]? Type3Procs { get; private set; }

	/// <summary>The resources shared by the Type3 glyph programs.</summary>
	public PdfDict? Type3Resources { get; private set; }

	/// <summary>
	/// Caps the span of one W or W2 range, so a huge c_first c_last run cannot loop for a long
	/// time.
	/// </summary>
	const int MaxCidRange = 65536;
	/// <summary>
	/// Total CID entries a single W or W2 array may add, across all its runs.
	/// </summary>
	const long MaxCidEntries = 1048576;
	/// <summary>
	/// CIDs at or above this are not read as character codes when a substitute face has no
	/// ToUnicode to go by.
	/// </summary>
	const int LatinCidLimit = 592;
	/// <summary>
	/// Font descriptor Flags bits: 1, 2, 4, 32, 64 and 262144 are bits 1, 2, 3, 6, 7 and 19.
	/// </summary>
	const int FixedPitchFlag = 1, SerifFlag = 2, SymbolicFlag = 4, NonsymbolicFlag = 32, ItalicFlag = 64, ForceBoldFlag = 262144;
	const int SpaceCode = 32;
	const int SubsetTagLength = 6;

	// ---- mapping tables ----

	// Byte codes reach straight into this table.
	readonly int[] _codeToGid = new int[256];
	/// <summary>
	/// Glyph-space widths (thousandths) for simple fonts; Type3 keeps raw glyph-space widths
	/// instead.
	/// </summary>
	readonly double[] _widths = new double[256];
	/// <summary>
	/// Defaults to 1 for simple fonts; only a substitute with declared Widths sets another value.
	/// </summary>
	readonly float[] _hScale = new float[256];

	// CID fonts keep a real map, because they never know how long it is.
	readonly Dictionary<int, double> _cidWidths = [];
	/// <summary>
	/// Used for any CID that has no W entry; DW overrides it.
	/// </summary>
	double _defaultWidth = 1000;

	// Vertical CID metrics: the w1 default and the per-CID overrides, text space.
	double _vDefaultY = 880, _vDefaultW1 = -1000;
	readonly Dictionary<int, (double W1, double VX, double VY)> _vMetrics = [];

	/// <summary>
	/// Encoding CMap; set for every Cid font, which is why the Cid paths dereference it with !.
	/// </summary>
	CMap? _cmap;
	int[]? _cidToGid;
	CffFont? _cidCff;
	/// <summary>
	/// Set only when a CID font is drawn with a substitute face; it then wins over every other CID
	/// mapping.
	/// </summary>
	Func<int, int>? _cidFallbackGid;

	CMap? _toUnicode;
	readonly string?[] _encNames = new string?[256];
	/// <summary>
	/// Unicode per byte code, filled only by Substitute; -1 where nothing was found.
	/// </summary>
	int[]? _substUnicode;
	/// <summary>
	/// True when a Uni*-UCS2 or Uni*-UTF16 encoding means the code itself is the UTF-16 character.
	/// </summary>
	bool _unicodeCodes;
	/// <summary>
	/// Lazy, because walking a whole TrueType cmap costs too much to do for fonts whose text is
	/// never extracted.
	/// </summary>
	Lazy<Dictionary<int, int>?>? _gidToUnicode;

	const int BoldWeightThreshold = 600;

	/// <summary>
	/// MinHScale and MaxHScale bound the substitute squeeze: a declared 300 against an advance of
	/// 600 gives 0.5, clamped to 0.60.
	/// </summary>
	const double ItalicAngleThreshold = 1, MinHScale = .60, MaxHScale = 1.40;

	/// <summary>Glyph-space widths are in thousandths of a text-space unit.</summary>
	const double GlyphUnitsPerTextUnit = 1000;

	/// <summary>The width of the space code; zero for CID fonts or when the font gives it none.</summary>
	public double SpaceWidth => Kind == FontKind.Cid || !(_widths[SpaceCode] > 0) ? 0 : Width(SpaceCode);

	/// <summary>Reads the next character code from a string, noting whether it is a single-byte space.</summary>
	public int NextCode(ReadOnlySpan<byte> s, ref int pos, out bool isSpace)
	{
		// CID codes can be several bytes long, so the CMap decides how many bytes to use and moves
		// pos.
		if (Kind == FontKind.Cid)
		{
			var cidCode = _cmap!.NextCode(s, ref pos, out var length);
			// Only a one-byte code 32 is a word space; a two-byte 0x0020 is not.
			isSpace = length == 1 && cidCode == SpaceCode;
			return (int)cidCode;
		}

		// Simple and Type3 codes are always exactly one byte.
		int code = s[pos++];
		isSpace = code == SpaceCode;
		return code;
	}

	/// <summary>The advance width of a code in text space. Type3 widths go through the font matrix.</summary>
	public double Width(int code) =>
		Kind == FontKind.Cid
			? (_cidWidths.TryGetValue(_cmap!.ToCid((uint)code), out var w) ? w : _defaultWidth) / GlyphUnitsPerTextUnit
			: Kind == FontKind.Type3
				? _widths[code & 0xFF] * FontMatrix.A
				: _widths[code & 0xFF] / GlyphUnitsPerTextUnit;

	/// <summary>Horizontal advance, vertical origin and vertical advance, text space (positive Y down).</summary>
	public (double W1, double VX, double VY) VerticalMetrics(int code)
	{
		// Vertical metrics are keyed by CID, but non-CID fonts reuse the code itself.
		var cid = Kind == FontKind.Cid ? _cmap!.ToCid((uint)code) : code;
		if (_vMetrics.TryGetValue(cid, out var metrics))
			return (metrics.W1 / GlyphUnitsPerTextUnit, metrics.VX / GlyphUnitsPerTextUnit, metrics.VY / GlyphUnitsPerTextUnit);

		// Default vertical origin X is half the advance width, e.g. a width of 0.5 gives VX 0.25.
		return (_vDefaultW1 / GlyphUnitsPerTextUnit, Width(code) / 2, _vDefaultY / GlyphUnitsPerTextUnit);
	}

	/// <summary>The glyph a byte code draws. CID codes go through the encoding CMap first.</summary>
	public int GlyphId(int code)
	{
		if (Kind == FontKind.Cid)
		{
			// The CID is computed ahead of the fallback, but the fallback takes the raw code and
			// maps through the CMap itself.
			var cid = _cmap!.ToCid((uint)code);
			if (_cidFallbackGid is not null)
				return _cidFallbackGid(code);
			if (_cidCff is not null)
				return _cidCff.GidForCid(cid);
			// With no CIDToGIDMap the CID is the glyph id; CIDs past the end of the map draw glyph
			// 0.
			return _cidToGid is null ? cid : cid < _cidToGid.Length ? _cidToGid[cid] : 0;
		}

		// The mask keeps an out-of-range code inside the 256-entry table.
		return _codeToGid[code & 0xFF];
	}

	/// <summary>The horizontal squeeze that fits a substitute glyph to the declared width; 1 for other kinds.</summary>
	public float HScale(int code) => Kind != FontKind.Simple ? 1 : _hScale[code & 0xFF];

	/// <summary>The glyph-space matrix: the program's own, else the font's.</summary>
	public Matrix GlyphMatrix => Source?.FontMatrix ?? FontMatrix;

	/// <summary>
	/// Left empty so that Load fills every part of the state.
	/// </summary>
	public PdfFont() { }

	/// <summary>Reads a font, substituting wherever it cannot be read properly.</summary>
	public static PdfFont Load(PdfFile file, PdfDict dict)
	{
		var font = new PdfFont();
		var subtype = file.GetName(dict, "Subtype");
		// Set before the kind-specific loaders run; Type0 may replace it with the descendant's
		// name.
		font.BaseFont = StripSubset(file.GetName(dict, "BaseFont") ?? "");

		try
		{
			switch (subtype)
			{
				case "Type0":
					font.LoadType0(file, dict);
					break;
				case "Type3":
					font.LoadType3(file, dict);
					break;
				default:
					font.LoadSimple(file, dict, subtype);
					break;
			}
		}
		catch (Exception ex) when (ex is PdfFormatException or IndexOutOfRangeException or ArgumentException or NotSupportedException or System.IO.InvalidDataException)
		{
			// A font that will not load must not abort rendering: fall back to a
			// substitute, except for Type3 fonts, which keep whatever was loaded.
			if (font.Kind != FontKind.Type3)
			{
				// Reset to Simple first, because LoadType0 may have set Cid before it threw.
				font.Kind = FontKind.Simple;
				font.Substitute(file, dict, null, null);
			}
		}

		// Runs even after a fallback, so text extraction sees the final Source and tables.
		font.LoadUnicode(file, dict);
		return font;
	}

	/// <summary>Drops a "ABCDEF+" subset tag. Six uppercase letters and the plus — nothing else counts.</summary>
	static string StripSubset(string name)
	{
		// Needs at least one character after the plus; "ABCDEF+" alone stays as it is.
		if (name.Length <= 7 || name[SubsetTagLength] != '+')
			return name;
		for (var i = 0; i < SubsetTagLength; i++)
			if (name[i] is < 'A' or > 'Z')
				return name;
		return name[7..];
	}

	/// <summary>Encoding differences as (code, glyph name) pairs.</summary>
	static IEnumerable<(int Code, string Name)> Differences(PdfFile file, PdfArray differences)
	{
		// A name with no number before it starts at code 0; each later name takes the next code.
		var code = 0;
		foreach (var item in differences.Items)
		{
			var resolved = file.Resolve(item);
			if (resolved is PdfNumber number)
				code = number.IntValue;
			else if (resolved is PdfName name)
				yield return (code++, name.Value);
		}
	}
}
