/*
 * Renders QR, EPC payment QR, Code 128 and EAN-13 symbols as SVG through Barcode, then reads the
 * SVG paths back into module grids or rows with regular expressions and decodes them independently
 * of the library. The QR helpers rebuild the matrix, check the finder and timing patterns, unmask
 * and verify the format and version bits with their BCH checks, and decode version 1 byte-mode
 * data. The linear helpers turn bars into module rows and run widths, which are compared with
 * known symbol patterns or decoded by EAN parity. Other tests cover refused input and drawing a
 * barcode into a PDF through a data URI.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class BarcodeTests
{
    // ---------------------------------------------------------------- reading the SVG back

    /// <summary>The QR's module matrix [row, column] from the SVG, without the 4-module quiet zone.</summary>
    private static bool[,] QrModules(string svg)
    {
        var viewBox = Regex.Match(svg, "viewBox=\"0 0 (\\d+) (\\d+)\"");
        // The viewBox side counts the 4-module quiet zone on both sides, so a version 1 symbol in
        // a 29-unit box gives n = 21; this assumes one SVG unit per module.
        int n = int.Parse(viewBox.Groups[1].Value, CultureInfo.InvariantCulture) - 8;
        var modules = new bool[n, n];
        // Each dark run is one module high, drawn as "M x y h w v1 h-w z"; its coordinates include
        // the quiet zone, hence the minus 4 on row and column.
        foreach (Match run in Regex.Matches(svg, "M(\\d+) (\\d+)h(\\d+)v1h-\\d+z"))
        {
            int x = int.Parse(run.Groups[1].Value), y = int.Parse(run.Groups[2].Value), w = int.Parse(run.Groups[3].Value);
            for (int c = x; c < x + w; c++)
                modules[y - 4, c - 4] = true;
        }

        return modules;
    }

    /// <summary>The bars of a linear code drawn without quiet zone, as a module row.</summary>
    private static bool[] LinearModules(string svg)
    {
        // Bars start at y 0; with no quiet zone the first bar begins at x 0, and the end of the
        // last bar gives the row length, so any light modules after it are not in the row.
        var bars = Regex.Matches(svg, "M(\\d+) 0h(\\d+)v").Select(m => (X: int.Parse(m.Groups[1].Value), W: int.Parse(m.Groups[2].Value))).ToList();
        var modules = new bool[bars[^1].X + bars[^1].W];
        foreach (var (x, w) in bars)
            for (int i = x; i < x + w; i++)
                modules[i] = true;
        return modules;
    }

    /// <summary>Bar and space widths, one digit each, from the first bar on.</summary>
    private static string Widths(bool[] modules)
    {
        var sb = new StringBuilder();
        // Run-length encoding: each run of equal modules adds its length as digits, so dark, dark,
        // light gives "21"; Code 128 and EAN runs are 1 to 4 modules, so each run is one digit.
        for (int i = 0; i < modules.Length;)
        {
            int start = i;
            while (i < modules.Length && modules[i] == modules[start]) i++;
            sb.Append(i - start);
        }

        return sb.ToString();
    }

    private static IEnumerable<string> SvgTexts(string svg) =>
        Regex.Matches(svg, "<text[^>]*>([^<]*)</text>").Select(m => m.Groups[1].Value);

    // The 15 format bits of a QR: level (2 bits), mask (3 bits), BCH(15,5) check; masked with 0x5412.
    private static (int Level, int Mask) Format(bool[,] m)
    {
        int n = m.GetLength(0);
        int first = 0, second = 0;
        void Bit(ref int value, int row, int column) => value = (value << 1) | (m[row, column] ? 1 : 0);
        // The first copy runs along row 8 and up column 8 around the top-left finder, skipping the
        // timing row and column 6.
        for (int c = 0; c <= 5; c++) Bit(ref first, 8, c);
        Bit(ref first, 8, 7);
        Bit(ref first, 8, 8);
        Bit(ref first, 7, 8);
        for (int r = 5; r >= 0; r--) Bit(ref first, r, 8);
        for (int r = n - 1; r >= n - 7; r--) Bit(ref second, r, 8);
        for (int c = n - 8; c < n; c++) Bit(ref second, 8, c);

        // Both copies must agree before the bits are trusted.
        Assert.Equal(first, second);
        int raw = first ^ 0x5412;
        // After unmasking, the low 10 bits must equal the BCH remainder of the top 5 data bits
        // under generator 0x537.
        Assert.Equal(raw & 0x3FF, Bch(raw >> 10, 10, 0x537));
        return (raw >> 13, (raw >> 10) & 7);
    }

    private static int Bch(int data, int degree, int generator)
    {
        // Polynomial division over GF(2): the data is shifted up by the degree, and every set bit
        // from 30 down to the degree is cleared by XOR with the shifted generator, leaving the
        // remainder.
        int value = data << degree;
        for (int bit = 30; bit >= degree; bit--)
            if ((value >> bit & 1) != 0)
                value ^= generator << (bit - degree);
        return value;
    }

    /// <summary>
    /// True means the module at (r, c) is inverted by that mask, so XOR with the read module
    /// recovers the data bit.
    /// </summary>
    private static bool Masked(int mask, int r, int c) => mask switch
    {
        0 => (r + c) % 2 == 0,
        1 => r % 2 == 0,
        2 => c % 3 == 0,
        3 => (r + c) % 3 == 0,
        4 => (r / 2 + c / 3) % 2 == 0,
        5 => r * c % 2 + r * c % 3 == 0,
        6 => (r * c % 2 + r * c % 3) % 2 == 0,
        _ => ((r + c) % 2 + r * c % 3) % 2 == 0,
    };

    /// <summary>The byte-mode text of a version 1 code (one block, no alignment pattern).</summary>
    private static string DecodeVersion1(bool[,] m, int mask)
    {
        const int n = 21;
        // Version 1 function modules: the three finders with separators and format areas (the
        // bottom-left area also covers the dark module) and the timing row and column 6.
        bool Function(int r, int c) => (r <= 8 && c <= 8) || (r <= 8 && c >= n - 8) || (r >= n - 8 && c <= 8) || r == 6 || c == 6;
        var bits = new List<bool>();
        bool upward = true;
        // Data is read in two-column strips from the right edge, alternating upward and downward,
        // right column before left in each row.
        for (int right = n - 1; right > 0; right -= 2)
        {
            // Column 6 is the timing column, so from there on the strips use columns 5 and 4, 3
            // and 2, 1 and 0.
            if (right == 6) right = 5;
            for (int i = 0; i < n; i++)
            {
                int r = upward ? n - 1 - i : i;
                for (int c = right; c >= right - 1; c--)
                    if (!Function(r, c))
                        bits.Add(m[r, c] ^ Masked(mask, r, c));
            }

            upward = !upward;
        }

        int Read(int start, int count) => Enumerable.Range(start, count).Aggregate(0, (v, i) => (v << 1) | (bits[i] ? 1 : 0));
        Assert.Equal(0b0100, Read(0, 4)); // byte mode
        // In byte mode the count takes 8 bits for versions 1 to 9, so the data bytes start at bit
        // 12.
        int length = Read(4, 8);
        return Encoding.UTF8.GetString(Enumerable.Range(0, length).Select(i => (byte)Read(12 + 8 * i, 8)).ToArray());
    }

    private static void AssertFinder(bool[,] m, int top, int left)
    {
        for (int r = 0; r < 7; r++)
            for (int c = 0; c < 7; c++)
            {
                // A finder is a dark 7x7 ring, a light ring inside it and a dark 3x3 centre.
                bool ring = r is 0 or 6 || c is 0 or 6;
                bool centre = r is >= 2 and <= 4 && c is >= 2 and <= 4;
                Assert.True(m[top + r, left + c] == (ring || centre), $"finder at ({top},{left}) is wrong at ({r},{c})");
            }
    }

    // ---------------------------------------------------------------- QR

    [Fact]
    public void QrCode_ShortText_IsAVersion1SymbolThatReadsBack()
    {
        string svg = Barcode.QrCode("PdfPecker 1.0");

        bool[,] m = QrModules(svg);
        Assert.Equal(21, m.GetLength(0));
        AssertFinder(m, 0, 0);
        AssertFinder(m, 0, 14);
        AssertFinder(m, 14, 0);
        // The timing patterns between the finders alternate, dark at the even indexes 8, 10 and
        // 12.
        for (int i = 8; i <= 12; i++)
        {
            Assert.Equal(i % 2 == 0, m[6, i]); // timing patterns
            Assert.Equal(i % 2 == 0, m[i, 6]);
        }

        // The dark module sits at (4 * version + 9, 8), here (13, 8).
        Assert.True(m[13, 8]); // the dark module
        var (level, mask) = Format(m);
        Assert.Equal(0b00, level); // Medium, the default
        Assert.Equal("PdfPecker 1.0", DecodeVersion1(m, mask));
        // 21 modules and the quiet zone of 4 on each side span the height asked for.
        Assert.Contains("height=\"58\"", Barcode.QrCode("PdfPecker 1.0", new BarcodeOptions { Height = 58 }));
    }

    /// <summary>
    /// Each pair of rows sits on a capacity edge: 17 bytes fit version 1 at Low and 18 need version
    /// 2; 2953 and 1273 are the version 40 limits at Low and High. The expected level bits are L
    /// 01, M 00, Q 11, H 10.
    /// </summary>
    [Theory]
    [InlineData(17, QrErrorCorrection.Low, 1, 0b01)]
    [InlineData(18, QrErrorCorrection.Low, 2, 0b01)]
    [InlineData(14, QrErrorCorrection.Medium, 1, 0b00)]
    [InlineData(11, QrErrorCorrection.Quartile, 1, 0b11)]
    [InlineData(12, QrErrorCorrection.Quartile, 2, 0b11)]
    [InlineData(7, QrErrorCorrection.High, 1, 0b10)]
    [InlineData(230, QrErrorCorrection.Low, 9, 0b01)]
    [InlineData(231, QrErrorCorrection.Low, 10, 0b01)]
    [InlineData(2953, QrErrorCorrection.Low, 40, 0b01)]
    [InlineData(1273, QrErrorCorrection.High, 40, 0b10)]
    public void QrCode_TakesTheSmallestVersionThatHoldsTheText(int length, QrErrorCorrection level, int version, int levelBits)
    {
        bool[,] m = QrModules(Barcode.QrCode(new string('x', length), new BarcodeOptions { ErrorCorrection = level }));

        int n = m.GetLength(0);
        Assert.Equal(17 + 4 * version, n);
        AssertFinder(m, 0, n - 7);
        Assert.Equal(levelBits, Format(m).Level);
        if (version >= 7)
        {
            // The 18 version bits (6 + BCH(18,6)) in the block left of the top right finder.
            int bits = 0;
            // This read order, rows 5 to 0 and columns n-9 to n-11, puts the version in the top 6
            // of the 18 bits and the BCH check under 0x1F25 in the low 12.
            for (int r = 5; r >= 0; r--)
                for (int c = n - 9; c >= n - 11; c--)
                    bits = (bits << 1) | (m[r, c] ? 1 : 0);
            Assert.Equal(version, bits >> 12);
            Assert.Equal(bits & 0xFFF, Bch(version, 12, 0x1F25));
        }
    }

    [Fact]
    public void QrCode_TextTooLongForVersion40_IsRefused()
    {
        // 1274 is one byte past the version 40 High capacity tested above.
        Assert.Throws<PdfPeckerException>(() => Barcode.QrCode(new string('x', 1274), new BarcodeOptions { ErrorCorrection = QrErrorCorrection.High }));
    }

    // ---------------------------------------------------------------- EPC

    [Fact]
    public void EpcQrCode_CarriesThePaymentAtLevelM()
    {
        var payment = new EpcPayment { Name = "Muster GmbH", Iban = "de89 3704 0044 0532 0130 00", Amount = 12.3m, Text = "Invoice 42" };

        // The IBAN is upper-cased and stripped of spaces, 12.3 becomes EUR12.30, and the empty
        // lines are the BIC, purpose and reference fields.
        Assert.Equal("BCD\n002\n1\nSCT\n\nMuster GmbH\nDE89370400440532013000\nEUR12.30\n\n\nInvoice 42", payment.ToPayload());
        // The EPC standard fixes level M, whatever the options ask for.
        bool[,] m = QrModules(Barcode.EpcQrCode(payment, new BarcodeOptions { ErrorCorrection = QrErrorCorrection.High }));
        Assert.Equal(0b00, Format(m).Level);
    }

    [Theory]
    [InlineData("DE89 3704 0044 0532 0130 01")] // wrong check digits
    [InlineData("DE89")] // too short
    [InlineData("")]
    public void EpcQrCode_InvalidIban_IsRefused(string iban)
    {
        var payment = new EpcPayment { Name = "Muster GmbH", Iban = iban };

        // ParamName names the payment property, not a method parameter.
        var error = Assert.Throws<ArgumentException>(() => Barcode.EpcQrCode(payment));
        Assert.Equal("Iban", error.ParamName);
        Assert.Contains("is not a valid IBAN", error.Message);
    }

    // ---------------------------------------------------------------- linear codes

    [Theory]
    // Start B, a, 1 (odd digit first), Code C, 23, 45, check 96, stop.
    [InlineData("a12345", "211214 121124 123221 113141 312131 113123 114311 2331112")]
    // Start C, 12, 34, check 82, stop.
    [InlineData("1234", "211232 112232 131123 121241 2331112")]
    // Start A (a control character comes first), HT, A, check 36, stop.
    [InlineData("\tA", "211412 142112 111323 112313 2331112")]
    public void Code128_PicksTheCodeSetsAndCheckSymbol(string text, string symbols)
    {
        // No quiet zone and no text, so the first bar starts at 0 and only bars are read; each
        // symbol has six widths, the stop seven. The check symbol is (start + sum of position
        // times value) mod 103, e.g. 105 + 1*12 + 2*34 = 185, and 185 mod 103 = 82.
        string svg = Barcode.Code128(text, new BarcodeOptions { QuietZone = false, ShowText = false });

        Assert.Equal(symbols.Replace(" ", ""), Widths(LinearModules(svg)));
    }

    [Fact]
    public void Code128_ShowsTheTextAndRefusesNonAscii()
    {
        Assert.Equal(new[] { "ABC-123" }, SvgTexts(Barcode.Code128("ABC-123")));
        Assert.Throws<PdfPeckerException>(() => Barcode.Code128("Grüße"));
    }

    [Fact]
    public void Ean13_TwelveDigits_GetTheirCheckDigit()
    {
        string svg = Barcode.Ean13("400638133393", new BarcodeOptions { QuietZone = false });

        // The texts are the first digit and the two six-digit halves, the last ending in the
        // computed check digit 1.
        Assert.Equal(new[] { "4", "006381", "333931" }, SvgTexts(svg));
        // Decode the 95 modules: the first digit is read from the parity of the left half.
        bool[] modules = LinearModules(svg);
        Assert.Equal(95, modules.Length);
        string Bits(int start) => string.Concat(modules.Skip(start).Take(7).Select(b => b ? '1' : '0'));
        string[] odd = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        string[] parities = { "OOOOOO", "OOEOEE", "OOEEOE", "OOEEEO", "OEOOEE", "OEEOOE", "OEEEOO", "OEOEOE", "OEOEEO", "OEEOEO" };
        string Complement(string s) => string.Concat(s.Select(c => c == '0' ? '1' : '0'));
        var digits = new StringBuilder();
        var parity = new StringBuilder();
        for (int i = 0; i < 12; i++)
        {
            // A 3-module start guard comes first, and the 5-module middle guard puts the right
            // half at 3 + 42 + 5 = 50.
            string bits = Bits(i < 6 ? 3 + 7 * i : 50 + 7 * (i - 6));
            // Right-half digits use the complement of the odd pattern; a left digit that is no odd
            // pattern is tried as the reversed complement, the even one.
            int d = Array.FindIndex(odd, p => (i < 6 ? p : Complement(p)) == bits);
            if (d < 0 && i < 6)
            {
                d = Array.FindIndex(odd, p => new string(Complement(p).Reverse().ToArray()) == bits);
                parity.Append('E');
            }
            else if (i < 6)
                parity.Append('O');
            Assert.True(d >= 0, $"digit {i + 2} is no EAN pattern: {bits}");
            digits.Append(d);
        }

        // The index of the parity pattern is the first digit, e.g. "OEOOEE" is index 4, giving the
        // leading 4.
        Assert.Equal("4006381333931", Array.IndexOf(parities, parity.ToString()) + digits.ToString());
    }

    [Theory]
    [InlineData("4006381333932")] // wrong check digit (1 is right)
    [InlineData("40063813339")] // 11 digits
    [InlineData("40063813339A")]
    public void Ean13_WrongInput_IsRefused(string digits)
    {
        var error = Assert.Throws<ArgumentException>(() => Barcode.Ean13(digits));
        Assert.Equal("digits", error.ParamName);
    }

    // ---------------------------------------------------------------- into a PDF

    [Fact]
    public void ToDataUri_BarcodeDrawnIntoAPdfThroughAnImg()
    {
        string svg = Barcode.Code128("PECK-2026");
        string uri = Barcode.ToDataUri(svg);
        Assert.StartsWith("data:image/svg+xml;base64,", uri);
        // The URI carries the SVG as base64 of its UTF-8 bytes, so decoding gives the same string
        // back.
        Assert.Equal(svg, Encoding.UTF8.GetString(Convert.FromBase64String(uri["data:image/svg+xml;base64,".Length..])));

        byte[] pdf = HtmlToPdf.Convert($"<html><body><p>Parcel</p><img src=\"{uri}\"><img src=\"{Barcode.ToDataUri(Barcode.QrCode("x"))}\"></body></html>");

        // The SVG's human-readable line is drawn as text with the bars.
        string text = string.Join("\n", PdfTextExtractor.Extract(pdf).Select(page => page.Text));
        Assert.Contains("Parcel", text);
        // The barcode text is found by text extraction, so the SVG's text element reaches the PDF
        // as text.
        Assert.Contains("PECK-2026", text);
    }
}
