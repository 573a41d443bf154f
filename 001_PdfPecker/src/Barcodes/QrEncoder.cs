using System.Text;

namespace PdfPecker.Barcodes;

/// <summary>
/// QR Code model 2 after ISO/IEC 18004: the text goes in byte mode as UTF-8, into the smallest version
/// (1-40) that holds it at the chosen error-correction level, with Reed-Solomon blocks, the mask of
/// lowest penalty and the format and version information. The result is the module matrix without quiet zone,
/// indexed [row, column], true for dark.
/// </summary>
internal static class QrEncoder
{
    // Error-correction codewords per block and number of blocks, per level (L, M, Q, H) and version (index 0 unused).
    private static readonly byte[][] EccPerBlock =
    {
        new byte[] { 0, 7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22, 24, 28, 30, 28, 28, 28, 28, 30, 30, 26, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
        new byte[] { 0, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26, 30, 22, 22, 24, 24, 28, 28, 26, 26, 26, 26, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28 },
        new byte[] { 0, 13, 22, 18, 26, 18, 24, 18, 22, 20, 24, 28, 26, 24, 20, 30, 24, 28, 28, 26, 30, 28, 30, 30, 30, 30, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
        new byte[] { 0, 17, 28, 22, 16, 22, 28, 26, 26, 24, 28, 24, 28, 22, 24, 24, 30, 28, 28, 26, 28, 30, 24, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
    };

    private static readonly byte[][] BlockCount =
    {
        new byte[] { 0, 1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6, 6, 6, 6, 7, 8, 8, 9, 9, 10, 12, 12, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 22, 24, 25 },
        new byte[] { 0, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5, 5, 8, 9, 9, 10, 10, 11, 13, 14, 16, 17, 17, 18, 20, 21, 23, 25, 26, 28, 29, 31, 33, 35, 37, 38, 40, 43, 45, 47, 49 },
        new byte[] { 0, 1, 1, 2, 2, 4, 4, 6, 6, 8, 8, 8, 10, 12, 16, 12, 17, 16, 18, 21, 20, 23, 23, 25, 27, 29, 34, 34, 35, 38, 40, 43, 45, 48, 51, 53, 56, 59, 62, 65, 68 },
        new byte[] { 0, 1, 1, 2, 4, 4, 4, 5, 6, 8, 8, 11, 11, 16, 16, 18, 16, 19, 21, 25, 25, 25, 34, 30, 32, 35, 37, 40, 42, 45, 48, 51, 54, 57, 60, 63, 66, 70, 74, 77, 81 },
    };

    // The two bits each level writes into the format information (L 01, M 00, Q 11, H 10).
    private static readonly int[] FormatBits = { 1, 0, 3, 2 };

    public static bool[,] Encode(string text, QrErrorCorrection errorCorrection, int maxVersion = 40)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        int level = errorCorrection switch
        {
            QrErrorCorrection.Low => 0,
            QrErrorCorrection.Medium => 1,
            QrErrorCorrection.Quartile => 2,
            QrErrorCorrection.High => 3,
            _ => throw new ArgumentOutOfRangeException(nameof(errorCorrection)),
        };

        // Byte mode: a 4-bit mode indicator, a count of 8 bits (versions 1-9) or 16 bits, then the bytes.
        int version = 1;
        while (version <= maxVersion && 4 + (version < 10 ? 8 : 16) + data.Length * 8 > DataCodewords(version, level) * 8)
        {
            version++;
        }

        if (version > maxVersion)
        {
            throw new PdfPeckerException($"The text ({data.Length} bytes) does not fit in a QR code of version {maxVersion} at this error-correction level.");
        }

        int capacity = DataCodewords(version, level) * 8;
        List<bool> bits = new(capacity);
        Append(bits, 0b0100, 4);
        Append(bits, data.Length, version < 10 ? 8 : 16);
        foreach (byte b in data)
        {
            Append(bits, b, 8);
        }

        // Terminator of up to four zeros, zeros to the byte boundary, then the pad codewords 0xEC and 0x11 by turns.
        Append(bits, 0, Math.Min(4, capacity - bits.Count));
        Append(bits, 0, (8 - bits.Count % 8) % 8);
        for (int pad = 0xEC; bits.Count < capacity; pad ^= 0xEC ^ 0x11)
        {
            Append(bits, pad, 8);
        }

        byte[] codewords = new byte[capacity / 8];
        for (int i = 0; i < bits.Count; i++)
        {
            if (bits[i])
            {
                codewords[i >> 3] |= (byte)(0x80 >> (i & 7));
            }
        }

        byte[] final = Interleave(codewords, version, level);
        Symbol symbol = new(version);
        symbol.PlaceData(final);

        // Each of the eight masks is tried and the one of lowest penalty kept.
        int bestMask = 0;
        int bestPenalty = int.MaxValue;
        for (int mask = 0; mask < 8; mask++)
        {
            symbol.ApplyMask(mask);
            symbol.DrawFormat(FormatBits[level], mask);
            int penalty = symbol.Penalty();
            if (penalty < bestPenalty)
            {
                bestPenalty = penalty;
                bestMask = mask;
            }

            symbol.ApplyMask(mask); // masking twice undoes it
        }

        symbol.ApplyMask(bestMask);
        symbol.DrawFormat(FormatBits[level], bestMask);
        return symbol.Modules;
    }

    private static void Append(List<bool> bits, int value, int count)
    {
        for (int i = count - 1; i >= 0; i--)
        {
            bits.Add(((value >> i) & 1) != 0);
        }
    }

    // Modules left for data and error correction once the function patterns are drawn.
    private static int RawDataModules(int version)
    {
        int result = (16 * version + 128) * version + 64;
        if (version >= 2)
        {
            int align = version / 7 + 2;
            result -= (25 * align - 10) * align - 55;
            if (version >= 7)
            {
                result -= 36;
            }
        }

        return result;
    }

    private static int DataCodewords(int version, int level) =>
        RawDataModules(version) / 8 - EccPerBlock[level][version] * BlockCount[level][version];

    // Split the data into its blocks, add each block's Reed-Solomon codewords, and interleave the data codewords, then the error-correction ones.
    private static byte[] Interleave(byte[] data, int version, int level)
    {
        int blocks = BlockCount[level][version];
        int ecc = EccPerBlock[level][version];
        int raw = RawDataModules(version) / 8;
        int shortBlocks = blocks - raw % blocks;
        int shortLength = raw / blocks;
        byte[] generator = Generator(ecc);
        byte[][] dataBlocks = new byte[blocks][];
        byte[][] eccBlocks = new byte[blocks][];
        for (int i = 0, k = 0; i < blocks; i++)
        {
            int length = shortLength - ecc + (i < shortBlocks ? 0 : 1);
            dataBlocks[i] = data.AsSpan(k, length).ToArray();
            eccBlocks[i] = Remainder(dataBlocks[i], generator);
            k += length;
        }

        byte[] result = new byte[raw];
        int n = 0;
        for (int i = 0; i <= shortLength - ecc; i++)
        {
            foreach (byte[] block in dataBlocks)
            {
                if (i < block.Length)
                {
                    result[n++] = block[i];
                }
            }
        }

        for (int i = 0; i < ecc; i++)
        {
            foreach (byte[] block in eccBlocks)
            {
                result[n++] = block[i];
            }
        }

        return result;
    }

    // Multiplication in GF(256) over the polynomial x^8 + x^4 + x^3 + x^2 + 1.
    private static int Multiply(int x, int y)
    {
        int z = 0;
        for (int i = 7; i >= 0; i--)
        {
            z = (z << 1) ^ ((z >> 7) * 0x11D);
            z ^= ((y >> i) & 1) * x;
        }

        return z;
    }

    // The generator polynomial (x - a^0)(x - a^1)...(x - a^(degree-1)), leading coefficient left out.
    private static byte[] Generator(int degree)
    {
        byte[] result = new byte[degree];
        result[degree - 1] = 1;
        int root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < degree; j++)
            {
                result[j] = (byte)Multiply(result[j], root);
                if (j + 1 < degree)
                {
                    result[j] ^= result[j + 1];
                }
            }

            root = Multiply(root, 0x02);
        }

        return result;
    }

