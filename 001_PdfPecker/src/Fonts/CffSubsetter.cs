// Embedded-CFF subsetting. CharStrings is an INDEX, so dropping a glyph means reducing
// its slot to a bare endchar rather than removing it; glyph ids stay fixed, which the CID
// mapping relies on. Local and global subroutine indexes are then pruned by walking the
// surviving charstrings.
//
// Pruning a subroutine means its bytes must go even though its subroutine number stays
// reserved — otherwise every callsubr after it would name the wrong routine.
using System;
using System.Collections.Generic;
using PdfPecker.Fonts.Cff;

namespace PdfPecker.Fonts;

internal static class CffSubsetter
{
    private const int CharsetOperator = 15;
    private const int EncodingOperator = 16;
    private const int CharStringsOperator = 17;
    private const int PrivateOperator = 18;
    private const int SubrsOperator = 19;
    private const int FdArrayOperator = 1236;
    private const int FdSelectOperator = 1237;
    private const int MinHeaderLength = 4;
    private const int CffMajorVersion = 1;
    private const int MajorVersionField = 0;
    private const int HeaderSizeField = 2;
    private const int LastPredefinedCharset = 2;
    private const int CharsetPerGlyph = 0;
    private const int CharsetRanges8 = 1;
    private const int CharsetRanges16 = 2;
    private const int CharsetFormatLength = 1;
    private const int StringIdLength = 2;
    private const int RangeCountField = 2;
    private const int Range8Length = 3;
    private const int Range16Length = 4;
    private const int FdSelectPerGlyph = 0;
    private const int FdSelectRanges = 3;
    private const int FdSelectFormatLength = 1;
    private const int FdRangeCountLength = 2;
    private const int FdRangeLength = 3;
    private const int FdRangeFdField = 2;
    private const int FdSentinelLength = 2;
    private const int HStemOperator = 1;
    private const int VStemOperator = 3;
    private const int HStemHmOperator = 18;
    private const int VStemHmOperator = 23;
    private const int HintMaskOperator = 19;
    private const int CntrMaskOperator = 20;
    private const int CallSubrOperator = 10;
    private const int ReturnOperator = 11;
    private const int EscapeOperator = 12;
    private const int EndCharOperator = 14;
    private const int CallGSubrOperator = 29;
    private const int OperandStackCapacity = 64;
    private const int FontCharstringBudget = 50000000;
    private const int TopDictCapacity = 128;
    private const int FontDictCapacity = 32;

    /// <summary>The encoded CFF with only <paramref name="keep"/>, or null when the program
    /// cannot be read or subset.</summary>
    public static byte[]? Subset(byte[] cff, ICollection<int> keep)
    {
        try
        {
            return SubsetCore(cff, keep);
        }
        catch (Exception error) when (FontProgram.IsFormatError(error) || error is InvalidOperationException)
        {
            return null;
        }
    }

    private static byte[]? SubsetCore(byte[] data, ICollection<int> keep)
    {
        SourceFont? font = SourceFont.Read(data);
        if (font == null)
        {
            return null;
        }

        SubroutineUsage usage = new(data, font.GlobalSubrs, font.Privates);
        byte[] charStrings = SubsetCharStrings(font, keep, usage);

        byte[][] localSubrs = new byte[font.Privates.Count][];
        for (int i = 0; i < localSubrs.Length; i++)
        {
            if (font.Privates[i].Subrs is { } subrs)
            {
                localSubrs[i] = PruneSubroutines(data, subrs, usage.LocalUsed[i]);
            }
        }

        return Write(font, PruneSubroutines(data, font.GlobalSubrs, usage.GlobalUsed), charStrings, localSubrs);
    }

