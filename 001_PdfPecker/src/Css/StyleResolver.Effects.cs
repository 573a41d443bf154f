using System;
using System.Globalization;
using PdfPecker.Svg;
namespace PdfPecker.Css;

internal sealed partial class StyleResolver
{
	private void ApplyTransform(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		// "none" is checked before inherit. An unparsable transform leaves the previous value.
		if (d.Lower == "none") { s.Transform = null; return; }
		if (d.Inherit) { s.Transform = parent.Transform; return; }
		if (CssTransform.TryParse(d.Lower, d.Em, _rootFontSize, _vw, _vh, out var fn)) s.Transform = fn;
	}

	/// <summary>The individual `translate`.</summary>
	private void ApplyTranslate(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		var toks = CssParser.Tokens(d.Lower);
		if (d.Lower is "none" or "initial" or "unset") { s.Translate = null; return; }
		if (d.Inherit) { s.Translate = parent.Translate; return; }
		// Three tokens build translate3d. One or two tokens build translate, with a missing Y
		// defaulting to "0". Any other count, or a failed parse, leaves Translate unchanged.
		if (toks.Count == 3 && CssTransform.TryParse("translate3d(" + toks[0] + ", " + toks[1] + ", " + toks[2] + ")", d.Em, _rootFontSize, _vw, _vh, out var f3))
			s.Translate = f3;
		else if (toks.Count is 1 or 2 && CssTransform.TryParse("translate(" + toks[0] + ", " + (toks.Count > 1 ? toks[1] : "0") + ")", d.Em, _rootFontSize, _vw, _vh, out var f2))
			s.Translate = f2;
	}

	/// <summary>The individual `rotate`: "&lt;angle&gt;", "x|y|z &lt;angle&gt;", or "&lt;vector&gt; &lt;angle&gt;".</summary>
	private void ApplyRotate(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		var toks = CssParser.Tokens(d.Lower);
		if (d.Lower is "none" or "initial" or "unset") { s.Rotate = null; return; }
		if (d.Inherit) { s.Rotate = parent.Rotate; return; }
		string? msg = null;
		if (toks.Count == 1) msg = "rotate(" + toks[0] + ")";
		else if (toks.Count == 2)
		{
			// `x 40deg` / `40deg x`: the axis word may lead or trail.
			bool firstIsAxis = toks[0] is "x" or "y" or "z";
			// If neither token is an axis word, axis takes the second token, the check below
			// fails, msg stays null, and the declaration is ignored. For example, "40deg x"
			// becomes rotatex(40deg).
			string axis = firstIsAxis ? toks[0] : toks[1], ang = firstIsAxis ? toks[1] : toks[0];
			if (axis is "x" or "y" or "z") msg = "rotate" + axis + "(" + ang + ")";
		}
		// `<vector> <angle>` or `<angle> <vector>`: a last token ending in a digit is a vector component.
		else if (toks.Count == 4)
		{
			var last = toks[3];
			// With four tokens, a last token ending in a digit is a vector component, so the angle
			// is the first token: "1 0 0 45deg" becomes rotate3d(1, 0, 0, 45deg), and "45deg 1 0
			// 0" becomes the same call.
			msg = !char.IsDigit(last[^1])
				? "rotate3d(" + toks[0] + ", " + toks[1] + ", " + toks[2] + ", " + last + ")"
				: "rotate3d(" + toks[1] + ", " + toks[2] + ", " + toks[3] + ", " + toks[0] + ")";
		}
		if (msg is not null && CssTransform.TryParse(msg, d.Em, _rootFontSize, _vw, _vh, out var fn)) s.Rotate = fn;
	}

