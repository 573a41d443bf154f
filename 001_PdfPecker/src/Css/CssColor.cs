/*
 * Turns CSS colour text into one packed 32-bit ARGB value and does the small arithmetic the
 * renderer needs on such values. TryParse trims the input and tries the forms in a fixed order. A
 * leading '#' goes to TryHex. Text shaped like name(...) goes to ColorFunctions, with the
 * currentcolor value passed through. Next come the two keywords, and last the case-insensitive
 * named-colour table. Fade scales only the alpha byte, FlattenOnWhite blends the colour channels
 * against white, and IsVisible tests the alpha byte.
 */
using System.Collections.Frozen;
using System.Globalization;

namespace PdfPecker.Css;

/// <summary>
/// CSS colour values packed as ARGB, 8 bits per channel: the named colours, transparent,
/// currentcolor, hex notation and the colour functions (handed to <see cref="ColorFunctions"/>).
/// </summary>
internal static class CssColor
{
    /// <summary>
    /// Parses a colour value. `current` is what currentcolor stands for. On failure the output
    /// is 0 and the method returns false.
    /// </summary>
    public static bool TryParse(string value, uint current, out uint argb)
    {
        // The output is cleared first, so every false return leaves 0, which IsVisible also reads
        // as invisible.
        argb = 0;
        if (value is null) return false;
        var s = value.Trim();
        if (s.Length == 0) return false;

        // Everything after '#' goes to TryHex, so "#" alone or "# fff" fails there rather than
        // falling through to the names.
        if (s[0] == '#') return TryHex(s.AsSpan(1), out argb);

        // paren > 0 requires a function name before '(' and the text must end with ')'. The name
        // is trimmed and the arguments are passed without the parentheses, e.g. "rgb(0 128 255)"
        // gives name "rgb" and arguments "0 128 255". Text like "(x)" skips this branch and then
        // fails the keyword and name lookups.
        var paren = s.IndexOf('(');
        if (paren > 0 && s[^1] == ')')
            return ColorFunctions.TryParse(s[..paren].Trim(), s[(paren + 1)..^1], current, out argb);

        // currentcolor returns the caller's colour unchanged, alpha included.
        if (s.Equals("currentcolor", StringComparison.OrdinalIgnoreCase)) { argb = current; return true; }
        if (s.Equals("transparent", StringComparison.OrdinalIgnoreCase)) { argb = 0; return true; }
        // Named colours are stored as 24-bit RGB and made opaque here; the lookup ignores case, so
        // "Red" yields 0xFFFF0000.
        if (Named.TryGetValue(s, out uint rgb)) { argb = 0xFF000000u | rgb; return true; }
        return false;
    }

    /// <summary>Whether the colour paints anything at all (alpha above zero).</summary>
    public static bool IsVisible(uint argb) => (argb >> 24) != 0;

    /// <summary>The colour with its alpha scaled by `opacity` (0..1).</summary>
    public static uint Fade(uint argb, float opacity)
    {
        // Opacity at or above 1 keeps the colour as it is, so alpha is never scaled upward.
        if (opacity >= 1f) return argb;
        // Written as !(opacity > 0) so that zero, negative values and NaN all clear the alpha
        // while keeping the RGB bits.
        if (!(opacity > 0f)) return argb & 0xFFFFFFu;
        // MathF.Round rounds halves to even: alpha 0xFF at opacity 0.5 is 127.5, which gives 128
        // (0x80).
        uint alpha = (uint)MathF.Round((argb >> 24) * opacity);
        return (alpha << 24) | (argb & 0xFFFFFFu);
    }

    /// <summary>The opaque colour a translucent colour shows when painted on white.</summary>
    public static uint FlattenOnWhite(uint argb)
    {
        uint a = argb >> 24;
        // Opaque colours skip the blend and come back unchanged.
        if (a == 0xFF) return argb;
        // Each channel is c*a + 255*(255-a) divided by 255, with +127 so the quotient rounds to
        // nearest. At a = 0x80 a black channel gives (0 + 255*127 + 127) / 255 = 127. At a = 0
        // every channel becomes 255, so a fully transparent colour flattens to opaque white.
        static uint Over(uint c, uint a) => (c * a + 0xFF * (0xFF - a) + 127) / 0xFF;
        return 0xFF000000u
            | Over(argb >> 16 & 0xFF, a) << 16
            | Over(argb >> 8 & 0xFF, a) << 8
            | Over(argb & 0xFF, a);
    }