    private static byte[] Remainder(byte[] data, byte[] generator)
    {
        byte[] result = new byte[generator.Length];
        foreach (byte b in data)
        {
            int factor = b ^ result[0];
            Array.Copy(result, 1, result, 0, result.Length - 1);
            result[^1] = 0;
            for (int i = 0; i < result.Length; i++)
            {
                result[i] ^= (byte)Multiply(generator[i], factor);
            }
        }

        return result;
    }

    // The module matrix of one version, with its function patterns and a record of which modules they take.
    private sealed class Symbol
    {
        public readonly bool[,] Modules;
        private readonly bool[,] _function;
        private readonly int _size;

        public Symbol(int version)
        {
            _size = version * 4 + 17;
            Modules = new bool[_size, _size];
            _function = new bool[_size, _size];

            // Timing patterns, then the finders with their separators over the corners.
            for (int i = 0; i < _size; i++)
            {
                Set(6, i, i % 2 == 0);
                Set(i, 6, i % 2 == 0);
            }

            Finder(3, 3);
            Finder(3, _size - 4);
            Finder(_size - 4, 3);

            // Alignment patterns on every crossing of their positions except over the finders.
            int[] positions = AlignmentPositions(version, _size);
            int last = positions.Length - 1;
            for (int i = 0; i <= last; i++)
            {
                for (int j = 0; j <= last; j++)
                {
                    int r = positions[i];
                    int c = positions[j];
                    if (!(i == 0 && j == 0) && !(i == 0 && j == last) && !(i == last && j == 0))
                    {
                        for (int dr = -2; dr <= 2; dr++)
                        {
                            for (int dc = -2; dc <= 2; dc++)
                            {
                                Set(r + dr, c + dc, Math.Max(Math.Abs(dr), Math.Abs(dc)) != 1);
                            }
                        }
                    }
                }
            }

            // The format areas are reserved now and drawn with the mask; the dark module sits beside the lower one.
            DrawFormat(0, 0);
            if (version >= 7)
            {
                int rem = version;
                for (int i = 0; i < 12; i++)
                {
                    rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
                }

                int bits = version << 12 | rem;
                for (int i = 0; i < 18; i++)
                {
                    bool bit = ((bits >> i) & 1) != 0;
                    int a = _size - 11 + i % 3;
                    int b = i / 3;
                    Set(b, a, bit);
                    Set(a, b, bit);
                }
            }
        }

