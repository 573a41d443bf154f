namespace PdfPecker.Rendering.Images;

internal sealed partial class Jbig2Decoder
{
    /// <summary>7.4.4: the patterns, decoded as one collective bitmap and cut into equal cells.</summary>
    Bitmap[] DecodePatternDictionary(Segment seg)
    {
        if (seg.Length < PatternDictionaryHeaderLength)
            throw new InvalidDataException("Short JBIG2 pattern dictionary.");
        var r = seg.Reader();
        var flags = new PatternDictionaryFlags(r.U8());
        int width = r.U8();
        int height = r.U8();
        var grayMax = r.U32();
        // gridMax must stay under MaxSymbols so the number of patterns stays bounded.
        if (width == 0 || height == 0 || grayMax >= MaxSymbols)
            throw new InvalidDataException("Bad JBIG2 pattern dictionary.");
        var count = (int)grayMax + 1;
        var collectiveWidth = (long)count * width;
        if (collectiveWidth > int.MaxValue)
            throw new InvalidDataException("Bad JBIG2 pattern dictionary.");
        Bitmap collective;
        if (flags.Mmr)
            collective = DecodeGenericMmr(seg.Data[..seg.End], r.Position, (int)collectiveWidth, height, out _);
        else
        {
            // The first adaptive pixel is minus the pattern width, so each pixel is coded against
            // the one a whole pattern back; widths over 128 use -128.
            sbyte[] at = [(sbyte)(-Math.Min(width, 128)), 0, -3, -1, 2, -2, -2, -2];
            var mq = new MqDecoder(seg.Data, r.Position, seg.End);
            collective = DecodeGenericArith(mq, new byte[GenericContextSize(flags.Template)], (int)collectiveWidth, height,
                flags.Template, false, at);
        }
        var patterns = new Bitmap[count];
        for (var i = 0; i < count; i++)
            patterns[i] = Crop(collective, i * width, 0, width, height);
        return patterns;
    }

    /// <summary>7.4.5: a grid of patterns, each picked by a gray-scale value, drawn over the region's default pixel.</summary>
    Region? DecodeHalftoneRegion(Segment seg)
    {
        var r = seg.Reader();
        var info = RegionInfo.Read(ref r);
        if (seg.End - r.Position < HalftoneHeaderLength)
            return null;
        var flags = new HalftoneRegionFlags(r.U8());
        var gridWidth = r.U32();
        var gridHeight = r.U32();
        var gridX = r.S32();
        var gridY = r.S32();
        var vectorX = r.U16();
        var vectorY = r.U16();
        var patterns = FirstReferredPatterns(seg);
        if (patterns is null || patterns.Length == 0 || info.W <= 0 || info.H <= 0)
            return null;
        var area = (long)info.W * info.H;
        // Neither the region nor the grid may be larger than the image, which stops a huge grid
        // drawing into a tiny region.
        if (area > _imagePixels || gridWidth == 0 || gridHeight == 0 || gridWidth > area || gridHeight > area)
            return null;
        var cells = (long)gridWidth * gridHeight;
        if (cells > area)
            return null;
        var grid = new HalftoneGrid((int)gridWidth, (int)gridHeight, gridX, gridY, vectorX, vectorY);
        // Each grid cell is charged 4 up front, before the gray-scale planes are decoded.
        Work(cells * 4);
        var region = NewBitmap(info.W, info.H);
        region.Fill(flags.DefaultPixel);
        var skip = flags.EnableSkip ? SkippedCells(grid, patterns[0], info) : null;
        // The bits per gray value cover the pattern count: 5 patterns need 3 bitplanes.
        var gray = DecodeGrayScaleImage(seg, r.Position, flags, grid, CeilLog2(patterns.Length), skip);
        DrawPatterns(region, grid, gray, patterns, skip, flags.Op);
        return new(region, info);
    }

    Bitmap[]? FirstReferredPatterns(Segment seg)
    {
        foreach (var r in seg.Refs)
            if (_patterns.TryGetValue(r, out var patterns))
                return patterns;
        return null;
    }

