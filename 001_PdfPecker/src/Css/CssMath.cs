/*
 * Evaluates CSS math expressions (calc(), min()/max()/clamp() and the other numeric functions) for
 * callers that need a length, a plain number or an angle, and folds number- and angle-valued calls
 * inside larger values into literal text. Each public entry point lower-cases its input, builds a
 * Parser over it and requires the whole input to reduce to one Term of the expected kind. The
 * parser descends from sums through products to primaries, and it dispatches function names to
 * dedicated evaluators. Each Term carries its kind, an absolute part, a percentage part and, when
 * the result depends on the percentage basis, a deferred function of that basis. Single dimensions
 * are resolved through ColorFunctions.TryAngle and StyleResolver.TryParseLength.
 */
using System.Globalization;
using System.Text;

namespace PdfPecker.Css;

/// <summary>
/// Evaluates CSS math functions (calc(), min()/max()/clamp() and the other numeric functions, optionally <c>-webkit-</c>-prefixed) to a <see cref="Length"/>,
/// a plain number or an angle in degrees. Terms that still depend on the percentage basis are kept as a deferred function of that basis.
/// </summary>
internal static class CssMath
{
	/// <summary>
	/// Nesting limit shared by Group and Arguments; going deeper makes the parse fail rather than
	/// recurse further.
	/// </summary>
	const int MaxDepth = 32;

	/// <summary>
	/// FunctionAt recognises a name only when '(' follows it directly, so "rem" as a unit is never
	/// taken for the rem() function.
	/// </summary>
	static readonly string[] Names =
		["calc", "min", "max", "clamp", "round", "mod", "rem", "abs", "sign",
		 "sin", "cos", "tan", "asin", "acos", "atan2", "atan", "pow", "sqrt", "hypot", "log", "exp"];

	/// <summary>
	/// The '(' test is a cheap early exit, and after it FunctionAt is tried at every index.
	/// </summary>
	public static bool HasMath (string v) => v.IndexOf('(') >= 0 && Enumerable.Range(0, v.Length).Any(i => FunctionAt(v, i) > 0);

	/// <summary>True when the whole of <paramref name="v"/> is a single math function call.</summary>
	public static bool IsMathFunction (string v)
	{
		var f = FunctionAt(v, 0);
		// f - 1 is the opening parenthesis. "calc(1) + calc(2)" is rejected because its first
		// parenthesis closes well before the last character.
		return f > 0 && v.Length > 0 && v[^1] == ')' && MatchingParen(v, f - 1) == v.Length - 1;
	}

	public static bool TryParseLength (string v, float em, float rem, float vw, float vh, out Length len)
	{
		len = default;
		// Lower-casing lets unit and function names be compared ordinally further down.
		var p = new Parser(v.ToLowerInvariant(), em, rem, vw, vh);
		// A bare number such as calc(2) is refused here because its kind is Number, not Length.
		if (!p.TryParseAll(out var t) || t.Kind != TermKind.Length)
			return false;
		// A non-finite result is refused.
		if (t.Fn is null)
		{
			if (!float.IsFinite(t.Pt) || !float.IsFinite(t.Pct))
				return false;
			// The result takes the simplest form: "calc(50% - 10pt)" gives Pt -10 and Pct 50, so
			// it becomes Calc(-10, 50), and "calc(2 * 25%)" gives Pt 0, so it becomes 50 percent.
			len = t.Pct is 0 ? Length.Pt(t.Pt) : t.Pt is 0 ? new Length(t.Pct, LengthUnit.Percent) : Length.Calc(t.Pt, t.Pct);
		}
		else
			len = Length.Calc(t.Fn);
		return true;
	}

	public static bool TryParseNumber (string v, out float number)
	{
		number = 0;
		// The fixed font sizes of 12 and zero viewport sizes matter only where a length collapses
		// to a number or angle. For example, sign(1vw) sees 0 and yields 0.
		var p = new Parser(v.ToLowerInvariant(), 12, 12, 0, 0);
		if (!p.TryParseAll(out var t) || t.Kind != TermKind.Number || !float.IsFinite(t.Pt))
			return false;
		number = t.Pt;
		return true;
	}

