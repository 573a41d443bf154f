using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PdfPecker.Html;

namespace PdfPecker.Css;

/// <summary>
/// A selector is a chain of <see cref="Compound"/>s joined by combinators, stored right-to-left
/// because the subject compound is what every rule must eventually match. Matching a deep
/// descendant selector walks up the ancestor chain trying to satisfy earlier compounds.
/// A trailing pseudo-element (<c>::before</c> etc.) makes this a generated-content selector:
/// it never matches real elements and is instead consulted when building boxes.
/// </summary>
internal sealed class Selector
{
	public readonly Compound[] Parts; // parts[0] is the subject (rightmost)
	public readonly int Specificity;
	public readonly PseudoElement PseudoElement;

	public Selector(Compound[] partsRightToLeft, PseudoElement pseudoElement = PseudoElement.None)
	{
		Parts = partsRightToLeft;
		PseudoElement = pseudoElement;
		// A trailing pseudo-element counts as one type-level term, the same as a tag name.
		int a = 0, b = 0, c = pseudoElement != PseudoElement.None ? 1 : 0;
		foreach (Compound p in Parts) Count(p, ref a, ref b, ref c);
		// Weights are packed in base 100, so "#a .b .c p" gives 1*10000 + 2*100 + 1 = 10201. A
		// count of 100 or more in b or c spills into the next column.
		Specificity = a * 10000 + b * 100 + c;
	}

	private static void Count(Compound p, ref int a, ref int b, ref int c)
	{
		if (p.Id != null) a++;
		b += (p.Classes?.Length ?? 0) + (p.Attrs?.Length ?? 0);
		if (p.Pseudos != null)
			foreach (PseudoCondition pc in p.Pseudos)
				switch (pc.Kind)
				{
					case PseudoKind.Where:
					case PseudoKind.HasAnchor: // synthetic, contributes nothing
						break;
					// nth-* with "of S" adds S's specificity (most specific argument,
					// since the pseudo matches if ANY of the selectors does; using
					// MAX rather than the real "highest of matching" is a stronger
					// ordering and only affects ties across complex selectors).
					case PseudoKind.NthChild when pc.List != null:
					case PseudoKind.NthLastChild when pc.List != null:
						int m = 0;
						// Unpacks the best argument's packed weight back into columns. For 10201
						// that is a=1, b=2, c=1, and the +1 on b below is the nth pseudo itself.
						foreach (Selector s in pc.List) m = Math.Max(m, s.Specificity);
						a += m / 10000;
						b += m / 100 % 100 + 1;
						c += m % 100;
						break;
					case PseudoKind.Not or PseudoKind.Is or PseudoKind.Has:
						int mx = 0;
						// List is always set for these kinds because ParsePseudo returns null when
						// the argument is missing.
						foreach (Selector s in pc.List!) mx = Math.Max(mx, s.Specificity);
						a += mx / 10000;
						b += mx / 100 % 100;
						c += mx % 100;
						break;
					default:
						// Every other pseudo-class, including Never and Always, weighs like a
						// class.
						b++;
						break;
				}
		if (p.Tag != null) c++;
	}

	public Compound Subject => Parts[0];

	public bool Matches(Element e)
	{
		// The subject is tested first, so a rule whose rightmost compound fails costs no ancestor
		// walk.
		if (!Parts[0].Matches(e)) return false;
		return Parts.Length == 1 || MatchFrom(1, e) == MatchResult.Matched;
	}

	private enum MatchResult : byte { Matched, RestartFromLaterSibling, RestartFromDescendant, FailedGlobally }

	private MatchResult MatchFrom(int i, Element e)
	{
		// Every compound has been satisfied at this point.
		if (i == Parts.Length) return MatchResult.Matched;
		Compound next = Parts[i];
		Combinator comb = Parts[i - 1].Combinator;
		bool sibling = comb is Combinator.Adjacent or Combinator.Sibling;
		// Sibling combinators step to earlier siblings, while descendant and child combinators
		// step to the parent. The document node is never a candidate.
		Element? c = sibling ? e.PreviousElementSibling : ParentElement(e);
		for (; ; c = sibling ? c!.PreviousElementSibling : ParentElement(c!))
		{
			// Running out of siblings lets an enclosing descendant loop retry higher up. Running
			// out of ancestors means no higher start can succeed, so the whole match stops.
			if (c == null) return sibling ? MatchResult.RestartFromDescendant : MatchResult.FailedGlobally;
			MatchResult r = next.Matches(c) ? MatchFrom(i + 1, c) : MatchResult.RestartFromLaterSibling;
			// An adjacent combinator gets exactly one candidate, whatever the outcome.
			if (r == MatchResult.Matched || r == MatchResult.FailedGlobally || comb == Combinator.Adjacent) return r;
			// A child combinator gets exactly one parent, and a failure there is retried by an
			// outer descendant step from a higher ancestor.
			if (comb == Combinator.Child) return MatchResult.RestartFromDescendant;
			// A sibling chain whose later parts need a different ancestor cannot be fixed by
			// trying earlier siblings, so control returns to the enclosing loop.
			if (r == MatchResult.RestartFromDescendant && comb == Combinator.Sibling) return r;
		}
	}

