/*
 * Turns a WOFF2 font back into a plain sfnt byte array. Decode reads the table directory and
 * decompresses the one Brotli block that holds every table's stored bytes back to back, then cuts
 * it into per-tag arrays. Untransformed tables pass through as they are. A transformed glyf is
 * rebuilt into glyf and loca by ReconstructGlyf, which also returns each glyph's xMin. A
 * transformed hmtx is rebuilt afterwards by ReconstructHmtx from those xMins and hhea, so the glyf
 * step must come first. The tables then go to SfntBuilder with the original flavor.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace PdfPecker.Fonts;

/// <summary>
/// Re-assembles a WOFF 2.0 file (a single font) as a plain sfnt: the Brotli stream
/// decompressed, the transformed glyf and loca rebuilt from their streams, and a transformed
/// hmtx given back its left side bearings.
/// </summary>
internal static class Woff2
{
    /// <summary>
    /// Byte offsets of header fields; the table directory starts right after the 48-byte header.
    /// </summary>
    const int FlavorField = 4, NumTablesField = 12, TotalCompressedSizeField = 20, HeaderLength = 48;
    const uint CollectionFlavor = 0x74746366;   // 'ttcf'
    /// <summary>
    /// A tag index of 63 in the directory flag byte means a literal four-byte tag follows instead
    /// of an entry from KnownTags.
    /// </summary>
    const int ArbitraryTag = 63;
    /// <summary>
    /// Caps the decompressed size at 64 MiB (64 &lt;&lt; 20 = 67,108,864 bytes), checked before the
    /// buffer is allocated.
    /// </summary>
    const long MaxSize = 64L << 20;

    /// <summary>
    /// The position in this list is the index stored in the low six bits of a directory flag byte;
    /// for example, 10 is "glyf" and 11 is "loca". The 63 entries cover indices 0 to 62, leaving 63
    /// for ArbitraryTag.
    /// </summary>
    static readonly string[] KnownTags =
    [
        "cmap", "head", "hhea", "hmtx", "maxp", "name", "OS/2", "post", "cvt ", "fpgm", "glyf", "loca", "prep", "CFF ",
        "VORG", "EBDT", "EBLC", "gasp", "hdmx", "kern", "LTSH", "PCLT", "VDMX", "vhea", "vmtx", "BASE", "GDEF", "GPOS",
        "GSUB", "EBSC", "JSTF", "MATH", "CBDT", "CBLC", "COLR", "CPAL", "SVG ", "sbix", "acnt", "avar", "bdat", "bloc",
        "bsln", "cvar", "fdsc", "feat", "fmtx", "fvar", "gvar", "hsty", "just", "lcar", "mort", "morx", "opbd", "prop",
        "trak", "Zapf", "Silf", "Glat", "Gloc", "Feat", "Sill",
    ];

    // Composite glyph flags that decide a component's length.
    const int ArgsAreWords = 0x0001, HaveScale = 0x0008, MoreComponents = 0x0020, HaveXYScale = 0x0040,
        HaveTwoByTwo = 0x0080, HaveInstructions = 0x0100;
    /// <summary>
    /// The only simple-glyph flag bits the rebuilt glyf uses.
    /// </summary>
    const byte OnCurve = 0x01, OverlapSimple = 0x40;
    /// <summary>
    /// Byte offset of indexToLocFormat inside head.
    /// </summary>
    const int HeadLocaFormatField = 50;

    public static byte[] Decode(byte[] woff)
    {
        var span = woff.AsSpan();
        uint flavor = BinaryPrimitives.ReadUInt32BigEndian(span[FlavorField..]);
        if (flavor == CollectionFlavor) throw new NotSupportedException("WOFF2 collections are not read.");
        int count = BinaryPrimitives.ReadUInt16BigEndian(span[NumTablesField..]);
        long compressedSize = BinaryPrimitives.ReadUInt32BigEndian(span[TotalCompressedSizeField..]);

        var entries = new List<(uint Tag, int Transform, long Length, long StoredLength)>(count);
        int at = HeaderLength;
        for (int i = 0; i < count; i++)
        {
            // The low six bits hold the tag index and the top two bits hold the transform version.
            int flags = woff[at++];
            int index = flags & 0x3F, transform = flags >> 6;
            uint tag;
            if (index == ArbitraryTag) { tag = BinaryPrimitives.ReadUInt32BigEndian(span[at..]); at += 4; }
            else if (index < KnownTags.Length) tag = FontProgram.Tag(KnownTags[index]);
            else throw new FormatException("Bad WOFF2 table tag.");
            long length = Base128(woff, ref at);
            // For glyf and loca, version 3 is the untransformed form; for every other table,
            // version 0 is. So flag byte 0x0A (glyf, version 0) is transformed and carries a
            // second length.
            bool transformed = tag == FontProgram.Tag("glyf") || tag == FontProgram.Tag("loca") ? transform != 3 : transform != 0;
            long storedLength = transformed ? Base128(woff, ref at) : length;
            // Untransformed entries get Transform -1, which the loop below uses to pass them
            // through.
            entries.Add((tag, transformed ? transform : -1, length, storedLength));
        }
        // The Brotli block begins right after the directory, so `at` now points at its start.
        if (at + compressedSize > woff.Length) throw new FormatException("Damaged WOFF2 data.");
        long total = entries.Sum(e => e.StoredLength);
        if (total > MaxSize) throw new FormatException("Damaged WOFF2 data.");
        var data = new byte[total];
        using (var brotli = new BrotliStream(new MemoryStream(woff, at, (int)compressedSize), CompressionMode.Decompress))
        {
            // A stream that ends early or holds bad Brotli data surfaces as IOException or
            // InvalidOperationException and is reported as a FormatException.
            try { brotli.ReadExactly(data); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { throw new FormatException("Damaged WOFF2 data.", ex); }
        }

        var tables = new Dictionary<uint, byte[]>();
        var stored = new Dictionary<uint, (byte[] Data, int Transform)>();
        long offset = 0;
        foreach (var e in entries)
        {
            // Stored tables follow one another in directory order; a repeated tag replaces the
            // earlier slice.
            stored[e.Tag] = (data.AsSpan((int)offset, (int)e.StoredLength).ToArray(), e.Transform);
            offset += e.StoredLength;
        }
        // Only untransformed tables are copied here; transformed ones appear in the output only if
        // rebuilt below.
        foreach (var (tag, (bytes, transform)) in stored)
            if (transform < 0) tables[tag] = bytes;

        uint glyfTag = FontProgram.Tag("glyf"), locaTag = FontProgram.Tag("loca"), hmtxTag = FontProgram.Tag("hmtx");
        short[]? xMins = null;
        // Glyf version 0 replaces both glyf and loca, whatever loca's stored bytes were.
        if (stored.TryGetValue(glyfTag, out var glyf) && glyf.Transform == 0)
        {
            var (glyfData, locaData, indexFormat, mins) = ReconstructGlyf(glyf.Data);
            tables[glyfTag] = glyfData;
            tables[locaTag] = locaData;
            xMins = mins;
            // ReconstructGlyf may switch the loca format from short to long, so head's
            // indexToLocFormat is patched in place to match.
            if (tables.TryGetValue(FontProgram.Tag("head"), out var head) && head.Length > HeadLocaFormatField + 1)
                BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(HeadLocaFormatField), (short)indexFormat);
        }
        // Without a rebuilt glyf, xMins stays null and ReconstructHmtx throws.
        if (stored.TryGetValue(hmtxTag, out var hmtx) && hmtx.Transform == 1)
            tables[hmtxTag] = ReconstructHmtx(hmtx.Data, tables, xMins);

        return SfntBuilder.Build(flavor, tables.Select(t => (t.Key, t.Value)).ToList());
    }

    /// <summary>
    /// Reads a UIntBase128: up to five bytes of seven bits each, high bit set meaning more follow.
    /// For example, 0x81 0x00 gives 128. A leading 0x80 (a zero pad) is rejected, as is a fifth
    /// byte that still asks for more.
    /// </summary>
    static long Base128(byte[] d, ref int at)
    {
        long value = 0;
        for (int i = 0; i < 5; i++)
        {
            byte b = d[at++];
            if (i == 0 && b == 0x80) throw new FormatException("Bad WOFF2 number.");
            value = value << 7 | (long)(b & 0x7F);
            if ((b & 0x80) == 0) return value;
        }
        throw new FormatException("Bad WOFF2 number.");
    }

    /// <summary>A 255UInt16 value.</summary>
    static int Read255(byte[] d, ref int at)
    {
        int code = d[at++];
        return code switch
        {
            253 => d[at++] << 8 | d[at++],
            255 => 253 + d[at++],
            254 => 253 * 2 + d[at++],
            _ => code,
        };
    }

    /// <summary>
    /// A cursor over one of the seven glyf streams; At advances as values are read, and End is
    /// exclusive. Take returns a span into Data rather than a copy.
    /// </summary>
    sealed class Part(byte[] data, int start, int length)
    {
        public readonly byte[] Data = data;
        public int At = start;
        public readonly int End = start + length;

        public byte Byte() => At < End ? Data[At++] : throw new FormatException("Damaged WOFF2 glyph data.");
        public short S16() { var v = (short)(Data[At] << 8 | Data[At + 1]); At += 2; if (At > End) throw new FormatException("Damaged WOFF2 glyph data."); return v; }
        public int U16() => (ushort)S16();
        public int U255() { int v = Read255(Data, ref At); if (At > End) throw new FormatException("Damaged WOFF2 glyph data."); return v; }
        public ReadOnlySpan<byte> Take(int n) { if (At + n > End) throw new FormatException("Damaged WOFF2 glyph data."); var s = Data.AsSpan(At, n); At += n; return s; }
    }

    /// <summary>The glyf and loca tables from the transformed glyf: per-glyph streams of contour
    /// counts, point counts, flags, coordinate triplets, composites, boxes and instructions.</summary>
    static (byte[] Glyf, byte[] Loca, int IndexFormat, short[] XMins) ReconstructGlyf(byte[] t)
    {
        var r = new TableReader(t);
        // The header has optionFlags at 2, numGlyphs at 4 and indexToLocFormat at 6, followed by
        // seven 32-bit stream sizes from offset 8.
        int optionFlags = r.U16(2);
        int numGlyphs = r.U16(4);
        int indexFormat = r.U16(6);
        int at = 8;
        var sizes = new int[7];
        for (int i = 0; i < 7; i++, at += 4) sizes[i] = (int)r.U32(at);
        var streams = new Part[7];
        for (int i = 0; i < 7; i++)
        {
            // Sizes above int.MaxValue turn negative in the cast and are rejected together with
            // sizes that run past the table.
            if (sizes[i] < 0 || at + (long)sizes[i] > t.Length) throw new FormatException("Damaged WOFF2 glyf.");
            streams[i] = new Part(t, at, sizes[i]);
            at += sizes[i];
        }
        // Stream order is fixed: contours, points, flags, glyph data, composites, boxes,
        // instructions.
        var (contourStream, pointStream, flagStream, glyphStream, compositeStream, boxStream, instructionStream) =
            (streams[0], streams[1], streams[2], streams[3], streams[4], streams[5], streams[6]);
        // The bbox bitmap sits at the start of the box stream, one bit per glyph, padded to whole
        // 32-bit words; 40 glyphs give 8 bytes. The explicit boxes follow it.
        int bitmapLength = (numGlyphs + 31) / 32 * 4;
        var boxBitmap = boxStream.Take(bitmapLength).ToArray();
        byte[]? overlapBitmap = null;
        // With option bit 0, an overlap bitmap of one bit per glyph, rounded up to bytes, follows
        // the seven streams.
        if ((optionFlags & 1) != 0)
        {
            if (at + (numGlyphs + 7) / 8 > t.Length) throw new FormatException("Damaged WOFF2 glyf.");
            overlapBitmap = t.AsSpan(at, (numGlyphs + 7) / 8).ToArray();
        }

        var xMins = new short[numGlyphs];
        var offsets = new int[numGlyphs + 1];
        using var glyf = new MemoryStream();
        for (int g = 0; g < numGlyphs; g++)
        {
            // An empty glyph writes nothing, so its loca entry equals the next one's.
            offsets[g] = (int)glyf.Length;
            int contours = contourStream.S16();
            // Bits are most significant first: glyph 9 is byte 1, mask 0x40.
            bool explicitBox = (boxBitmap[g >> 3] & (0x80 >> (g & 7))) != 0;
            if (contours == 0)
            {
                if (explicitBox) throw new FormatException("Damaged WOFF2 glyf.");
                continue;
            }
            var o = new MemoryStream();
            if (contours < 0)
            {
                if (!explicitBox) throw new FormatException("Damaged WOFF2 glyf.");
                // Composite records are copied verbatim, so the loop only walks them to find where
                // they end and whether any asks for instructions.
                int start = compositeStream.At;
                bool instructions = false;
                int flags;
                do
                {
                    flags = compositeStream.U16();
                    // After the two flag bytes come the glyph index (2 bytes), arguments (4 or 2)
                    // and an optional transform (2, 4 or 8). For example, ArgsAreWords|HaveScale
                    // skips 8 bytes.
                    compositeStream.Take(2 + ((flags & ArgsAreWords) != 0 ? 4 : 2)
                        + ((flags & HaveScale) != 0 ? 2 : (flags & HaveXYScale) != 0 ? 4 : (flags & HaveTwoByTwo) != 0 ? 8 : 0));
                    instructions |= (flags & HaveInstructions) != 0;
                }
                while ((flags & MoreComponents) != 0);
                var box = boxStream.Take(8);
                xMins[g] = BinaryPrimitives.ReadInt16BigEndian(box);
                // A contour count of -1 marks a composite glyph.
                Write16(o, -1);
                o.Write(box);
                o.Write(t.AsSpan(start, compositeStream.At - start));
                if (instructions)
                {
                    int length = glyphStream.U255();
                    Write16(o, length);
                    o.Write(instructionStream.Take(length));
                }
            }
            else
            {
                // Point counts per contour are read as 255UInt16 and summed into end indices;
                // counts 4 and 3 give ends 3 and 6 and 7 points in all.
                var ends = new int[contours];
                int points = 0;
                for (int c = 0; c < contours; c++)
                {
                    points += pointStream.U255();
                    ends[c] = points - 1;
                }
                var x = new int[points];
                var y = new int[points];
                var onCurve = new bool[points];
                int px = 0, py = 0;
                for (int k = 0; k < points; k++)
                {
                    int flag = flagStream.Byte();
                    // In the WOFF2 flag stream, bit 7 set means off-curve.
                    onCurve[k] = (flag & 0x80) == 0;
                    // Triplets are deltas from the previous point, so px and py accumulate
                    // absolute coordinates.
                    var (dx, dy) = Triplet(flag & 0x7F, glyphStream);
                    px += dx;
                    py += dy;
                    x[k] = px;
                    y[k] = py;
                }
                // A simple glyph's instruction length follows all of its coordinate data in the
                // glyph stream.
                int instructionLength = glyphStream.U255();
                short xMin, yMin, xMax, yMax;
                if (explicitBox)
                {
                    var box = boxStream.Take(8);
                    xMin = BinaryPrimitives.ReadInt16BigEndian(box);
                    yMin = BinaryPrimitives.ReadInt16BigEndian(box[2..]);
                    xMax = BinaryPrimitives.ReadInt16BigEndian(box[4..]);
                    yMax = BinaryPrimitives.ReadInt16BigEndian(box[6..]);
                }
                else
                {
                    // Without an explicit box, the box is computed from the points; a glyph with
                    // no points gets zeros.
                    xMin = (short)(points == 0 ? 0 : x.Min()); yMin = (short)(points == 0 ? 0 : y.Min());
                    xMax = (short)(points == 0 ? 0 : x.Max()); yMax = (short)(points == 0 ? 0 : y.Max());
                }
                xMins[g] = xMin;
                Write16(o, contours);
                Write16(o, xMin); Write16(o, yMin); Write16(o, xMax); Write16(o, yMax);
                foreach (var e in ends) Write16(o, e);
                Write16(o, instructionLength);
                o.Write(instructionStream.Take(instructionLength));
                bool overlap = overlapBitmap != null && (overlapBitmap[g >> 3] & (0x80 >> (g & 7))) != 0;
                // Every coordinate is written as a signed word, so a flag holds only the on-curve
                // bit (and the overlap bit on the first point).
                for (int k = 0; k < points; k++)
                    o.WriteByte((byte)((onCurve[k] ? OnCurve : 0) | (k == 0 && overlap ? OverlapSimple : 0)));
                // Absolute coordinates are turned back into deltas, the first one relative to
                // zero.
                for (int k = 0, last = 0; k < points; k++) { Write16(o, x[k] - last); last = x[k]; }
                for (int k = 0, last = 0; k < points; k++) { Write16(o, y[k] - last); last = y[k]; }
            }
            glyf.Write(o.ToArray());
            // Short loca offsets count words, so glyphs start on even offsets; four keeps both formats aligned.
            while ((glyf.Length & 3) != 0) glyf.WriteByte(0);
        }
        offsets[numGlyphs] = (int)glyf.Length;
        // Short loca stores offset / 2 in 16 bits, so it reaches at most 0x1FFFE bytes; larger
        // glyf data forces the long format.
        if (indexFormat == 0 && glyf.Length > 0x1FFFE) indexFormat = 1;
        var loca = new byte[(numGlyphs + 1) * (indexFormat == 0 ? 2 : 4)];
        for (int g = 0; g <= numGlyphs; g++)
        {
            if (indexFormat == 0) BinaryPrimitives.WriteUInt16BigEndian(loca.AsSpan(g * 2), (ushort)(offsets[g] / 2));
            else BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(g * 4), (uint)offsets[g]);
        }
        return (glyf.ToArray(), loca, indexFormat, xMins);
    }

    /// <summary>One point's coordinate deltas from its flag (low seven bits) and the glyph
    /// stream: the WOFF2 triplet encoding.</summary>
    static (int Dx, int Dy) Triplet(int flag, Part s)
    {
        // Bit 0 of the flag set means positive; the y sign uses flag >> 1, so bit 1.
        static int WithSign(int flag, int value) => (flag & 1) != 0 ? value : -value;
        // Flags 0 to 9 give dy only, with (flag & 14) << 7 as high bits. Flag 3 with byte b gives
        // dy = +(256 + b).
        if (flag < 10) return (0, WithSign(flag, ((flag & 14) << 7) + s.Byte()));
        if (flag < 20) return (WithSign(flag, (((flag - 10) & 14) << 7) + s.Byte()), 0);
        // Flags 20 to 83 split one byte into two nibbles; b0 adds multiples of 16 to each. For
        // flag 20 and byte 0x23: dx = -(1+2) = -3 and dy = -(1+3) = -4.
        if (flag < 84)
        {
            int b0 = flag - 20, b1 = s.Byte();
            return (WithSign(flag, 1 + (b0 & 0x30) + (b1 >> 4)), WithSign(flag >> 1, 1 + ((b0 & 0x0C) << 2) + (b1 & 0x0F)));
        }
        // Flags 84 to 119 use one full byte per axis; b0 / 12 and (b0 % 12) >> 2 supply the high
        // parts.
        if (flag < 120)
        {
            int b0 = flag - 84, b1 = s.Byte(), b2 = s.Byte();
            return (WithSign(flag, 1 + ((b0 / 12) << 8) + b1), WithSign(flag >> 1, 1 + (((b0 % 12) >> 2) << 8) + b2));
        }
        // Flags 120 to 123 pack two 12-bit magnitudes into three bytes.
        if (flag < 124)
        {
            int b1 = s.Byte(), b2 = s.Byte(), b3 = s.Byte();
            return (WithSign(flag, (b1 << 4) + (b2 >> 4)), WithSign(flag >> 1, ((b2 & 0x0F) << 8) + b3));
        }
        {
            // Flags 124 to 127 carry two 16-bit magnitudes; 127 is the largest flag after the 0x7F
            // mask.
            int b1 = s.Byte(), b2 = s.Byte(), b3 = s.Byte(), b4 = s.Byte();
            return (WithSign(flag, (b1 << 8) + b2), WithSign(flag >> 1, (b3 << 8) + b4));
        }
    }

    /// <summary>hmtx from its transformed form: the advances, then the left side bearings that
    /// were kept; the others equal the glyphs' xMin.</summary>
    static byte[] ReconstructHmtx(byte[] t, Dictionary<uint, byte[]> tables, short[]? xMins)
    {
        // numberOfHMetrics is read from hhea offset 34, and the glyph count comes from the rebuilt
        // glyf.
        if (xMins == null || !tables.TryGetValue(FontProgram.Tag("hhea"), out var hhea) || hhea.Length < 36)
            throw new FormatException("Damaged WOFF2 hmtx.");
        int metrics = BinaryPrimitives.ReadUInt16BigEndian(hhea.AsSpan(34));
        int numGlyphs = xMins.Length;
        if (metrics < 1 || metrics > numGlyphs) throw new FormatException("Damaged WOFF2 hmtx.");
        // Byte 0 holds the flags: bit 0 drops the bearings of the full metrics and bit 1 drops
        // those of the trailing bearing-only entries; dropped bearings are taken from xMin.
        var s = new Part(t, 1, t.Length - 1);
        int flags = t[0];
        var advances = new int[metrics];
        for (int i = 0; i < metrics; i++) advances[i] = s.U16();
        var lsbs = new short[numGlyphs];
        for (int i = 0; i < metrics; i++) lsbs[i] = (flags & 1) != 0 ? xMins[i] : s.S16();
        for (int i = metrics; i < numGlyphs; i++) lsbs[i] = (flags & 2) != 0 ? xMins[i] : s.S16();
        // Full metrics take four bytes each and the trailing glyphs two bytes of bearing each.
        var hmtx = new byte[metrics * 4 + (numGlyphs - metrics) * 2];
        for (int i = 0; i < metrics; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(i * 4), (ushort)advances[i]);
            BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(i * 4 + 2), lsbs[i]);
        }
        for (int i = metrics; i < numGlyphs; i++)
            BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(metrics * 4 + (i - metrics) * 2), lsbs[i]);
        return hmtx;
    }

    /// <summary>
    /// Writes the low 16 bits big-endian, so -1 becomes FF FF and larger values are truncated.
    /// </summary>
    static void Write16(MemoryStream o, int v)
    {
        o.WriteByte((byte)(v >> 8));
        o.WriteByte((byte)v);
    }
}
