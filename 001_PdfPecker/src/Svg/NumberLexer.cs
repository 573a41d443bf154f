using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace PdfPecker.Svg;

// Reads SVG numbers and flags from a span. TryNumber returns false where no
// number begins, so callers must then make progress or stop.
internal ref struct NumberLexer
{
  readonly ReadOnlySpan<char> _text;
  int _position;
  public NumberLexer(ReadOnlySpan<char> text, int position = 0)
  { _text = text; _position = position; }

  public bool TryPeek(out char next)
  {
    _position = SkipSeparators(_text, _position);
    if (_position >= _text.Length) { next = '\0'; return false; }
    next = _text[_position]; return true;
  }

  /// <summary>
  /// Advances one character with no check; call only after TryPeek returned true.
  /// </summary>
  public void Skip() => _position++;

  public bool TryNumber(out float value)
  {
    value = 0;
    var text = _text;
    var start = SkipSeparators(text, _position);
    _position = start;
    // Returns false without consuming, so the caller's loop must consume something itself.
    if (start >= text.Length || !IsNumberStart(text[start])) return false;
    // Plain decimal literals are folded exactly while scanning; exponents,
    // non-ASCII digits and more than fifteen significant digits fall back to
    // float.TryParse.
    PlainDecimal plain = default;
    var position = start;
    // A lone sign or dot with no digits is rejected below, leaving the position at its start.
    if (position < text.Length && (text[position] is '+' or '-'))
    { plain.Negative = text[position] == '-'; position++; }
    var hasDigits = false;
    var fraction = false;
    while (position < text.Length)
    {
      var c = text[position];
      if (char.IsAsciiDigit(c)) { hasDigits = true; plain.AddDigit(c); }
      else if (c == '.' && !fraction) { fraction = true; plain.StartFraction(); }
      else if (char.IsDigit(c)) { hasDigits = true; plain.GiveUp(); } // non-ASCII digit
      else break;
      position++;
    }
    if (!hasDigits) return false;
    var end = SkipExponent(text, position);   // "12e" is the number 12, then 'e'
    if (end != position) plain.GiveUp();
    _position = end;
    if (plain.TryGetValue(out var exact))
    { value = (float)exact; return true; }
    var literal = text.Slice(start, end - start);
    // Falls back on the invariant culture so a comma is never read as a decimal point.
    return float.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
  }

  // Arc flags are single digits and may be glued to what follows: "0 0 1011 10 0".
  public bool TryFlag(out bool flag)
  {
    flag = false;
    // Reads exactly one character, so "11" yields two flags.
    if (!TryPeek(out var c) || c is not ('0' or '1')) return false;
    flag = c == '1'; _position++; return true;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static bool IsNumberStart(char c) =>
      char.IsDigit(c) || c is '+' or '-' or '.';

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  static int SkipSeparators(ReadOnlySpan<char> text, int i)
  {
    while (i < text.Length && (text[i] is ' ' or ',' || char.IsWhiteSpace(text[i]))) i++;
    return i;
  }

  // An exponent needs at least one digit; otherwise the number ends before the 'e'.
  static int SkipExponent(ReadOnlySpan<char> text, int i)
  {
    var j = i;
    if (j >= text.Length || text[j] is not ('e' or 'E')) return i;
    j++;
    // Precedence reads as (j < Length && is '+') || is '-', so a '-' is tested without the bounds
    // check.
    if (j < text.Length && text[j] is '+' or '-') j++;
    if (j >= text.Length || !char.IsDigit(text[j])) return i;
    while (j < text.Length && char.IsDigit(text[j])) j++;
    return j;
  }

  // A decimal literal of up to fifteen significant digits, held as an integer
  // mantissa and a count of fractional digits; its value is one exact division
  // by a power of ten.
  struct PlainDecimal
  {
    const int MaxDigits = 15;
    public bool Negative;
    long _mantissa;
    int _significantDigits;
    int _fractionDigits;
    bool _inFraction;
    bool _gaveUp;

    static ReadOnlySpan<double> PowersOfTen => new double[]
    {
      1, 10, 100, 1000, 10000, 100000, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11, 1e12, 1e13, 1e14, 1e15,
    };

    public void AddDigit(char digit)
    {
      if (_gaveUp) return;
      // Fifteen digits keep the mantissa below 2^53, so it stays exact as a double.
      if (_significantDigits >= MaxDigits) { _gaveUp = true; return; }
      _mantissa = _mantissa * 10 + (digit - '0');
      // Leading zeros are not counted, so "0.000123" keeps three significant digits.
      if (_mantissa != 0) _significantDigits++;
      if (_inFraction) _fractionDigits++;
    }

    public void StartFraction() => _inFraction = true;

    public void GiveUp() => _gaveUp = true;

    public readonly bool TryGetValue(out double value)
    {
      value = 0;
      // Fifteen is the largest power in the table; more fraction digits fall back to parsing.
      if (_gaveUp || _fractionDigits > PowersOfTen.Length - 1) return false;
      var magnitude = _fractionDigits <= 0
          ? _mantissa
          : _mantissa / PowersOfTen[Math.Min(_fractionDigits, PowersOfTen.Length - 1)];
      value = Negative ? -magnitude : magnitude;
      return true;
    }
  }
}