        private static int[] AlignmentPositions(int version, int size)
        {
            if (version == 1)
            {
                return Array.Empty<int>();
            }

            int count = version / 7 + 2;
            int step = version == 32 ? 26 : (version * 4 + count * 2 + 1) / (count * 2 - 2) * 2;
            int[] result = new int[count];
            result[0] = 6;
            for (int i = count - 1, pos = size - 7; i >= 1; i--, pos -= step)
            {
                result[i] = pos;
            }

            return result;
        }

        private void Set(int row, int column, bool dark)
        {
            Modules[row, column] = dark;
            _function[row, column] = true;
        }

        // A finder pattern centred on a module, with the light separator around it where it lies inside the symbol.
        private void Finder(int row, int column)
        {
            for (int dr = -4; dr <= 4; dr++)
            {
                for (int dc = -4; dc <= 4; dc++)
                {
                    int r = row + dr;
                    int c = column + dc;
                    if (r >= 0 && r < _size && c >= 0 && c < _size)
                    {
                        int distance = Math.Max(Math.Abs(dr), Math.Abs(dc));
                        Set(r, c, distance != 2 && distance != 4);
                    }
                }
            }
        }

        // The 15 format bits (level, mask, BCH code, XOR 0x5412) in both copies.
        public void DrawFormat(int levelBits, int mask)
        {
            int data = levelBits << 3 | mask;
            int rem = data;
            for (int i = 0; i < 10; i++)
            {
                rem = (rem << 1) ^ ((rem >> 9) * 0x537);
            }

            int bits = (data << 10 | rem) ^ 0x5412;
            for (int i = 0; i <= 5; i++)
            {
                Set(i, 8, Bit(bits, i));
            }

            Set(7, 8, Bit(bits, 6));
            Set(8, 8, Bit(bits, 7));
            Set(8, 7, Bit(bits, 8));
            for (int i = 9; i < 15; i++)
            {
                Set(8, 14 - i, Bit(bits, i));
            }

            for (int i = 0; i < 8; i++)
            {
                Set(8, _size - 1 - i, Bit(bits, i));
            }

            for (int i = 8; i < 15; i++)
            {
                Set(_size - 15 + i, 8, Bit(bits, i));
            }

            Set(_size - 8, 8, true);
        }

