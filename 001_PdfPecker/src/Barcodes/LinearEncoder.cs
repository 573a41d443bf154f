namespace PdfPecker.Barcodes;

/// <summary>
/// One-dimensional symbols as module rows (true for a bar), without quiet zones: Code 128 after ISO/IEC 15417
/// and EAN-13 after ISO/IEC 15420.
/// </summary>
internal static class LinearEncoder
{
    // Bar and space widths of the Code 128 symbol values 0-105; 106 is the stop pattern with its final bar.
    private static readonly string[] Code128Widths =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    };

    private const int CodeC = 99, CodeB = 100, CodeA = 101, StartA = 103, StartB = 104, StartC = 105, Stop = 106;

    /// <summary>
    /// Code 128 of an ASCII text: code set C for runs of digits (four at the start or end, six between),
    /// A where control characters come before any lower-case letter, B otherwise; then the modulo-103 check and the stop.
    /// </summary>
    public static bool[] Code128(string text)
    {
        foreach (char ch in text)
        {
            if (ch > 0x7F)
            {
                throw new PdfPeckerException($"Code 128 holds ASCII characters only; '{ch}' is not one.");
            }
        }

        List<int> codes = new();
        int set = -1; // 0 = A, 1 = B, 2 = C
        int i = 0;
        while (i < text.Length)
        {
            int digits = 0;
            while (i + digits < text.Length && char.IsAsciiDigit(text[i + digits]))
            {
                digits++;
            }

            bool atEnd = i + digits == text.Length;
            if (set != 2 && (set < 0 ? digits >= 4 || (digits == 2 && atEnd) : digits >= (atEnd ? 4 : 6)))
            {
                // An odd digit goes first in the current set, so that set C takes whole pairs.
                if (set >= 0 && digits % 2 == 1)
                {
                    codes.Add(text[i] - 32);
                    i++;
                }

                codes.Add(set < 0 ? StartC : CodeC);
                set = 2;
            }

            if (set == 2 && digits >= 2)
            {
                codes.Add((text[i] - '0') * 10 + text[i + 1] - '0');
                i += 2;
                continue;
            }

            char c = text[i];
            bool fitsA = c < 96, fitsB = c >= 32;
            if (!(set == 0 && fitsA) && !(set == 1 && fitsB))
            {
                int wanted = !fitsA ? 1 : !fitsB ? 0 : NextSet(text, i);
                codes.Add(set < 0 ? (wanted == 0 ? StartA : StartB) : (wanted == 0 ? CodeA : CodeB));
                set = wanted;
            }

            codes.Add(set == 0 && c < 32 ? c + 64 : c - 32);
            i++;
        }

        if (set < 0)
        {
            codes.Add(StartB);
        }

        int check = codes[0];
        for (int k = 1; k < codes.Count; k++)
        {
            check += k * codes[k];
        }

        codes.Add(check % 103);
        codes.Add(Stop);

        List<bool> modules = new(codes.Count * 11 + 2);
        foreach (int code in codes)
        {
            string widths = Code128Widths[code];
            for (int k = 0; k < widths.Length; k++)
            {
                modules.AddRange(Enumerable.Repeat(k % 2 == 0, widths[k] - '0'));
            }
        }

        return modules.ToArray();
    }

    // The set the text needs first from a position on: A for a control character, B for a lower-case one, B when neither comes.
    private static int NextSet(string text, int start)
    {
        for (int i = start; i < text.Length; i++)
        {
            if (text[i] < 32)
            {
                return 0;
            }

            if (text[i] >= 96)
            {
                return 1;
            }
        }

        return 1;
    }

    /// <summary>The 13 digits of an EAN-13: 12 digits get their check digit, 13 must carry the right one.</summary>
    public static string Ean13Digits(string digits)
    {
        if (digits.Length is not (12 or 13) || !digits.All(char.IsAsciiDigit))
        {
            throw new ArgumentException($"\"{digits}\" is not an EAN-13: it has 12 or 13 digits.", nameof(digits));
        }

        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            sum += (digits[i] - '0') * (i % 2 == 0 ? 1 : 3);
        }

        char check = (char)('0' + (10 - sum % 10) % 10);
        if (digits.Length == 13 && digits[12] != check)
        {
            throw new ArgumentException($"\"{digits}\" has the check digit {digits[12]}; it must be {check}.", nameof(digits));
        }

        return digits[..12] + check;
    }

    // Set A (odd parity) patterns of the digits; set C is their complement and set B set C reversed.
    private static readonly string[] EanLeft =
    {
        "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011",
    };

    // Which of the first six digits take set B, by the leading digit (1 = set B).
    private static readonly string[] EanParity =
    {
        "000000", "001011", "001101", "001110", "010011", "011001", "011100", "010101", "010110", "011010",
    };

    /// <summary>The 95 modules of an EAN-13 from its 13 digits: guard, six digits, centre guard, six digits, guard.</summary>
    public static bool[] Ean13(string digits)
    {
        System.Text.StringBuilder sb = new("101", 95);
        string parity = EanParity[digits[0] - '0'];
        for (int i = 1; i <= 12; i++)
        {
            if (i == 7)
            {
                sb.Append("01010");
            }

            string a = EanLeft[digits[i] - '0'];
            string c = string.Concat(a.Select(m => m == '0' ? '1' : '0'));
            sb.Append(i > 6 ? c : parity[i - 1] == '1' ? new string(c.Reverse().ToArray()) : a);
        }

        sb.Append("101");
        return sb.ToString().Select(m => m == '1').ToArray();
    }
}