    /// <summary>The cells whose pattern would land wholly outside the region.</summary>
    Bitmap SkippedCells(HalftoneGrid grid, Bitmap pattern, RegionInfo info)
    {
        var patW = pattern.W;
        var patH = pattern.H;
        var skip = NewBitmap(grid.Width, grid.Height);
        for (var mg = 0; mg < grid.Height; mg++)
        {
            for (var ng = 0; ng < grid.Width; ng++)
            {
                var (xp, yp) = grid.CellPosition(mg, ng);
                if (xp + patW <= 0 || xp >= info.W || yp + patH <= 0 || yp >= info.H)
                    skip.P[mg * grid.Width + ng] = 1;
            }
        }
        return skip;
    }

    /// <summary>
    /// Annex C.5: the gray-scale image, decoded the ordinary generic way one bitplane at a time from the most significant
    /// down, each plane Gray-decoded against the one above it.
    /// </summary>
    int[] DecodeGrayScaleImage(Segment seg, int start, HalftoneRegionFlags flags,
        HalftoneGrid grid, int bpp, Bitmap? skip)
    {
        var width = grid.Width;
        var height = grid.Height;
        var gray = new int[width * height];
        // With a single pattern there are no bitplanes and every cell takes pattern 0.
        if (bpp == 0)
            return gray;
        var template = flags.Template;
        // Gray-scale images get their own adaptive pixels, so they aren't the dictionary's.
        sbyte[] templatePixels = template switch
        {
            0 => [3, -1, -3, -1, 2, -2, -2, -2],
            1 => [3, -1, 0, 0, 0, 0, 0, 0],
            _ => [2, -1, 0, 0, 0, 0, 0, 0],
        };
        var at = templatePixels;
        // Arithmetic planes share one decoder and one set of contexts; MMR planes run one after
        // another.
        var mq = flags.Mmr ? null : new MqDecoder(seg.Data, start, seg.End);
        var cx = new byte[GenericContextSize(template)];
        var position = start;
        Bitmap? previous = null;
        for (var j = bpp - 1; j >= 0; j--)
        {
            Bitmap plane;
            if (flags.Mmr)
            {
                plane = DecodeGenericMmr(seg.Data[..seg.End], position, width, height, out position);
            }
            else
            {
                // Skipped cells stay 0 in each plane, and so their gray value is 0 too.
                plane = DecodeGenericArith(mq!, cx, width, height, template, false, at, skip);
            }
            // The Gray code: plane j is this bit of the binary value XOR the one the next most significant bit gave it.
            if (previous is not null)
                for (var i = 0; i < plane.P.Length; i++)
                    plane.P[i] ^= previous.P[i];
            for (var i = 0; i < gray.Length; i++)
                gray[i] |= plane.P[i] << j;
            previous = plane;
        }
        return gray;
    }

    /// <summary>Each grid cell gets the pattern its gray value picks, clamped to the dictionary's last pattern.</summary>
    void DrawPatterns(Bitmap region, HalftoneGrid grid, int[] gray, Bitmap[] pats, Bitmap? skip, CombinationOperator op)
    {
        var patW = pats[0].W;
        var patH = pats[0].H;
        for (var mg = 0; mg < grid.Height; mg++)
        {
            for (var ng = 0; ng < grid.Width; ng++)
            {
                var i = mg * grid.Width + ng;
                if (skip is not null && skip.P[i] != 0)
                    continue;
                // Cells whose pattern lands wholly outside the region are left out.
                var (xp, yp) = grid.CellPosition(mg, ng);
                // Gray values past the last pattern fall back to the last pattern instead of
                // failing.
                var g = Math.Min(gray[i], pats.Length - 1);
                // This test repeats the skip test, so cells lying wholly outside are dropped even
                // when skipping is off.
                if (xp > -patW && yp > -patH && xp < region.W && yp < region.H)
                {
                    Work((long)patW * patH + 4);
                    region.Compose(pats[g], (int)xp, (int)yp, op);
                }
            }
        }
    }
}