        private static bool Bit(int value, int index) => ((value >> index) & 1) != 0;

        // The codewords in the zigzag of two-module columns, right to left, skipping the vertical timing pattern.
        public void PlaceData(byte[] codewords)
        {
            int i = 0;
            for (int right = _size - 1; right >= 1; right -= 2)
            {
                if (right == 6)
                {
                    right = 5;
                }

                bool upward = ((right + 1) & 2) == 0;
                for (int vertical = 0; vertical < _size; vertical++)
                {
                    int row = upward ? _size - 1 - vertical : vertical;
                    for (int j = 0; j < 2; j++)
                    {
                        int column = right - j;
                        if (!_function[row, column] && i < codewords.Length * 8)
                        {
                            Modules[row, column] = ((codewords[i >> 3] >> (7 - (i & 7))) & 1) != 0;
                            i++;
                        }
                    }
                }
            }
        }

        // Flip the data modules where the mask condition holds.
        public void ApplyMask(int mask)
        {
            for (int y = 0; y < _size; y++)
            {
                for (int x = 0; x < _size; x++)
                {
                    bool flip = mask switch
                    {
                        0 => (x + y) % 2 == 0,
                        1 => y % 2 == 0,
                        2 => x % 3 == 0,
                        3 => (x + y) % 3 == 0,
                        4 => (x / 3 + y / 2) % 2 == 0,
                        5 => x * y % 2 + x * y % 3 == 0,
                        6 => (x * y % 2 + x * y % 3) % 2 == 0,
                        _ => ((x + y) % 2 + x * y % 3) % 2 == 0,
                    };
                    if (flip && !_function[y, x])
                    {
                        Modules[y, x] = !Modules[y, x];
                    }
                }
            }
        }

        // The four penalty rules: runs of five or more, 2x2 blocks, finder-like 1:1:3:1:1 patterns, and the dark share off 50%.
        public int Penalty()
        {
            int penalty = 0;
            int dark = 0;
            for (int a = 0; a < _size; a++)
            {
                penalty += LinePenalty(a, true) + LinePenalty(a, false);
                for (int b = 0; b < _size; b++)
                {
                    if (Modules[a, b])
                    {
                        dark++;
                    }

                    if (a + 1 < _size && b + 1 < _size && Modules[a, b] == Modules[a + 1, b] && Modules[a, b] == Modules[a, b + 1] && Modules[a, b] == Modules[a + 1, b + 1])
                    {
                        penalty += 3;
                    }
                }
            }

            int total = _size * _size;
            penalty += Math.Abs(dark * 20 - total * 10) / total * 10;
            return penalty;
        }

        private int LinePenalty(int line, bool isRow)
        {
            bool At(int i) => i >= 0 && i < _size && (isRow ? Modules[line, i] : Modules[i, line]);
            int penalty = 0;
            int run = 0;
            for (int i = 0; i < _size; i++)
            {
                run = i > 0 && At(i) == At(i - 1) ? run + 1 : 1;
                if (run == 5)
                {
                    penalty += 3;
                }
                else if (run > 5)
                {
                    penalty++;
                }

                // dark-light-dark-dark-dark-light-dark with four light modules (or the edge) before or after it.
                if (i + 6 < _size && At(i) && !At(i + 1) && At(i + 2) && At(i + 3) && At(i + 4) && !At(i + 5) && At(i + 6)
                    && ((!At(i - 1) && !At(i - 2) && !At(i - 3) && !At(i - 4)) || (!At(i + 7) && !At(i + 8) && !At(i + 9) && !At(i + 10))))
                {
                    penalty += 40;
                }
            }

            return penalty;
        }
    }
}
