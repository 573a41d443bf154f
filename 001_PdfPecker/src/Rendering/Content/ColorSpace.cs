/*
 * Turns PDF colour-space objects into ColorSpace instances and maps their component values to
 * packed RGB values for rasterization. Parse resolves a name or array and dispatches to a
 * per-family parser, and nested spaces such as alternates, Indexed bases and named resource
 * entries recurse back through Parse with a growing depth. Each subclass reports its component
 * count, initial colour and default decode ranges, and implements ToRgb. IndexedSpace calls its
 * base space's DefaultDecode and ToRgb once per palette entry at construction, so later lookups
 * are a single array read.
 */
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Content;

/// Converts device-specific colour values into sRGB bytes for rasterization.
internal abstract class ColorSpace
{
    /// <summary>
    /// Parse returns null once depth exceeds this, so a named resource that refers to itself,
    /// directly or through other names, stops after eleven levels instead of recursing without end.
    /// </summary>
    private const int MaxNestingDepth = 10;

    public abstract int Components { get; }
    public abstract string Name { get; }
    public abstract uint ToRgb(ReadOnlySpan<float> c);

    /// Initial colour values per PDF §8.6.8: zero per component.
    public virtual float[] InitialColor() => new float[Components];

    /// Decode ranges used when an image supplies no `Decode` entry (PDF §8.9.5.1).
    public virtual double[] DefaultDecode(int bitsPerComponent)
    {
        // One [min, max] pair per component, min left at zero; for example RGB yields [0, 1, 0, 1,
        // 0, 1].
        var d = new double[Components * 2];
        for (int i = 0; i < Components; i++) d[2 * i + 1] = 1;
        return d;
    }

    public static readonly ColorSpace Gray = new DeviceGray();
    public static readonly ColorSpace RgbSpace = new DeviceRgb();
    public static readonly ColorSpace Cmyk = new DeviceCmyk();

    /// <summary>
    /// Red goes in the low byte, green in bits 8–15 and blue in bits 16–23, with the top byte zero,
    /// so 0 is black.
    /// </summary>
    protected static uint Pack(int r, int g, int b) => (uint)(r | (g << 8) | (b << 16));

    protected static uint Rgb(double r, double g, double b) =>
        Pack(ToByte(r), ToByte(g), ToByte(b));

    /// <summary>
    /// Clamps to [0, 1] and rounds to nearest; for example 0.5 gives 127.5 + 0.5 = 128.
    /// </summary>
    protected static int ToByte(double v) => v <= 0 ? 0 : v >= 1 ? 255 : (int)(v * 255 + 0.5);

    /// <summary>Parses a colour-space object (name or array). Returns null when unusable.</summary>
    public static ColorSpace? Parse(PdfFile file, PdfObject? obj, PdfDict? resources = null, int depth = 0)
    {
        // Every recursive call passes depth + 1, so this check bounds all nesting paths.
        if (depth > MaxNestingDepth)
            return null;
        var resolved = file.Resolve(obj);
        return resolved switch
        {
            PdfName n => ParseName(file, n.Value, resources, depth),
            PdfArray a when a.Count > 0 => ParseArray(file, a, resources, depth),
            _ => null,
        };
    }

    /// <summary>
    /// Names that match no built-in family are looked up in the resources' ColorSpace dictionary
    /// and the entry found there is parsed one level deeper.
    /// </summary>
    private static ColorSpace? ParseName(PdfFile file, string name, PdfDict? resources, int depth) =>
        name switch
        {
            "DeviceGray" or "CalGray" or "G" => Gray,
            "DeviceRGB" or "RGB" or "CalRGB" => RgbSpace,
            "DeviceCMYK" or "CMYK" => Cmyk,
            "Pattern" => new PatternSpace(null),
            // Indexed needs its base space and lookup table, which only the array form carries.
            "Indexed" or "I" => null,
            _ => file.GetDict(resources, "ColorSpace")?[name] is { } entry
                ? Parse(file, entry, resources, depth + 1)
                : null,
        };

