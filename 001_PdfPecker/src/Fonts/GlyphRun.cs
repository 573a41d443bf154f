/*
 * Keeps glyphs in one array with an unused gap between a front part and a back part, so an edit
 * moves only the elements between the gap's old position and the edit point. Every insert or
 * removal first calls MoveGap to slide the gap to the logical index, growing the array when the
 * gap is too small, then writes into the gap or widens it over the removed glyphs. AsSpan, the
 * enumerator and RemoveAll push the gap to the end, so the glyphs lie contiguously from slot 0.
 */
using System.Runtime.InteropServices;

namespace PdfPecker.Fonts;

/// <summary>
/// A sequence of glyphs with a movable gap. Replacements tend to edit
/// near the place they last edited, so inserting and removing avoids
/// moving the rest of the line each time.
/// </summary>
internal sealed class GlyphRun
{
    private const int InitialCapacity = 16;

    private GlyphInfo[] _items = new GlyphInfo[InitialCapacity];
    /// <summary>
    /// Glyphs occupy slots [0, _gapStart) and [_gapEnd, _items.Length); an empty run is a single
    /// gap over the whole array.
    /// </summary>
    private int _gapStart;
    private int _gapEnd = InitialCapacity;

    public int Count => _items.Length - (_gapEnd - _gapStart);

    public GlyphInfo this[int index]
    {
        get => _items[Slot(index)];
        set => _items[Slot(index)] = value;
    }

    private int Slot(int index)
    {
        if ((uint)index >= (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // Indices at or past the gap skip over it: with the gap at 3..8, index 4 lives in slot 9.
        return index < _gapStart ? index : index + (_gapEnd - _gapStart);
    }

    public void Clear()
    {
        _gapStart = 0;
        _gapEnd = _items.Length;
    }

    public void Add(GlyphInfo glyph) => Insert(Count, glyph);

    public void Insert(int index, GlyphInfo glyph)
    {
        if ((uint)index > (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // The gap now starts at index with room for one glyph, so writing at _gapStart puts the
        // glyph before the old element at index.
        MoveGap(index, 1);
        _items[_gapStart++] = glyph;
    }

    public void InsertRange(int index, List<GlyphInfo> glyphs)
    {
        if ((uint)index > (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        MoveGap(index, glyphs.Count);
        CollectionsMarshal.AsSpan(glyphs).CopyTo(_items.AsSpan(_gapStart));
        _gapStart += glyphs.Count;
    }

    public void RemoveAt(int index)
    {
        if ((uint)index >= (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        MoveGap(index, 0);
        // With the gap at index, the element at index is the first one after the gap, so widening
        // the gap by one drops it.
        _gapEnd++;
    }

    public void RemoveRange(int index, int count)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        if (Count - index < count)
        {
            throw new ArgumentException("The range is past the end of the run.");
        }
        MoveGap(index, 0);
        _gapEnd += count;
    }

    /// <summary>
    /// A copy of the range, for feature code that needs a sublist to
    /// hand around.
    /// </summary>
    public List<GlyphInfo> GetRange(int index, int count)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        if (Count - index < count)
        {
            throw new ArgumentException("The range is past the end of the run.");
        }
        List<GlyphInfo> result = new(count);
        for (int i = index; i < index + count; i++)
        {
            result.Add(this[i]);
        }
        return result;
    }

    /// <summary>
    /// The glyphs as one span, with the gap closed.
    /// </summary>
    public Span<GlyphInfo> AsSpan()
    {
        // Pushing the gap to the end makes _gapStart equal to Count; the span goes stale once the
        // gap moves or the array grows.
        MoveGap(Count, 0);
        return _items.AsSpan(0, _gapStart);
    }

    /// <summary>
    /// Enumerates the glyphs in order, over <see cref="AsSpan"/>; the run must not change meanwhile.
    /// </summary>
    public Span<GlyphInfo>.Enumerator GetEnumerator() => AsSpan().GetEnumerator();

    public int RemoveAll(Predicate<GlyphInfo> match)
    {
        int total = Count;
        MoveGap(total, 0);
        int kept = 0;
        for (int i = 0; i < total; i++)
        {
            if (!match(_items[i]))
            {
                _items[kept++] = _items[i];
            }
        }
        // The gap already reaches the end of the array, so lowering its start to kept folds the
        // leftover elements into it.
        _gapStart = kept;
        return total - kept;
    }

    private void MoveGap(int index, int room)
    {
        if (_gapEnd - _gapStart < room)
        {
            Grow(room);
        }
        if (index < _gapStart)
        {
            int moved = _gapStart - index;
            // Elements from index up to the gap move to just before _gapEnd: with gap 5..10 and
            // index 3, slots 3 and 4 go to 8 and 9, leaving the gap at 3..8.
            Array.Copy(_items, index, _items, _gapEnd - moved, moved);
            _gapStart = index;
            _gapEnd -= moved;
        }
        else if (index > _gapStart)
        {
            int moved = index - _gapStart;
            Array.Copy(_items, _gapEnd, _items, _gapStart, moved);
            _gapStart = index;
            _gapEnd += moved;
        }
    }

    private void Grow(int room)
    {
        int count = Count;
        int after = _items.Length - _gapEnd;
        // Doubling keeps repeated growth amortised, and count plus room ensures the new gap fits
        // the request.
        long capacity = Math.Max(2L * _items.Length, (long)count + room);
        if (capacity > Array.MaxLength)
        {
            capacity = Math.Max(Array.MaxLength, (long)count + room);
        }
        GlyphInfo[] bigger = new GlyphInfo[capacity];
        Array.Copy(_items, bigger, _gapStart);
        // The back part goes to the end of the new array, so the gap widens where it stands: a
        // full 16-slot array with the gap at 16 grows to 32 slots with the gap at 16..32.
        Array.Copy(_items, _gapEnd, bigger, capacity - after, after);
        _gapEnd = (int)(capacity - after);
        _items = bigger;
    }
}