	private static Element? ParentElement(Element e)
	{
		Element? p = e.Parent;
		// The document node has a name but is not an element, so it ends the ancestor chain.
		return p is { Name: not "#document" } ? p : null;
	}

	// ---- parsing ------------------------------------------------------------------------------------

	public static Selector? Parse(string text) => Parse(text, 0);

	// Hard limits so a hostile stylesheet cannot blow the stack (recursion) or cost memory with one
	// enormous selector; a rule that breaks a limit is simply ignored. Real-world selectors are a
	// handful of parts and at most a couple of levels of nesting.
	private const int MaxParts = 64;
	private const int MaxNesting = 16;

	private static Selector? Parse(string text, int nesting)
	{
		List<Compound> parts = new();
		int i = 0;
		text = text.Trim();
		Combinator pending = Combinator.None;
		PseudoElement pseudo = PseudoElement.None;
		while (i < text.Length)
		{
			char c = text[i];
			// Any character after a pseudo-element, even whitespace, rejects the selector.
			if (pseudo != PseudoElement.None) return null; // a pseudo-element must be last
			// Whitespace becomes a descendant combinator only between compounds. If an explicit
			// combinator is already pending, the whitespace is just padding around it.
			if (c is ' ' or '\t' or '\n' or '\r') { i++; if (pending == Combinator.None && parts.Count > 0) pending = Combinator.Descendant; }
			else if (c is '>' or '+' or '~')
			{
				// A leading combinator is invalid here. Relative forms are handled by
				// ParseRelative, which strips it first.
				if (parts.Count == 0) return null;
				pending = c == '>' ? Combinator.Child : c == '+' ? Combinator.Adjacent : Combinator.Sibling;
				i++;
			}
			else
			{
				// Two compounds that touch without any separator, such as text left over after a
				// compound stops, reject the whole selector.
				if (parts.Count > 0 && pending == Combinator.None) return null;
				if (parts.Count == MaxParts) return null;
				Compound? comp = ParseCompound(text, ref i, nesting, ref pseudo);
				if (comp == null) return null;
				if (parts.Count > 0) comp.Combinator = pending;
				parts.Add(comp);
				pending = Combinator.None;
			}
		}
		// A trailing combinator such as "a >" rejects the selector.
		if (parts.Count == 0 || pending != Combinator.None) return null;
		// Store right-to-left.
		Compound[] arr = new Compound[parts.Count];
		for (int k = 0; k < parts.Count; k++) arr[k] = parts[parts.Count - 1 - k];
		// Each combinator is kept on the compound to its right, meaning nearer the subject. After
		// reversal the leftmost compound has nothing further left to join.
		for (int k = 0; k < arr.Length; k++) if (k == arr.Length - 1) arr[k].Combinator = Combinator.None;
		return new Selector(arr, pseudo);
	}