    private static ColorSpace? ParseArray(PdfFile file, PdfArray array, PdfDict? resources,
        int depth) =>
        ((file.Resolve(array[0]) as PdfName))?.Value switch
        {
            "DeviceGray" or "G" => Gray,
            "DeviceRGB" or "RGB" => RgbSpace,
            "DeviceCMYK" or "CMYK" => Cmyk,
            "CalGray" => ParseCalibrated(file, array, false),
            "CalRGB" => ParseCalibrated(file, array, true),
            "ICCBased" => ParseIccBased(file, array, resources, depth),
            "Lab" => ParseLab(file, array),
            "Indexed" or "I" => ParseIndexed(file, array, resources, depth),
            "Separation" => ParseSeparation(file, array, resources, depth),
            "DeviceN" => ParseDeviceN(file, array, resources, depth),
            "Pattern" => new PatternSpace(
                array.Count > 1 ? Parse(file, array[1], resources, depth + 1) : null),
            _ => null,
        };

    /// <summary>CalRGB/CalGray per PDF §8.6.5.3, converted to an sRGB matrix.</summary>
    private static ColorSpace? ParseCalibrated(PdfFile file, PdfArray array, bool rgb)
    {
        // Parameters come from the dictionary in the array's second slot; when it is absent the
        // lookups below get null and CalSpace.Create falls back as shown on its return.
        var p = Parameters(file, array);
        double[]? white = file.GetNumbers(p, "WhitePoint");
        double[]? gammas = rgb ? file.GetNumbers(p, "Gamma") : null;
        double? gray = rgb ? null : file.Num(p?["Gamma"], 1);
        double[]? matrix = rgb ? file.GetNumbers(p, "Matrix") : null;
        // Create returns null when WhitePoint is missing or non-positive, in which case the plain
        // device space with the same component count is used.
        return CalSpace.Create(rgb, white, gammas, gray, matrix)
               ?? (rgb ? RgbSpace : Gray);
    }

    private static ColorSpace? ParseIccBased(PdfFile file, PdfArray array, PdfDict? resources,
        int depth)
    {
        var stream = array.Count > 1 ? file.Resolve(array[1]) as PdfStream : null;
        // N defaults to 3 when the stream or key is missing, so an unreadable ICC entry behaves as
        // RGB.
        int n = file.GetInt(stream, "N", 3);
        var alternate = stream?["Alternate"];
        var alt = alternate is not null ? Parse(file, alternate, resources, depth + 1) : null;
        // The alternate is used only when its component count matches N, so data laid out for N
        // components is never read by a space expecting another count.
        if (alt is not null && alt.Components == n)
            return alt;
        // Any N other than 1 or 4, including 0 or 2, falls back to RGB.
        return n switch { 1 => Gray, 4 => Cmyk, _ => RgbSpace };
    }

    private static LabSpace ParseLab(PdfFile file, PdfArray array)
    {
        var p = Parameters(file, array);
        return new LabSpace(file.GetNumbers(p, "WhitePoint"), file.GetNumbers(p, "Range"));
    }

    private static IndexedSpace? ParseIndexed(PdfFile file, PdfArray array, PdfDict? resources,
        int depth)
    {
        if (array.Count < 4)
            return null;
        var baseCs = Parse(file, array[1], resources, depth + 1);
        if (baseCs is null)
            return null;
        // The high index is clamped to 0–255, the size of the palette IndexedSpace builds.
        int hival = Math.Clamp(file.GetIntValue(array[2]), 0, IndexedSpace.MaxHiVal);
        // The lookup table can be an inline string or a stream; any other object gives an empty
        // table, which makes every palette entry come from zero bytes.
        byte[] lookup = file.Resolve(array[3]) switch
        {
            PdfString s => s.Bytes,
            PdfStream s => file.DecodeStream(s),
            _ => Array.Empty<byte>(),
        };
        return new IndexedSpace(baseCs, hival, lookup);
    }