	public static bool TryParseAngle (string v, out float degrees)
	{
		degrees = 0;
		var p = new Parser(v.ToLowerInvariant(), 12, 12, 0, 0);
		if (!p.TryParseAll(out var t) || t.Kind != TermKind.Angle || !float.IsFinite(t.Pt))
			return false;
		degrees = t.Pt;
		return true;
	}

	/// <summary>Replace every math function in <paramref name="v"/> that evaluates to a plain number or an angle with its value. Quoted strings are left alone, a replaced or kept function is skipped as a whole, and an unbalanced parenthesis stops the scan.</summary>
	public static string FoldNumbers (string v)
	{
		// The builder is created only when the first replacement happens, so an unchanged input is
		// returned as the same string.
		StringBuilder? sb = null;
		var copied = 0;
		// Holds the open quote character while inside a string, and '\0' otherwise.
		var q = '\0';
		for (var i = 0; i < v.Length; i++)
			if (q != '\0')
			{
				if (v[i] == q)
					q = '\0';
				else if (v[i] == '\\')
					i++;
			}
			else if (v[i] is '"' or '\'')
				q = v[i];
			else if (FunctionAt(v, i) is var fpos and > 0)
			{
				// fpos - 1 is the '(' of the call. With no matching ')', the rest of the value is
				// copied unchanged.
				var close = MatchingParen(v, fpos - 1);
				if (close < 0)
					break;
				var text = v[i..(close + 1)];
				// Number is tried before angle, and an angle gets a "deg" suffix. For example,
				// "calc(1/3)" becomes "0.333333" with up to six decimals.
				var replacement = TryParseNumber(text, out var n) ? n.ToString("0.######", CultureInfo.InvariantCulture) : TryParseAngle(text, out var a) ? a.ToString("0.######", CultureInfo.InvariantCulture) + "deg" : null;
				if (replacement is not null)
				{
					sb ??= new StringBuilder(v.Length);
					sb.Append(v, copied, i - copied).Append(replacement);
					copied = close + 1;
				}
				// Jumps past the whole call even when it was kept, so in "calc(10px + sin(0))" the
				// inner sin(0) is not folded on its own.
				i = close;
			}
		return sb is null ? v : sb.Append(v, copied, v.Length - copied).ToString();
	}

	/// <summary>Index just past <c>name(</c> if <paramref name="i"/> starts a math function (possibly <c>-webkit-</c>-prefixed), otherwise -1.</summary>
	static int FunctionAt (string v, int i)
	{
		// A name that continues an identifier, such as "my-min(", is not treated as a function.
		if (i > 0 && (char.IsLetterOrDigit(v[i - 1]) || v[i - 1] is '-' or '_'))
			return -1;
		var p = i;
		if (String.Compare(v, i, "-webkit-", 0, 8, StringComparison.OrdinalIgnoreCase) is 0)
			p += 8;
		foreach (var name in Names)
			if (p + name.Length < v.Length && v[p + name.Length] is '('
			    && String.Compare(v, p, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) is 0)
				return p + name.Length + 1;
		return -1;
	}

	/// <summary>
	/// Expects v[open] to be '('. It returns the index of the ')' that brings the depth back to
	/// zero, or -1 if the parentheses never balance.
	/// </summary>
	static int MatchingParen (string v, int open)
	{
		var depth = 0;
		for (var i = open; i < v.Length; i++)
			if (v[i] is '(')
				depth++;
			else if (v[i] is ')' && --depth is 0)
				return i;
		return -1;
	}

	enum TermKind : byte { Number, Length, Angle }

	/// <summary>Pt holds the absolute part (degrees for an angle), Pct the percentage part, and Fn a value deferred until the percentage basis is known.</summary>
	readonly record struct Term (TermKind Kind, float Pt, float Pct = 0, Func<float, float>? Fn = null)
	{
		public bool IsNumber => Kind is TermKind.Number;
		/// <summary>
		/// A term is constant when it has neither a percentage part nor a deferred part.
		/// </summary>
		public bool IsConstant => Fn is null && Pct is 0;
		public Func<float, float> AsFn ()
		{
			if (Fn is not null)
				return Fn;
			var pt = Pt;
			var pct = Pct;
			// For example, Pt 10 and Pct 50 at basis 200 give 10 + 50 * 200 / 100 = 110.
			return basis => pt + pct * basis / 100;
		}
	}

