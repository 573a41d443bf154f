using System.Runtime.CompilerServices;

namespace PdfPecker.Fonts.Cff;

/// <summary>The Type 2 operand stack, with a fixed capacity.</summary>
internal sealed class Type2Stack(int capacity) {
    public readonly double[] Items = new double[capacity];

    public int Count { get; set; }

    /// <summary>Reads the number starting with <paramref name="b"/> and pushes it.</summary>
    /// <param name="pos">After the number, on the next operand or operator</param>
    /// <returns>False only when there is no slot left</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool PushNumber(ReadOnlySpan<byte> cs, int b, ref int pos) {
        double value = Type2.ReadNumber(cs, b, ref pos);
        // The number is read even when the stack is full, so pos still moves past it.
        if (Count >= Items.Length) return false;
        Items[Count++] = value;
        return true;
    }

    public double this[int i] {
        get => Items[i];
        set => Items[i] = value;
    }

    /// <summary>
    /// Pop on an empty stack is not checked; the caller must check Count first.
    /// </summary>
    public double Pop() => Items[--Count];

    /// <summary>Empties the stack.</summary>
    public void Clear() => Count = 0;
}
