using System;
using System.Collections.Generic;
using PdfPecker.Fonts.Cff;

namespace PdfPecker.Fonts;

/// <summary>Charstring-level support for CFF2 variation fonts.</summary>
internal static class Cff2Instancer
{
    // CFF2 header fields and DICT operators.
    const int Cff2MajorVersion = 2; // the header's major version byte
    const int MinHeaderLength = 5; // major, minor, header size and the 16-bit Top DICT length
    const int HeaderSizeField = 2;
    const int TopDictLengthField = 3;
    const int CharStringsOperator = 17;
    const int PrivateOperator = 18;
    const int SubrsOperator = 19;
    const int VsindexOperator = 22;
    const int VstoreOperator = 24;
    // Two-byte DICT operators, written as 1200 plus their second byte.
    const int FontMatrixOperator = 1207; // selects a non-1000 UPEM
    const int FdArrayOperator = 1236;
    const int FdSelectOperator = 1237;

    // Sizes of CFF2's table fields.
    const int FontMatrixLength = 6; // six reals defining the font matrix
    const int VstoreLengthLength = 2; // vstore carries a 16-bit byte count before the data

    // FDSelect formats (CFF spec section on the table): 0 stores one font index per glyph, 3
    // stores [first glyph, font] runs closed by the sentinel's first glyph, and 4 repeats that
    // scheme with 32-bit counts and glyph numbers.
    const int FdSelectPerGlyph = 0;
    const int FdSelectRanges = 3;
    const int FdSelectWideRanges = 4;
    const int FdSelectFormatLength = 1;
    const int RangeCountLength = 2; // 16-bit range count after the format byte of format 3
    const int RangeLength = 3; // 16-bit first glyph plus an 8-bit font index
    const int RangeFdField = 2; // the font index at the end of a format-3 range
    const int WideRangeCountLength = 4;
    const int WideRangeLength = 6; // 32-bit first glyph plus a 16-bit font index
    const int WideRangeFdField = 4; // the 16-bit font index after a format-4 first glyph
    const int MaxFdIndex = 255; // a font index is stored in one byte
    // The HVAR header through ItemVariationStore and advanceWidthMapping offsets (32-bit each)
    const int HvarMinimumLength = 20;
    const int HvarStoreField = 4;
    const int HvarAdvanceMapField = 8;

    // ROS strings: the first two custom SIDs, right after the 391 standard strings
    const int AdobeSid = 391;
    const int IdentitySid = 392;
    const int IdentitySupplement = 0;
    // CFF ROS operator under its two-byte escape; the CID count follows it
    const int RosOperator = 1230;
    const int CidCountOperator = 1234;
    const int CharsetOperator = 15; // a single-byte operator
    const byte CharsetRanges16 = 2; // charset format storing SID runs after the gid-0 entry
    const byte CharsetPerGlyph = 0; // charset format storing one SID per glyph

    // FDSelect format 3, written with one range covering every glyph
    const byte FdSelectRangesFormat = 3;

    // CFF DICT number encoding
    const int DictOneByteLimit = 107;
    const int DictOneByteBias = 139;
    const byte RealPrefix = 30;
    const int DecimalPointNibble = 0xa;
    const int ExponentNibble = 0xb;
    const int NegativeExponentNibble = 0xc;
    const int MinusNibble = 0xe;
    const int EndNibble = 0xf;

    // CFF header: version 1.0, a four-byte header and four-byte offsets
    static readonly byte[] CffHeader = [1, 0, 4, 4];

    // The one private dict sets operators 20 and 21 (default and nominal width) to zero
    static readonly byte[] PrivateDictBytes =
    [
        DictOneByteBias, 20,
        DictOneByteBias, 21,
    ];