    /// <summary>Separation per PDF §8.6.6.4.</summary>
    private static SeparationSpace? ParseSeparation(PdfFile file, PdfArray array, PdfDict? resources,
        int depth)
    {
        if (array.Count < 4)
            return null;
        string name = file.Resolve(array[1]) is PdfName n ? n.Value : "";
        // A missing or unparsable alternate space falls back to gray.
        var alt = Parse(file, array[2], resources, depth + 1) ?? Gray;
        var fn = PdfFunction.Create(file, array[3], 0);
        // The colourant names None and All are passed as flags; a Separation always has a single
        // component.
        return new SeparationSpace(1, name == "None", name == "All", alt, fn);
    }

    private static SeparationSpace? ParseDeviceN(PdfFile file, PdfArray array, PdfDict? resources,
        int depth)
    {
        if (array.Count < 4)
            return null;
        var names = file.Resolve(array[1]) as PdfArray;
        // The component count is the number of colourant names, at least 1 when the names array is
        // missing or empty.
        int n = Math.Max(1, names?.Count ?? 1);
        var alt = Parse(file, array[2], resources, depth + 1) ?? Gray;
        var fn = PdfFunction.Create(file, array[3], 0);
        // AllNamesAre returns true for an empty array, so an empty names array also sets the None
        // flag.
        bool none = names is not null && AllNamesAre(file, names, "None");
        return new SeparationSpace(n, none, false, alt, fn);
    }

    private static PdfDict? Parameters(PdfFile file, PdfArray array) =>
        array.Count > 1 ? file.Resolve(array[1]) as PdfDict : null;