	/// <summary>The individual `scale`.</summary>
	private void ApplyScale(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		var toks = CssParser.Tokens(d.Lower);
		if (d.Lower is "none" or "initial" or "unset") { s.Scale = null; return; }
		if (d.Inherit) { s.Scale = parent.Scale; return; }
		// A single value scales both axes: "scale: 2" becomes scale(2, 2).
		if (toks.Count == 3 && CssTransform.TryParse("scale3d(" + toks[0] + ", " + toks[1] + ", " + toks[2] + ")", d.Em, _rootFontSize, _vw, _vh, out var f3))
			s.Scale = f3;
		else if (toks.Count is 1 or 2 && CssTransform.TryParse("scale(" + toks[0] + ", " + (toks.Count > 1 ? toks[1] : toks[0]) + ")", d.Em, _rootFontSize, _vw, _vh, out var f2))
			s.Scale = f2;
	}

	/// <summary>transform-origin: shorthand placements.</summary>
	private void ApplyTransformOrigin(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.TransformOriginX = parent.TransformOriginX; s.TransformOriginY = parent.TransformOriginY; return; }
		if (CssTransform.TryParseOrigin(d.Lower, d.Em, _rootFontSize, _vw, _vh, out var ox, out var oy)) { s.TransformOriginX = ox; s.TransformOriginY = oy; }
	}

	/// <summary>perspective: a length parsed through the perspective() function.</summary>
	private void ApplyPerspective(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Lower is "none" or "initial" or "unset") { s.Perspective = null; return; }
		if (d.Inherit) { s.Perspective = parent.Perspective; return; }
		// The length is validated by parsing it as a perspective() function, and the first
		// function's A component holds the distance.
		if (CssTransform.TryParse("perspective(" + d.Lower + ")", d.Em, _rootFontSize, _vw, _vh, out var fn)) s.Perspective = fn[0].A;
	}

	/// <summary>perspective-origin: the same placements as transform-origin.</summary>
	private void ApplyPerspectiveOrigin(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.PerspectiveOriginX = parent.PerspectiveOriginX; s.PerspectiveOriginY = parent.PerspectiveOriginY; return; }
		if (CssTransform.TryParseOrigin(d.Lower, d.Em, _rootFontSize, _vw, _vh, out var ox, out var oy)) { s.PerspectiveOriginX = ox; s.PerspectiveOriginY = oy; }
	}

	/// <summary>clip-path: url(#id) selects an SVG clip path; otherwise a basic shape.</summary>
	private void ApplyClipPath(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.SvgClipPath = parent.SvgClipPath; s.ClipShape = parent.ClipShape; return; }
		if (d.Lower is "none" or "initial" or "unset") { s.SvgClipPath = null; s.ClipShape = null; return; }
		var sid = SvgUrl(d.Value, d.Lower);
		// A URL reference and a basic shape are mutually exclusive, so setting one clears the
		// other.
		if (sid is not null) { s.SvgClipPath = sid; s.ClipShape = null; return; }
		var shape = ClipShape.Parse(d.Value, d.Em, _rootFontSize, _vw, _vh, false);
		// An unparsable shape leaves both fields unchanged.
		if (shape is not null) { s.ClipShape = shape; s.SvgClipPath = null; }
	}

	/// <summary>The legacy `clip: rect(top, right, bottom, left)`; edges are `auto` or absolute lengths, anything else drops the clip.</summary>
	private void ApplyClip(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.ClipRect = parent.ClipRect; return; }
		// The clip is cleared before validation, so any malformed rect drops a previously set clip
		// instead of keeping it.
		s.ClipRect = null;
		var v = d.Lower.AsSpan().Trim();
		// StartsWith is tested first, so v[^1] is never read on an empty span.
		if (!v.StartsWith("rect(".AsSpan()) || v[^1] != ')') return;
		var inner = v[5..^1].ToString();
		// Both comma-separated and space-separated forms are accepted: "rect(0, 10px, 20px, 0)"
		// and "rect(0 10px 20px 0)".
		var parts = inner.Contains(',') ? inner.Split(',', StringSplitOptions.TrimEntries) : CssParser.Tokens(inner).ToArray();
		if (parts.Length != 4) return;
		var edges = new Length[4];
		for (int i = 0; i < 4; i++)
		{
			if (parts[i] == "auto") edges[i] = Length.Auto;
			else if (TryParseLength(parts[i], d.Em, _rootFontSize, out var len, _vw, _vh) && !len.IsAuto && !len.IsPercent) edges[i] = len;
			else return;
		}
		s.ClipRect = edges;
	}

	/// <summary>filter: a lone url(#id) selects an SVG filter; otherwise the filter function list.</summary>
	private void ApplyFilter(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.SvgFilter = parent.SvgFilter; s.Filters = parent.Filters; return; }
		if (d.Lower is "none" or "initial" or "unset") { s.SvgFilter = null; s.Filters = null; return; }
		var sid = SvgUrl(d.Value, d.Lower);
		// Single url(#id) only — a url() followed by functions ("url(#f) blur(2px)") must not shed the functions.
		if (sid is not null && CssParser.Tokens(d.Lower).Count == 1) { s.SvgFilter = sid; s.Filters = null; return; }
		var fn = FilterFunction.Parse(d.Value, d.Em, _rootFontSize, _vw, _vh);
		// A parsed list, even an empty one, replaces any SVG filter.
		if (fn is not null) { s.Filters = fn.Length > 0 ? fn : null; s.SvgFilter = null; }
	}

	/// <summary>backdrop-filter: unlike filter there is no SVG path — one that fails to parse contributes nothing.</summary>
	private void ApplyBackdropFilter(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.BackdropFilters = parent.BackdropFilters; return; }
		if (d.Lower is "none" or "initial" or "unset") { s.BackdropFilters = null; return; }
		var fn = FilterFunction.Parse(d.Value, d.Em, _rootFontSize, _vw, _vh);
		// A parsed empty list clears the backdrop filter.
		if (fn is not null) s.BackdropFilters = fn.Length > 0 ? fn : null;
	}

	/// <summary>mask / mask-image: the layer list; a single url(#id) layer also names the SVG mask.</summary>
	private void ApplyMaskImage(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.MaskImages = parent.MaskImages; s.SvgMask = parent.SvgMask; return; }
		if (d.Lower is "none" or "initial" or "unset") { s.MaskImages = null; s.SvgMask = null; return; }
		var grad = ParseBackgroundImage(d.Value, s);
		// More than 16 layers: the declaration is ignored.
		if (grad is not null && grad.Length > MaxMaskLayers)
		{
			// An over-long list leaves both MaskImages and SvgMask as they were.
			return;
		}
		s.MaskImages = grad;
		// Only the SINGLE url(#id) layer keeps `SvgMask`; every other shape leaves the mask null.
		s.SvgMask = grad is [{ } only] && only.Url is { Length: >= 1 } u && u[0] == '#' ? u : null;
	}

	/// <summary>Per-layer mask geometry lists (CSS Masking 1), reusing Background's grammar.</summary>
	private static T[]? MaskList<T>(T[]? current, T[]? inherited, in DeclaredValue d, Func<string, T?> parse) where T : struct
	{
		if (d.Inherit) return inherited;
		if (d.Lower is "initial" or "unset") return null;
		// A null from BackgroundList means the list did not parse, and the current value is kept.
		return BackgroundList(d.Lower, parse) ?? current;
	}

	private void ApplyMaskSize(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		// The `in` parameter cannot be captured by a lambda, so the em size is copied into a local
		// first.
		float em = d.Em;
		s.MaskSizes = MaskList(s.MaskSizes, parent.MaskSizes, in d, l => CssBackground.Size(l, em, _rootFontSize, _vw, _vh));
	}

	private void ApplyMaskPosition(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.MaskPositionsX = parent.MaskPositionsX; s.MaskPositionsY = parent.MaskPositionsY; return; }
		if (d.Lower is "initial" or "unset") { s.MaskPositionsX = s.MaskPositionsY = null; return; }
		float em = d.Em;
		var pairs = BackgroundList(d.Value, l => CssBackground.Position(l, em, _rootFontSize, _vw, _vh));
		if (pairs is not null)
		{
			// The X and Y arrays are built from the same pairs, so they always have equal length,
			// and index i is layer i in both.
			s.MaskPositionsX = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(pairs, p => p.Item1));
			s.MaskPositionsY = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(pairs, p => p.Item2));
		}
	}

	private void ApplyMaskPositionAxis(ComputedStyle s, ComputedStyle parent, in DeclaredValue d, bool horizontal)
	{
		float em = d.Em;
		if (horizontal) s.MaskPositionsX = MaskList(s.MaskPositionsX, parent.MaskPositionsX, in d, l => CssBackground.Axis(l, true, em, _rootFontSize, _vw, _vh));
		else s.MaskPositionsY = MaskList(s.MaskPositionsY, parent.MaskPositionsY, in d, l => CssBackground.Axis(l, false, em, _rootFontSize, _vw, _vh));
	}

	/// <summary>mix-blend-mode / background-blend-mode (Compositing 1): non-normal modes only; unknown values ignored.</summary>
	private static void ApplyMixBlendMode(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.BlendMode = parent.BlendMode; return; }
		if (d.Lower is "initial" or "unset") { s.BlendMode = null; return; }
		// Only a recognized mode applies; unknown values are ignored.
		var m = BlendModes.PdfName(d.Lower, out bool known);
		if (known) s.BlendMode = m;
	}

	private static void ApplyBackgroundBlendMode(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit) { s.BackgroundBlendModes = parent.BackgroundBlendModes; return; }
		if (d.Lower is "initial" or "unset") { s.BackgroundBlendModes = null; return; }
		// An invalid list is ignored as a whole.
		var parts = Css.CssParser.SplitTopLevel(d.Lower, ',');
		var modes = new string?[parts.Count];
		bool validList = parts.Count > 0, any = false;
		// validList is overwritten by each lookup, so the loop stops at the first unknown mode.
		// The initial Count > 0 check makes an empty list invalid.
		for (int i = 0; i < parts.Count && validList; i++)
		{
			modes[i] = BlendModes.PdfName(parts[i].Trim(), out validList);
			// A null entry marks a normal layer, so `any` records whether some layer is
			// non-normal.
			any |= modes[i] != null;
		}
		// A valid list with a non-normal layer is kept per layer; an all-normal list stores none.
		if (validList) s.BackgroundBlendModes = any ? modes : null;
	}

	/// <summary>font-kerning (CSS Fonts 4): `none` disables kerning; auto/normal restore the font's own pairs; unknown values ignored whole.</summary>
	private static void ApplyFontKerning(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		switch (d.Lower)
		{
			// "unset" behaves like inherit here.
			case "inherit" or "unset": s.NoKerning = parent.NoKerning; return;
			case "none": s.NoKerning = true; return;
			case "auto" or "normal" or "initial": s.NoKerning = false; return;
			default: return;
		}
	}

	/// <summary>font-synthesis (CSS Fonts 4): the whole declaration is all-or-nothing; an unknown word ignores it whole,
	/// never a token-skip that would grant a synthesis the author denied.</summary>
	private static void ApplyFontSynthesis(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		switch (d.Lower)
		{
			case "inherit" or "unset": s.Synthesis = parent.Synthesis; return;
			case "initial": s.Synthesis = FontSynthesis.All; return;
			case "none": s.Synthesis = FontSynthesis.None; return;
		}
		var syn = FontSynthesis.None;
		// Parsing starts from None and ORs in each word. "weight style" yields Weight|Style.
		var toks = d.Lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < toks.Length; i++)
		{
			var part = toks[i] switch
			{
				"weight" => FontSynthesis.Weight,
				"style" => FontSynthesis.Style,
				"small-caps" => FontSynthesis.SmallCaps,
				"position" => FontSynthesis.Position,
				_ => FontSynthesis.None,
			};
			// None doubles as the unknown-word marker, so one bad word discards the whole
			// declaration.
			if (part == FontSynthesis.None) return; // any unknown word ignores the whole declaration
			syn |= part;
		}
		if (syn != FontSynthesis.None) s.Synthesis = syn; // an empty token list changes nothing
	}

	/// <summary>The font-synthesis-* longhands: the same permission model, one dimension each (auto sets, none clears, inherit takes the element's own bit from its parent).</summary>
	private static void ApplyFontSynthesisPart(ComputedStyle s, ComputedStyle parent, FontSynthesis part, in DeclaredValue d)
	{
		switch (d.Lower)
		{
			case "auto" or "initial": s.Synthesis |= part; break;
			// Only this dimension's bit is cleared through the byte view. For example,
			// Weight|Style with the style longhand set to none leaves Weight.
			case "none": s.Synthesis = (FontSynthesis)((byte)s.Synthesis & ~(byte)part); break;
			// The element keeps its other bits and takes only this dimension's bit from the
			// parent.
			case "inherit" or "unset": s.Synthesis = (FontSynthesis)(((byte)s.Synthesis & ~(byte)part) | ((byte)parent.Synthesis & (byte)part)); break;
		}
	}

	/// <summary>font-size-adjust: inherited; an unparsable declaration is ignored.</summary>
	private static void ApplyFontSizeAdjust(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit || d.Lower == "unset") { s.SizeAdjust = parent.SizeAdjust; return; }
		if (d.Lower == "initial") { s.SizeAdjust = default; return; } // initial is `none` (the default record)
		if (FontSizeAdjust.Parse(d.Lower) is { } sa) s.SizeAdjust = sa;
	}

	/// <summary>font-variant-east-asian: applied only when the value validates; `normal`/`initial` clear it.</summary>
	private static void ApplyFontVariantEastAsian(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit || d.Lower == "unset") { s.FontVariantEastAsian = parent.FontVariantEastAsian; return; }
		if (d.Lower is "normal" or "initial") { s.FontVariantEastAsian = null; return; }
		if (PdfPecker.Fonts.FontFeatures.ValidEastAsian(d.Lower)) s.FontVariantEastAsian = d.Lower;
	}

	/// <summary>font-variant-position — the lone sub|super keyword; normal is the initial, sub/super set it, other values unrecognized.</summary>
	private static void ApplyFontVariantPosition(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		if (d.Inherit || d.Lower == "unset") { s.FontVariantPosition = parent.FontVariantPosition; return; }
		if (d.Lower is "normal" or "initial") { s.FontVariantPosition = null; return; }
		if (d.Lower is "sub" or "super") s.FontVariantPosition = d.Lower;
	}

	private static void ApplyFlexDirection(ComputedStyle s, in DeclaredValue d) => s.FlexDirection = d.Lower switch { "row" => FlexDirection.Row, "row-reverse" => FlexDirection.RowReverse, "column" => FlexDirection.Column, "column-reverse" => FlexDirection.ColumnReverse, _ => s.FlexDirection };
	private static void ApplyFlexWrap(ComputedStyle s, in DeclaredValue d) => s.FlexWrap = d.Lower switch { "nowrap" => FlexWrap.NoWrap, "wrap" => FlexWrap.Wrap, "wrap-reverse" => FlexWrap.WrapReverse, _ => s.FlexWrap };

	private static void ApplyFlexGrow(ComputedStyle s, in DeclaredValue d)
	{
		// Negative values are rejected, and so is NaN, because its comparison with 0 is false.
		if (float.TryParse(d.Lower, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v >= 0) s.FlexGrow = v;
	}

	private static void ApplyFlexShrink(ComputedStyle s, in DeclaredValue d)
	{
		if (float.TryParse(d.Lower, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v >= 0) s.FlexShrink = v;
	}

	private void ApplyFlexBasis(ComputedStyle s, in DeclaredValue d)
	{
		// The content-sizing keywords all collapse to auto.
		if (d.Lower is "content" or "auto" or "max-content" or "min-content" or "fit-content") { s.FlexBasis = Length.Auto; return; }
		SetLength(ref s.FlexBasis, d.Lower, d.Em);
	}

	private static void ApplyOrder(ComputedStyle s, in DeclaredValue d)
	{
		// Any integer is accepted, including negative values.
		if (Invariant.TryParseInt(d.Lower.AsSpan(), out int v)) s.Order = v;
	}

	/// <summary>
	/// Legacy -webkit-box flex-layout longhands: orient/direction config on the container,
	/// pack (justify-content)/align, and flex/ordinal-group on the item. Keyword sets are
	/// all-or-nothing (an unknown token ignores the declaration).
	/// </summary>
	private static void ApplyLegacyBox(ComputedStyle s, ComputedStyle parent, string prop, in DeclaredValue d)
	{
		switch (prop)
		{
			case "-webkit-box-orient":
				switch (d.Lower)
				{
					case "horizontal" or "inline-axis":
					case "vertical" or "block-axis":
						// Both keyword pairs share one body; the flag is true only for the
						// vertical pair. Other words are ignored.
						s.BoxVertical = d.Lower is "vertical" or "block-axis";
						break;
				}
				break;
			case "-webkit-box-direction":
				// Only "inherit" is honored here; "unset" falls through and is ignored.
				if (d.Lower == "inherit") s.BoxReverse = parent.BoxReverse;
				else if (d.Lower is "normal" or "reverse" or "initial") s.BoxReverse = d.Lower == "reverse";
				break;
			case "-webkit-box-pack":
				s.BoxPack = d.Lower switch
				{
					"start" => BoxAlign.Start, "end" => BoxAlign.End,
					"center" => BoxAlign.Center, "justify" => BoxAlign.SpaceBetween,
					_ => s.BoxPack,
				};
				break;
			case "-webkit-box-align":
				s.BoxAlignItems = d.Lower switch
				{
					"start" => BoxAlign.Start, "end" => BoxAlign.End,
					"center" => BoxAlign.Center, "baseline" => BoxAlign.Baseline,
					"stretch" => BoxAlign.Stretch, _ => s.BoxAlignItems,
				};
				break;
			case "-webkit-box-flex":
				if (float.TryParse(d.Lower, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var flex) && flex >= 0 && float.IsFinite(flex))
					s.BoxFlex = flex;
				break;
			case "-webkit-box-ordinal-group":
				// Ordinal groups start at 1, so 0 and negative values are ignored.
				if (Invariant.TryParseInt(d.Lower.AsSpan(), out var og) && og >= 1)
					s.BoxOrdinalGroup = og;
				break;
		}
	}

	/// <summary>
	/// Runs once per element after its declarations are applied: an item of a legacy box takes
	/// its -webkit-box-flex / ordinal group as flex grow, shrink and order; a legacy box container
	/// maps its box-* settings onto the flex fields, except a vertical clamped box, which falls
	/// back to block layout.
	/// </summary>
	private static void FinishLegacyBox(ComputedStyle s, ComputedStyle parent)
	{
		// Item mapping runs before the container mapping because one element can be both a
		// legacy-box item and a legacy-box container. AlignSelf is reset so the container's
		// box-align governs every item.
		if (parent.LegacyBox && parent.IsFlex)
		{
			s.FlexGrow = s.FlexShrink = s.BoxFlex;
			s.Order = s.BoxOrdinalGroup;
			s.AlignSelf = BoxAlign.Auto;
		}
		if (!s.LegacyBox || !s.IsFlex) return;
		if (s.BoxVertical && s.LineClamp > 0)
		{
			s.Display = s.Display == Display.InlineFlex ? Display.InlineBlock : Display.Block;
			// Clearing LegacyBox, together with the non-flex display, makes children that read
			// this style as their parent skip the item mapping above.
			s.LegacyBox = false;
			return;
		}
		s.FlexDirection = s.BoxVertical
			? (s.BoxReverse ? FlexDirection.ColumnReverse : FlexDirection.Column)
			: (s.BoxReverse ? FlexDirection.RowReverse : FlexDirection.Row);
		// A legacy box is always a single line, whatever flex-wrap was declared.
		s.FlexWrap = FlexWrap.NoWrap;
		s.JustifyContent = s.BoxPack;
		s.AlignItems = s.BoxAlignItems;
	}

	/// <summary>row-gap / column-gap: `normal` clears the gap; an auto or unparsable length is ignored.</summary>
	private void ApplyGap(ComputedStyle s, string prop, in DeclaredValue d)
	{
		Length? gap = null;
		if (d.Lower != "normal")
		{
			// An unparsable or auto length returns before either gap is touched.
			if (!TryParseLength(d.Lower, d.Em, _rootFontSize, out var len, _vw, _vh) || len.IsAuto) return;
			gap = ToLayoutUnits(len);
		}
		if (prop == "row-gap") s.RowGap = gap;
		else s.ColumnGap = gap;
	}

	private Track[]? ParseAutoTracks(in DeclaredValue d)
	{
		var tracks = ParseTrackList(d.Lower, d.Em)?.Before;
		// An empty leading track list is stored as null rather than an empty array.
		return tracks is { Length: > 0 } ? tracks : null;
	}

	private static void ApplyGridAutoFlow(ComputedStyle s, in DeclaredValue d)
	{
		// Both flags are recomputed from substrings on every declaration. "column dense" sets
		// both, while "row" or any other value clears both.
		s.GridAutoFlowColumn = d.Lower.Contains("column");
		s.GridAutoFlowDense = d.Lower.Contains("dense");
	}

	/// <summary>column-count: a positive count, capped at 100; anything else means auto (0).</summary>
	private static void ApplyColumnCount(ComputedStyle s, in DeclaredValue d)
	{
		// "auto" and non-numeric values fail to parse and give 0. An oversized count is capped, so
		// "250" gives 100.
		s.ColumnCount = Invariant.TryParseInt(d.Lower.AsSpan(), out int n) && n > 0 ? Math.Min(n, 100) : 0;
	}

	/// <summary>column-width: percentages are not allowed and fall back to auto.</summary>
	private void ApplyColumnWidth(ComputedStyle s, in DeclaredValue d)
	{
		SetLength(ref s.ColumnWidth, d.Lower, d.Em);
		// SetLength has already stored the percentage, so it is replaced with auto rather than
		// left in place.
		if (s.ColumnWidth.IsPercent) s.ColumnWidth = Length.Auto;
	}

	/// <summary>list-style-type: a quoted string marker, a built-in keyword, or a named @counter-style.</summary>
	private void ApplyListStyleType(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
	{
		// The quoted-string form is tested on the original-case value before any keyword, so a
		// quoted "none" is a marker string, not the keyword.
		var mark = GeneratedContent.UnquoteMark(d.Value);
		// Disc is stored alongside the string as the fallback kind.
		if (mark is not null) { s.ListStyleString = mark; s.ListStyleType = ListStyleType.Disc; s.ListCounterStyle = null; return; }
		var v = d.Lower;
		if (v is "inherit" or "unset")
		{
			s.ListStyleString = parent.ListStyleString;
			s.ListStyleType = parent.ListStyleType;
			s.ListCounterStyle = parent.ListCounterStyle;
			return;
		}
		if (v == "initial") v = "disc";
		ListStyleType? keyword = v switch
		{
			"disc" => ListStyleType.Disc,
			"circle" => ListStyleType.Circle,
			"square" => ListStyleType.Square,
			"disclosure-open" => ListStyleType.DisclosureOpen,
			"disclosure-closed" => ListStyleType.DisclosureClosed,
			"none" => ListStyleType.None,
			_ => null,
		};
		if (keyword is { } kind) { s.ListStyleType = kind; s.ListStyleString = null; s.ListCounterStyle = null; return; }
		// Counter-style names are looked up with the original casing. An unknown name leaves all
		// three fields unchanged.
		if (CounterStyles.TryGet(d.Value, out var style))
		{
			s.ListStyleString = null;
			s.ListCounterStyle = style;
			// Names with a built-in renderer map to their enum value; every other counter style is
			// tagged Other and relies on ListCounterStyle.
			s.ListStyleType = style.Name switch
			{
				"decimal" => ListStyleType.Decimal,
				"decimal-leading-zero" => ListStyleType.DecimalLeadingZero,
				"lower-alpha" or "lower-latin" => ListStyleType.LowerAlpha,
				"upper-alpha" or "upper-latin" => ListStyleType.UpperAlpha,
				"lower-roman" => ListStyleType.LowerRoman,
				"upper-roman" => ListStyleType.UpperRoman,
				_ => ListStyleType.Other,
			};
		}
	}
}