    /// <summary>The CharStrings INDEX with every glyph not named for keep reduced to the
    /// terminator, and the subroutines of the survivors recorded.</summary>
    private static byte[] SubsetCharStrings(SourceFont font, ICollection<int> keep, SubroutineUsage usage)
    {
        int count = font.CharStrings.Count;
        bool[] keeping = new bool[count];
        // Glyph 0 (.notdef) is always kept, even when keep omits it.
        keeping[0] = true;
        foreach (int glyph in keep)
        {
            // The unsigned comparison rejects negative ids and ids past the end in one test;
            // duplicates simply set the same flag again.
            if ((uint)glyph < count)
            {
                keeping[glyph] = true;
            }
        }

        byte[][] slots = new byte[count][];
        for (int glyph = 0; glyph < count; glyph++)
        {
            if (!keeping[glyph])
            {
                slots[glyph] = EmptyCharString;
                continue;
            }

            ReadOnlySpan<byte> charString = font.CharStrings.Item(font.Data, glyph);
            slots[glyph] = charString.ToArray();
            // Only kept glyphs are walked, so subroutines reached only from dropped glyphs stay
            // unmarked and get pruned.
            usage.MarkGlyph(charString, font.FontDictOf(glyph));
        }

        return CffIndex.Write(slots);
    }

    /// <summary>An INDEX where every unused subroutine is an empty entry: its number is
    /// still taken, so the indexes used by callsubr keep resolving to the same bytes.</summary>
    private static byte[] PruneSubroutines(byte[] data, CffIndex subrs, bool[] used)
    {
        byte[][] kept = new byte[subrs.Count][];
        for (int i = 0; i < kept.Length; i++)
        {
            // An unused subroutine becomes a zero-length entry, which keeps its slot and therefore
            // the numbering of every later subroutine.
            kept[i] = used[i] ? subrs.Item(data, i).ToArray() : [];
        }

        return CffIndex.Write(kept);
    }

    /// <summary>Lays the subset out: header, name index, the top DICT, string index,
    /// global subroutines, charset, FDSelect, CharStrings, the FDArray when there is one,
    /// then every private dict with its subrs.</summary>
    private static byte[] Write(SourceFont font, byte[] globalSubrs, byte[] charStrings, byte[][] localSubrs)
    {
        byte[] data = font.Data;
        // The top DICT is encoded once with zero offsets only to learn its length; WriteInt32 is
        // taken to write every offset at one fixed width, so the real offsets encoded later give
        // the same length and the layout computed here still holds.
        int topLength = CffIndex.Write([EncodeTopDict(font, default)]).Length;
        int topless = font.HeaderLength + IndexLength(font.Names) + topLength
            + IndexLength(font.Strings) + globalSubrs.Length;
        int charsetStart = topless;
        // The charset and FDSelect are copied unchanged, which is valid because glyph ids and the
        // glyph count do not change.
        int fdSelectStart = topless + (font.Charset?.Length ?? 0);
        int charStringsStart = fdSelectStart + (font.FdSelect?.Length ?? 0);
        int end = charStringsStart + charStrings.Length;

        int[] privateAt = new int[font.Privates.Count];
        byte[]? fontDictIndex = null;
        if (font.FontDicts != null)
        {
            // The FDArray is sized with placeholder private offsets for the same reason:
            // fixed-width offsets keep its length independent of where the private blocks land, so
            // it can be measured before those positions are known.
            end += CffIndex.Write(EncodeFontDicts(font, font.FontDicts, privateAt)).Length;
            for (int i = 0; i < privateAt.Length; i++)
            {
                privateAt[i] = end;
                end += PrivateLength(font, localSubrs, i);
            }

            // Re-encoded now that every private block has its final position; the length matches
            // the earlier measurement.
            fontDictIndex = CffIndex.Write(EncodeFontDicts(font, font.FontDicts, privateAt));
        }
        else
        {
            // A name-keyed font always has exactly one private block, added by SourceFont.Read, so
            // index 0 exists here.
            privateAt[0] = end;
            end += PrivateLength(font, localSubrs, 0);
        }

        TopOffsets offsets = new(
            charsetStart, fdSelectStart, charStringsStart, charStringsStart + charStrings.Length,
            privateAt.Length > 0 ? privateAt[0] : 0);
        byte[] topDictIndex = CffIndex.Write([EncodeTopDict(font, offsets)]);

        byte[] cff = new byte[end];
        int written = 0;
        Append(data.AsSpan(0, font.HeaderLength));
        Append(IndexBytes(data, font.Names));
        Append(topDictIndex);
        Append(IndexBytes(data, font.Strings));
        Append(globalSubrs);
        if (font.Charset is { } charset)
        {
            Append(charset.Span);
        }

        if (font.FdSelect is { } select)
        {
            Append(select.Span);
        }

        Append(charStrings);
        if (fontDictIndex != null)
        {
            Append(fontDictIndex);
        }

        for (int i = 0; i < font.Privates.Count; i++)
        {
            Append(font.Privates[i].Prefix(data));
            if (localSubrs[i] is { } subrs)
            {
                Append(subrs);
            }
        }

        // Every length used for the layout must match what was appended; a difference means an
        // offset in the top DICT or FDArray points at the wrong block, so the result is refused
        // rather than returned.
        if (written != end)
        {
            throw new InvalidOperationException("CFF layout mismatch.");
        }

        return cff;

        // Appends directly into the target buffer and advances the write position.
        void Append(ReadOnlySpan<byte> part)
        {
            part.CopyTo(cff.AsSpan(written));
            written += part.Length;
        }
    }