	private static Compound? ParseCompound(string s, ref int i, int nesting, ref PseudoElement pseudoElement)
	{
		Compound comp = new();
		List<string>? classes = null;
		List<AttrCondition>? attrs = null;
		List<PseudoCondition>? pseudos = null;
		bool any = false;
		while (i < s.Length)
		{
			char c = s[i];
			if (c == '*') { i++; any = true; }
			else if (IsIdentStart(c) && !any && comp.Tag == null && comp.Id == null && classes == null && attrs == null && pseudos == null)
			{
				comp.Tag = ReadIdent(s, ref i).ToLowerInvariant();
				any = true;
			}
			else if (c == '#')
			{
				i++;
				comp.Id = ReadIdent(s, ref i);
				if (comp.Id.Length == 0) return null;
				any = true;
			}
			else if (c == '.')
			{
				i++;
				string cls = ReadIdent(s, ref i);
				if (cls.Length == 0) return null;
				(classes ??= new()).Add(cls);
				any = true;
			}
			else if (c == '[')
			{
				int close = s.IndexOf(']', i);
				if (close < 0) return null;
				AttrCondition? ac = ParseAttr(s.Substring(i + 1, close - i - 1));
				if (ac == null) return null;
				(attrs ??= new()).Add(ac);
				i = close + 1;
				any = true;
			}
			else if (c == ':')
			{
				i++;
				bool element = i < s.Length && s[i] == ':';
				if (element) i++;
				string name = ReadIdent(s, ref i).ToLowerInvariant();
				// The vendor spelling is folded into the standard name.
				if (name == "-webkit-input-placeholder") name = "placeholder";
				// Pseudo-elements may also be written with a single colon.
				if (element || name is "before" or "after" or "first-letter" or "first-line")
				{
					// Pseudo-elements are rejected inside :is(), :not() and similar pseudos
					// (nesting > 0). Unknown pseudo-element names reject the rule.
					if (nesting > 0 || name is not ("before" or "marker" or "after" or "first-letter" or "first-line"
						or "footnote-call" or "footnote-marker" or "placeholder")) return null; // a pseudo-element can't nest
					pseudoElement = name switch
					{
						"before" => PseudoElement.Before,
						"after" => PseudoElement.After,
						"first-letter" => PseudoElement.FirstLetter,
						"first-line" => PseudoElement.FirstLine,
						"footnote-call" => PseudoElement.FootnoteCall,
						"footnote-marker" => PseudoElement.FootnoteMarker,
						"placeholder" => PseudoElement.Placeholder,
						_ => PseudoElement.Marker,
					};
					any = true;
					break; // a pseudo-element terminates the compound
				}
				string? arg = null;
				if (i < s.Length && s[i] == '(')
				{
					int depth = 0, start = i + 1;
					// Parentheses are balanced so that nested arguments such as
					// ":not(:nth-child(2))" stay whole. An unclosed group rejects the selector.
					while (i < s.Length) { if (s[i] == '(') depth++; else if (s[i] == ')') { if (--depth == 0) break; } i++; }
					if (i >= s.Length) return null;
					arg = s.Substring(start, i - start).Trim();
					i++;
				}
				PseudoCondition? pc = ParsePseudo(name, arg, nesting);
				if (pc == null) return null;
				(pseudos ??= new()).Add(pc);
				any = true;
			}
			else break;
		}
		if (!any) return null;
		comp.Classes = classes?.ToArray();
		comp.Attrs = attrs?.ToArray();
		comp.Pseudos = pseudos?.ToArray();
		return comp;
	}

