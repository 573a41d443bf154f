/*
 * Splits a JBIG2 byte stream into segments and decodes the symbol dictionary and text region
 * segments built on them. TryReadSegment turns each header into a Segment record.
 * DecodeSymbolDictionary gathers the referred symbols and custom tables, decodes the new symbols
 * height class by height class, and picks the exported ones by run lengths.
 * DecodeTextRegionSegment decodes strips of symbol instances through DecodeText, which
 * dictionaries reuse to build aggregate symbols. Every path reads integers through one
 * SymbolCoder, arithmetic or Huffman, whose contexts and bit position carry across all calls for a
 * segment, so reads must follow the stream's field order exactly.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

internal sealed partial class Jbig2Decoder
{
    /// <summary>
    /// Position moves only on success, so Run stops at the first header it cannot read.
    /// </summary>
    static bool TryReadSegment(byte[] data, ref int position, [NotNullWhen(true)] out Segment? segment)
    {
        segment = null;
        // 11 bytes is the shortest header: number, flags, one referred-segment byte, one page byte
        // and the four-byte data length.
        if (position + MinSegmentHeaderLength > data.Length)
            return false;
        var r = new SegmentReader(data, position);
        var number = (int)r.U32();
        var flags = new SegmentHeaderFlags(r.U8());
        if (!TryReadReferredSegments(ref r, number, out var refs))
            return false;
        if (r.Remaining < flags.PageAssociationSize + 4)
            return false;
        var page = (int)(flags.LargePageAssociation ? r.U32() : r.U8());
        var dataLength = r.U32();
        var start = r.Position;
        int end;
        if (dataLength == UnknownDataLength)
        {
            // Immediate generic regions may be of unknown length; find their end marker instead.
            if (flags.Type is not (SegmentType.IntermediateGenericRegion or SegmentType.ImmediateGenericRegion or SegmentType.ImmediateLosslessGenericRegion))
                return false;
            // FindGenericEnd returns an end just past the marker and its row count, or the end of
            // the data.
            end = FindGenericEnd(data, start);
        }
        else
            end = (int)Math.Min(data.Length, start + dataLength);
        // The next header starts where this segment's data ends; a declared length past the buffer
        // is cut to the buffer's end.
        position = end;
        segment = new Segment(number, flags.Type, page, refs, data, start, end);
        return true;
    }

    /// <summary>7.2.5 and 7.2.6: a referred-to segment number is as wide as this segment's own number needs.</summary>
    static bool TryReadReferredSegments(ref SegmentReader reader, int number, [NotNullWhen(true)] out int[]? refs)
    {
        refs = null;
        // The top three bits hold the count; 7 marks the long form, where a four-byte word carries
        // a 29-bit count.
        var count = reader.PeekU8() >> 5;
        if (count == LongFormReferredCount)
        {
            if (reader.Remaining < 4)
                return false;
            count = (int)(reader.U32() & LongFormCountMask);
            // A huge count would drive the list into a huge allocation before the decode itself notices.
            if (count > MaxReferredSegments)
                return false;
            // Skips the retention bits, one per referred segment plus one for this segment,
            // rounded up to whole bytes. Example: count 10 needs 11 bits, and (10 + 8) / 8 = 2
            // bytes.
            reader.Skip((count + 8) / 8);
        }
        else
            reader.Skip(1);
        // Example: segment 300 lists its references as two-byte numbers, segment 70000 as
        // four-byte ones.
        var width = number <= 256 ? 1 : number <= 65536 ? 2 : 4;
        var list = new int[count];
        for (var i = 0; i < count; i++)
        {
            if (reader.Remaining < width)
                return false;
            list[i] = width switch
            {
                1 => reader.U8(),
                2 => reader.U16(),
                _ => (int)reader.U32(),
            };
        }
        refs = list;
        return true;
    }

    static int FindGenericEnd(byte[] d, int start)
    {
        // 7.2.7: scan for the end marker, but only past the region header and the flags byte,
        // or a chance 0xff 0xac in either is taken for it.
        var dataStart = start + RegionInfoLength + 1;
        if (dataStart >= d.Length)
            return d.Length;
        // The generic region flags byte follows the region information; its MMR bit picks the
        // marker, 0x00 0x00 for MMR data and 0xff 0xac otherwise.
        var mmr = new GenericRegionFlags(d[dataStart - 1]).Mmr;
        for (var i = dataStart; i + 1 < d.Length; i++)
        {
            if (mmr ? d[i] == 0 && d[i + 1] == 0 : d[i] == 0xff && d[i + 1] == 0xac)
                // The marker is followed by the four-byte row count.
                return Math.Min(d.Length, i + 6);
        }
        return d.Length;
    }

    void PageInfo(Segment seg, int pdfHeight)
    {
        // 19 bytes: four-byte width and height, two four-byte resolutions, the flags byte and two
        // bytes of striping information that are not read.
        if (seg.Length < PageInfoLength)
            throw new InvalidDataException("Short JBIG2 page information.");
        var r = seg.Reader();
        var width = r.U32();
        var height = r.U32();
        r.Skip(8); // resolution
        // Kept on the decoder so the page's default pixel stays known after this segment.
        _pageDefault = new PageInfoFlags(r.U8()).DefaultPixel;
        // An unknown height takes the PDF image height, at least 1.
        if (height == UnknownPageHeight)
            height = (uint)Math.Max(1, pdfHeight);
        if (width == 0 || width > int.MaxValue || height > int.MaxValue)
            throw new InvalidDataException("Bad JBIG2 page size.");
        // Replaces any earlier page bitmap, so a second page information segment starts the page
        // over.
        _page = NewBitmap((int)width, (int)height);
        _page.Fill(_pageDefault);
    }

    /// <summary>6.5.8.2.3: the symbol id, which reads one code longer than the list so its top bit is always 1.</summary>
    static int DecodeIaid(MqDecoder mq, byte[] cx, int codeLen)
    {
        // v starts at 1 and doubles as the context, so each bit is coded in the context of the
        // bits before it. Example codeLen 2 with bits 1, 0: v goes 1, 3, 6, and 6 - 4 = 2.
        var v = 1;
        for (var i = 0; i < codeLen; i++)
            v = (v << 1) | mq.Decode(cx, v);
        return v - (1 << codeLen);
    }

    /// <summary>7.4.2: the symbols and code tables a text or dictionary segment collects from the segments it refers to.</summary>
    (List<Bitmap> Input, CustomTables Custom) ReferredSymbolsAndTables(Segment seg)
    {
        // Counted before anything is copied, so the limit applies before the list is allocated.
        long total = 0;
        foreach (var r in seg.Refs)
            if (_symbols.TryGetValue(r, out var s))
                total += s.Length;
        // The same exported symbols from many referred dictionaries could add up to a lot of memory in a small file.
        if (total > MaxInputSymbols)
            throw new InvalidDataException("Too many JBIG2 symbols.");
        // Every referenced symbol costs work even when the same dictionary is referred to more
        // than once.
        Work(total * SymbolReferenceSize);
        var input = new List<Bitmap>((int)total);
        var custom = new List<HuffTable>();
        // Refs are walked in order, so input symbols concatenate in reference order and custom
        // tables keep the order CustomTables.Next hands them out; a number found among symbol
        // dictionaries is not also looked up as a table.
        foreach (var r in seg.Refs)
        {
            if (_symbols.TryGetValue(r, out var symbols))
            {
                input.AddRange(symbols);
                continue;
            }
            if (_tables.TryGetValue(r, out var table))
                custom.Add(table);
        }
        return (input, new CustomTables(custom));
    }

    static int CeilLog2(int v)
    {
        var c = 0;
        // The smallest c with 2^c >= v: 0 for v of 0 or 1, 3 for v = 5; the long shift keeps the
        // loop from wrapping for any int.
        while (1L << c < v)
            c++;
        return c;
    }

    Bitmap[] DecodeSymbolDictionary(Segment seg)
    {
        // The two flag bytes are the least a dictionary needs.
        if (seg.Length < 2)
            throw new InvalidDataException("Short JBIG2 symbol dictionary.");
        var r = seg.Reader();
        var flags = new SymbolDictionaryFlags(r.U16());
        // Generic offsets: eight bytes for template 0, two for templates 1 to 3, none for Huffman
        // dictionaries.
        var at = ReadAdaptivePixels(ref r, 8, flags.Huffman ? 0 : flags.Template == 0 ? 8 : 2);
        // Refinement offsets are present only with refinement/aggregation and refinement template
        // 0.
        var atRe = ReadAdaptivePixels(ref r, 4, flags.RefinementAggregation && flags.RefinementTemplate == 0 ? 4 : 0);
        var numExported = r.U32();
        var numNew = r.U32();
        if (numExported > MaxSymbols || numNew > MaxSymbols)
            throw new InvalidDataException("Too many JBIG2 symbols.");
        // Collected before the coder is built, so the total-symbol limit and its work charge come
        // first.
        var (input, custom) = ReferredSymbolsAndTables(seg);
        // Selectors index the listed standard tables (height 0 gives B.4, 1 gives B.5), and any
        // larger selector takes the next custom table; the four calls run in field order because
        // that is the order custom tables are consumed.
        var tables = flags.Huffman
            ? new SymbolDictionaryTables(
                SelectTable(flags.HeightTable, custom, 4, 5),
                SelectTable(flags.WidthTable, custom, 2, 3),
                SelectTable(flags.BitmapSizeTable, custom, 1),
                SelectTable(flags.AggregateTable, custom, 1))
            : null;
        // Huffman dictionaries read a bit reader; arithmetic ones use one MqDecoder over the rest
        // of the segment, shared by every symbol.
        var coder = flags.Huffman
            ? new SymbolCoder(new BitReader(seg.Data, r.Position, seg.End))
            : new SymbolCoder(new MqDecoder(seg.Data, r.Position, seg.End));
        // Symbol ids index imported symbols followed by new ones, so the code length covers both.
        // Example: 3 imported and 5 new give CeilLog2(8) = 3 bits.
        var codeLength = CeilLog2(input.Count + (int)numNew);
        if (!flags.Huffman)
        {
            coder.Contexts.Gb = new byte[GenericContextSize(flags.Template)];
            // DecodeIaid's context grows to codeLength + 1 bits, hence 2^(codeLength+1) entries.
            coder.Contexts.Iaid = new byte[1 << (codeLength + 1)];
        }
        // Refinement contexts are sized for every arithmetic dictionary and for Huffman ones that
        // refine.
        if (!flags.Huffman || flags.RefinementAggregation)
            coder.Contexts.Gr = new byte[RefinementContextSize(flags.RefinementTemplate)];

        var dict = new SymbolDictionary(seg, flags, at, atRe, (int)numNew, input, tables, codeLength);
        var all = DecodeNewSymbols(dict, coder);
        return ReadExportedSymbols(coder, all);
    }

    List<Bitmap> DecodeNewSymbols(SymbolDictionary dict, SymbolCoder coder)
    {
        // The imported symbols first, then the new ones, one height class at a time.
        List<Bitmap> all = [.. dict.Input];
        // Height classes are delta coded from 0: each class's height adds its delta to the
        // previous class's.
        var height = 0;
        while (dict.DecodedCount(all) < dict.NewCount)
        {
            // An out-of-band height delta while new symbols are still due is an error.
            if (!coder.TryDecodeInt(coder.Contexts.Iadh, dict.Tables?.Height, out var deltaHeight))
                throw new InvalidDataException("Bad JBIG2 height class.");
            height += deltaHeight;
            if (height < 0 || height > MaxSymbolSize)
                throw new InvalidDataException("Bad JBIG2 symbol height.");
            DecodeHeightClass(dict, coder, all, height);
        }
        return all;
    }

    /// <summary>6.5.5: all the symbols of one height class, in one bitmap when the style asks for collective bitmaps.</summary>
    void DecodeHeightClass(SymbolDictionary dict, SymbolCoder coder, List<Bitmap> symbols, int height)
    {
        var width = 0;
        var totalWidth = 0;
        // Where this class's symbols, or their placeholders, start in the list.
        var firstNew = symbols.Count;
        var widths = new List<int>();
        // 6.5.6: each symbol's width is the running total of the delta widths up to its own OOB, across the whole height class.
        while (coder.TryDecodeInt(coder.Contexts.Iadw, dict.Tables?.Width, out var deltaWidth))
        {
            // Checked before each symbol, so a class cannot push the dictionary past its declared
            // number of new symbols.
            if (dict.DecodedCount(symbols) >= dict.NewCount)
                throw new InvalidDataException("Too many JBIG2 symbols in a height class.");
            // Stops a class whose data has run out from looping on filler.
            coder.CheckData();
            width += deltaWidth;
            if (width < 0 || width > MaxSymbolSize)
                throw new InvalidDataException("Bad JBIG2 symbol width.");
            totalWidth += width;
            if (dict.Flags.CollectiveBitmaps)
            {
                widths.Add(width);
                // Placeholder, replaced by a cut from the collective bitmap once the class's
                // widths are all known.
                symbols.Add(null!);
            }
            else
                symbols.Add(DecodeSymbolBitmap(dict, coder, symbols, width, height));
        }
        if (!dict.Flags.CollectiveBitmaps)
            return;
        var collective = DecodeCollectiveBitmap(dict, coder.Bits, totalWidth, height);
        var x = 0;
        for (var i = 0; i < widths.Count; i++)
        {
            // Symbols are cut side by side in the order their widths were decoded. Example: widths
            // 3 and 5 take columns 0 to 2 and 3 to 7.
            symbols[firstNew + i] = Crop(collective, x, 0, widths[i], height);
            x += widths[i];
        }
    }

    Bitmap DecodeSymbolBitmap(SymbolDictionary dict, SymbolCoder coder, List<Bitmap> available, int width, int height)
    {
        // Without refinement/aggregation only arithmetic dictionaries get here (Huffman ones use
        // collective bitmaps), so each symbol is its own generic region sharing the dictionary's
        // Gb contexts.
        if (!dict.Flags.RefinementAggregation)
            return DecodeGenericArith(coder.Mq, coder.Contexts.Gb, width, height, dict.Flags.Template, false, dict.At);
        if (!coder.TryDecodeInt(coder.Contexts.Iaai, dict.Tables?.Aggregate, out var instances))
            throw new InvalidDataException("Bad JBIG2 aggregate.");
        // A count of 0 or 1 refines one existing symbol; larger counts lay that many instances out
        // as a text region.
        return instances <= 1
            ? DecodeRefinedSymbol(dict, coder, available, width, height)
            : DecodeAggregateSymbol(dict, coder, available, instances, width, height);
    }

    /// <summary>6.5.8.2: a text region laid out just well enough to build one symbol out of the others; no clipping needed,
    /// since the result is the height class' height by the width it just measured.</summary>
    Bitmap DecodeAggregateSymbol(SymbolDictionary dict, SymbolCoder coder, List<Bitmap> available, int instances, int width, int height)
        => DecodeText(new TextRegion
        {
            Width = width,
            Height = height,
            Instances = instances,
            Symbols = available,
            Coder = coder,
            Refine = true,
            Corner = ReferenceCorner.TopLeft,
            Op = CombinationOperator.Or,
            RefinementTemplate = dict.Flags.RefinementTemplate,
            RefinementAt = dict.RefinementAt,
            CodeLength = coder.Huffman ? Math.Max(1, dict.CodeLength) : dict.CodeLength,
            Tables = coder.Huffman ? new TextRegionTables(
                Std(6), Std(8), Std(11), Std(15), Std(15), Std(15), Std(15), Std(1)) : null,
        });

    /// <summary>6.5.8.2.2: refine one of the earlier symbols, with either an arithmetic or a Huffman-picked id and size and offsets.</summary>
    Bitmap DecodeRefinedSymbol(SymbolDictionary dict, SymbolCoder coder, List<Bitmap> available, int width, int height)
    {
        var template = dict.Flags.RefinementTemplate;
        if (coder.Bits is { } b)
        {
            // The symbol id is a plain fixed-width field, at least one bit wide even when the code
            // length is 0.
            var id = (int)b.ReadBits(Math.Max(1, dict.CodeLength));
            // The two B.15 values are the reference offsets, passed on as dx and dy; B.1 gives the
            // byte length of the refinement's own arithmetic data.
            Std(15).Decode(b, out var rdw);
            Std(15).Decode(b, out var rdh);
            Std(1).Decode(b, out var size);
            b.Align();
            if ((uint)id >= (uint)available.Count)
                throw new InvalidDataException("Bad JBIG2 symbol id.");
            // Refinement data gets its own MqDecoder over the aligned bytes, and the bit reader
            // resumes after them.
            return DecodeRefinement(b.TakeArithmeticData(size), coder.Contexts.Gr, width, height, template,
                available[id], rdw, rdh, false, dict.RefinementAt);
        }
        var mq = coder.Mq;
        // Id first, then the two offsets; an out-of-band offset leaves 0.
        var iaid = DecodeIaid(mq, coder.Contexts.Iaid, dict.CodeLength);
        _ = coder.Contexts.Iardx.TryDecode(mq, out var rdx);
        _ = coder.Contexts.Iardy.TryDecode(mq, out var rdy);
        if ((uint)iaid >= (uint)available.Count)
            throw new InvalidDataException("Bad JBIG2 symbol id.");
        // The arithmetic path keeps using the dictionary's own MqDecoder and Gr contexts.
        return DecodeRefinement(mq, coder.Contexts.Gr, width, height, template,
            available[iaid], rdx, rdy, false, dict.RefinementAt);
    }

    /// <summary>6.5.9: the whole height class in one bitmap, stored row by row uncompressed when its size is 0 and MMR-coded otherwise.</summary>
    Bitmap DecodeCollectiveBitmap(SymbolDictionary dict, BitReader? br, int totalWidth, int height)
    {
        var seg = dict.Segment;
        var d = seg.Data;
        // BMSIZE is the byte length of the class's bitmap data, read from the bit stream and then
        // byte-aligned.
        dict.Tables!.BitmapSize.Decode(br!, out var size);
        br!.Align();
        if (size == 0)
        {
            // Rows are byte padded: a total width of 10 takes 2 bytes per row.
            var rowBytes = (totalWidth + 7) / 8;
            if (rowBytes * (long)height > seg.End - br.Position)
                throw new InvalidDataException("Short JBIG2 collective bitmap.");
            var b = NewBitmap(totalWidth, height);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < totalWidth; x++)
                {
                    // Byte of pixel x in row y, most significant bit first.
                    var at = br.Position + y * rowBytes + (x >> 3);
                    b.P[y * totalWidth + x] = (byte)(at < seg.End ? (d[at] >> (7 - (x & 7))) & 1 : 0);
                }
            // Moves past the raw rows so the next height class starts right after them.
            br.Position += rowBytes * height;
            return b;
        }
        // The data is cut at the declared size (or the segment end) so the MMR decoder stops
        // there, and the reader moves past size bytes whatever the decoder consumed.
        var mmr = DecodeGenericMmr(d[..Math.Min(seg.End, br.Position + size)], br.Position, totalWidth, height, out _);
        br.Position += size;
        return mmr;
    }

    /// <summary>6.5.10: the export run-length list, alternating holds and exports; each symbol is exported at most once, and in order.</summary>
    static Bitmap[] ReadExportedSymbols(SymbolCoder coder, List<Bitmap> all)
    {
        var exported = new List<Bitmap>();
        var index = 0;
        // Runs alternate, starting with symbols that are not exported. Example with 5 symbols:
        // runs 2 and 3 skip the first two and export the last three.
        var value = false;
        // Bounded, so a stream of empty runs can't loop forever.
        for (var i = 0; index < all.Count && i <= 2 * all.Count + 2; i++)
        {
            // Out-of-band ends the list; any symbols not yet reached are not exported.
            if (!coder.TryDecodeInt(coder.Contexts.Iaex, Std(1), out var run))
                break;
            // A run may not go past the symbols that are left.
            if (run < 0 || run > all.Count - index)
                throw new InvalidDataException("Bad JBIG2 export run.");
            if (value)
                for (var j = 0; j < run; j++)
                    exported.Add(all[index + j]);
            index += run;
            value = !value;
        }
        return [.. exported];
    }

    Region? DecodeTextRegionSegment(Segment seg)
    {
        var r = seg.Reader();
        var info = RegionInfo.Read(ref r);
        var flags = new TextRegionFlags(r.U16());
        // The Huffman table selector word is present only in Huffman-coded regions.
        var huff = new TextHuffmanFlags(flags.Huffman ? r.U16() : 0);
        // Refinement offsets are present only with refinement and template 0.
        var refAt = ReadAdaptivePixels(ref r, 4, flags.Refine && flags.RefinementTemplate == 0 ? 4 : 0);
        // The instance count is clamped so it fits int.
        var instances = (int)Math.Min(r.U32(), int.MaxValue);
        // Gathered before the size check, so its limit and work charge apply even to an empty
        // region.
        var (input, custom) = ReferredSymbolsAndTables(seg);
        if (info.W <= 0 || info.H <= 0)
            return null;
        SymbolCoder coder;
        TextRegionTables? tables = null;
        HuffTable? codeTable = null;
        var codeLen = 0;
        if (flags.Huffman)
        {
            // Selected in field order, FS through RSIZE, which is the order custom tables are
            // consumed.
            tables = new(
                SelectTable(huff.FirstS, custom, 6, 7),
                SelectTable(huff.DeltaS, custom, 8, 9, 10),
                SelectTable(huff.DeltaT, custom, 11, 12, 13),
                SelectTable(huff.RefinementWidth, custom, 14, 15),
                SelectTable(huff.RefinementHeight, custom, 14, 15),
                SelectTable(huff.RefinementX, custom, 14, 15),
                SelectTable(huff.RefinementY, custom, 14, 15),
                SelectTable(huff.RefinementSize, custom, 1));
            var bits = new BitReader(seg.Data, r.Position, seg.End);
            // The symbol ID code lengths come first, run-length coded.
            codeTable = ReadSymbolCodes(bits, input.Count);
            // Instance data starts on a byte boundary after the code lengths.
            bits.Align();
            coder = new(bits);
        }
        else
        {
            // Arithmetic ids here cover only the referred symbols.
            codeLen = CeilLog2(input.Count);
            coder = new(new MqDecoder(seg.Data, r.Position, seg.End));
            coder.Contexts.Iaid = new byte[1 << (codeLen + 1)];
        }
        // Refinement contexts are allocated whether or not the region refines.
        coder.Contexts.Gr = new byte[RefinementContextSize(flags.RefinementTemplate)];
        var region = new TextRegion
        {
            Width = info.W,
            Height = info.H,
            Instances = instances,
            Symbols = input,
            Coder = coder,
            Refine = flags.Refine,
            LogStrips = flags.LogStrips,
            Corner = flags.Corner,
            Transposed = flags.Transposed,
            Op = flags.Op,
            DefaultPixel = flags.DefaultPixel,
            DsOffset = flags.DsOffset,
            RefinementTemplate = flags.RefinementTemplate,
            RefinementAt = refAt,
            CodeLength = codeLen,
            Tables = tables,
            SymbolCodes = codeTable,
        };
        return new(DecodeText(region), info);
    }

    /// <summary>6.4.5: strips of symbol instances, each instance clipped by the region and combined in with the region operator.</summary>
    Bitmap DecodeText(TextRegion t)
    {
        var region = NewBitmap(t.Width, t.Height);
        // Fill(0) leaves the new bitmap blank, so only a default pixel of 1 changes it.
        region.Fill(t.DefaultPixel);
        var coder = t.Coder;
        var stripSize = 1 << t.LogStrips;
        // The initial STRIPT is the first DT value, negated and scaled. Example: LOGSTRIPS 2 gives
        // strips of 4, an initial value of 1 puts stripT at -4, and a first strip delta of 3 moves
        // it to 8.
        var stripT = -coder.DecodeInt(coder.Contexts.Iadt, t.Tables?.DeltaT) * stripSize;
        var firstS = 0;
        var instances = 0;
        // Each strip draws at least one instance before it can hit out-of-band, so every pass
        // advances the count.
        while (instances < t.Instances)
        {
            if (!coder.TryDecodeInt(coder.Contexts.Iadt, t.Tables?.DeltaT, out var stripDeltaT))
                throw new InvalidDataException("Bad JBIG2 strip.");
            stripT += stripDeltaT * stripSize;
            DecodeStrip(t, region, stripT, ref firstS, ref instances);
        }
        return region;
    }
    void DecodeStrip(TextRegion t, Bitmap region, int stripT, ref int firstS, ref int instances)
    {
        var coder = t.Coder;
        // FIRSTS accumulates across strips: each strip starts at the running total, not at where
        // the previous strip's last instance ended.
        firstS += coder.DecodeInt(coder.Contexts.Iafs, t.Tables?.FirstS);
        var s = firstS;
        while (instances < t.Instances)
        {
            // Stops a region whose data has run out from drawing its instance count out of filler.
            coder.CheckData();
            // With LOGSTRIPS 0 an instance is always on the strip's own first line and no T is decoded.
            var currentT = t.LogStrips == 0 ? 0 : coder.Huffman
                ? (int)coder.Bits!.ReadBits(t.LogStrips)
                : coder.DecodeInt(coder.Contexts.Iait, null);
            var glyph = DecodeSymbolInstance(t);
            s = DrawSymbolInstance(t, region, glyph, s, stripT + currentT);
            instances++;
            if (!coder.TryDecodeInt(coder.Contexts.Iads, t.Tables?.DeltaS, out var deltaS))
                break;
            // The next S is the delta plus the signed offset from the flags, measured from where
            // DrawSymbolInstance left s.
            s += deltaS + t.DsOffset;
        }
    }

    Bitmap DecodeSymbolInstance(TextRegion t)
    {
        var coder = t.Coder;
        int id;
        if (coder.Bits is { } bits)
        {
            // Text region segments use the code table read from the stream; without one, as for
            // aggregate symbols, the id is a fixed-width field.
            if (t.SymbolCodes is { } codes)
                codes.Decode(bits, out id);
            else
                id = (int)bits.ReadBits(t.CodeLength);
        }
        else
            id = DecodeIaid(coder.Mq, coder.Contexts.Iaid, t.CodeLength);
        // The id must index an available symbol, imported or decoded earlier.
        if ((uint)id >= (uint)t.Symbols.Count)
            throw new InvalidDataException("Bad JBIG2 symbol id.");
        var refine = 0;
        if (t.Refine)
            refine = coder.Bits is { } rb ? rb.ReadBit() : coder.DecodeInt(coder.Contexts.Iari, null);
        return refine != 0 ? DecodeRefinedInstance(t, t.Symbols[id]) : t.Symbols[id];
    }

    /// <summary>6.4.11.3: a refined instance, Huffman-coded with its sizes and offsets or off the stream's own arithmetic coder.</summary>
    Bitmap DecodeRefinedInstance(TextRegion t, Bitmap symbol)
    {
        var coder = t.Coder;
        var c = coder.Contexts;
        // Read in the order width, height, x, y, as the stream carries them.
        var rdw = coder.DecodeInt(c.Iardw, t.Tables?.RefinementWidth);
        var rdh = coder.DecodeInt(c.Iardh, t.Tables?.RefinementHeight);
        var rdx = coder.DecodeInt(c.Iardx, t.Tables?.RefinementX);
        var rdy = coder.DecodeInt(c.Iardy, t.Tables?.RefinementY);
        var w = symbol.W + rdw;
        var h = symbol.H + rdh;
        if (w < 0 || h < 0)
            throw new InvalidDataException("Bad JBIG2 refinement size.");
        // Where the reference sits inside the refined bitmap: half the size change, rounded down
        // by the arithmetic shift, plus the coded offset. Example: rdw 3 with rdx 0 gives 1, while
        // rdw -3 gives -2.
        var x = (rdw >> 1) + rdx;
        var y = (rdh >> 1) + rdy;
        if (coder.Bits is { } bits)
        {
            // The refinement data is a byte-aligned run of its own size.
            t.Tables!.RefinementSize.Decode(bits, out var refinementSize);
            bits.Align();
            return DecodeRefinement(bits.TakeArithmeticData(refinementSize), c.Gr, w, h, t.RefinementTemplate,
                symbol, x, y, false, t.RefinementAt);
        }
        // Arithmetic instances keep using the region's own MqDecoder and Gr contexts.
        return DecodeRefinement(coder.Mq, c.Gr, w, h, t.RefinementTemplate, symbol, x, y, false, t.RefinementAt);
    }
    int DrawSymbolInstance(TextRegion t, Bitmap region, Bitmap ib, int s, int tt)
    {
        var w = ib.W;
        var h = ib.H;
        var righter = t.Corner is ReferenceCorner.TopRight or ReferenceCorner.BottomRight;
        var lower = t.Corner is ReferenceCorner.BottomLeft or ReferenceCorner.BottomRight;
        // Before drawing, s moves to the instance's far edge when the reference corner lies on
        // that side along the strip, and after drawing it moves there for the other corners, so s
        // always ends on the last column (or row, transposed). Example: TopLeft, s 10, width 5
        // draws at left 10 and returns 14; TopRight moves s to 14 first, draws at left 10 and
        // returns 14.
        if (!t.Transposed && righter)
            s += w - 1;
        else if (t.Transposed && lower)
            s += h - 1;
        int left, top;
        if (!t.Transposed)
        {
            left = righter ? s - w + 1 : s;
            top = lower ? tt - h + 1 : tt;
        }
        else
        {
            // Transposed, S runs down the region and T runs across it.
            left = righter ? tt - w + 1 : tt;
            top = lower ? s - h + 1 : s;
        }
        // Pixels falling off the region do nothing; composing clips against the region itself.
        Work((long)w * h + 16);
        // Composed as soon as it is decoded, so later instances combine over earlier ones with the
        // region operator.
        region.Compose(ib, left, top, t.Op);
        if (!t.Transposed && !righter)
            s += w - 1;
        else if (t.Transposed && !lower)
            s += h - 1;
        return s;
    }
}