    private static int IndexLength(CffIndex index)
    {
        return index.End - index.Start;
    }

    private static ReadOnlySpan<byte> IndexBytes(byte[] data, CffIndex index)
    {
        return data.AsSpan(index.Start, IndexLength(index));
    }

    private static int PrivateLength(SourceFont font, byte[][] localSubrs, int i)
    {
        return font.Privates[i].PrefixLength + (localSubrs[i]?.Length ?? 0);
    }

    /// <summary>The top DICT, with every offset field given the position its block will
    /// actually occupy.</summary>
    private static byte[] EncodeTopDict(SourceFont font, TopOffsets at)
    {
        List<byte> dict = new(TopDictCapacity);
        foreach (DictEntry entry in font.Top.Entries)
        {
            switch (entry.Operator)
            {
                case PrivateOperator:
                    // CID-keyed fonts reach their private dicts through the FDArray, so a Private
                    // entry in the top DICT is dropped.
                    if (!font.IsCidKeyed)
                    {
                        WritePrivateEntry(dict, font.Privates[0].DictSize, at.Private);
                    }

                    break;

                case CharsetOperator:
                    if (font.Charset == null)
                    {
                        // A predefined charset is named by number and is copied as is.
                        dict.AddRange(entry.Encoded(font.Data));
                    }
                    else
                    {
                        WriteOffsetEntry(dict, CharsetOperator, at.Charset);
                    }

                    break;

                case FdSelectOperator:
                    WriteOffsetEntry(dict, FdSelectOperator, at.FdSelect);
                    break;

                case CharStringsOperator:
                    WriteOffsetEntry(dict, CharStringsOperator, at.CharStrings);
                    break;

                case FdArrayOperator:
                    WriteOffsetEntry(dict, FdArrayOperator, at.FdArray);
                    break;

                case EncodingOperator:
                    // The encoding is not carried into the subset.
                    break;

                default:
                    dict.AddRange(entry.Encoded(font.Data));
                    break;
            }
        }

        return dict.ToArray();
    }

    /// <summary>Each font dict re-pointed at its new private block.</summary>
    private static byte[][] EncodeFontDicts(SourceFont font, List<Dict> fontDicts, int[] privateAt)
    {
        byte[][] indexes = new byte[fontDicts.Count][];
        for (int i = 0; i < indexes.Length; i++)
        {
            List<byte> dict = new(FontDictCapacity);
            foreach (DictEntry entry in fontDicts[i].Entries)
            {
                if (entry.Operator == PrivateOperator)
                {
                    WritePrivateEntry(dict, font.Privates[i].DictSize, privateAt[i]);
                }
                else
                {
                    dict.AddRange(entry.Encoded(font.Data));
                }
            }

            indexes[i] = dict.ToArray();
        }

        return indexes;
    }

    private static void WriteOffsetEntry(List<byte> dict, int op, int offset)
    {
        Cff.CffDict.WriteInt32(dict, offset);
        Cff.CffDict.WriteOperator(dict, op);
    }

    private static void WritePrivateEntry(List<byte> dict, int size, int offset)
    {
        Cff.CffDict.WriteInt32(dict, size);
        Cff.CffDict.WriteInt32(dict, offset);
        Cff.CffDict.WriteOperator(dict, PrivateOperator);
    }