    // #rgb, #rgba, #rrggbb and #rrggbbaa.
    private static bool TryHex(ReadOnlySpan<char> hex, out uint argb)
    {
        argb = 0;
        // The length is checked before parsing, so only 3, 4, 6 or 8 digits are accepted; eight
        // hex digits still fit in a uint.
        if (hex.Length is not (3 or 4 or 6 or 8)
            || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
            return false;
        switch (hex.Length)
        {
            case 3:
                // Each nibble is doubled into a byte: "#f80" parses to 0xF80 and becomes
                // 0xFFFF8800.
                argb = 0xFF000000u | Twice(v >> 8 & 0xF) << 16 | Twice(v >> 4 & 0xF) << 8 | Twice(v & 0xF);
                break;
            case 4:
                // The lowest nibble is alpha here and moves to the top byte: "#f808" gives
                // 0x88FF8800.
                argb = Twice(v & 0xF) << 24 | Twice(v >> 12 & 0xF) << 16 | Twice(v >> 8 & 0xF) << 8 | Twice(v >> 4 & 0xF);
                break;
            case 6:
                argb = 0xFF000000u | v;
                break;
            default:
                // In rrggbbaa the trailing alpha byte moves to the top and the rest shifts down,
                // so "#11223344" gives 0x44112233.
                argb = (v & 0xFF) << 24 | v >> 8;
                break;
        }
        return true;

        static uint Twice(uint nibble) => nibble << 4 | nibble;
    }

    /// <summary>The CSS named colours (RGB, opaque).</summary>
    private static readonly FrozenDictionary<string, uint> Named = new Dictionary<string, uint>
    {
        ["aliceblue"] = 0xF0F8FF, ["antiquewhite"] = 0xFAEBD7, ["aqua"] = 0x00FFFF, ["aquamarine"] = 0x7FFFD4,
        ["azure"] = 0xF0FFFF, ["beige"] = 0xF5F5DC, ["bisque"] = 0xFFE4C4, ["black"] = 0x000000,
        ["blanchedalmond"] = 0xFFEBCD, ["blue"] = 0x0000FF, ["blueviolet"] = 0x8A2BE2, ["brown"] = 0xA52A2A,
        ["burlywood"] = 0xDEB887, ["cadetblue"] = 0x5F9EA0, ["chartreuse"] = 0x7FFF00, ["chocolate"] = 0xD2691E,
        ["coral"] = 0xFF7F50, ["cornflowerblue"] = 0x6495ED, ["cornsilk"] = 0xFFF8DC, ["crimson"] = 0xDC143C,
        ["cyan"] = 0x00FFFF, ["darkblue"] = 0x00008B, ["darkcyan"] = 0x008B8B, ["darkgoldenrod"] = 0xB8860B,
        ["darkgray"] = 0xA9A9A9, ["darkgreen"] = 0x006400, ["darkgrey"] = 0xA9A9A9, ["darkkhaki"] = 0xBDB76B,
        ["darkmagenta"] = 0x8B008B, ["darkolivegreen"] = 0x556B2F, ["darkorange"] = 0xFF8C00, ["darkorchid"] = 0x9932CC,
        ["darkred"] = 0x8B0000, ["darksalmon"] = 0xE9967A, ["darkseagreen"] = 0x8FBC8F, ["darkslateblue"] = 0x483D8B,
        ["darkslategray"] = 0x2F4F4F, ["darkslategrey"] = 0x2F4F4F, ["darkturquoise"] = 0x00CED1, ["darkviolet"] = 0x9400D3,
        ["deeppink"] = 0xFF1493, ["deepskyblue"] = 0x00BFFF, ["dimgray"] = 0x696969, ["dimgrey"] = 0x696969,
        ["dodgerblue"] = 0x1E90FF, ["firebrick"] = 0xB22222, ["floralwhite"] = 0xFFFAF0, ["forestgreen"] = 0x228B22,
        ["fuchsia"] = 0xFF00FF, ["gainsboro"] = 0xDCDCDC, ["ghostwhite"] = 0xF8F8FF, ["gold"] = 0xFFD700,
        ["goldenrod"] = 0xDAA520, ["gray"] = 0x808080, ["green"] = 0x008000, ["greenyellow"] = 0xADFF2F,
        ["grey"] = 0x808080, ["honeydew"] = 0xF0FFF0, ["hotpink"] = 0xFF69B4, ["indianred"] = 0xCD5C5C,
        ["indigo"] = 0x4B0082, ["ivory"] = 0xFFFFF0, ["khaki"] = 0xF0E68C, ["lavender"] = 0xE6E6FA,
        ["lavenderblush"] = 0xFFF0F5, ["lawngreen"] = 0x7CFC00, ["lemonchiffon"] = 0xFFFACD, ["lightblue"] = 0xADD8E6,
        ["lightcoral"] = 0xF08080, ["lightcyan"] = 0xE0FFFF, ["lightgoldenrodyellow"] = 0xFAFAD2, ["lightgray"] = 0xD3D3D3,
        ["lightgreen"] = 0x90EE90, ["lightgrey"] = 0xD3D3D3, ["lightpink"] = 0xFFB6C1, ["lightsalmon"] = 0xFFA07A,
        ["lightseagreen"] = 0x20B2AA, ["lightskyblue"] = 0x87CEFA, ["lightslategray"] = 0x778899, ["lightslategrey"] = 0x778899,
        ["lightsteelblue"] = 0xB0C4DE, ["lightyellow"] = 0xFFFFE0, ["lime"] = 0x00FF00, ["limegreen"] = 0x32CD32,
        ["linen"] = 0xFAF0E6, ["magenta"] = 0xFF00FF, ["maroon"] = 0x800000, ["mediumaquamarine"] = 0x66CDAA,
        ["mediumblue"] = 0x0000CD, ["mediumorchid"] = 0xBA55D3, ["mediumpurple"] = 0x9370DB, ["mediumseagreen"] = 0x3CB371,
        ["mediumslateblue"] = 0x7B68EE, ["mediumspringgreen"] = 0x00FA9A, ["mediumturquoise"] = 0x48D1CC, ["mediumvioletred"] = 0xC71585,
        ["midnightblue"] = 0x191970, ["mintcream"] = 0xF5FFFA, ["mistyrose"] = 0xFFE4E1, ["moccasin"] = 0xFFE4B5,
        ["navajowhite"] = 0xFFDEAD, ["navy"] = 0x000080, ["oldlace"] = 0xFDF5E6, ["olive"] = 0x808000,
        ["olivedrab"] = 0x6B8E23, ["orange"] = 0xFFA500, ["orangered"] = 0xFF4500, ["orchid"] = 0xDA70D6,
        ["palegoldenrod"] = 0xEEE8AA, ["palegreen"] = 0x98FB98, ["paleturquoise"] = 0xAFEEEE, ["palevioletred"] = 0xDB7093,
        ["papayawhip"] = 0xFFEFD5, ["peachpuff"] = 0xFFDAB9, ["peru"] = 0xCD853F, ["pink"] = 0xFFC0CB,
        ["plum"] = 0xDDA0DD, ["powderblue"] = 0xB0E0E6, ["purple"] = 0x800080, ["rebeccapurple"] = 0x663399,
        ["red"] = 0xFF0000, ["rosybrown"] = 0xBC8F8F, ["royalblue"] = 0x4169E1, ["saddlebrown"] = 0x8B4513,
        ["salmon"] = 0xFA8072, ["sandybrown"] = 0xF4A460, ["seagreen"] = 0x2E8B57, ["seashell"] = 0xFFF5EE,
        ["sienna"] = 0xA0522D, ["silver"] = 0xC0C0C0, ["skyblue"] = 0x87CEEB, ["slateblue"] = 0x6A5ACD,
        ["slategray"] = 0x708090, ["slategrey"] = 0x708090, ["snow"] = 0xFFFAFA, ["springgreen"] = 0x00FF7F,
        ["steelblue"] = 0x4682B4, ["tan"] = 0xD2B48C, ["teal"] = 0x008080, ["thistle"] = 0xD8BFD8,
        ["tomato"] = 0xFF6347, ["turquoise"] = 0x40E0D0, ["violet"] = 0xEE82EE, ["wheat"] = 0xF5DEB3,
        ["white"] = 0xFFFFFF, ["whitesmoke"] = 0xF5F5F5, ["yellow"] = 0xFFFF00, ["yellowgreen"] = 0x9ACD32,
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
}
