/*
 * Checks whether an initial value fits a syntax string built from '|' alternatives, each a bare
 * keyword or a bracketed type name, optionally suffixed by '#' (comma list) or '+' (space list).
 * Accepts validates every alternative and passes each to Matches, which splits the value by the
 * multiplier and tests each item with MatchesOne. The Is* helpers then recognise numbers,
 * dimensions, identifiers and function calls by their text alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PdfPecker.Css;

internal static class CssPropertySyntax
{
    public static bool Accepts(string syntax, string initial)
    {
        // The universal syntax accepts anything, even an empty value; otherwise a null or blank
        // value is rejected before any alternative is read.
        if (syntax == "*") return true;
        string value = initial?.Trim() ?? "";
        if (value.Length == 0) return false;
        var alternatives = syntax.Split('|');
        bool matched = false;
        foreach (string raw in alternatives)
        {
            string component = raw.Trim();
            if (component.Length == 0) return false;
            // A trailing '#' or '+' is moved into multiplier, so "<length>#" is checked as
            // "<length>" with '#'.
            char multiplier = component[^1] is '#' or '+' ? component[^1] : '\0';
            if (multiplier != '\0') component = component[..^1];
            if (component.StartsWith('<'))
            {
                if (!component.EndsWith('>') || !IsKnownType(component[1..^1])) return false;
            }
            else if (multiplier != '\0' || !IsIdent(component) || CssParser.IsCssWideKeyword(component))
            {
                return false;
            }

            // After a match, later alternatives are only validated, and a malformed one still
            // makes the loop return false.
            if (!matched) matched = Matches(component, multiplier, value);
        }

        return matched;
    }

    private static bool IsKnownType(string name) => name is "length" or "number" or "string"
        or "percentage" or "resolution" or "length-percentage" or "color" or "image" or "angle"
        or "url" or "integer" or "time" or "transform-function" or "transform-list"
        or "custom-ident";

    private static bool Matches(string component, char multiplier, string value)
    {
        if (multiplier == '\0') return MatchesOne(component, value);
        // Every item must match, so "<length>#" with "1px, 2em" fails on "2em".
        var items = multiplier == '#' ? CssParser.SplitTopLevel(value, ',') : SplitSpaces(value);
        // An empty item list fails rather than matching vacuously.
        if (items.Count == 0) return false;
        foreach (string item in items)
        {
            if (!MatchesOne(component, item.Trim())) return false;
        }

        return true;
    }

    private static bool MatchesOne(string component, string value)
    {
        if (value.Length == 0) return false;
        // Keywords match by exact, case-sensitive comparison.
        if (!component.StartsWith('<')) return string.Equals(component, value, StringComparison.Ordinal);
        string type = component[1..^1];
        // A calc(), min(), max(), clamp() or -webkit-calc() value passes every numeric type
        // without its contents being checked.
        bool math = IsMathFunction(value);
        switch (type)
        {
            case "length":
                // A unitless length passes only when it parses as zero, so "0" passes and "5" does
                // not; units such as em are not in IsAbsoluteLength.
                return math || IsZero(value) || IsDimension(value, IsAbsoluteLength);
            case "number":
                return math || IsNumber(value, out _);
            case "integer":
                // Any whole-valued number passes, so "2.0" and "1e2" count as integers.
                return math || IsNumber(value, out double n) && n == Math.Floor(n);
            case "percentage":
                return math || IsPercentage(value);
            case "length-percentage":
                return math || IsZero(value) || IsPercentage(value) || IsDimension(value, IsAbsoluteLength);
            case "angle":
                return math || IsDimension(value, u => u is "deg" or "rad" or "grad" or "turn");
            case "time":
                return math || IsDimension(value, u => u is "s" or "ms");
            case "resolution":
                return math || IsDimension(value, u => u is "dpi" or "dpcm" or "dppx" or "x");
            case "color":
                return value.Equals("currentcolor", StringComparison.OrdinalIgnoreCase)
                    || CssColor.TryParse(value, 0, out _);
            case "url":
                return IsFunction(value, "url");
            case "image":
                return IsFunction(value, "url")
                    || value.Contains("gradient(", StringComparison.OrdinalIgnoreCase)
                    || IsFunction(value, "image-set") || IsFunction(value, "-webkit-image-set");
            case "string":
                // Both ends must be the same quote character, so a value opening with ' and
                // closing with " fails.
                return value.Length >= 2 && value[0] is '"' or '\'' && value[^1] == value[0];
            case "custom-ident":
                return IsIdent(value) && !CssParser.IsCssWideKeyword(value)
                    && !value.Equals("default", StringComparison.OrdinalIgnoreCase);
            case "transform-function":
                // SplitSpaces yields two items for "rotate(1deg) scale(2)", so only transform-list
                // accepts it.
                return value.EndsWith(')') && value.IndexOf('(') > 0 && SplitSpaces(value).Count == 1;
            case "transform-list":
                return value.EndsWith(')') && value.IndexOf('(') > 0;
            default:
                return false;
        }
    }

    private static bool IsMathFunction(string value)
    {
        // The name before the first '(' is lowercased, so "CALC(1px)" counts.
        int open = value.IndexOf('(');
        return open > 0 && value.EndsWith(')') && value[..open].AsSpan().ToString().ToLowerInvariant()
            is "calc" or "min" or "max" or "clamp" or "-webkit-calc";
    }

    /// <summary>
    /// The length check leaves room for the name, '(' and ')', making "url()" the shortest accepted
    /// call.
    /// </summary>
    private static bool IsFunction(string value, string name) => value.Length > name.Length + 1
        && value.EndsWith(')') && value.StartsWith(name, StringComparison.OrdinalIgnoreCase)
        && value[name.Length] == '(';

    private static bool IsZero(string value) => IsNumber(value, out double number) && number == 0;

    private static bool IsPercentage(string value) => value.EndsWith('%') && IsNumber(value[..^1], out _);

    private static bool IsAbsoluteLength(string unit) => unit is "px" or "cm" or "mm" or "in" or "pt"
        or "pc" or "vw" or "vh" or "vi" or "vb" or "q" or "vmin" or "vmax" or "svw" or "svh"
        or "lvw" or "lvh" or "dvw" or "dvh";

    private static bool IsDimension(string value, Func<string, bool> unit)
    {
        // Walking back over trailing ASCII letters finds the unit: "12px" splits at 2 into "12"
        // and "px", while "px" (no number) and "12" (no unit) both fail.
        int i = value.Length;
        while (i > 0 && char.IsAsciiLetter(value[i - 1])) i--;
        return i > 0 && i < value.Length && unit(value[i..].ToLowerInvariant()) && IsNumber(value[..i], out _);
    }

    private static bool IsNumber(string value, out double number)
    {
        number = 0;
        // The last character must be a digit, so "5." and "5e" fail while ".5" and "-1e3" pass.
        if (value.Length == 0 || value[^1] == '.' || !char.IsAsciiDigit(value[^1])) return false;
        foreach (char c in value)
        {
            // Only digits, signs, dots and exponent letters reach double.TryParse, which then
            // rejects mixes such as "1-2".
            if (!(char.IsAsciiDigit(c) || c is '+' or '-' or '.' or 'e' or 'E')) return false;
        }

        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    private static bool IsIdent(string value)
    {
        // An identifier may not start with a digit or with '-' followed by a digit; "--x" is
        // allowed.
        if (value.Length == 0 || char.IsAsciiDigit(value[0])
            || (value[0] == '-' && value.Length > 1 && char.IsAsciiDigit(value[1]))) return false;
        foreach (char c in value)
        {
            // Characters at or above 128 are allowed anywhere; only other ASCII punctuation is
            // rejected.
            if (!(char.IsAsciiLetterOrDigit(c) || c is '-' or '_') && c < 128) return false;
        }

        return true;
    }

    private static List<string> SplitSpaces(string value)
    {
        var parts = new List<string>();
        int depth = 0, start = -1;
        // Running one step past the end with a synthetic space flushes the final token.
        for (int i = 0; i <= value.Length; i++)
        {
            char c = i < value.Length ? value[i] : ' ';
            if (c == '(') depth++;
            else if (c == ')') depth--;
            // Whitespace inside parentheses does not split; after an unbalanced ')' depth goes
            // negative and whitespace splits again.
            if (char.IsWhiteSpace(c) && depth <= 0)
            {
                if (start >= 0) parts.Add(value[start..i]);
                start = -1;
            }
            else if (start < 0) start = i;
        }

        return parts;
    }

}