    /// <summary>The parts of a CFF program that the subset is laid out from.</summary>
    private sealed class SourceFont
    {
        private SourceFont(byte[] data, CffIndex names, CffIndex strings, CffIndex globalSubrs, Dict top, CffIndex charStrings)
        {
            Data = data;
            Names = names;
            Strings = strings;
            GlobalSubrs = globalSubrs;
            Top = top;
            CharStrings = charStrings;
        }

        public List<PrivateBlock> Privates { get; } = [];

        public static SourceFont? Read(byte[] data)
        {
            if (data.Length < MinHeaderLength || data[MajorVersionField] != CffMajorVersion)
            {
                return null;
            }

            int offset = data[HeaderSizeField];
            CffIndex names = CffIndex.Read(data, ref offset);
            CffIndex topDicts = CffIndex.Read(data, ref offset);
            CffIndex strings = CffIndex.Read(data, ref offset);
            CffIndex globalSubrs = CffIndex.Read(data, ref offset);
            // Only a single font in the file is supported; a multi-font CFF yields null.
            if (topDicts.Count != 1)
            {
                return null;
            }

            Dict top = Dict.Parse(data, topDicts.CheckedRange(0));
            int charStringsOffset = top.Operand(CharStringsOperator);
            // Operand returns -1 when CharStrings is absent; offset 0 would point at the header,
            // so both are rejected.
            if (charStringsOffset <= 0)
            {
                return null;
            }

            CffIndex charStrings = CffIndex.Read(data, ref charStringsOffset);
            if (charStrings.Count == 0)
            {
                return null;
            }

            SourceFont font = new(data, names, strings, globalSubrs, top, charStrings);

            int charsetOffset = top.Operand(CharsetOperator);
            // Charset operands 0 to 2 name the predefined charsets, which have no bytes in the
            // font.
            if (charsetOffset > LastPredefinedCharset)
            {
                font.Charset = data.AsMemory(charsetOffset, CharsetLength(data, charsetOffset, charStrings.Count));
            }

            if (top.Contains(FdArrayOperator))
            {
                font.ReadFontDicts();
            }
            else
            {
                font.Privates.Add(PrivateBlock.Read(data, top));
            }

            return font;
        }

        public byte[] Data { get; }
        public int HeaderLength => Data[HeaderSizeField];
        public CffIndex Names { get; }
        public CffIndex Strings { get; }
        public CffIndex GlobalSubrs { get; }
        public Dict Top { get; }
        public CffIndex CharStrings { get; }
        /// <summary>Null when the charset is one of the predefined ones.</summary>
        public ReadOnlyMemory<byte>? Charset { get; private set; }
        /// <summary>Null for name-keyed fonts, whose glyphs all use font dict 0.</summary>
        public ReadOnlyMemory<byte>? FdSelect { get; private set; }
        /// <summary>One per FDArray INDEX entry; non-null exactly when the font is CID-keyed.</summary>
        public List<Dict>? FontDicts { get; private set; }
        public bool IsCidKeyed => FontDicts != null;

        /// <summary>Which font dict a glyph belongs to; always 0 for name-keyed fonts.</summary>
        public int FontDictOf(int glyph)
        {
            if (FdSelect is not { } select)
            {
                return 0;
            }

            ReadOnlySpan<byte> data = select.Span;
            if (data[0] == FdSelectPerGlyph)
            {
                // Format 0 stores one font-dict byte per glyph after the format byte, for example
                // glyph 5 reads byte 6.
                return data[FdSelectFormatLength + glyph];
            }

            // Format 3: ranges of glyphs sharing one font dict, closed by a sentinel.
            int ranges = (data[1] << 8) | data[2];
            for (int i = 0; i < ranges; i++)
            {
                int at = FdSelectFormatLength + FdRangeCountLength + (i * FdRangeLength);
                int first = (data[at] << 8) | data[at + 1];
                // Each range ends where the next one starts; for the last range this reads the
                // sentinel, which holds the glyph count.
                int nextFirst = (data[at + FdRangeLength] << 8) | data[at + FdRangeLength + 1];
                if (glyph >= first && glyph < nextFirst)
                {
                    return data[at + FdRangeFdField];
                }
            }

            // A glyph outside every range falls back to font dict 0.
            return 0;
        }