    private static bool AllNamesAre(PdfFile file, PdfArray array, string name)
    {
        foreach (var item in array.Items)
        {
            if ((file.Resolve(item) as PdfName)?.Value != name)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Row-major 3×3 matrix taking XYZ to linear RGB; LabSpace and CalSpace both multiply by it
    /// before gamma encoding.
    /// </summary>
    protected static readonly double[] XyzToLinearSrgb = [
        3.2406, -1.5372, -0.4986,
        -0.9689, 1.8758, 0.0415,
        0.0557, -0.204, 1.057];
}

internal sealed class DeviceGray : ColorSpace
{
    public override int Components => 1;
    public override string Name => "DeviceGray";

    public override uint ToRgb(ReadOnlySpan<float> c)
    {
        // An empty span reads as 0 and so gives black.
        int v = ToByte(c.Length > 0 ? c[0] : 0);
        return Pack(v, v, v);
    }
}

internal sealed class DeviceRgb : ColorSpace
{
    public override int Components => 3;
    public override string Name => "DeviceRGB";

    public override uint ToRgb(ReadOnlySpan<float> c) =>
        c.Length < 3 ? 0 : Rgb(c[0], c[1], c[2]);
}

internal sealed class DeviceCmyk : ColorSpace
{
    public override int Components => 4;
    public override string Name => "DeviceCMYK";

    /// <summary>
    /// Starts at full black (K = 1), unlike the base all-zero initial colour.
    /// </summary>
    public override float[] InitialColor() => [0, 0, 0, 1];

    public override uint ToRgb(ReadOnlySpan<float> c)
    {
        if (c.Length < 4)
            return 0;
        var (r, g, b) = Convert(c[0], c[1], c[2], c[3]);
        return Pack(r, g, b);
    }

    /// <summary>
    /// Converts CMYK to sRGB bytes with a per-channel degree-2 polynomial fit in C/M/Y/K.
    /// </summary>
    public static (int R, int G, int B) Convert(float cf, float mf, float yf, float kf)
    {
        // Inputs are clamped first, so out-of-range components cannot push the polynomial beyond
        // its fitted domain.
        double c = Math.Clamp(cf, 0, 1);
        double m = Math.Clamp(mf, 0, 1);
        double y = Math.Clamp(yf, 0, 1);
        double k = Math.Clamp(kf, 0, 1);
        return (RedFit.Channel(c, m, y, k), GreenFit.Channel(c, m, y, k),
            BlueFit.Channel(c, m, y, k));
    }

    /// <summary>One channel of <see cref="Convert"/>'s degree-2 fit in C/M/Y/K.</summary>
    private readonly record struct CmykFit(double CC, double CM, double CY, double CK, double C1,
        double MM, double MY, double MK, double M1,
        double YY, double YK, double Y1,
        double KK, double K1)
    {
        /// <summary>
        /// Expanded, the nested form is 255 plus every squared, cross and linear term, each
        /// coefficient named after the two factors it multiplies (CM multiplies c by m, C1
        /// multiplies c alone). With c = m = y = k = 0 every term vanishes and each channel gives
        /// 255.5, clamped to 255, so zero ink is white.
        /// </summary>
        public int Channel(double c, double m, double y, double k) => (int)Math.Clamp(
            255 + (c * (CC * c + CM * m + CY * y + CK * k + C1))
            + (m * (MM * m + MY * y + MK * k + M1))
            + (y * (YY * y + YK * k + Y1))
            + (k * (KK * k + K1)) + 0.5, 0, 255);
    }

    private static readonly CmykFit RedFit = new(
        CC: -4.387332384609988, CM: 54.48615194189176, CY: 18.82290502165302, CK: 212.25662451639585,
        C1: -285.2331026137004,
        MM: 1.7149763477362134, MY: -5.6096736904047315, MK: -17.873870861415444, M1: -5.497006427196366,
        YY: -2.5217340131683033, YK: -21.248923337353073, Y1: 17.5119270841813,
        KK: -21.86122147463605, K1: -189.48180835922747);

    private static readonly CmykFit GreenFit = new(
        CC: 8.841041422036149, CM: 60.118027045597366, CY: 6.871425592049007, CK: 31.159100130055922,
        C1: -79.2970844816548,
        MM: -15.310361306967817, MY: 17.575251261109482, MK: 131.35250912493976, M1: -190.9453302588951,
        YY: 4.444339102852739, YK: 9.8632861493405, Y1: -24.86741582555878,
        KK: -20.737325471181034, K1: -187.80453709719578);

    private static readonly CmykFit BlueFit = new(
        CC: 0.8842522430003296, CM: 8.078677503112928, CY: 30.89978309703729, CK: -0.23883238689178934,
        C1: -14.183576799673286,
        MM: 10.49593273432072, MY: 63.02378494754052, MK: 50.606957656360734, M1: -112.23884253719248,
        YY: 0.03296041114873217, YK: 115.60384449646641, Y1: -193.58209356861505,
        KK: -22.33816807309886, K1: -180.12613974708367);
}

/// <summary>L*a*b* (PDF §8.6.5.4); Range limits a*/b*.</summary>
internal sealed class LabSpace : ColorSpace
{
    private readonly double[] _range;

    /// <summary>
    /// The white point argument is not stored; when Range has fewer than four values a* and b* are
    /// limited to ±100.
    /// </summary>
    public LabSpace(double[]? whitePoint, double[]? range) =>
        _range = range is { Length: >= 4 } ? range : [-100, 100, -100, 100];

    public override int Components => 3;
    public override string Name => "Lab";

    public override double[] DefaultDecode(int bitsPerComponent) =>
        [0, 100, _range[0], _range[1], _range[2], _range[3]];

    public override uint ToRgb(ReadOnlySpan<float> c)
    {
        if (c.Length < 3)
            return 0;
        double l = c[0];
        // Only a* and b* are clamped; L* passes through as given.
        double a = Math.Clamp(c[1], _range[0], _range[1]);
        double b = Math.Clamp(c[2], _range[2], _range[3]);
        // Inverse CIE L*a*b* step: for L = 100 and a = b = 0, fy = fx = fz = 1, so x = 0.9505, y =
        // 1, z = 1.0890, and the matrix rows each sum to about 1.0, giving white.
        double fy = (l + 16) / 116;
        double fx = fy + a / 500;
        double fz = fy - b / 200;
        double x = 0.9505 * InverseF(fx);
        double y = InverseF(fy);
        double z = 1.0890 * InverseF(fz);
        var m = XyzToLinearSrgb;
        return Rgb(
            Encode(m[0] * x + m[1] * y + m[2] * z),
            Encode(m[3] * x + m[4] * y + m[5] * z),
            Encode(m[6] * x + m[7] * y + m[8] * z));
    }

    /// <summary>
    /// Below 6/29 the cube is replaced by the linear segment, which avoids the steep slope of the
    /// cube near zero.
    /// </summary>
    private static double InverseF(double t) =>
        t >= 6.0 / 29 ? t * t * t : 3 * (6.0 / 29) * (6.0 / 29) * (t - 4.0 / 29);

    /// <summary>
    /// sRGB transfer curve: linear with slope 12.92 at or below 0.0031308, a 1/2.4 power above it.
    /// </summary>
    private static double Encode(double v) =>
        v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
}

/// <summary>CalRGB/CalGray: gamma + white-point correction into sRGB.</summary>
internal sealed class CalSpace : ColorSpace
{
    private CalSpace(int n, double[] gamma, double[] toLinear)
    {
        Components = n;
        _gamma = gamma;
        ToLinearSrgb = toLinear;
    }

    private const int EncodeTableSize = 4096;

    /// <summary>
    /// Entry i holds the encoded byte for i/4095, so entry 0 is 0 and entry 4095 is 255.
    /// </summary>
    private static byte[] BuildEncodeTable()
    {
        var table = new byte[EncodeTableSize];
        for (int i = 0; i < table.Length; i++)
            table[i] = (byte)ToByte(Encode(i / (double)(EncodeTableSize - 1)));
        return table;
    }

    private static byte[]? _encodeTable;

    private static double[] Identity() => [1, 0, 0, 0, 1, 0, 0, 0, 1];

    /// <summary>
    /// Null when WhitePoint is missing or has a non-positive component. gray is CalGray's
    /// Gamma key (PDF §8.6.5.3); gammas holds CalRGB's per-channel Gamma values.
    /// </summary>
    public static CalSpace? Create(bool rgb, double[]? whitePoint, double[]? gammas, double? gray,
        double[]? matrix)
    {
        // Any missing or non-positive white-point component makes Create return null, and
        // ParseCalibrated then uses the device space.
        if (whitePoint is not { Length: >= 3 } || whitePoint[0] <= 0 || whitePoint[1] <= 0 ||
            whitePoint[2] <= 0)
            return null;
        if (!rgb)
            return new CalSpace(1, [ValidGamma(gray ?? 1)], Identity());
        var gamma = gammas is { Length: >= 3 }
            ? new[] { ValidGamma(gammas[0]), ValidGamma(gammas[1]), ValidGamma(gammas[2]) }
            : new[] { 1.0, 1.0, 1.0 };
        // The Matrix is used only if its first nine entries are all finite; otherwise the
        // ABC-to-XYZ step is identity.
        var abc = matrix is { Length: >= 9 } && AllFinite(matrix.AsSpan(0, 9))
            ? matrix
            : Identity();
        // Per-axis ratio of the fixed reference white to the document's white point; when
        // WhitePoint equals (0.9505, 1, 1.089) each ratio is 1.
        var wp = new[] { 0.9505 / whitePoint[0], 1.0 / whitePoint[1], 1.089 / whitePoint[2] };
        var m = new double[9];
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                double sum = 0;
                for (int k = 0; k < 3; k++)
                    sum += XyzToLinearSrgb[row * 3 + k] * wp[k] * abc[col * 3 + k];
                m[row * 3 + col] = sum;
            }
        }
        return new CalSpace(3, gamma, m);
    }