	private static PseudoCondition? ParsePseudo(string name, string? arg, int depth)
	{
		// nth-child / :is / :not / :where / :has can be written against a full selector list (and the
		// selector inside takes a TOP-LEVEL combinator), so these arguments are split at the top level;
		// the plain ident-only pseudos handled after this block keep their own narrow parse.
		if (name is "nth-child" or "nth-last-child" or "nth-of-type" or "nth-last-of-type")
		{
			if (arg == null) return null;
			Selector[]? of = null;
			if (name is "nth-child" or "nth-last-child")
			{
				int split = OfIndex(arg);
				// Position 0 cannot separate anything because the a/b part before " of " would be
				// empty.
				if (split > 0)
				{
					if (depth >= MaxNesting) return null;
					List<Selector> sels = new();
					// The offset of 4 skips the leading whitespace, "of", and the whitespace after
					// it.
					foreach (string piece in CssParser.SplitTopLevel(arg.Substring(split + 4), ','))
					{
						Selector? sel = Parse(piece, depth + 1);
						if (sel == null || sel.PseudoElement != PseudoElement.None) return null;
						sels.Add(sel);
					}
					if (sels.Count == 0) return null;
					of = sels.ToArray();
					arg = arg.Substring(0, split);
				}
			}
			if (!TryParseNth(arg, out int a, out int b)) return null;
			PseudoKind kind = name switch
			{
				"nth-child" => PseudoKind.NthChild,
				"nth-last-child" => PseudoKind.NthLastChild,
				"nth-of-type" => PseudoKind.NthOfType,
				_ => PseudoKind.NthLastOfType,
			};
			return new PseudoCondition { Kind = kind, A = a, B = b, List = of, Memoize = of != null && IsComplex(of) };
		}
		if (name == "has")
		{
			// While a :has() argument is being parsed, another :has() inside it rejects the rule.
			if (arg == null || depth >= MaxNesting || _parsingHas) return null;
			List<Selector> sels = new();
			_parsingHas = true;
			try
			{
				foreach (string piece in CssParser.SplitTopLevel(arg, ','))
				{
					Selector? sel = ParseRelative(piece.Trim(), depth + 1);
					if (sel == null) return null;
					sels.Add(sel);
				}
			}
			finally { _parsingHas = false; }
			return sels.Count > 0 ? new PseudoCondition { Kind = PseudoKind.Has, List = sels.ToArray(), Memoize = true } : null;
		}
		if (name == "lang")
		{
			// :lang(en, fr-CA) - exact tag or the primary-subtag/range match ("en" matches "en" and
			// "en-US", not "english"). The body may quote each tag; no commas inside a tag.
			if (string.IsNullOrWhiteSpace(arg)) return null;
			string[] tags = CssParser.SplitTopLevel(arg, ',')
				.Select(l => l.Trim().Trim('"', '\'')).Where(l => l.Length > 0).ToArray();
			return tags.Length > 0 ? new PseudoCondition { Kind = PseudoKind.Lang, Langs = tags } : null;
		}
		if (name is "is" or "where" or "any" or "matches" or "not" or "-webkit-any")
		{
			if (arg == null || depth >= MaxNesting) return null;
			// An :is() that keeps no arguments still parses but matches nothing.
			bool forgiving = name != "not"; // :is()/:where() skip unparseable arguments; :not() drops the whole pseudo
			List<Selector> sels = new();
			foreach (string piece in CssParser.SplitTopLevel(arg, ','))
			{
				Selector? sel = Parse(piece, depth + 1);
				if (sel == null || sel.PseudoElement != PseudoElement.None) { if (forgiving) continue; return null; }
				sels.Add(sel);
			}
			if (sels.Count == 0 && !forgiving) return null;
			// The legacy aliases any, matches and -webkit-any are treated as :is().
			PseudoKind kind = name == "not" ? PseudoKind.Not : name == "where" ? PseudoKind.Where : PseudoKind.Is;
			Selector[] list = sels.ToArray();
			return new PseudoCondition { Kind = kind, List = list, Memoize = IsComplex(list) };
		}
		return name switch
		{
			"first-child" => new PseudoCondition { Kind = PseudoKind.FirstChild },
			"last-child" => new PseudoCondition { Kind = PseudoKind.LastChild },
			"only-child" => new PseudoCondition { Kind = PseudoKind.OnlyChild },
			"root" => new PseudoCondition { Kind = PseudoKind.Root },
			"link" or "any-link" => new PseudoCondition { Kind = PseudoKind.Link },
			"empty" => new PseudoCondition { Kind = PseudoKind.Empty },
			"first-of-type" => new PseudoCondition { Kind = PseudoKind.FirstOfType },
			"last-of-type" => new PseudoCondition { Kind = PseudoKind.LastOfType },
			"only-of-type" => new PseudoCondition { Kind = PseudoKind.OnlyOfType },
			"checked" => new PseudoCondition { Kind = PseudoKind.Checked },
			"default" => new PseudoCondition { Kind = PseudoKind.Default },
			"disabled" => new PseudoCondition { Kind = PseudoKind.Disabled },
			"enabled" => new PseudoCondition { Kind = PseudoKind.Enabled },
			"required" => new PseudoCondition { Kind = PseudoKind.Required },
			"optional" => new PseudoCondition { Kind = PseudoKind.Optional },
			"read-only" => new PseudoCondition { Kind = PseudoKind.ReadOnly },
			"read-write" => new PseudoCondition { Kind = PseudoKind.ReadWrite },
			"placeholder-shown" => new PseudoCondition { Kind = PseudoKind.PlaceholderShown },
			"scope" => new PseudoCondition { Kind = PseudoKind.Root }, // stylesheet scoping: matches the root context
			// :dir() values. Writing modes aren't supported, so an unknown direction drops the rule.
			"dir" => arg?.Trim().ToLowerInvariant() is "ltr"
				? new PseudoCondition { Kind = PseudoKind.Dir }
				: arg?.Trim().ToLowerInvariant() is "rtl"
					? new PseudoCondition { Kind = PseudoKind.Dir, A = 1 }
					: null,
			// `:defined` holds on every element of an ordinary document (custom-element definition
			// machinery doesn't exist here), and a rule gated on it must apply, not silently go missing.
			"defined" => new PseudoCondition { Kind = PseudoKind.Always },
			"fullscreen" or "paused" or "playing" or "autofill" or "hover" or "focus"
				or "focus-visible" or "focus-within" or "visited" or "target" or "target-within" or "active"
				or "modal" or "popover-open" or "indeterminate"
				or "user-valid" or "user-invalid" => new PseudoCondition { Kind = PseudoKind.Never },
			_ => null, // unknown pseudo-class: drop the rule - permanently unmatchable until the backing state exists
		};
	}