        /// <summary>
        /// Charset length without parsing: formats 1/2 are runs of SIDs that must total
        /// the glyph count, so the run boundaries are all there is to find.
        /// </summary>
        private static int CharsetLength(byte[] data, int offset, int glyphCount)
        {
            RequireBytes(data, offset, CharsetFormatLength);
            int format = data[offset];
            if (format == CharsetPerGlyph)
            {
                // Format 0 lists one 2-byte SID for every glyph but .notdef, for example 10 glyphs
                // take 1 + 9 * 2 = 19 bytes.
                int length = CharsetFormatLength + ((glyphCount - 1) * StringIdLength);
                RequireBytes(data, offset, length);
                return length;
            }

            if (format is not (CharsetRanges8 or CharsetRanges16))
            {
                throw new FormatException("Unknown CFF charset format.");
            }

            TableReader reader = new(data);
            int at = offset + CharsetFormatLength;
            int glyphsSeen = 1; // .notdef has no SID of its own
            while (glyphsSeen < glyphCount)
            {
                int rangeLength = format == CharsetRanges8 ? Range8Length : Range16Length;
                RequireBytes(data, at, rangeLength);
                int count = format == CharsetRanges8 ? data[at + RangeCountField] : reader.U16(at + RangeCountField);
                at += rangeLength;
                // Each range covers its first glyph plus count more, so a range with count 4
                // covers 5 glyphs.
                glyphsSeen += count + 1;
            }

            return at - offset;
        }

        private static int FdSelectLength(byte[] data, int offset, int glyphCount)
        {
            RequireBytes(data, offset, FdSelectFormatLength);
            int format = data[offset];
            if (format == FdSelectPerGlyph)
            {
                RequireBytes(data, offset, FdSelectFormatLength + glyphCount);
                return FdSelectFormatLength + glyphCount;
            }

            if (format != FdSelectRanges)
            {
                throw new FormatException("Unknown CFF FDSelect format.");
            }

            RequireBytes(data, offset, FdSelectFormatLength + FdRangeCountLength);

            // Format byte and range count, then the ranges and the closing sentinel.
            int length = FdSelectFormatLength + FdRangeCountLength + (new TableReader(data).U16(offset + FdSelectFormatLength) * FdRangeLength) + FdSentinelLength;
            RequireBytes(data, offset, length);
            return length;
        }

        private static void RequireBytes(byte[] data, int offset, int length)
        {
            // Unsigned comparisons reject a negative offset or length as well as one running past
            // the end, and the subtraction cannot overflow once the offset is in range.
            if ((uint)offset > (uint)data.Length || (uint)length > (uint)(data.Length - offset))
            {
                throw new FormatException("Damaged CFF table.");
            }
        }

        private void ReadFontDicts()
        {
            int fdSelectOffset = Top.Operand(FdSelectOperator);
            FdSelect = Data.AsMemory(fdSelectOffset, FdSelectLength(Data, fdSelectOffset, CharStrings.Count));

            int fontDictOffset = Top.Operand(FdArrayOperator);
            CffIndex fontDicts = CffIndex.Read(Data, ref fontDictOffset);
            FontDicts = new List<Dict>(fontDicts.Count);
            for (int i = 0; i < fontDicts.Count; i++)
            {
                Dict dict = Dict.Parse(Data, fontDicts.CheckedRange(i));
                FontDicts.Add(dict);
                Privates.Add(PrivateBlock.Read(Data, dict));
            }
        }
    }

    /// <summary>One DICT entry: its operator, its operands and the span of its encoded
    /// bytes, so it can be re-emitted verbatim.</summary>
    private readonly record struct DictEntry(int Operator, double[] Operands, int Start, int End)
    {
        public ReadOnlySpan<byte> Encoded(byte[] data)
        {
            return data.AsSpan(Start, End - Start);
        }
    }