    /// <summary>
    /// Non-positive, NaN or infinite gammas become 1, leaving that component linear.
    /// </summary>
    private static double ValidGamma(double g) => g <= 0 || !double.IsFinite(g) ? 1 : g;

    private static bool AllFinite(ReadOnlySpan<double> values)
    {
        foreach (double d in values)
            if (!double.IsFinite(d)) return false;
        return true;
    }

    public override int Components { get; }
    public override string Name => Components == 1 ? "CalGray" : "CalRGB";
    public readonly double[] ToLinearSrgb;
    private readonly double[] _gamma;

    public override uint ToRgb(ReadOnlySpan<float> c)
    {
        // Too few components gives black rather than reading past the span.
        if (c.Length < Components)
            return 0;
        if (Components == 1)
        {
            int v = ToByte(Encode(Linear(c[0], 0)));
            return Pack(v, v, v);
        }
        double r = Linear(c[0], 0), g = Linear(c[1], 1), b = Linear(c[2], 2);
        var m = ToLinearSrgb;
        return Rgb(
            Encode(m[0] * r + m[1] * g + m[2] * b),
            Encode(m[3] * r + m[4] * g + m[5] * b),
            Encode(m[6] * r + m[7] * g + m[8] * b));
    }

    /// <summary>
    /// Clamps v to [0, 1] before raising it to the component's gamma; for example 0.5 with gamma
    /// 2.2 gives about 0.218.
    /// </summary>
    public double Linear(double v, int component) =>
        v <= 0 ? 0 : Math.Pow(Math.Min(v, 1), _gamma[component]);