	/// <summary>Recursive-descent evaluator over the lower-cased value.</summary>
	ref struct Parser (string s, float em, float rem, float vw, float vh)
	{
		readonly string _s = s;
		readonly float _em = em, _rem = rem, _vw = vw, _vh = vh;
		/// <summary>
		/// _pos is the read cursor. _depth counts open groups and argument lists against MaxDepth.
		/// </summary>
		int _pos, _depth;

		public bool TryParseAll (out Term t)
		{
			t = default;
			SkipWs();
			// The top level takes a single primary, so the input must be one value, group or
			// function call; "1 + 2" on its own does not parse.
			if (!TryPrimary(out t))
				return false;
			SkipWs();
			return _pos == _s.Length;
		}

		void SkipWs () { while (_pos < _s.Length && Char.IsWhiteSpace(_s[_pos])) _pos++; }

		bool TrySum (out Term t)
		{
			if (!TryProduct(out t))
				return false;
			while (true)
			{
				SkipWs();
				if (_pos >= _s.Length || _s[_pos] is not ('+' or '-'))
					return true;
				var sign = _s[_pos++] is '-' ? -1f : 1f;
				SkipWs();
				// Both operands must be of the same kind, so calc(1px + 2) fails.
				if (!TryProduct(out var r) || r.Kind != t.Kind)
					return false;
				t = Add(t, r, sign);
			}
		}

		bool TryProduct (out Term t)
		{
			if (!TryPrimary(out t))
				return false;
			while (true)
			{
				SkipWs();
				if (_pos >= _s.Length || _s[_pos] is not ('*' or '/'))
					return true;
				var div = _s[_pos++] is '/';
				SkipWs();
				if (!TryPrimary(out var r))
					return false;
				// Only a number may divide.
				if (div)
				{
					if (!r.IsNumber)
						return false;
					// A nonzero constant divided by zero becomes a signed infinity, so calc(1/0)
					// gives +∞. Zero divided by zero, or a percentage or deferred term divided by
					// zero, fails.
					if (r.Pt is 0)
						if (!t.IsConstant || t.Pt is 0)
							return false;
						else
							t = t with { Pt = t.Pt > 0 ? Single.PositiveInfinity : Single.NegativeInfinity };
					else
						t = Scale(t, 1 / r.Pt);
				}
				else if (r.IsNumber)
					t = Scale(t, r.Pt);
				else if (t.IsNumber)
					t = Scale(r, t.Pt);
				else
					return false;
			}
		}

		bool TryPrimary (out Term t)
		{
			t = default;
			SkipWs();
			if (_pos >= _s.Length)
				return false;
			var c = _s[_pos];
			if (c is '(')
				return Group(out t, ')');
			// A sign starts a number only when a digit or '.' follows it. Otherwise '-' may begin
			// an identifier such as -infinity.
			if (Char.IsDigit(c) || c is '.' || (c is '+' or '-' && _pos + 1 < _s.Length && (Char.IsDigit(_s[_pos + 1]) || _s[_pos + 1] is '.')))
				return TryDimension(out t);
			var start = _pos;
			if (String.CompareOrdinal(_s, _pos, "-webkit-", 0, 8) is 0)
				_pos += 8;
			var fnStart = _pos;
			// Identifiers allow letters and '-'. Digits are allowed after the first character so
			// that "atan2" is read as one name.
			while (_pos < _s.Length && (Char.IsLetter(_s[_pos]) || _s[_pos] == '-' || _pos > fnStart && Char.IsDigit(_s[_pos])))
				_pos++;
			var name = _s.AsSpan(fnStart, _pos - fnStart);
			if (_pos < _s.Length && _s[_pos] is '(')
			{
				_pos++;
				if (name.SequenceEqual("calc"))
					return Group(out t, ')', alreadyOpen: true);
				if (name.SequenceEqual("min") || name.SequenceEqual("max"))
					return MinMax(out t, name.SequenceEqual("min"));
				if (name.SequenceEqual("clamp"))
					return Clamp(out t);
				return Function(name.ToString(), out t);
			}
			// A -webkit- prefix without a following '(' is rejected, so constants cannot be
			// prefixed.
			if (fnStart != start)
				return false;
			if (name.SequenceEqual("pi")) { t = new Term(TermKind.Number, MathF.PI); return true; }
			if (name.SequenceEqual("e")) { t = new Term(TermKind.Number, MathF.E); return true; }
			if (name.SequenceEqual("infinity")) { t = new Term(TermKind.Number, Single.PositiveInfinity); return true; }
			if (name.SequenceEqual("-infinity")) { t = new Term(TermKind.Number, Single.NegativeInfinity); return true; }
			return false;
		}

		bool Group (out Term t, char close, bool alreadyOpen = false)
		{
			t = default;
			if (!alreadyOpen)
				_pos++;
			// The depth is restored before the closing character is checked, and calc( arrives
			// with its '(' already consumed.
			if (++_depth > MaxDepth)
				return false;
			var ok = TrySum(out t);
			_depth--;
			SkipWs();
			if (!ok || _pos >= _s.Length || _s[_pos] != close)
				return false;
			_pos++;
			return true;
		}

		bool Arguments (List<Term> args, bool sameKind)
		{
			if (++_depth > MaxDepth)
				return false;
			// The finally block restores _depth on every early return.
			try
			{
				char sep;
				do
				{
					if (!TrySum(out var a))
						return false;
					if (sameKind && args.Count > 0 && a.Kind != args[0].Kind)
						return false;
					args.Add(a);
					SkipWs();
					if (_pos >= _s.Length)
						return false;
					// Each argument must be followed by ',' or ')'. Any other character consumed
					// here makes the list fail.
					sep = _s[_pos++];
				} while (sep is ',');
				return sep is ')';
			}
			finally
			{
				_depth--;
			}
		}

		bool MinMax (out Term t, bool min)
		{
			t = default;
			var args = new List<Term>(2);
			if (!Arguments(args, sameKind: true))
				return false;
			// A single argument is allowed. Further arguments are folded left through Pick.
			t = args[0];
			for (var i = 1; i < args.Count; i++)
				t = Pick(t, args[i], min);
			return true;
		}

		bool Clamp (out Term t)
		{
			t = default;
			var args = new List<Term>(3);
			if (!Arguments(args, sameKind: true) || args.Count is not 3)
				return false;
			// Evaluated as max(MIN, min(VAL, MAX)). clamp(10px, 5px, 20px) gives max(10, 5) = 10,
			// and when MIN exceeds MAX, MIN wins: clamp(30, 25, 20) gives 30.
			t = Pick(args[0], Pick(args[1], args[2], min: true), min: false);
			return true;
		}

		bool TryDimension (out Term t)
		{
			t = default;
			var start = _pos;
			if (_s[_pos] is '+' or '-')
				_pos++;
			while (_pos < _s.Length && Char.IsDigit(_s[_pos]))
				_pos++;
			if (_pos < _s.Length && _s[_pos] is '.')
			{
				_pos++;
				while (_pos < _s.Length && Char.IsDigit(_s[_pos]))
					_pos++;
			}
			// An exponent is read only when 'e' is followed by a digit or a signed digit, so "2em"
			// keeps "em" as its unit.
			if (_pos + 1 < _s.Length && _s[_pos] is 'e' && (Char.IsDigit(_s[_pos + 1]) || _s[_pos + 1] is '+' or '-' && _pos + 2 < _s.Length && Char.IsDigit(_s[_pos + 2])))
			{
				_pos += 2;
				while (_pos < _s.Length && Char.IsDigit(_s[_pos]))
					_pos++;
			}
			var unitStart = _pos;
			if (_pos < _s.Length && _s[_pos] is '%')
				_pos++;
			else
				while (_pos < _s.Length && Char.IsLetter(_s[_pos]))
					_pos++;
			// With no unit, the text is a bare number.
			if (unitStart == _pos)
				if (!Single.TryParse(_s.AsSpan(start, unitStart - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var bare))
					return false;
				else
				{
					t = new Term(TermKind.Number, bare);
					return true;
				}
			// The unit is tried as an angle first, and only then as a length.
			if (ColorFunctions.TryAngle(_s[start.._pos], out var deg))
			{
				t = new Term(TermKind.Angle, (float)deg);
				return true;
			}
			if (!StyleResolver.TryParseLength(_s[start.._pos], _em, _rem, out var len, _vw, _vh) || len.IsAuto)
				return false;
			// A percentage goes into Pct, and any other length goes into Pt.
			t = len.Unit is LengthUnit.Percent ? new Term(TermKind.Length, 0, len.Value) : new Term(TermKind.Length, len.Value);
			return true;
		}

		static Term Add (Term a, Term b, float sign)
		{
			if (a.Fn is null && b.Fn is null)
				return a with { Pt = a.Pt + sign * b.Pt, Pct = a.Pct + sign * b.Pct };
			var fa = a.AsFn();
			var fb = b.AsFn();
			return new Term(TermKind.Length, 0, Fn: basis => fa(basis) + sign * fb(basis));
		}

		static Term Scale (Term a, float k) =>
			a.Fn is null ? a with { Pt = a.Pt * k, Pct = a.Pct * k } : new Term(TermKind.Length, 0, Fn: basis => a.Fn(basis) * k);

		/// <summary>Pick the smaller (resp. larger) operand. Constants and pure percentages are decided at once; any other mix becomes a deferred function of the basis.</summary>
		static Term Pick (Term a, Term b, bool min)
		{
			if (a.IsConstant && b.IsConstant)
				return min ? (a.Pt <= b.Pt ? a : b) : a.Pt >= b.Pt ? a : b;
			// Two pure percentages compare by Pct alone, so min(50%, 30%) is decided as 30% before
			// the basis is known.
			if (a.Fn is null && b.Fn is null && a.Pt is 0 && b.Pt is 0)
				return min ? (a.Pct <= b.Pct ? a : b) : a.Pct >= b.Pct ? a : b;
			var fa = a.AsFn();
			var fb = b.AsFn();
			return new Term(TermKind.Length, 0, Fn: min ? basis => MathF.Min(fa(basis), fb(basis)) : basis => MathF.Max(fa(basis), fb(basis)));
		}

		bool Function (string name, out Term t)
		{
			t = default;
			string? roundMode = null;
			if (name is "round")
			{
				SkipWs();
				foreach (var m in new[] { "nearest", "up", "down", "to-zero" })
					if (String.CompareOrdinal(_s, _pos, m, 0, m.Length) is 0 && _pos + m.Length < _s.Length && _s[_pos + m.Length] is ' ' or ',')
					{
						roundMode = m;
						_pos += m.Length;
						SkipWs();
						if (_pos >= _s.Length || _s[_pos++] is not ',')
							return false;
						break;
					}
			}
			var args = new List<Term>(2);
			if (!Arguments(args, sameKind: false))
				return false;
			switch (name)
			{
				case "round":
				{
					if (args.Count == 1)
					{
						if (!args[0].IsNumber)
							return false;
						// A single numeric argument rounds to a step of 1, so round(2.5) gives 3.
						args.Add(new Term(TermKind.Number, 1));
					}
					if (args.Count != 2 || args[0].Kind != args[1].Kind)
						return false;
					var mode = roundMode ?? "nearest";
					t = Binary(args[0], args[1], (a, b) => RoundTo(a, b, mode));
					return true;
				}
				case "mod" or "rem" when args.Count == 2 && args[0].Kind == args[1].Kind:
				{
					var mod = name is "mod";
					t = Binary(args[0], args[1], (a, b) =>
					{
						if (b is 0 || Single.IsInfinity(a))
							return Single.NaN;
						if (Single.IsInfinity(b))
							return mod ? b < 0 == a < 0 || a is 0 ? a : Single.NaN : a;
						var q = a / b;
						// mod floors the quotient and rem truncates it. So mod(-5, 3) gives -5 + 6
						// = 1, while rem(-5, 3) gives -5 + 3 = -2.
						return a - b * (mod ? MathF.Floor(q) : MathF.Truncate(q));
					});
					return true;
				}
				case "abs" when args.Count == 1:
					t = Unary(args[0], MathF.Abs);
					return true;
				// NaN is checked first because MathF.Sign throws on NaN.
				case "sign" when args.Count == 1 && args[0].IsConstant:
					t = new Term(TermKind.Number, Single.IsNaN(args[0].Pt) ? Single.NaN : MathF.Sign(args[0].Pt));
					return true;
				case "sin" or "cos" or "tan" when args.Count == 1 && args[0].Kind is not TermKind.Length:
					// Angles are converted from degrees to radians, and plain numbers are taken as
					// radians already.
					var angle = args[0].Kind switch { TermKind.Angle => args[0].Pt * Math.PI / 180, _ => args[0].Pt };
					var trig = name switch { "sin" => Math.Sin(angle), "cos" => Math.Cos(angle), _ => Math.Tan(angle) };
					t = new Term(TermKind.Number, (float)trig);
					return true;
				case "asin" or "acos" or "atan" when args.Count == 1 && args[0].IsNumber:
					var r = name switch { "asin" => Math.Asin(args[0].Pt), "acos" => Math.Acos(args[0].Pt), _ => Math.Atan(args[0].Pt) };
					// Results are converted to degrees, so atan(1) gives a 45 degree angle.
					t = new Term(TermKind.Angle, (float)(r * 180 / Math.PI));
					return true;
				case "atan2" when args.Count == 2 && args[0].Kind == args[1].Kind && args[0].IsConstant && args[1].IsConstant:
					t = new Term(TermKind.Angle, (float)(Math.Atan2(args[0].Pt, args[1].Pt) * 180 / Math.PI));
					return true;
				case "pow" when args.Count == 2 && args[0].IsNumber && args[1].IsNumber:
					t = new Term(TermKind.Number, MathF.Pow(args[0].Pt, args[1].Pt));
					return true;
				case "sqrt" when args.Count == 1 && args[0].IsNumber:
					t = new Term(TermKind.Number, MathF.Sqrt(args[0].Pt));
					return true;
				case "exp" when args.Count == 1 && args[0].IsNumber:
					t = new Term(TermKind.Number, MathF.Exp(args[0].Pt));
					return true;
				case "log" when args.Count is >= 1 and <= 2 && args.All(a => a.IsNumber):
				{
					var l = Math.Log(args[0].Pt);
					// A second argument is the base, so log(8, 2) gives 3.
					if (args.Count is 2)
						l /= Math.Log(args[1].Pt);
					t = new Term(TermKind.Number, (float)l);
					return true;
				}
				case "hypot" when args.Count > 0:
				{
					if (!args.All(a => a.Kind == args[0].Kind))
						return false;
					if (args.All(a => a.IsConstant))
					{
						var sum = 0d;
						foreach (var a in args)
							sum += (double)a.Pt * a.Pt;
						// The result keeps the first argument's kind, so hypot(3px, 4px) gives a
						// length of 5.
						t = args[0] with { Pt = (float)Math.Sqrt(sum) };
						return true;
					}
					var fns = args.Select(a => a.AsFn()).ToArray();
					t = new Term(TermKind.Length, 0, Fn: basis =>
					{
						var total = 0d;
						foreach (var fn in fns)
						{
							var d = fn(basis);
							total += d * d;
						}
						return (float)Math.Sqrt(total);
					});
					return true;
				}
				default:
					return false;
			}
		}

		/// <summary>Round <paramref name="a"/> to a multiple of <paramref name="b"/> under the given mode. An infinite operand is returned unchanged for a finite non-zero step; an infinite step gives ±∞ under up/down when the operand points that way and 0 otherwise.</summary>
		static float RoundTo (float a, float b, string mode)
		{
			if (b is 0 || Single.IsInfinity(a) && Single.IsInfinity(b))
				return Single.NaN;
			if (Single.IsInfinity(a))
				return a;
			// The sign of the step is ignored.
			b = MathF.Abs(b);
			if (Single.IsInfinity(b))
				return mode switch { "up" => a > 0 ? Single.PositiveInfinity : 0, "down" => a < 0 ? Single.NegativeInfinity : 0, _ => 0 };
			var v = (double)a / b;
			// Nearest uses floor(v + 0.5), so halves round upward: round(nearest, 7, 5) gives
			// floor(1.9) * 5 = 5, and -2.5 rounds to -2.
			var r = mode switch { "up" => Math.Ceiling(v), "down" => Math.Floor(v), "to-zero" => Math.Truncate(v), _ => Math.Floor(v + .5) };
			return (float)(r * b);
		}

		static Term Unary (Term a, Func<float, float> f)
		{
			if (a.IsConstant)
				return a with { Pt = f(a.Pt) };
			var fa = a.AsFn();
			return new Term(TermKind.Length, 0, Fn: basis => f(fa(basis)));
		}

		static Term Binary (Term a, Term b, Func<float, float, float> f)
		{
			if (a.IsConstant && b.IsConstant)
				return a with { Pt = f(a.Pt, b.Pt) };
			var fa = a.AsFn();
			var fb = b.AsFn();
			return new Term(TermKind.Length, 0, Fn: basis => f(fa(basis), fb(basis)));
		}
	}
}