    private readonly struct Dict(List<DictEntry> entries)
    {
        public List<DictEntry> Entries { get; } = entries;

        /// <summary>
        /// Splits a DICT into entries on the operator boundaries. Real operands are
        /// recorded as 0; only integer operands are read back.
        /// </summary>
        public static Dict Parse(byte[] data, (int Start, int End) range)
        {
            List<DictEntry> entries = [];
            List<double> operands = [];
            CffDictReader reader = new(data, range.Start, range.End, cff2: false);
            int entryStart = range.Start;
            while (reader.Next())
            {
                if (reader.Position > range.End || reader.Kind == CffDictToken.Reserved)
                {
                    throw new FormatException("Damaged CFF DICT.");
                }

                if (reader.Kind == CffDictToken.Operand)
                {
                    // A real operand is stored as 0; only integer operands such as offsets and
                    // sizes are read from a Dict, and entries are re-emitted from their original
                    // bytes, so reals survive unchanged.
                    operands.Add(reader.IsReal ? 0 : reader.Operand);
                    continue;
                }

                // An entry spans from the end of the previous operator through its own, so
                // operands and operator are re-emitted together.
                entries.Add(new DictEntry(reader.Operator, operands.ToArray(), entryStart, reader.Position));
                operands.Clear();
                entryStart = reader.Position;
            }

            return new Dict(entries);
        }

        public bool Contains(int op)
        {
            return Find(op) != null;
        }

        public DictEntry? Find(int op)
        {
            foreach (DictEntry entry in Entries)
            {
                if (entry.Operator == op)
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>First operand of <paramref name="op"/>, or -1 when absent.</summary>
        public int Operand(int op)
        {
            foreach (DictEntry entry in Entries)
            {
                if (entry.Operator == op && entry.Operands.Length > 0)
                {
                    return (int)entry.Operands[0];
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// Which local and global subroutines a set of kept charstrings can reach. Walking the
    /// charstrings is the whole point: an embedded CFF font is dominated by its
    /// subroutines, and shipping all of them alongside a handful of glyphs is what the
    /// subset is meant to avoid.
    /// </summary>
    private sealed class SubroutineUsage
    {
        private readonly byte[] _data;
        private readonly CffIndex _global;
        private readonly List<PrivateBlock> _privates;
        private readonly Type2Stack _stack = new(OperandStackCapacity);
        private Cff.CharstringBudget _budget = new(FontCharstringBudget);
        private int _stems;
        private bool _ended;

        public SubroutineUsage(byte[] data, CffIndex global, List<PrivateBlock> privates)
        {
            _data = data;
            _global = global;
            _privates = privates;
            GlobalUsed = new bool[global.Count];
            LocalUsed = new bool[privates.Count][];
            for (int i = 0; i < LocalUsed.Length; i++)
            {
                LocalUsed[i] = new bool[privates[i].Subrs?.Count ?? 0];
            }
        }

        public bool[] GlobalUsed { get; }
        public bool[][] LocalUsed { get; }

        public void MarkGlyph(ReadOnlySpan<byte> charString, int fontDict)
        {
            _stack.Clear();
            _stems = 0;
            _ended = false;
            _budget.StartGlyph();
            // A font dict number from FDSelect that names no private block falls back to dict 0
            // instead of indexing out of range.
            if ((uint)fontDict >= (uint)_privates.Count)
            {
                fontDict = 0;
            }

            Run(charString, fontDict, 0);
        }

        private void Run(ReadOnlySpan<byte> charString, int fontDict, int depth)
        {
            // Type 2 allows subroutine calls to nest at most 10 deep.
            if (depth > 10)
            {
                return;
            }

            int i = 0;
            while (i < charString.Length && !_ended)
            {
                // The budget is shared across every glyph of the font, so deeply nested or looping
                // subroutines end the subset with InvalidOperationException, which Subset turns
                // into null.
                if (!_budget.Spend())
                {
                    throw new InvalidOperationException("CFF charstrings call too many subroutines.");
                }

                int b = charString[i++];
                if (Cff.Type2.IsNumber(b))
                {
                    _stack.PushNumber(charString, b, ref i);
                    continue;
                }

                switch (b)
                {
                    case HStemOperator:
                    case VStemOperator:
                    case HStemHmOperator:
                    case VStemHmOperator:
                        CountStems();
                        break;

                    // The mask bytes follow immediately; their values are irrelevant here.
                    case HintMaskOperator:
                    case CntrMaskOperator:
                        CountStems();
                        // The mask length depends on the number of stems declared so far,
                        // including any implied by the operands left before the mask, so those
                        // operands are counted first.
                        i += Cff.Type2.MaskBytes(_stems);
                        break;

                    case CallSubrOperator:
                        if (_privates[fontDict].Subrs is { } local)
                        {
                            Call(local, LocalUsed[fontDict], fontDict, depth);
                        }
                        else
                        {
                            // With no local subrs the call cannot be followed; its operand is
                            // discarded so it doesn't stay on the stack.
                            _stack.Clear();
                        }

                        break;

                    case CallGSubrOperator:
                        Call(_global, GlobalUsed, fontDict, depth);
                        break;

                    case ReturnOperator:
                        return;

                    case EndCharOperator:
                        _ended = true;
                        return;

                    case EscapeOperator:
                        i++; // skip the escaped operator's second byte
                        _stack.Clear();
                        break;

                    default:
                        _stack.Clear();
                        break;
                }
            }
        }

        private void CountStems()
        {
            // Each stem takes two operands; an odd leftover such as a width is dropped by the
            // integer division, for example 5 operands give 2 stems.
            _stems += _stack.Count / 2;
            _stack.Clear();
        }

        private void Call(CffIndex subrs, bool[] used, int fontDict, int depth)
        {
            if (_stack.Count == 0)
            {
                return;
            }

            // Subroutine operands are biased by the INDEX count, so the bias is added to the
            // popped number to get the entry; the pruned INDEX keeps its count, so the bias and
            // every callsubr stay the same.
            int number = (int)_stack.Pop() + Cff.Type2.SubrBias(subrs.Count);
            // Out-of-range numbers are ignored rather than failing the whole subset.
            if ((uint)number >= (uint)subrs.Count)
            {
                return;
            }

            used[number] = true;
            Run(subrs.Item(_data, number), fontDict, depth + 1);
        }
    }

    /// <summary>Positions of the blocks the top DICT and its Private entry point at,
    /// fixed up front because every block is re-emitted at a known position.</summary>
    private readonly record struct TopOffsets(int Charset, int FdSelect, int CharStrings, int FdArray, int Private);

    /// <summary>The endchar every dropped glyph is reduced to, so the CharStrings INDEX
    /// keeps its count and glyph ids stay fixed.</summary>
    private static readonly byte[] EmptyCharString = [EndCharOperator];

    /// <summary>A Private DICT's place in the source: the dict and the bytes up to its
    /// local subroutines, and those subroutines when there are any.</summary>
    private readonly record struct PrivateBlock(int DictSize, int PrefixStart, int PrefixLength, CffIndex? Subrs)
    {
        /// <summary>
        /// The block a dict's Private entry names, or an empty one when the dict has no
        /// usable Private entry.
        /// </summary>
        public static PrivateBlock Read(byte[] data, Dict dict)
        {
            if (dict.Find(PrivateOperator) is not { Operands: [_, _, ..] } entry)
            {
                // No Private entry, or one with fewer than the two operands size and offset, gives
                // an empty block that writes nothing.
                return default;
            }

            int size = (int)entry.Operands[0];
            int offset = (int)entry.Operands[1];
            if ((uint)offset > (uint)data.Length || (uint)size > (uint)(data.Length - offset))
            {
                throw new FormatException("Damaged CFF Private DICT.");
            }

            Dict privateDict = Dict.Parse(data, (offset, offset + size));
            int subrsOffset = privateDict.Operand(SubrsOperator);
            // A Subrs operand is relative to the start of the private dict, so an offset at or
            // past the dict size means the subrs follow it; the prefix then runs from the dict
            // through any gap up to the subrs, and those bytes are kept verbatim so the relative
            // offset stays valid.
            if (subrsOffset < size)
            {
                // No Subrs, or one pointing inside the dict itself: the block is the dict alone.
                return new PrivateBlock(size, offset, size, null);
            }

            int subrPosition = offset + subrsOffset;
            CffIndex subrs = CffIndex.Read(data, ref subrPosition);
            // The prefix length equals the Subrs offset, so re-emitting the prefix and then the
            // pruned INDEX puts the subrs back at the same relative position.
            return new PrivateBlock(size, offset, subrsOffset, subrs);
        }

        public ReadOnlySpan<byte> Prefix(byte[] data)
        {
            return data.AsSpan(PrefixStart, PrefixLength);
        }
    }
}
