using System.Runtime.CompilerServices;

namespace PdfPecker.Fonts.Cff;

/// <summary>Facts about the Type 2 CharString language that both an interpreter and a rewriter need, kept apart from either so neither redeclares them and they cannot drift.</summary>
internal static class Type2 {
    /// <summary>Nested-call depth a charstring may reach before it is a runaway subroutine chain.</summary>
    public const int MaxSubrDepth = 10;

    // The byte ranges that start a number.
    private const int ShortIntNumber = 28;          // followed by a big-endian int16
    private const int FirstNumberByte = 32;
    private const int LastSmallIntByte = 246;
    private const int SmallIntBias = 139;
    private const int LastPositiveByte = 250, FirstPositiveByte = 247;
    private const int FirstNegativeByte = 251, LastNegativeByte = 254;
    private const int TwoByteBias = 108;
    private const double FixedPointOne = 65536.0;   // 5-byte numbers are 16.16 fixed point

    private const int SmallSubrLimit = 1240, MediumSubrLimit = 33900;
    private const int SmallSubrBias = 107, MediumSubrBias = 1131, LargeSubrBias = 32768;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNumber(int b) => b >= FirstNumberByte || b == ShortIntNumber;

    /// <param name="pos">On the byte after <paramref name="b"/>; moved past the number</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ReadNumber(ReadOnlySpan<byte> cs, int b, ref int pos) {
        // Byte 28 reads the next two bytes as a signed int16; other bytes up to 246 reduce to
        // b-139, so 32 gives -107.
        if (b <= LastSmallIntByte) return b == ShortIntNumber ? (short)((cs[pos++] << 8) | cs[pos++]) : b - SmallIntBias;
        if (b <= LastPositiveByte) return (b - FirstPositiveByte) * 256 + cs[pos++] + TwoByteBias;
        if (b <= LastNegativeByte) return -(b - FirstNegativeByte) * 256 - cs[pos++] - TwoByteBias;
        // Byte 255 is followed by a 16.16 fixed-point value, so 0x00018000 reads as 1.5.
        pos += 4;
        return ((cs[pos - 4] << 24) | (cs[pos - 3] << 16) | (cs[pos - 2] << 8) | cs[pos - 1]) / FixedPointOne;
    }

    /// <summary>The bias added to a subroutine number, set by the number of subroutines in the INDEX.</summary>
    public static int SubrBias(int count) => count < SmallSubrLimit ? SmallSubrBias : count < MediumSubrLimit ? MediumSubrBias : LargeSubrBias;

    /// <summary>A hint mask's byte count: one bit per stem, counted in whole bytes.</summary>
    public static int MaskBytes(int stems) => (stems + 7) / 8;
}
