namespace PdfPecker.Css;

/// <summary>The CSS blend-mode keywords (Compositing 1) and the PDF blend mode names they write as.</summary>
internal static class BlendModes
{
    /// <summary>
    /// The PDF name (without the slash) of a CSS blend mode, or null for normal. `known` tells
    /// whether the keyword is a blend mode at all; an unknown keyword also returns null.
    /// </summary>
    public static string? PdfName(string css, out bool known)
    {
        known = true;
        switch (css)
        {
            case "normal": return null;
            case "multiply": return "Multiply";
            case "screen": return "Screen";
            case "overlay": return "Overlay";
            case "darken": return "Darken";
            case "lighten": return "Lighten";
            case "color-dodge": return "ColorDodge";
            case "color-burn": return "ColorBurn";
            case "hard-light": return "HardLight";
            case "soft-light": return "SoftLight";
            case "difference": return "Difference";
            case "exclusion": return "Exclusion";
            case "hue": return "Hue";
            case "saturation": return "Saturation";
            case "color": return "Color";
            case "luminosity": return "Luminosity";
            default: known = false; return null;
        }
    }
}