	// A selector list is "complex" when a match must inspect the tree (any combinator), which is
	// what makes caching the predicate result per element worth it; plain lists are cheap to
	// evaluate and the cache lookup would cost more than it saves.
	private static bool IsComplex(Selector[] list)
	{
		foreach (Selector s in list)
		{
			if (s.Parts.Length > 1) return true;
			if (s.Parts[0].Pseudos != null)
				foreach (PseudoCondition pc in s.Parts[0].Pseudos!) if (pc.List != null) return true;
		}
		return false;
	}

	// "of S" inside nth-child's argument list needs TOP-LEVEL splitting, so plain Split(" of ") mustn't
	// fire inside parentheses. Returns the index of the " of " or -1.
	private static int OfIndex(string arg)
	{
		// Four characters are needed for whitespace, "o", "f", and the whitespace after them.
		for (int i = 0; i + 4 <= arg.Length; i++)
			if (char.IsWhiteSpace(arg[i]) && string.Compare(arg, i + 1, "of", 0, 2, StringComparison.OrdinalIgnoreCase) == 0 && i + 3 < arg.Length && char.IsWhiteSpace(arg[i + 3]))
				return i;
		return -1;
	}

	// A :has() argument may lead with a combinator, which is RELATIVE to the element itself (unlike the
	// right-to-left chain, which describes descendants of it): ":has(> a)" asks after a direct child,
	// ":has(~ h2)" after a LATER sibling. The argument becomes a synthetic trailing anchor part, so
	// matching needs no relative code path at all: MatchFrom stops at both the element and its parent.
	private static Selector? ParseRelative(string text, int depth)
	{
		if (text.Length == 0) return null;
		Combinator lead = Combinator.Descendant;
		if (text[0] is '>' or '+' or '~')
		{
			lead = text[0] == '>' ? Combinator.Child : text[0] == '+' ? Combinator.Adjacent : Combinator.Sibling;
			text = text.Substring(1).TrimStart();
		}
		Selector? core = Parse(text, depth);
		if (core == null || core.PseudoElement != PseudoElement.None) return null;
		Compound[] parts = new Compound[core.Parts.Length + 1];
		Array.Copy(core.Parts, parts, core.Parts.Length);
		// The first compound of the argument (last in right-to-left order) joins the anchor with
		// the leading combinator, or with a descendant combinator when none was written.
		parts[parts.Length - 2].Combinator = lead;
		// The anchor compound has no tag, id or class, only the HasAnchor test.
		parts[parts.Length - 1] = new Compound { Pseudos = new[] { new PseudoCondition { Kind = PseudoKind.HasAnchor } } };
		return new Selector(parts);
	}

	// :has() recursion re-enters Parse, so a hostile page could nest it thousands deep; the nesting
	// depth cap cuts it off, and this one keeps nested :has() ONE level (which covers every real
	// case). Thread-static so parallel style builds don't share a flag.
	[ThreadStatic] private static bool _parsingHas;

	private static bool TryParseNth(string arg, out int a, out int b)
	{
		a = 0; b = 0;
		// Spaces are removed, so "2n + 1" reads as "2n+1". For example, "-n+3" gives a=-1 and b=3.
		string t = arg.Replace(" ", "").ToLowerInvariant();
		if (t == "odd") { a = 2; b = 1; return true; }
		if (t == "even") { a = 2; b = 0; return true; }
		int n = t.IndexOf('n');
		if (n < 0) return Invariant.TryParseInt(t.AsSpan(), out b);
		string aPart = t.Substring(0, n);
		// int.MinValue is a failure marker, so an explicit a of int.MinValue is also rejected.
		a = aPart switch { "" or "+" => 1, "-" => -1, _ => Invariant.TryParseInt(aPart.AsSpan(), out int av) ? av : int.MinValue };
		if (a == int.MinValue) return false;
		string bPart = t.Substring(n + 1);
		// A b part must carry its own sign, as in "+1", unless the parser reads a bare number as
		// positive.
		return bPart.Length == 0 || Invariant.TryParseInt(bPart.AsSpan(), out b);
	}