    /// <summary>Renders and re-encodes a CFF2 font for the given coordinates</summary>
    public static Result Instance(FontProgram p, float[] coords, string fontName)
    {
        (int off, int len) = p.Table("CFF2")!.Value;
        byte[] d = p.Data.AsSpan(off, len).ToArray();
        if (d.Length < MinHeaderLength || d[0] != Cff2MajorVersion) throw new FormatException("Not a CFF2 table.");
        // The Top DICT length is a 16-bit big-endian field; the header size byte says where that
        // DICT starts, so the global subroutine INDEX begins at header size plus that length.
        int topLen = (d[TopDictLengthField] << 8) | d[TopDictLengthField + 1];
        int o = d[HeaderSizeField] + topLen;
        // A length that runs past the table means the header is corrupt; parsing the DICT or the
        // global subroutines from there would read beyond the data.
        if (o > d.Length) throw new FormatException("Bad CFF2 header.");
        // The Top DICT is parsed without a variation store, so any blend inside it is not resolved
        // here; only the Private DICTs get the store.
        Dictionary<int, double[]> top = CffDict.ParseCff2(d, d[HeaderSizeField], o, null);
        CffIndex gsubrs = CffIndex.ReadCff2(d, ref o);
        // The store is read before any glyph runs because both the Private DICTs and the
        // charstring interpreter need the region scalars at these coordinates.
        VariationStore? store = ReadStore(d, top, coords);
        if (!top.TryGetValue(CharStringsOperator, out double[]? csO) || csO.Length == 0) throw new FormatException("CFF2 without CharStrings.");
        int ci = (int)csO[0];
        CffIndex charstrings = CffIndex.ReadCff2(d, ref ci);
        int n = charstrings.Count;
        List<FontDict> fonts = ReadFontDicts(d, top, store);
        // Every entry starts at zero, so without an FDSelect every glyph uses the first font dict.
        byte[] fdOf = new byte[n];
        if (top.TryGetValue(FdSelectOperator, out double[]? fsO) && fsO.Length > 0) ReadFdSelect(d, (int)fsO[0], fdOf);
        // HVAR moves each horizontal advance by a point on the design space; no HVAR keeps hmtx
        AdvanceVariations? hvar = AdvanceVariations.FromHvar(p, coords);
        byte[][] glyphs = new byte[n][];
        int[] advances = new int[n];
        short[] lsbs = new short[n];
        (short Xmin, short Ymin, short Xmax, short Ymax)?[] boxes = new (short, short, short, short)?[n];
        Charstring interpreter = new(d, gsubrs, store);
        for (int gid = 0; gid < n; gid++)
        {
            // Without HVAR the delta is zero and the hmtx advance is kept unchanged.
            float delta = hvar?.Delta(gid) ?? 0f;
            // Rounding follows the delta, and a negative result is clamped to zero; for example an
            // advance of 500 with a delta of -12.6 gives 487.
            advances[gid] = Math.Max(0, (int)MathF.Round(p.Advance(gid) + delta));
            // An FDSelect index past the end of the FDArray falls back to font dict 0 instead of
            // throwing.
            FontDict font = fonts[fdOf[gid] < fonts.Count ? fdOf[gid] : 0];
            (int start, int end) = charstrings.Range(gid);
            // Run resets all per-glyph state, so one interpreter and its scalar cache are reused
            // across every glyph.
            interpreter.Run(start, end, font.Subrs, font.VsIndex);
            // The advance is written into the charstring as an explicit width, which pairs with
            // the zero default and nominal widths in the Private DICT.
            glyphs[gid] = interpreter.Encode(advances[gid], out var box);
            boxes[gid] = box;
            // The left side bearing is taken from the rounded outline, so it matches the box
            // written for the same glyph.
            lsbs[gid] = box?.Xmin ?? 0;
        }
        // A six-entry FontMatrix carries over; without one, the output keeps the default
        double[]? fontMatrix = top.TryGetValue(FontMatrixOperator, out double[]? fm) && fm.Length == FontMatrixLength ? fm : null;
        return new Result(WriteCff(fontName, glyphs, fontMatrix), advances, lsbs, boxes);
    }