    public static double Encode(double v) =>
        v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(Math.Min(v, 1), 1 / 2.4) - 0.055;

    /// <summary>
    /// Built on first access and cached in the static field afterwards.
    /// </summary>
    public static byte[] EncodeTable => _encodeTable ??= BuildEncodeTable();
}

/// <summary>Indexed: a base colour space plus a byte lookup table (PDF §8.6.6.3).</summary>
internal sealed class IndexedSpace : ColorSpace
{
    public const int MaxHiVal = 255;
    private const int MaxStackComponents = 32;
    public readonly ColorSpace Base;
    public readonly int HiVal;
    public readonly uint[] Palette;

    public IndexedSpace(ColorSpace baseCs, int hival, byte[] lookup)
    {
        Base = baseCs;
        HiVal = hival;
        // The palette always has 256 entries whatever hival is, so ToRgb can index any clamped
        // value.
        Palette = new uint[256];
        int n = baseCs.Components;
        // Up to 32 components use a stack buffer, larger counts a heap array; Math.Max keeps the
        // stack allocation at least one element long.
        Span<float> buf = n <= MaxStackComponents
            ? stackalloc float[Math.Max(1, n)]
            : new float[n];
        double[] decode = baseCs.DefaultDecode(8);
        for (int i = 0; i <= hival; i++)
        {
            for (int j = 0; j < n; j++)
            {
                int index = i * n + j;
                // Entry i reads n consecutive bytes starting at i × n; bytes past the end of the
                // table read as 0.
                double b = index < lookup.Length ? lookup[index] / 255.0 : 0;
                // Each byte is scaled into the base space's default decode range for that
                // component, so it lands in the range the base space's ToRgb works in.
                buf[j] = (float)(decode[2 * j] + b * (decode[2 * j + 1] - decode[2 * j]));
            }
            Palette[i] = baseCs.ToRgb(buf);
        }
        // Indices above hival repeat the last defined colour.
        Palette.AsSpan(hival + 1).Fill(Palette[hival]);
    }

    public override int Components => 1;
    public override string Name => "Indexed";

    /// <summary>
    /// Samples decode to the raw index, for example 0–255 at 8 bits, instead of a 0–1 range.
    /// </summary>
    public override double[] DefaultDecode(int bitsPerComponent) => [0, (1 << bitsPerComponent) - 1];

    public override uint ToRgb(ReadOnlySpan<float> c)
    {
        // The index is rounded and clamped to 0–255, so 300 reads entry 255, which holds the
        // colour of hival.
        int i = c.Length > 0 ? (int)Math.Round(c[0]) : 0;
        return Palette[Math.Clamp(i, 0, MaxHiVal)];
    }
}