	private static AttrCondition? ParseAttr(string body)
	{
		AttrCondition ac = new();
		int eq = body.IndexOf('=');
		if (eq < 0)
		{
			ac.Name = body.Trim().ToLowerInvariant();
			ac.Op = AttrOp.Exists;
			return ac.Name.Length > 0 ? ac : null;
		}
		int nameEnd = eq;
		ac.Op = AttrOp.Equals;
		if (eq > 0)
		{
			// The character before "=" picks the operator, and the name ends before that
			// character.
			switch (body[eq - 1])
			{
				case '~': ac.Op = AttrOp.Includes; nameEnd--; break;
				case '|': ac.Op = AttrOp.DashMatch; nameEnd--; break;
				case '^': ac.Op = AttrOp.Prefix; nameEnd--; break;
				case '$': ac.Op = AttrOp.Suffix; nameEnd--; break;
				case '*': ac.Op = AttrOp.Substring; nameEnd--; break;
			}
		}
		ac.Name = body.Substring(0, nameEnd).Trim().ToLowerInvariant();
		string val = body.Substring(eq + 1).Trim();
		// A case-insensitivity flag: "[href$=\".pdf\" i]" matches regardless of case.
		if (val.EndsWith(" i", StringComparison.OrdinalIgnoreCase) || (val.Length > 2 &&
				(val[val.Length - 2] is '"' or '\'') && (val[val.Length - 1] is 'I' or 'i')))
		{ ac.IgnoreCase = true; val = val.Substring(0, val.Length - 1).TrimEnd(); }
		else if (val.EndsWith(" s", StringComparison.OrdinalIgnoreCase) || (val.Length > 2 &&
				(val[val.Length - 2] is '"' or '\'') && (val[val.Length - 1] is 'S' or 's')))
		{ val = val.Substring(0, val.Length - 1).TrimEnd(); }
		if (val.Length >= 2 && (val[0] == '"' || val[0] == '\'') && val[^1] == val[0])
			val = val.Substring(1, val.Length - 2);
		ac.Value = Unescape(val);
		return ac.Name.Length > 0 ? ac : null;
	}

	private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_' || c == '-' || c > 127;

	private static string ReadIdent(string s, ref int i)
	{
		int start = i;
		while (i < s.Length)
		{
			char c = s[i];
			if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c > 127) { i++; continue; }
			if (c == '\\' && i + 1 < s.Length)
			{
				int hexLen = 0;
				i++;
				// Escape length follows the CSS limit of six hex digits, and one whitespace
				// character after a hex escape is part of it.
				while (i < s.Length && hexLen < 6 && Uri.IsHexDigit(s[i])) { i++; hexLen++; }
				// A non-hex escape takes the next character literally.
				if (hexLen == 0) { i++; continue; }
				if (i < s.Length && s[i] is '\t' or '\n' or ' ') i++;
				continue;
			}
			break;
		}
		return Unescape(s.AsSpan(start, i - start));
	}

	private static string Unescape(ReadOnlySpan<char> s)
	{
		int bs = s.IndexOf('\\');
		if (bs < 0) return s.ToString();
		StringBuilder sb = new(s.Length);
		sb.Append(s.Slice(0, bs));
		for (int i = bs; i < s.Length; i++)
		{
			char c = s[i];
			if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
			int st = ++i;
			while (i < s.Length && i - st < 6 && Uri.IsHexDigit(s[i])) i++;
			// A non-hex escape keeps the escaped character and drops the backslash.
			if (i == st) { sb.Append(s[i]); continue; }
			int cp = int.Parse(s.Slice(st, i - st), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
			// NUL, out-of-range values and surrogates become U+FFFD, as the CSS rules require, and
			// this also keeps ConvertFromUtf32 from throwing.
			if (cp == 0 || cp > 0x10FFFF || (cp >= 0xD800 && cp <= 0xDFFF)) cp = 0xFFFD;
			sb.Append(char.ConvertFromUtf32(cp));
			if (i < s.Length && s[i] is '\t' or '\n' or ' ') continue;
			// The loop increments i, so stepping back leaves the first character after the escape
			// to be processed.
			if (i < s.Length) i--;
		}
		return sb.ToString();
	}
}