    static VariationStore? ReadStore(byte[] d, Dictionary<int, double[]> top, float[] coords)
    {
        if (!top.TryGetValue(VstoreOperator, out double[]? vs) || vs.Length == 0) return null;
        int o = (int)vs[0];
        // The two-byte length must fit; the end is then clamped to the table so a declared length
        // that is too long cannot read past it.
        if (o + VstoreLengthLength > d.Length) throw new FormatException("Bad CFF2 vstore.");
        int len = (d[o] << 8) | d[o + 1];
        int start = o + VstoreLengthLength;
        int end = Math.Min(d.Length, start + len);
        return new VariationStore(d, start, end, coords);
    }
    static List<FontDict> ReadFontDicts(byte[] d, Dictionary<int, double[]> top, VariationStore? store)
    {
        List<FontDict> result = [];
        // FDArray is packed three tables deep: its operand locates the FontDict INDEX, whose
        // elements each hold a two-operand Private DICT pointer, which names its own Subrs
        if (top.TryGetValue(FdArrayOperator, out double[]? fda) && fda.Length > 0)
        {
            int o = (int)fda[0];
            CffIndex fontDicts = CffIndex.ReadCff2(d, ref o);
            for (int i = 0; i < fontDicts.Count; i++)
            {
                (int start, int end) = fontDicts.Range(i);
                Dictionary<int, double[]> fd = CffDict.ParseCff2(d, start, end, null);
                result.Add(ReadPrivateDict(d, fd, store));
            }
        }
        // A default FontDict has an empty Subrs index and vsindex 0.
        if (result.Count == 0) result.Add(default); // without an FDArray every glyph uses an empty font dict
        return result;
    }
    static FontDict ReadPrivateDict(byte[] d, Dictionary<int, double[]> fontDict, VariationStore? store)
    {
        // The Private operator needs both size and offset; a font dict lacking them gets empty
        // subroutines and vsindex 0.
        if (!fontDict.TryGetValue(PrivateOperator, out double[]? pd) || pd.Length < 2) return default;
        int size = (int)pd[0];
        int off = (int)pd[1];
        if (off < 0 || size < 0 || off + size > d.Length) throw new FormatException("Bad CFF2 Private DICT.");
        // Passing the store lets blend operators inside the Private DICT resolve at these
        // coordinates.
        Dictionary<int, double[]> priv = CffDict.ParseCff2(d, off, off + size, store);
        int vsindex = priv.TryGetValue(VsindexOperator, out double[]? vs) && vs.Length > 0 ? (int)vs[0] : 0;
        CffIndex subrs = default;
        if (priv.TryGetValue(SubrsOperator, out double[]? so) && so.Length > 0)
        {
            // The Subrs offset is relative to the start of the Private DICT, not to the table.
            int sp = off + (int)so[0];
            subrs = CffIndex.ReadCff2(d, ref sp);
        }
        return new FontDict(subrs, vsindex);
    }
    static void ReadFdSelect(byte[] d, int o, byte[] fdOf)
    {
        byte format = d[o];
        switch (format)
        {
            case FdSelectPerGlyph:
            {
                // Format 0 stores one byte per glyph, read for exactly as many glyphs as the
                // CharStrings INDEX holds.
                for (int i = 0; i < fdOf.Length; i++) fdOf[i] = d[o + FdSelectFormatLength + i];
                break;
            }
            case FdSelectRanges:
            {
                ReadFdRanges(d, o, fdOf, wide: false);
                break;
            }
            case FdSelectWideRanges:
            {
                ReadFdRanges(d, o, fdOf, wide: true);
                break;
            }
            default:
            {
                throw new FormatException("Unknown FDSelect format.");
            }
        }
    }
    /// <summary>One FDSelect range: first glyph, the font it names, then the next first glyph.</summary>
    static void ReadFdRanges(byte[] d, int o, byte[] fdOf, bool wide)
    {
        int count = wide ? ReadInt32(d, o + FdSelectFormatLength) : ReadUInt16(d, o + FdSelectFormatLength);
        int at = o + FdSelectFormatLength + (wide ? WideRangeCountLength : RangeCountLength);
        int step = wide ? WideRangeLength : RangeLength;
        for (int i = 0; i < count; i++)
        {
            int r = at + i * step;
            int first = wide ? ReadInt32(d, r) : ReadUInt16(d, r);
            int fd = wide ? ReadUInt16(d, r + WideRangeFdField) : d[r + RangeFdField];
            // The end is read from the next record, which for the last range is the sentinel
            // holding the glyph count.
            int end = wide ? ReadInt32(d, r + step) : ReadUInt16(d, r + step); // the next range's first glyph
            // Both ends are clamped, so ranges that start below zero or run past the glyph count
            // only fill glyphs that exist.
            for (int g = Math.Max(0, first); g < Math.Min(fdOf.Length, end); g++)
                fdOf[g] = (byte)Math.Min(fd, MaxFdIndex);
        }
    }
    static int ReadUInt16(byte[] d, int at) => (d[at] << 8) | d[at + 1];
    static int ReadInt32(byte[] d, int at) => (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at));

    // Assembles a complete CID-keyed CFF for the instanced glyphs
    static byte[] WriteCff(string name, byte[][] glyphs, double[]? matrix)
    {
        int cidCount = glyphs.Length;
        byte[] nameIndex = CffIndex.Write([System.Text.Encoding.ASCII.GetBytes(name)]);
        // String INDEX holding the Registry and Ordering named by the ROS
        byte[] strings = CffIndex.Write(["Adobe"u8.ToArray(), "Identity"u8.ToArray()]);
        byte[] globalSubrs = CffIndex.Write([]);
        // One charset range maps glyphs 1 onward to consecutive CIDs; a lone .notdef needs only the format byte
        byte[] charset = cidCount > 1 ? [CharsetRanges16, 0, 1, (byte)((cidCount - 2) >> 8), (byte)(cidCount - 2)] : [CharsetPerGlyph];
        // Format 3 with one range from glyph 0 to font dict 0, closed by a sentinel equal to the
        // glyph count.
        byte[] fdSelect = [FdSelectRangesFormat, 0, 1, 0, 0, 0, (byte)(cidCount >> 8), (byte)cidCount];
        byte[] charStrings = CffIndex.Write(glyphs);
        // Offsets are fixed-width, so tables can be measured with dummies and then rewritten
        int topLen = CffIndex.Write([WriteTopDict(cidCount, matrix, 0, 0, 0, 0)]).Length;
        int fontDictLen = CffIndex.Write([WriteFontDict(0)]).Length;
        // Charset, FDSelect, CharStrings, the FDArray and the Private DICT then follow one after
        // another in the order used in the copy loop below.
        int off0 = CffHeader.Length + nameIndex.Length + topLen + strings.Length + globalSubrs.Length;
        int charsetOff = off0, fdSelectOff = charsetOff + charset.Length, charStringsOff = fdSelectOff + fdSelect.Length;
        int fdArrayOff = charStringsOff + charStrings.Length;
        int privateOff = fdArrayOff + fontDictLen;
        byte[] cff = new byte[privateOff + PrivateDictBytes.Length];
        int at = 0;
        // This order must match the offset sums above, or the Top DICT would point at the wrong
        // bytes.
        foreach (byte[] section in new[] { CffHeader, nameIndex, CffIndex.Write([WriteTopDict(cidCount, matrix, charsetOff, fdSelectOff, charStringsOff, fdArrayOff)]), strings, globalSubrs, charset, fdSelect, charStrings, CffIndex.Write([WriteFontDict(privateOff)]), PrivateDictBytes })
        { section.CopyTo(cff, at); at += section.Length; }
        return cff;
    }
    static byte[] WriteTopDict(int glyphCount, double[]? matrix, int charsetOff, int fdSelectOff, int charStringsOff, int fdArrayOff)
    {
        List<byte> o = [];
        // ROS names Adobe-Identity-0; the CID count follows it
        DictInt(o, AdobeSid);
        DictInt(o, IdentitySid);
        DictInt(o, IdentitySupplement);
        CffDict.WriteOperator(o, RosOperator);
        DictInt(o, glyphCount);
        CffDict.WriteOperator(o, CidCountOperator);
        if (matrix is not null)
        {
            foreach (double m in matrix) DictReal(o, m);
            CffDict.WriteOperator(o, FontMatrixOperator);
        }
        // Offsets are written as fixed 32-bit operands
        CffDict.WriteInt32(o, charsetOff);
        CffDict.WriteOperator(o, CharsetOperator);
        CffDict.WriteInt32(o, fdSelectOff);
        CffDict.WriteOperator(o, FdSelectOperator);
        CffDict.WriteInt32(o, charStringsOff);
        CffDict.WriteOperator(o, CharStringsOperator);
        CffDict.WriteInt32(o, fdArrayOff);
        CffDict.WriteOperator(o, FdArrayOperator);
        return [.. o];
    }
    static byte[] WriteFontDict(int privateOff)
    {
        List<byte> o = [];
        CffDict.WriteInt32(o, PrivateDictBytes.Length); // fixed width, so it can be patched in place
        CffDict.WriteInt32(o, privateOff);
        CffDict.WriteOperator(o, PrivateOperator);
        return [.. o];
    }
    static void DictInt(List<byte> o, int v)
    {
        // One-byte form holds -107 to 107 as the value plus 139; anything else uses the five-byte
        // form.
        if (v is >= -DictOneByteLimit and <= DictOneByteLimit) o.Add((byte)(v + DictOneByteBias));
        else CffDict.WriteInt32(o, v);
    }
    // FontMatrix entries are usually not integral (0.001), so write them as reals
    static void DictReal(List<byte> o, double v)
    {
        o.Add(RealPrefix);
        // Round-trip formatting keeps full precision; exponent markers become b and c, which map
        // to the real-number exponent nibbles.
        string t = v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            .Replace("E-", "c").Replace("E+", "b").Replace("E", "b");
        List<int> s = [];
        foreach (char ch in t) s.Add(ch == '.' ? DecimalPointNibble : ch == 'b' ? ExponentNibble : ch == 'c' ? NegativeExponentNibble : ch == '-' ? MinusNibble : ch - '0');
        s.Add(EndNibble);
        // An odd count gets one more end nibble so the last byte is full; for example 0.001 gives
        // nibbles 0 a 0 0 1 f, three bytes.
        if (s.Count % 2 == 1) s.Add(EndNibble);
        for (int i = 0; i < s.Count; i += 2) o.Add((byte)((s[i] << 4) | s[i + 1]));
    }
    /// <summary>Executes a glyph's charstring with every blend resolved to a scalar</summary>
    sealed class Charstring(byte[] d, CffIndex gsubrs, VariationStore? store)
    {
        // Blend scalars depend only on the vsindex, so they are computed once per vsindex
        // instead of hitting the store again on every blend.
        readonly Dictionary<int, float[]> _scalars = [];
        /// <summary>
        /// Without a store there are no regions, so blends add no deltas.
        /// </summary>
        float[] Scalars(int vsindex) => store is null ? [] : _scalars.TryGetValue(vsindex, out float[]? s) ? s : _scalars[vsindex] = store.RegionScalars(vsindex);

        readonly Type2Stack _stack = new(MaxStack);
        readonly List<PathOp> _ops = [];
        readonly List<double> _points = [];
        readonly List<byte> _encoded = [];
        CffIndex _subrs = default;
        double _x, _y;
        float[] _blend = [];
        int _stems;
        int _depth;
        Cff.CharstringBudget _budget = new(FontCharstringBudget);

        /// <summary>Runs one glyph. vsindex selects the region set for the blend operators.</summary>
        public void Run(int start, int end, CffIndex subrs, int vsindex)
        {
            _subrs = subrs;
            _blend = Scalars(vsindex);
            _stack.Clear(); _ops.Clear(); _points.Clear();
            _x = _y = 0; _stems = 0; _depth = 0;
            _budget.StartGlyph();
            Execute(start, end);
        }
        void Execute(int pos, int end)
        {
            // Nesting past ten calls is rejected so a self-calling subroutine cannot recurse
            // without bound.
            if (++_depth > 10) throw new FormatException("CFF2 subroutines nest too deep.");
            ReadOnlySpan<byte> b = d;
            while (pos < end)
            {
                // The budget runs across the whole font, so many cheap glyphs together still stop
                // at the limit.
                if (!_budget.Spend()) throw new FormatException("CFF2 charstrings call too many subroutines.");
                int op = b[pos++];
                if (Type2.IsNumber(op))
                {
                    if (!_stack.PushNumber(b, op, ref pos)) throw new FormatException("CFF2 stack overflow.");
                    continue;
                }
                switch (op)
                {
                    case Return:
                        { _depth--; return; }
                    case Endchar:
                        { _stack.Clear(); pos = end; break; }
                    case Hintmask:
                    case Cntrmask:
                        CountStems();
                        // Mask length depends on the stems seen so far, so CountStems runs first;
                        // any values left on the stack count as implied vstem pairs.
                        pos += Type2.MaskBytes(_stems);
                        break;
                    case Callsubr:
                    case Callgsubr:
                        CallSubroutine(op == Callsubr ? _subrs : gsubrs);
                        break;
                    case EscapeOperator:
                        RunEscaped(b[pos++]);
                        break;
                    default:
                        RunOperator(op);
                        break;
                }
            }
            _depth--;
        }
        void CallSubroutine(CffIndex index)
        {
            // Subroutine numbers are stored biased by an amount set by the INDEX size, so the bias
            // is added back before the bounds check.
            int subr = (int)_stack.Pop() + Type2.SubrBias(index.Count);
            // The unsigned comparison rejects negative numbers and numbers past the end with one
            // test.
            if ((uint)subr >= (uint)index.Count) throw new FormatException("Bad CFF2 subroutine.");
            (int start, int end) = index.Range(subr);
            Execute(start, end);
        }
        // Stems declare nominal widths whose count drives every later mask, run or not
        void CountStems()
        {
            // Each pair of operands declares one stem.
            _stems += _stack.Count / 2;
            _stack.Clear();
        }
        void RunOperator(int op)
        {
            Type2Stack s = _stack;
            switch (op)
            {
                case Hstem:
                case Vstem:
                case Hstemhm:
                case Vstemhm:
                    { CountStems(); return; } // declared stem widths become hint masks later
                case Vsindex:
                    // A vsindex inside the charstring replaces the font dict's region set for the
                    // blends that follow.
                    _blend = Scalars((int)s[^1]); break;
                case Blend:
                    // Returns before the stack is cleared, because the blended values stay as
                    // operands for the next operator.
                    RunBlend(); return; // partial: keeps only the blended values
                case Rmoveto:
                    Move(s[^2], s[^1]); break;
                case Hmoveto:
                    Move(s[^1], 0); break;
                case Vmoveto:
                    Move(0, s[^1]); break;
                case Rlineto:
                    for (int i = 0; i + 1 < s.Count; i += 2) Line(s[i], s[i + 1]); break;
                case Hlineto:
                    AlternatingLines(true); break;
                case Vlineto:
                    AlternatingLines(false); break;
                case Rrcurveto:
                    for (int i = 0; i + 5 < s.Count; i += 6) Curve(s[i], s[i + 1], s[i + 2], s[i + 3], s[i + 4], s[i + 5]);
                    break;
                case Rcurveline:
                    CurvesThenLine(); break;
                case Rlinecurve:
                    LinesThenCurve(); break;
                case Vvcurveto:
                    VerticalCurves(); break;
                case Hhcurveto:
                    HorizontalCurves(); break;
                case Vhcurveto:
                    AlternatingCurves(horizontal: false); break;
                case Hvcurveto:
                    AlternatingCurves(horizontal: true); break;
            }
            s.Clear();
        }
        void RunBlend()
        {
            Type2Stack s = _stack;
            int count = (int)s.Pop();
            int regions = _blend.Length;
            // The operands are count defaults followed by count times regions deltas; for 2 values
            // and 3 regions that is 8 entries below the count.
            int basePos = s.Count - count * (regions + 1);
            if (count < 0 || basePos < 0) throw new FormatException("Bad CFF2 blend.");
            // Each blended value starts with its default and adds its deltas, weighted per region
            for (int i = 0; i < count; i++)
                for (int r = 0; r < regions; r++)
                    s[basePos + i] += s[basePos + count + i * regions + r] * _blend[r];
            // Only the blended defaults are kept, as ordinary operands.
            s.Count = basePos + count;
        }
        void AlternatingLines(bool horizontal)
        {
            Type2Stack s = _stack;
            for (int i = 0; i < s.Count; i++)
            {
                if (horizontal) Line(s[i], 0);
                else Line(0, s[i]);
                horizontal = !horizontal;
            }
        }
        void CurvesThenLine()
        {
            Type2Stack s = _stack;
            int i = 0;
            // Curves are taken while at least two values remain for the closing line.
            for (; i + 5 < s.Count - 2; i += 6) Curve(s[i], s[i + 1], s[i + 2], s[i + 3], s[i + 4], s[i + 5]);
            if (i + 1 < s.Count) Line(s[i], s[i + 1]);
        }
        void LinesThenCurve()
        {
            Type2Stack s = _stack;
            int i = 0;
            // Lines are taken while at least six values remain for the closing curve.
            for (; i + 1 < s.Count - 6; i += 2) Line(s[i], s[i + 1]);
            if (i + 5 < s.Count) Curve(s[i], s[i + 1], s[i + 2], s[i + 3], s[i + 4], s[i + 5]);
        }
        void VerticalCurves()
        {
            Type2Stack s = _stack;
            int i = 0;
            double dx1 = 0;
            if (s.Count % 4 == 1) dx1 = s[i++]; // an odd group leads with its one horizontal delta
            for (; i + 3 < s.Count; i += 4) { Curve(dx1, s[i], s[i + 1], s[i + 2], 0, s[i + 3]); dx1 = 0; }
        }
        void HorizontalCurves()
        {
            Type2Stack s = _stack;
            int i = 0;
            double dy1 = 0;
            if (s.Count % 4 == 1) dy1 = s[i++]; // an odd group leads with its one vertical delta
            for (; i + 3 < s.Count; i += 4) { Curve(s[i], dy1, s[i + 1], s[i + 2], s[i + 3], 0); dy1 = 0; }
        }
        void AlternatingCurves(bool horizontal)
        {
            Type2Stack s = _stack;
            for (int i = 0; i + 3 < s.Count; i += 4)
            {
                // Only the final group may carry a fifth value, the last delta of the last curve.
                double tail = s.Count - i == 5 ? s[i + 4] : 0;
                if (horizontal) Curve(s[i], 0, s[i + 1], s[i + 2], tail, s[i + 3]);
                else Curve(0, s[i], s[i + 1], s[i + 2], s[i + 3], tail);
                horizontal = !horizontal;
            }
        }
        void RunEscaped(int op)
        {
            Type2Stack s = _stack;
            switch (op)
            {
                case Flex: // two curves from twelve deltas
                    if (s.Count >= FlexOperands)
                    {
                        Curve(s[0], s[1], s[2], s[3], s[4], s[5]);
                        Curve(s[6], s[7], s[8], s[9], s[10], s[11]);
                    }
                    break;
                case Hflex: // 7 operands; vertical motion stays on one line
                    if (s.Count >= HflexOperands)
                    {
                        Curve(s[0], 0, s[1], s[2], s[3], 0);
                        Curve(s[4], 0, s[5], -s[2], s[6], 0);
                    }
                    break;
                case Hflex1: // 9 operands; the second curve returns to start height
                    if (s.Count >= Hflex1Operands)
                    {
                        Curve(s[0], s[1], s[2], s[3], s[4], 0);
                        Curve(s[5], 0, s[6], s[7], s[8], -(s[1] + s[3] + s[7]));
                    }
                    break;
                case Flex1: // 11 operands; either d6 or d7 realizes the returning delta
                    if (s.Count >= Flex1Operands)
                    {
                        // The larger total displacement picks which coordinate d6 sets; the other
                        // returns to the start.
                        double sumX = s[0] + s[2] + s[4] + s[6] + s[8], sumY = s[1] + s[3] + s[5] + s[7] + s[9];
                        Curve(s[0], s[1], s[2], s[3], s[4], s[5]);
                        if (Math.Abs(sumX) > Math.Abs(sumY)) Curve(s[6], s[7], s[8], s[9], s[10], -sumY);
                        else Curve(s[6], s[7], s[8], s[9], -sumX, s[10]);
                    }
                    break;
            }
            s.Clear();
        }
        void Move(double dx, double dy) { _x += dx; _y += dy; AddSegment(PathOp.MoveTo); }
        void Line(double dx, double dy) { _x += dx; _y += dy; AddSegment(PathOp.LineTo); }
        void Curve(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
        {
            double x1 = _x + dx1, y1 = _y + dy1, x2 = x1 + dx2, y2 = y1 + dy2;
            _x = x2 + dx3; _y = y2 + dy3;
            _ops.Add(PathOp.CurveTo);
            _points.Add(x1); _points.Add(y1); _points.Add(x2); _points.Add(y2); _points.Add(_x); _points.Add(_y);
        }
        void AddSegment(PathOp op)
        {
            _ops.Add(op);
            _points.Add(_x);
            _points.Add(_y);
        }
        /// <summary>Re-encodes the recorded path on rounded points and measures its bounds</summary>
        public byte[] Encode(int width, out (short Xmin, short Ymin, short Xmax, short Ymax)? box)
        {
            List<byte> o = _encoded;
            o.Clear();
            // A width of zero is left out, so the zero default width applies.
            if (width != 0) Number(o, width);
            int px = 0, py = 0;
            int xmin = int.MaxValue, ymin = int.MaxValue, xmax = int.MinValue, ymax = int.MinValue, p = 0;
            for (int i = 0; i < _ops.Count; i++)
            {
                PathOp op = _ops[i];
                // A path that does not open with a move gets a zero move, since a charstring must
                // start each contour with one.
                if (i == 0 && op is not PathOp.MoveTo) { Number(o, 0); Number(o, 0); o.Add(Rmoveto); }
                int count = p + (op == PathOp.CurveTo ? 6 : 2);
                while (p < count)
                {
                    // Rounding is done on absolute points and deltas are taken between rounded
                    // points, so rounding errors never add up along a contour.
                    int x = (int)Math.Round(_points[p]), y = (int)Math.Round(_points[p + 1]);
                    Number(o, x - px); Number(o, y - py);
                    px = x; py = y;
                    // A move point counts only when a drawing segment follows it, so a move with
                    // nothing drawn after it does not widen the box.
                    if (op is not PathOp.MoveTo || (i + 1 < _ops.Count && _ops[i + 1] is not PathOp.MoveTo)) { xmin = Math.Min(xmin, x); ymin = Math.Min(ymin, y); xmax = Math.Max(xmax, x); ymax = Math.Max(ymax, y); }
                    p += 2;
                }
                o.Add((byte)(op == PathOp.MoveTo ? Rmoveto : op == PathOp.LineTo ? Rlineto : Rrcurveto));
            }
            o.Add(Endchar);
            // With no drawing segments the minimum stays above the maximum, which marks an empty
            // glyph.
            box = xmin > xmax ? null : ((short)xmin, (short)ymin, (short)xmax, (short)ymax);
            return [.. o];
        }
        static void Number(List<byte> o, int v)
        {
            // Values -107 to 107 take one byte, 108 to 1131 and their negatives take two, and
            // anything larger takes three.
            if (v is >= -OneByteLimit and <= OneByteLimit) { o.Add((byte)(v + OneByteBias)); return; }
            if (v is >= TwoByteBias and <= TwoByteLimit)
            { v -= TwoByteBias; o.Add((byte)(PositiveTwoByteFirst + (v >> 8))); o.Add((byte)v); return; }
            if (v is >= -TwoByteLimit and <= -TwoByteBias)
            { v = -v - TwoByteBias; o.Add((byte)(NegativeTwoByteFirst + (v >> 8))); o.Add((byte)v); return; }
            // The three-byte form holds only 16 bits, so larger values are clamped.
            v = Math.Clamp(v, short.MinValue, short.MaxValue);
            o.Add(ShortIntPrefix); o.Add((byte)(v >> 8)); o.Add((byte)v);
        }
    }
    /// <summary>Result of instancing a CFF2 font, for methods that write their own tables.</summary>
    /// <param name="Cff">The assembled, CID-keyed Type 2 font program.</param>
    /// <param name="Advances">Per-glyph advance width after applying HVAR deltas.</param>
    /// <param name="Lsbs">Per-glyph left side bearing, derived from the rendered bounding box.</param>
    /// <param name="Boxes">Per-glyph bounding box after applying the deltas, or null for empty glyphs.</param>
    public sealed record Result(
        byte[] Cff,
        int[] Advances,
        short[] Lsbs,
        (short Xmin, short Ymin, short Xmax, short Ymax)?[] Boxes);

    readonly record struct FontDict(CffIndex Subrs, int VsIndex);

    /// <summary>HVAR advance deltas at one point of the design space.</summary>
    sealed class AdvanceVariations
    {
        readonly VariationStore _store;
        readonly byte[] _data;
        readonly int _map;
        readonly int _end;

        AdvanceVariations(VariationStore store, byte[] data, int map, int end)
        {
            _store = store;
            _data = data;
            _map = map;
            _end = end;
        }

        public static AdvanceVariations? FromHvar(FontProgram p, float[] coords)
        {
            if (p.Table("HVAR") is not { } table || table.Item2 < HvarMinimumLength) return null;
            (int off, int len) = table;
            uint storeOff = p.U32(off + HvarStoreField);
            uint mapOff = p.U32(off + HvarAdvanceMapField);
            if (storeOff == 0 || storeOff >= len) return null;
            int end = off + len;
            // Without an advance mapping, glyph ids index the store's first data set directly
            int map = mapOff > 0 && mapOff < len ? off + (int)mapOff : -1;
            return new AdvanceVariations(new VariationStore(p.Data, off + (int)storeOff, end, coords), p.Data, map, end);
        }

        public float Delta(int glyph)
        {
            // With no mapping, the outer index is 0 and the glyph id is the inner index.
            if (_map < 0) return _store.Delta(0, glyph);
            (int outer, int inner) = VariationStore.MapIndex(_data, _map, _end, glyph);
            return _store.Delta(outer, inner);
        }
    }

    enum PathOp : byte { MoveTo, LineTo, CurveTo }

    const int OneByteLimit = 107;
    const int TwoByteLimit = 1131;
    const int TwoByteBias = 108;
    const int OneByteBias = 139;
    const int PositiveTwoByteFirst = 247;
    const int NegativeTwoByteFirst = 251;
    const int ShortIntPrefix = 28;
    const int Hstem = 0x01;
    const int Vstem = 0x03;
    const int Vmoveto = 0x04;
    const int Rlineto = 0x05;
    const int Hlineto = 0x06;
    const int Vlineto = 0x07;
    const int Rrcurveto = 0x08;
    const int Callsubr = 0x0a;
    const int Return = 0x0b;
    const int EscapeOperator = 0x0c;
    const int Endchar = 0x0e;
    const int Vsindex = 0x0f;
    const int Blend = 0x10;
    const int Hstemhm = 0x12;
    const int Hintmask = 0x13;
    const int Cntrmask = 0x14;
    const int Rmoveto = 0x15;
    const int Hmoveto = 0x16;
    const int Vstemhm = 0x17;
    const int Rcurveline = 0x18;
    const int Rlinecurve = 0x19;
    const int Vvcurveto = 0x1a;
    const int Hhcurveto = 0x1b;
    const int Callgsubr = 0x1d;
    const int Vhcurveto = 0x1e;
    const int Hvcurveto = 0x1f;
    const int Hflex = 0x22;
    const int Flex = 0x23;
    const int Hflex1 = 0x24;
    const int Flex1 = 0x25;
    // Operand counts of the flex operators.
    const int HflexOperands = 7;
    const int FlexOperands = 12; // both curve halves; a 13th operand, fd, is ignored
    const int Hflex1Operands = 9;
    const int Flex1Operands = 11;
    const int MaxStack = 513;
    const int FontCharstringBudget = 100000000;
}
