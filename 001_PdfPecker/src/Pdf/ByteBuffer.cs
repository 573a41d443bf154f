using System.Buffers;
using System.Runtime.CompilerServices;

namespace PdfPecker.Pdf;

/// <summary>Growable byte builder with invariant number formatting (up to three decimals,
/// trailing zeros trimmed) for serializing.</summary>
internal sealed class ByteBuffer
{
    private byte[] _buf;
    private int _len;
    /// <summary>
    /// Only pooled arrays may be returned to ArrayPool. Owned arrays are left to the garbage
    /// collector.
    /// </summary>
    private bool _pooled;

    /// <summary>Uninitialized rather than zeroed: every byte below <see cref="Length"/> is written
    /// before any read, so clearing the buffer would be wasted work.</summary>
    public ByteBuffer(int capacity = 4096)
    {
        _buf = GC.AllocateUninitializedArray<byte>(capacity);
    }

    private ByteBuffer(byte[] pooled) { _buf = pooled; _pooled = true; }

    /// <summary>Rents working space for parsing and decoding, whose buffers never outlive the call.</summary>
    public static ByteBuffer Rent(int capacity) => new(ArrayPool<byte>.Shared.Rent(capacity));

    /// <summary>Returns a rented buffer to the pool.</summary>
    public void Return()
    {
        if (!_pooled) return;
        var buffer = _buf;
        // Swapping in an empty array means later writes grow into a fresh array instead of
        // touching the returned one. After this call the buffer acts as non-pooled.
        _buf = [];
        _len = 0;
        _pooled = false;
        ArrayPool<byte>.Shared.Return(buffer);
    }

    public int Length { get => _len; }

    public byte[] RawBuffer { get => _buf; }

    public void Clear() => _len = 0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Ensure(int extra)
    {
        if (_len + extra > _buf.Length) Grow(extra);
    }

    private void Grow(int extra)
    {
        // Capacity at least doubles, so appends cost amortised O(1), and it also grows enough for
        // a single large write.
        var capacity = Math.Max(_buf.Length * 2, _len + extra);
        // A pooled buffer stays pooled after growing, so that Return still hands the array back.
        var grown = _pooled ? ArrayPool<byte>.Shared.Rent(capacity) : GC.AllocateUninitializedArray<byte>(capacity);
        _buf.AsSpan(0, _len).CopyTo(grown);
        if (_pooled) ArrayPool<byte>.Shared.Return(_buf);
        _buf = grown;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ByteBuffer Byte(byte b) { Ensure(1); _buf[_len++] = b; return this; }

    public ByteBuffer Ascii(string s)
    {
        Ensure(s.Length);
        var buf = _buf;
        var length = _len;
        for (var i = 0; i < s.Length; i++) buf[length + i] = (byte)s[i];
        _len = length + s.Length;
        return this;
    }

    public ByteBuffer Bytes(ReadOnlySpan<byte> data)
    {
        Ensure(data.Length);
        data.CopyTo(_buf.AsSpan(_len));
        _len += data.Length;
        return this;
    }

    public ByteBuffer Int(long v)
    {
        // 21 bytes covers the sign plus up to 20 digits of a long.
        Ensure(21);
        // Negating long.MinValue overflows and leaves it negative, so the digit loop below would
        // write nothing for that value.
        if (v < 0) { _buf[_len++] = (byte)'-'; v = -v; }
        if (v < 10) { _buf[_len++] = (byte)('0' + v); return this; }
        Span<byte> digits = stackalloc byte[20];
        var count = 0;
        for (; v > 0; v /= 10) digits[count++] = (byte)('0' + v % 10);
        while (count > 0) _buf[_len++] = digits[--count];
        return this;
    }

    public ByteBuffer Num(float f)
    {
        if (!float.IsFinite(f)) return Byte((byte)'0');
        // The value is rounded to thousandths first. For example, 1.2345f gives 1235, which is
        // written as "1.235". Negatives such as -0.5 give -500, which is written as "-0.5".
        var milli = ToLong(Math.Round(f * 1000.0));
        if (milli < 0) { Byte((byte)'-'); milli = -milli; }
        var whole = milli / 1000;
        var frac = (int)(milli % 1000);
        Int(whole);
        if (frac != 0)
        {
            Ensure(4);
            _buf[_len++] = (byte)'.';
            var hundreds = frac / 100;
            var tens = frac / 10 % 10;
            var ones = frac % 10;
            _buf[_len++] = (byte)('0' + hundreds);
            // Trailing zeros are dropped: a frac of 500 prints ".5" and a frac of 50 prints ".05".
            if (tens != 0 || ones != 0) _buf[_len++] = (byte)('0' + tens);
            if (ones != 0) _buf[_len++] = (byte)('0' + ones);
        }
        return this;
    }

    /// <summary>Fixed six-decimal formatting with trailing zeros trimmed, for real number values
    /// where <see cref="Num"/>'s three-decimal rounding is too coarse. Falls back to <see cref="Num"/>
    /// when three decimals suffice.</summary>
    public ByteBuffer Num6(float f)
    {
        if (!float.IsFinite(f)) return Byte((byte)'0');
        var micro = ToLong(Math.Round(f * 1_000_000.0));
        // When the value has no digits beyond thousandths, it uses the shorter three-decimal path
        // so the output stays identical to Num.
        if (micro % 1000 == 0) return Num(f);
        if (micro < 0) { Byte((byte)'-'); micro = -micro; }
        Int(micro / 1_000_000);
        Byte((byte)'.');
        var frac = (int)(micro % 1_000_000);
        var digits = 6;
        // frac is nonzero here because micro%1000 is not 0, so this loop always terminates. For
        // example, 120 becomes "00012" with 5 digits.
        while (frac % 10 == 0) { frac /= 10; digits--; }
        Span<byte> text = stackalloc byte[6];
        for (var i = digits - 1; i >= 0; i--) { text[i] = (byte)('0' + frac % 10); frac /= 10; }
        return Bytes(text[..digits]);
    }

    // Clamps before the cast so values past long's range convert predictably.
    private static long ToLong(double d) => (long)Math.Clamp(d, -9e18, 9e18);

    public ByteBuffer Sp() => Byte((byte)' ');

    public ByteBuffer Nl() => Byte((byte)'\n');

    public void CopyTo(Stream s) => s.Write(_buf, 0, _len);

    public ReadOnlySpan<byte> Span { get => new(_buf, 0, _len); }
}
