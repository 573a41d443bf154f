using System;

namespace PdfPecker.Css;

/// <summary>
/// A cursor over CSS source text, with the balance scanning a stylesheet needs.
/// Quoted strings and escapes are skipped wherever a character or a closing brace is sought,
/// because <c>"a{b"</c> is legal inside a sheet.
/// </summary>
internal ref struct CssReader
{
    /// <summary>
    /// The reader never copies the text; every position is an index into this string, bounded by
    /// the end given at construction.
    /// </summary>
    private readonly string _text;
    private readonly int _end;
    private int _position;

    public CssReader(string text, int start, int end)
    {
        _text = text;
        _position = start;
        _end = end;
    }

    public int Position => _position;
    public int End => _end;
    public bool AtEnd => _position >= _end;

    public void SkipWhitespace()
    {
        string text = _text;
        int p = _position, end = _end;
        while (p < end && char.IsWhiteSpace(text[p])) p++;
        _position = p;
    }

    public bool Skip(char c)
    {
        if (_position < _end && _text[_position] == c)
        {
            _position++;
            return true;
        }

        return false;
    }

    public bool Skip(string marker)
    {
        if (_position < _end && _text[_position] == marker[0]
            && _text.AsSpan(_position).StartsWith(marker, StringComparison.Ordinal))
        {
            _position += marker.Length;
            return true;
        }

        return false;
    }

    /// <summary>Reads an at-rule name (<c>media</c>) after its <c>@</c>.</summary>
    public string ReadAtRuleName()
    {
        string text = _text;
        int start = _position;
        int p = start;
        while (p < _end && (char.IsLetterOrDigit(text[p]) || text[p] == '-')) p++;
        _position = p;
        return text[start..p].ToLowerInvariant();
    }

    /// <summary>
    /// Finds the first occurrence of <paramref name="target"/> that is not inside a
    /// string literal. Returns -1 for none.
    /// </summary>
    public readonly int IndexOfOutsideQuotes(char target) => IndexOfOutsideQuotes(target, _position, _end);

    public readonly int IndexOfOutsideQuotes(char target, int from, int to)
    {
        string text = _text;
        for (int i = from; i < to; i++)
        {
            char c = text[i];
            if (c == target) return i;
            // A backslash escapes the next character, so an escaped quote or target is stepped
            // over rather than acted on.
            if (c == '\\') { i++; continue; }
            if (c is '"' or '\'')
            {
                // A string that never closes makes any later match unreliable, so the search gives
                // up instead of reading on past the broken quote.
                int close = StringEnd(text, i, to);
                if (close < 0) return -1;
                i = close;
            }
        }

        return -1;
    }

    /// <summary>The quote that closes a string opened at <paramref name="open"/>.</summary>
    private static int StringEnd(string text, int open, int to)
    {
        char quote = text[open];
        for (int i = open + 1; i < to; i++)
        {
            char c = text[i];
            if (c == quote) return i;
            if (c == '\\') i++;
        }

        return -1;
    }

    /// <summary>The brace that closes the block which opens at <paramref name="open"/>.</summary>
    public readonly int MatchingBrace(int open)
    {
        string text = _text;
        int bound = _end;
        int depth = 0;
        for (int i = open; i < bound; i++)
        {
            char c = text[i];
            if (c == '\\') { i++; continue; }
            if (c is '"' or '\'')
            {
                int close = StringEnd(text, i, bound);
                // An unterminated string or block yields the bound, so the caller treats the rest
                // of the range as the block body.
                if (close < 0) return bound;
                i = close;
            }
            else if (c == '{') depth++;
            else if (c == '}' && --depth == 0) return i;
        }

        return bound;
    }

    /// <summary>The start of the prelude leading up to the brace at <paramref name="brace"/>.</summary>
    public readonly int StartOfPrelude(int brace, int floor)
    {
        string text = _text;
        int p = brace;
        while (p > floor && text[p - 1] != ';' && text[p - 1] != '}') p--;
        return p;
    }

    public readonly string Text(int from, int to) => _text[from..to];
    public readonly string RemainingText() => Text(_position, _end);

    /// <summary>A reader over the interior of a brace block.</summary>
    public readonly CssReader Inside(int open, int close) => new(_text, open + 1, close);

    /// <summary>
    /// Clamped so a position past the end leaves the reader at its end rather than beyond it.
    /// </summary>
    public void MoveTo(int position) => _position = Math.Min(position, _end);
}
