namespace PdfPecker.Images;

/// <summary>
/// A read position over a byte buffer for the span-based parsing that the image decoders
/// use. Bytes are read one at a time or taken as slices.
/// </summary>
internal ref struct SpanCursor(ReadOnlySpan<byte> data, int position = 0)
{
    private readonly ReadOnlySpan<byte> data = data;

    public int Position { get; private set; } = position;

    public readonly int Remaining => data.Length - Position;

    public readonly bool AtEnd => Position >= data.Length;

    public bool TryReadByte(out byte value)
    {
        if (AtEnd)
        {
            value = 0;
            return false;
        }
        value = data[Position++];
        return true;
    }

    public bool TryRead(int count, out ReadOnlySpan<byte> bytes)
    {
        // A request larger than what remains reads nothing and leaves the position unchanged.
        if (count > Remaining)
        {
            bytes = default;
            return false;
        }
        bytes = data.Slice(Position, count);
        Position += count;
        return true;
    }

    /// <summary>
    /// The position never moves past the end. The long sum avoids overflow when count is large.
    /// </summary>
    public void Skip(int count) => Position = (int)Math.Min((long)Position + count, data.Length);
}
