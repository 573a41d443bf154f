using System;
using System.Runtime.CompilerServices;

namespace PdfPecker.Rendering.Parsing;

/// <summary>
/// Sequential forward scanner over a byte buffer for raw content-stream decoding hot paths. Kept
/// allocation-free to avoid GC pressure from per-operation value types; each helper takes and
/// advances the same scanner so long scans cannot allocate or copy.
/// </summary>
internal ref struct ByteScanner(ReadOnlySpan<byte> data, int position)
{
    private readonly ReadOnlySpan<byte> data = data;

    /// <summary>
    /// Callers may set this past the end; AtEnd and Rest treat any position at or beyond the length
    /// as exhausted.
    /// </summary>
    public int Position { get; set; } = position;

    public readonly bool AtEnd => this.Position >= this.data.Length;

    public readonly byte Current
    {
        // Reads without a bounds guard, so callers must check AtEnd first or the span indexer
        // throws.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => this.data[this.Position];
    }

    /// <summary>Every remaining byte as a span over the original buffer so index searches do not
    /// allocate; empty when the scanner has reached the end.</summary>
    public readonly ReadOnlySpan<byte> Rest =>
        this.Position < this.data.Length ? this.data[this.Position..] : [];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]

    public void Advance(int count = 1)
    {
        // No bounds check here; advancing past the end is allowed and later reads see AtEnd as
        // true.
        this.Position += count;
    }

    /// <summary>Moves past every byte the predicate matches and returns how many there were.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int SkipWhile<T>() where T : IBytePredicate
    {
        int start = this.Position;
        while (!this.AtEnd && T.Matches(this.Current)) this.Position++;
        return this.Position - start;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryConsume(byte expected)
    {
        // The AtEnd test must come first so Current is never read past the end.
        if (this.AtEnd || this.Current != expected)
        {
            return false;
        }
        this.Position++;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryReadByte(out byte value)
    {
        if (this.AtEnd)
        {
            // Zero is only a placeholder when false is returned; a real zero byte reads back with
            // true.
            value = 0;
            return false;
        }
        value = this.data[this.Position++];
        return true;
    }
}
