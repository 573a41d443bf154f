/*
 * Parses a CSS box-shadow value into one resolved layer per top-level comma. Within a layer, each
 * token becomes one of these: the inset flag, a length resolved to pixels, a single color, or a
 * skipped currentcolor. Any other token, or a fifth length, rejects the whole value by returning
 * null.
 */
using System;
using System.Collections.Generic;

namespace PdfPecker.Css;

/// <summary>One resolved <c>box-shadow</c> layer, with lengths in CSS pixels.</summary>
internal readonly struct BoxShadow(float x, float y, float blur, float spread, uint? color, bool inset) {
    public readonly float X = x;
    public readonly float Y = y;
    public readonly float Blur = blur;
    public readonly float Spread = spread;
    public readonly uint? Color = color;
    public readonly bool Inset = inset;

    /// <summary>Parses a <c>box-shadow</c> value into its layers: empty for <c>none</c>, null when any layer is invalid.</summary>
    /// <param name="em">For lengths in <c>em</c>, the shadow's own element</param>
    public static BoxShadow[] Parse(string value, float em, float rem, float vw, float vh) {
        value = value.Trim();
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase)) return [];
        var shadows = new List<BoxShadow>();
        foreach (string layerText in CssParser.SplitTopLevel(value, ',')) {
            bool inset = false;
            // Stays null when no color is given or currentcolor is used.
            uint? color = null;
            var lengths = new List<float>(4);
            foreach (string token in CssParser.Tokens(layerText.Trim())) {
                if (token.Equals("inset", StringComparison.OrdinalIgnoreCase)) inset = true;
                else if (StyleResolver.TryParseLength(token.ToLowerInvariant(), em, rem, out Length length, vw, vh) && !length.IsAuto && !length.IsPercent) {
                    if (lengths.Count == 4) return null;
                    lengths.Add(length.Value);
                } else if (color is null && !token.Equals("currentcolor", StringComparison.OrdinalIgnoreCase) && CssColor.TryParse(token, 0xFF000000u, out uint rgb)) color = rgb;
                else if (token.Equals("currentcolor", StringComparison.OrdinalIgnoreCase)) continue;
                else return null;
            }
            if (lengths.Count < 2) return null;
            // With lengths "2px 3px", blur and spread both default to 0.
            float blur = lengths.Count > 2 ? lengths[2] : 0f;
            if (blur < 0f) return null;
            shadows.Add(new BoxShadow(lengths[0], lengths[1], blur, lengths.Count > 3 ? lengths[3] : 0f, color, inset));
        }
        return [.. shadows];
    }
}
