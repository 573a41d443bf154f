using System.Globalization;
using System.Text;

namespace PdfPecker.Fonts.Cff;

/// <summary>What a DICT token is.</summary>
internal enum CffDictToken {
    /// <summary>A number the next dictionary operator consumes.</summary>
    Operand,
    /// <summary>A byte that starts neither an operand nor an operator.</summary>
    Reserved,
    Operator,
}

/// <summary>Reader for the operator-prefix encoding that CFF and CFF2 dictionaries share: numbers before their operator, operators as a byte each, and twelve as an escape.</summary>
internal struct CffDictReader {
    private const int LastCffOperator = 21;
    private const int LastCff2Operator = 24;
    private const int EscapeOperator = 12;

    private const int ShortIntOperand = 28;
    private const int LongIntOperand = 29;
    private const int RealOperand = 30;
    private const int SmallIntFirst = 32, SmallIntLast = 246, SmallIntBias = 139;
    private const int PositiveFirst = 247, PositiveLast = 250;
    private const int NegativeFirst = 251, NegativeLast = 254;
    private const int TwoByteBias = 108;

    private const int DecimalPoint = 10, Exponent = 11, NegativeExponent = 12, Minus = 14, EndOfNumber = 15;

    private readonly byte[] _data;
    private readonly int _end;
    private readonly bool _cff2;

    public CffDictReader(byte[] data, int start, int end, bool cff2) {
        _data = data; Position = start; _end = end; _cff2 = cff2;
    }

    public int Position { readonly get; private set; }
    public CffDictToken Kind { readonly get; private set; }
    public double Operand { readonly get; private set; }
    public bool IsReal { readonly get; private set; }

    /// <summary>The operator, with an escaped one given as <c>1200 + second byte</c> so the escaped ones stay distinct.</summary>
    public int Operator { readonly get; private set; }

    /// <summary>Advances to the next item and returns false only at the end of the data.</summary>
    public bool Next() {
        // Position may land past the end after a multi-byte token, so the test is >= rather than
        // ==.
        if (Position >= _end) return false;

        int at = Position;
        int first = _data[at];
        IsReal = false;

        // Operator bytes are 0 to 21 in CFF and 0 to 24 in CFF2, so 22 to 24 are operators only in
        // CFF2; in CFF they fall to the reserved branch.
        if (first <= LastCffOperator || _cff2 && first <= LastCff2Operator) {
            Kind = CffDictToken.Operator;
            bool escaped = first == EscapeOperator;
            // An escaped operator takes the following byte too, so 12 7 becomes 1207, and no
            // one-byte operator reaches that range.
            Operator = escaped ? EscapeOperator * 100 + _data[at + 1] : first;
            Position = at + (escaped ? 2 : 1);
            return true;
        }

        Kind = CffDictToken.Operand;
        Position = ReadOperand(first, at);
        return true;
    }

    private int ReadOperand(int first, int at) {
        byte[] d = _data;
        switch (first) {
            case ShortIntOperand:
                // The cast to short sign-extends, so 0xFF 0xFF reads as -1, not 65535.
                Operand = (short)((d[at + 1] << 8) | d[at + 2]);
                return at + 3;
            case LongIntOperand:
                // The shifts fill all 32 bits of an int, so a leading byte of 0x80 or more gives a
                // negative value.
                Operand = (d[at + 1] << 24) | (d[at + 2] << 16) | (d[at + 3] << 8) | d[at + 4];
                return at + 5;
            case RealOperand:
                int next = ReadReal(at);
                IsReal = true;
                return next;
            case >= SmallIntFirst and <= SmallIntLast:
                Operand = first - SmallIntBias;
                return at + 1;
            case >= PositiveFirst and <= PositiveLast:
                // The first byte picks the high part and the second byte adds to it: 247 0 gives
                // 108, and 250 255 gives 3*256+255+108 = 1131.
                Operand = (first - PositiveFirst) * 256 + d[at + 1] + TwoByteBias;
                return at + 2;
            case >= NegativeFirst and <= NegativeLast:
                // This mirrors the positive form, so 251 0 gives -108 and 254 255 gives -1131.
                Operand = -(first - NegativeFirst) * 256 - d[at + 1] - TwoByteBias;
                return at + 2;
            default:
                // 255 and every byte that starts no operand are reserved.
                Kind = CffDictToken.Reserved;
                return at + 1;
        }
    }

    private int ReadReal(int at) {
        // A CFF real may run past the DICT end and read up to the end of the data; a CFF real
        // stops at the DICT end.
        int limit = _cff2 ? _data.Length : _end;
        int p = at + 1;
        StringBuilder text = new();
        bool finished = false;
        while (!finished && p < limit) {
            int b = _data[p++];
            // The left-to-right || stops at the first end nibble, so the low nibble of that byte
            // is never appended.
            finished = AppendNibble(text, b >> 4) || AppendNibble(text, b & 0xF);
        }
        // In CFF a real with no end nibble keeps whatever digits were read; in CFF2 it is an
        // error.
        if (!finished && _cff2) throw new FormatException("Bad CFF2 DICT real number.");
        // Text that does not parse, such as a lone "-" or "E", gives 0 and does not throw.
        Operand = double.TryParse(text.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
        return p;
    }

    private static bool AppendNibble(StringBuilder text, int nibble) {
        switch (nibble) {
            case <= 9: text.Append((char)('0' + nibble)); break;
            case DecimalPoint: text.Append('.'); break;
            case Exponent: text.Append('E'); break;
            case NegativeExponent: text.Append("E-"); break;
            case Minus: text.Append('-'); break;
            case EndOfNumber: return true;
            // Nibble 13 is reserved and adds nothing, so it does not end the number.
            default: break;
        }
        return false;
    }
}
