using System;
using System.IO;

namespace PdfPecker.Rendering.Images;

/// <summary>
/// The image decoder for <c>DCTDecode</c> streams.
/// </summary>
/// <remarks>
/// A baseline and progressive JPEG decoder. It keeps every sample at its
/// native size and in its native colour space, reading Adobe's APP14 marker
/// and the JFIF marker to decide whether the colour transform applies.
/// </remarks>
internal sealed class JpegDecoder
{
    private const byte MarkerPrefix        = 0xFF;
    private const byte StuffedZero         = 0x00;
    private const byte Temporary           = 0x01;
    private const byte BaselineFrame       = 0xC0;
    private const byte ExtendedFrame       = 0xC1;
    private const byte ProgressiveFrame    = 0xC2;
    private const byte DefineHuffmanTables = 0xC4;
    private const byte Restart0            = 0xD0;
    private const byte Restart7            = 0xD7;
    private const byte StartOfImage        = 0xD8;
    private const byte EndOfImage          = 0xD9;
    private const byte StartOfScan         = 0xDA;
    private const byte DefineQuantizationTables = 0xDB;
    private const byte DefineRestartInterval    = 0xDD;
    private const byte App0                     = 0xE0;
    private const byte App14                    = 0xEE;

    private const int SupportedPrecision = 8;
    private const int MaxComponents      = 4;
    private const int TableSlots         = 4;
    private const int BlockSize          = 8 * 8;

    private const int AdobeMinLength    = 12;
    private const int AdobeTransformOffset = 11;  // eleven bytes in, after the min-length guard.
    private const int JfifMinLength     = 7;
    private const int NoAdobeSegment    = -1;
    private const int AdobeYcck         = 2;
    private const int AdobeNoTransform  = 0;
    private readonly byte[] _data;
    private int _pos;

    private int _width;
    private int _height;
    private int _mcusX;
    private int _mcusY;
    private int _hMax;
    private int _vMax;
    private readonly ushort[][]     _quantization = new ushort[TableSlots][];
    private readonly HuffmanTable?[] _dcTables    = new HuffmanTable?[TableSlots];
    private readonly HuffmanTable?[] _acTables    = new HuffmanTable?[TableSlots];
    private Component[] _components = Array.Empty<Component>();
    private bool  _progressive;
    private int   _restartInterval;
    private bool  _jfif;
    private int   _adobeTransform = NoAdobeSegment;
    private bool? _colorTransform;
    private BitReader _bits;
    private int _eobRun;

    private JpegDecoder(byte[] data) { this._data = data; }

    /// <summary>
    /// Decode a JPEG, or null when the bytes are not one we can parse.
    /// The interleaved samples come back with the width, the height and
    /// the component count.
    /// </summary>
    public static (byte[] samples, int width, int height, int components)? Decode(byte[] data)
        => Decode(data, colorTransform: default);

    /// <summary>
    /// As Decode, but for three-component images the caller says whether
    /// the colour transform applies rather than leaving it to the markers.
    /// Some JPEGs carry an Adobe APP14 marker with the transform flag zero,
    /// meaning "leave the colours alone", yet hold YCbCr anyway; the PDF
    /// filter knows the stream dictionary's ColorTransform.
    /// </summary>
    public static (byte[] samples, int width, int height, int components)? Decode(
        byte[] data, bool? colorTransform)
    {
        // A null colorTransform leaves the choice to the markers.
        var decoder = new JpegDecoder(data) { _colorTransform = colorTransform };
        // Malformed data surfaces as index, argument, invalid-data or overflow exceptions. Only
        // those are caught; any other propagates.
        try
        {
            var pixels = decoder.ReadImage();
            return pixels is null ? null : (pixels, decoder._width, decoder._height, decoder._components.Length);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or InvalidDataException or OverflowException)
        {
            // A stream truncated mid-entropy still leaves what the reader
            // did parse. Emit it, blocks it never reached staying grey,
            // rather than erasing the image.
            if (!decoder.HasSupportedFrame) { return null; }
            try
            {
                // Output can fail on a half-built state, and that returns null.
                return (decoder.Output(), decoder._width, decoder._height, decoder._components.Length);
            }
            catch (Exception rescue) when (rescue is IndexOutOfRangeException or ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Whether the parsed frame header has one, three or four components
    /// and a width: what a salvage requires before it is worth attempting.
    /// </summary>
    private bool HasSupportedFrame
    {
        get
        {
            var count = _components.Length;
            // Two components are refused because Output handles only one, three or four.
            return (count == 1 || count is 3 or 4) && _width > 0;
        }
    }

    private byte[]? ReadImage()
    {
        var data = _data;
        // A JPEG must open with the SOI marker.
        if (data.Length < 4 || data[0] != MarkerPrefix || data[1] != StartOfImage) { return null; }

        _pos = 2;
        var decoded = false;
        while (_pos < data.Length)
        {
            // Bytes between segments that are not a marker prefix are skipped one at a time.
            if (data[_pos] != MarkerPrefix) { _pos++; continue; }

            var marker = data[_pos + 1];
            if (marker == MarkerPrefix) { _pos++; continue; } // fill byte
            _pos += 2;

            if (marker == EndOfImage) { break; }

            // Standalone markers carry no length field.
            if (IsStandalone(marker)) { continue; }

            var length = ReadUInt16(_pos);
            // The length counts its own two bytes: the payload starts at _pos + 2 and the next
            // segment at _pos + length.
            var end = _pos + length;
            var at = _pos + 2;

            switch (marker)
            {
                case DefineQuantizationTables:
                    ReadQuantizationTables(at, end);
                    break;

                case DefineHuffmanTables:
                    ReadHuffmanTables(at, end);
                    break;

                case BaselineFrame:
                case ExtendedFrame:
                case ProgressiveFrame:
                    // An extended sequential frame is decoded as a baseline one.
                    _progressive = marker == ProgressiveFrame;
                    ReadFrameHeader(at);
                    decoded = true;
                    break;

                case DefineRestartInterval:
                    _restartInterval = ReadUInt16(at);
                    break;

                case App14 when length >= AdobeMinLength && StartsWith(at, "Adobe"u8):
                    _adobeTransform = data[at + AdobeTransformOffset];
                    break;

                case App0 when length >= JfifMinLength && StartsWith(at, "JFIF"u8):
                    _jfif = true;
                    break;

                case StartOfScan:
                    // A scan before any frame header has no components to decode into.
                    if (!decoded) { return null; }
                    _pos = ReadScan(at);
                    // ReadScan returns the position of the marker after the entropy data, so the
                    // length-based skip below must not apply.
                    continue;

                default:
                    // SOFn variants we do not decode: the lossless,
                    // hierarchical and arithmetic-coded frames.
                    if (IsUnsupportedFrame(marker)) { return null; }
                    break;
            }

            _pos = end;
        }

        // Data that ends without EOI still yields whatever was decoded.
        return decoded && HasSupportedFrame ? Output() : null;
    }

    private static bool IsStandalone(byte marker) =>
        marker is (>= Restart0 and <= Restart7) or StartOfImage or Temporary or StuffedZero;

    private static bool IsUnsupportedFrame(byte marker) =>
        marker is 0xC3 or (>= 0xC5 and <= 0xC7) or (>= 0xC9 and <= 0xCB) or (>= 0xCD and <= 0xCF);

    private int ReadUInt16(int at) => (_data[at] << 8) | _data[at + 1];

    private bool StartsWith(int at, ReadOnlySpan<byte> text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (_data[at + i] != text[i]) { return false; }
        }

        return true;
    }

    private void ReadQuantizationTables(int p, int end)
    {
        var data = _data;
        while (p < end)
        {
            // Pq 0 means one byte per entry, otherwise two bytes big-endian. The mask keeps Tq
            // within the four table slots.
            var pq = data[p] >> 4;
            var tq = data[p] & 0x3;
            p++;

            var table = new ushort[BlockSize];
            for (var i = 0; i < BlockSize; i++)
            {
                // The stream writes the matrix in zigzag order, not ours.
                table[ZigZag[i]] = pq == 0 ? data[p + i] : (ushort)((data[p + 2 * i] << 8) | data[p + 2 * i + 1]);
            }
            p += pq == 0 ? BlockSize : BlockSize * 2;
            _quantization[tq] = table;
        }
    }

    private void ReadHuffmanTables(int p, int end)
    {
        var data = _data;
        // Number of codes of each length, indexed 1 to 16: no Huffman code is longer.
        Span<int> lengths = stackalloc int[17];

        // Each table needs its class byte and sixteen counts; a shorter tail is ignored.
        while (p + 1 + 16 <= end)
        {
            var tc = data[p] >> 4;
            var th = data[p] & 0x3;
            p++;

            var total = 0;
            for (var i = 1; i <= 16; i++)
            {
                lengths[i] = data[p + i - 1];
                total += lengths[i];
            }
            p += 16;

            // Only the values present in the segment are taken. p still advances by the full
            // total, which ends the loop when the counts overrun the segment.
            var values = data.AsSpan(p, Math.Min(total, end - p)).ToArray();
            p += total;

            var table = new HuffmanTable(lengths, values);
            if (tc == 0) { _dcTables[th] = table; }
            else { _acTables[th] = table; }
        }
    }

    private void ReadFrameHeader(int p)
    {
        var data = _data;
        if (data[p] != SupportedPrecision) { throw new InvalidDataException("Only 8-bit JPEG is supported."); }

        _height = ReadUInt16(p + 1);
        _width = ReadUInt16(p + 3);
        var count = data[p + 5];
        if (_width <= 0 || count is < 1 or > MaxComponents) { throw new InvalidDataException("Bad JPEG frame."); }
        // A producer writes a height of zero when it is not known ahead;
        // such a frame is taken as one line high.
        if (_height == 0) { _height = 1; }

        // Refuse a frame too large to allocate before allocating it.
        if ((long)_width * _height > 100_000_000L) { throw new InvalidDataException("JPEG too large."); }

        var components = new Component[count];
        _hMax = 1;
        _vMax = 1;
        for (var i = 0; i < count; i++)
        {
            var at = p + 6 + i * 3;
            // Sampling factors of zero are raised to 1, so every component has at least one block
            // per MCU.
            var component = new Component(
                id: data[at],
                h: Math.Max(1, data[at + 1] >> 4),
                v: Math.Max(1, data[at + 1] & 0xF),
                quantizationTable: data[at + 2] & 0x3);
            components[i] = component;
            _hMax = Math.Max(_hMax, component.H);
            _vMax = Math.Max(_vMax, component.V);
        }

        // Whole MCUs cover the image: width 100 with hMax 2 gives (100 + 15) / 16 = 7 MCUs, 112
        // samples wide.
        _mcusX = (_width + 8 * _hMax - 1) / (8 * _hMax);
        _mcusY = (_height + 8 * _vMax - 1) / (8 * _vMax);

        foreach (var component in components)
        {
            component.BlocksPerLine = _mcusX * component.H;
            component.BlocksPerColumn = _mcusY * component.V;
            // Blocks no scan reaches keep zero coefficients and come out flat grey, 128.
            component.Coefficients = new short[component.BlocksPerLine * component.BlocksPerColumn * BlockSize];
        }

        _components = components;
    }

    // -- Output: IDCT, upsampling, colour conversion ----------------------

    private byte[] Output()
    {
        BuildPlanes();

        var width = _width;
        var height = _height;
        var count = _components.Length;
        // Width times height is capped at 100,000,000 in ReadFrameHeader, so even four components
        // stay within int.
        var pixels = new byte[width * height * count];
        var transform = UsesColorTransform();

        var channels = new byte[count][];
        for (var c = 0; c < count; c++)
        {
            channels[c] = new byte[width];
        }

        for (var y = 0; y < height; y++)
        {
            for (var c = 0; c < count; c++)
            {
                UpsampleRow(_components[c], y, channels[c]);
            }

            var line = pixels.AsSpan(y * width * count, width * count);
            switch (count)
            {
                case 1:
                    channels[0].CopyTo(line);
                    break;

                case 3 when transform:
                    YccToRgbRow(channels[0], channels[1], channels[2], line, 3);
                    break;

                case 3:
                    Interleave(channels[0], channels[1], channels[2], line, 3);
                    break;

                // Only four components reach here, since both callers require one, three or four.
                default:
                    if (transform) { YcckToCmyRow(channels[0], channels[1], channels[2], line); }
                    else { Interleave(channels[0], channels[1], channels[2], line, 4); }

                    // The K channel is copied unchanged, whether or not YCCK conversion ran.
                    for (int i = 0, p = 3; i < width; i++, p += 4) { line[p] = channels[3][i]; }
                    break;
            }
        }

        return pixels;
    }

    // Adobe convention: transform flag 0 for three components means
    // already RGB; otherwise treat as YCbCr. YCCK is 2. Absent the segment,
    // three components are YCbCr and four are left as they are.
    private bool UsesColorTransform() => _components.Length switch
    {
        3 => _colorTransform ?? (_adobeTransform != AdobeNoTransform || _jfif),
        4 => _adobeTransform == AdobeYcck,
        _ => false,
    };

    // The IDCT turns each 8x8 block of coefficients into eight rows of eight
    // samples, parked in a plane per component at its sampling resolution.
    private void BuildPlanes()
    {
        // One workspace serves every block, because the column pass writes all 64 entries before
        // the row pass reads any.
        Span<int> workspace = stackalloc int[BlockSize];
        foreach (var c in _components)
        {
            var quantization = QuantizationTable(c.QuantizationTable);
            c.PlaneStride = c.BlocksPerLine * 8;
            // The plane is padded to whole blocks; its stride is the padded width.
            c.Plane = new byte[c.PlaneStride * c.BlocksPerColumn * 8];

            for (var blockRow = 0; blockRow < c.BlocksPerColumn; blockRow++)
            {
                for (var blockColumn = 0; blockColumn < c.BlocksPerLine; blockColumn++)
                {
                    Idct(
                        block: c.Coefficients.AsSpan((blockRow * c.BlocksPerLine + blockColumn) * BlockSize, BlockSize),
                        q: quantization,
                        plane: c.Plane,
                        offset: blockRow * 8 * c.PlaneStride + blockColumn * 8,
                        stride: c.PlaneStride,
                        v: workspace);
                }
            }

            c.Coefficients = Array.Empty<short>(); // The planes are all that follow.
        }
    }

    private ushort[] QuantizationTable(int slot)
    {
        // A missing slot falls back to the first defined table, and with none defined to a flat
        // table of ones, which leaves coefficients unscaled.
        return _quantization[slot] is { } table ? table : First() ?? Flat();

        ushort[]? First()
        {
            foreach (var t in _quantization) { if (t is not null) { return t; } }
            return null;
        }

        ushort[] Flat()
        {
            var t = new ushort[BlockSize];
            ((Span<ushort>)t).Fill(1);
            return t;
        }
    }

    // Plain replication from the plane's own resolution up to the largest.
    private void UpsampleRow(Component c, int y, byte[] row)
    {
        // V 1 with vMax 2 maps output rows 4 and 5 to plane row 2.
        var sourceRow = y * c.V / _vMax * c.PlaneStride;
        if (c.H == _hMax)
        {
            // Only the first _width samples are copied; the stride also holds block padding.
            c.Plane.AsSpan(sourceRow, _width).CopyTo(row);
            return;
        }

        var plane = c.Plane;
        for (var x = 0; x < row.Length; x++)
        {
            // H 1 with hMax 2 maps columns 6 and 7 to sample 3.
            row[x] = plane[sourceRow + x * c.H / _hMax];
        }
    }

    private static void Interleave(byte[] c0, byte[] c1, byte[] c2, Span<byte> line, int stride)
    {
        for (int x = 0, p = 0; x < c0.Length; x++, p += stride)
        {
            line[p] = c0[x];
            line[p + 1] = c1[x];
            line[p + 2] = c2[x];
        }
    }

    private static void YccToRgbRow(byte[] y, byte[] cb, byte[] cr, Span<byte> line, int stride)
    {
        for (int x = 0, p = 0; x < y.Length; x++, p += stride)
        {
            YccToRgb(y[x], cb[x], cr[x], line.Slice(p, 3));
        }
    }

    /// <summary>
    /// YCCK: the YCC part converts to RGB, which inverted gives CMY; the
    /// K channel is left to the caller untouched.
    /// </summary>
    private static void YcckToCmyRow(byte[] y, byte[] cb, byte[] cr, Span<byte> line)
    {
        for (int x = 0, p = 0; x < y.Length; x++, p += 4)
        {
            var rgb = line.Slice(p, 3);
            YccToRgb(y[x], cb[x], cr[x], rgb);
            // Inverting RGB gives CMY. The results stay within 0 to 255.
            rgb[0] = (byte)(255 - rgb[0]);
            rgb[1] = (byte)(255 - rgb[1]);
            rgb[2] = (byte)(255 - rgb[2]);
        }
    }

    private const int CrToR    = 91881;  // 1.402   * 65536
    private const int CbToG    = 22554;  // 0.34414 * 65536
    private const int CrToG    = 46802;  // 0.71414 * 65536
    private const int CbToB    = 116130; // 1.772   * 65536
    private const int FixedHalf = 32768;

    private static void YccToRgb(int y, int cb, int cr, Span<byte> rgb)
    {
        cb -= 128;
        cr -= 128;
        // Shifting Y up 16 bits puts it on the constants' scale, and FixedHalf rounds to nearest.
        // Y 100 with Cb and Cr at 128 gives 100 in all three channels.
        var lum = y << 16;

        rgb[0] = ClampToByte((lum + CrToR * cr + FixedHalf) >> 16);
        rgb[1] = ClampToByte((lum - CbToG * cb - CrToG * cr + FixedHalf) >> 16);
        rgb[2] = ClampToByte((lum + CbToB * cb + FixedHalf) >> 16);
    }

    private static byte ClampToByte(int x) => (byte)(x < 0 ? 0 : (x > 255 ? 255 : x));

    /// <summary>
    /// Fixed-point inverse DCT after the method of Loeffler, Ligtenberg
    /// and Moschytz, as in libjpeg's "islow": a column pass into the
    /// workspace, then a row pass into the plane, in integers only.
    /// </summary>
    private static void Idct(ReadOnlySpan<short> block, ushort[] q, byte[] plane, int offset, int stride, Span<int> v)
    {
        // Column pass. A column whose seven AC terms are all zero collapses
        // to its scaled DC term.
        for (var i = 0; i < 8; i++)
        {
            if (block[8 + i] == 0 && block[16 + i] == 0 && block[24 + i] == 0 && block[32 + i] == 0
                && block[40 + i] == 0 && block[48 + i] == 0 && block[56 + i] == 0)
            {
                // Multiplying by 4 matches the full path. A lone s0 becomes s0 * 4096, and (s0 *
                // 4096 + 512) >> 10 is exactly s0 * 4, so the shortcut changes no result.
                var dc = block[i] * q[i] * 4;
                for (var r = 0; r < 8; r++) { v[r * 8 + i] = dc; }
                continue;
            }

            Idct1D(
                block[i] * q[i], block[8 + i] * q[8 + i], block[16 + i] * q[16 + i], block[24 + i] * q[24 + i],
                block[32 + i] * q[32 + i], block[40 + i] * q[40 + i], block[48 + i] * q[48 + i], block[56 + i] * q[56 + i],
                out var x0, out var x1, out var x2, out var x3, out var t0, out var t1, out var t2, out var t3);

            x0 += ColumnRounding;
            x1 += ColumnRounding;
            x2 += ColumnRounding;
            x3 += ColumnRounding;

            // Output rows pair up: row r and row 7 - r share x and t with opposite signs.
            v[i] = (x0 + t3) >> ColumnShift;
            v[56 + i] = (x0 - t3) >> ColumnShift;
            v[8 + i] = (x1 + t2) >> ColumnShift;
            v[48 + i] = (x1 - t2) >> ColumnShift;
            v[16 + i] = (x2 + t1) >> ColumnShift;
            v[40 + i] = (x2 - t1) >> ColumnShift;
            v[24 + i] = (x3 + t0) >> ColumnShift;
            v[32 + i] = (x3 - t0) >> ColumnShift;
        }

        // Row pass: the 128 level shift is folded into the rounding term.
        for (var r = 0; r < 8; r++)
        {
            int row = r * 8;
            Idct1D(
                v[row], v[row + 1], v[row + 2], v[row + 3], v[row + 4], v[row + 5], v[row + 6], v[row + 7],
                out var x0, out var x1, out var x2, out var x3, out var t0, out var t1, out var t2, out var t3);

            x0 += RowRoundingAndLevelShift;
            x1 += RowRoundingAndLevelShift;
            x2 += RowRoundingAndLevelShift;
            x3 += RowRoundingAndLevelShift;
            var target = offset + r * stride;
            plane[target] = ClampToByte((x0 + t3) >> RowShift);
            plane[target + 7] = ClampToByte((x0 - t3) >> RowShift);
            plane[target + 1] = ClampToByte((x1 + t2) >> RowShift);
            plane[target + 6] = ClampToByte((x1 - t2) >> RowShift);
            plane[target + 2] = ClampToByte((x2 + t1) >> RowShift);
            plane[target + 5] = ClampToByte((x2 - t1) >> RowShift);
            plane[target + 3] = ClampToByte((x3 + t0) >> RowShift);
            plane[target + 4] = ClampToByte((x3 - t0) >> RowShift);
        }
    }

    /// <summary>
    /// One eight-point pass: the even part from s0, s2, s4 and s6 into
    /// x0 to x3, the odd part from s1, s3, s5 and s7 into t0 to t3. The
    /// caller forms the eight outputs as their sums and differences.
    /// </summary>
    private static void Idct1D(
        int s0, int s1, int s2, int s3, int s4, int s5, int s6, int s7,
        out int x0, out int x1, out int x2, out int x3, out int t0, out int t1, out int t2, out int t3)
    {
        var z2 = s2;
        var z3 = s6;

        var z1 = (z2 + z3) * F0541;
        t2 = z1 - z3 * F1847;
        t3 = z1 + z2 * F0765;

        z2 = s0;
        z3 = s4;

        // 4096 is 1.0 at the constants' twelve-bit scale.
        t0 = (z2 + z3) * 4096;
        t1 = (z2 - z3) * 4096;

        x0 = t0 + t3;
        x3 = t0 - t3;
        x1 = t1 + t2;
        x2 = t1 - t2;

        t0 = s7;
        t1 = s5;
        t2 = s3;
        t3 = s1;

        z3 = t0 + t2;
        var z4 = t1 + t3;
        z1 = t0 + t3;
        z2 = t1 + t2;

        var z5 = (z3 + z4) * F1175;
        t0 *= F0298;
        t1 *= F2053;
        t2 *= F3072;
        t3 *= F1501;
        z1 = z5 - z1 * F0899;
        z2 = z5 - z2 * F2562;
        z3 *= -F1961;
        z4 *= -F0390;

        t3 += z1 + z4;
        t2 += z2 + z3;
        t1 += z2 + z4;
        t0 += z1 + z3;
    }

    // Rotation constants, each the named factor times 4096.
    private const int F0298 = 1223;
    private const int F0390 = 1598;
    private const int F0541 = 2217;
    private const int F0765 = 3135;
    private const int F0899 = 3686;
    private const int F1175 = 4816;
    private const int F1501 = 6149;
    private const int F1847 = 7568;
    private const int F1961 = 8035;
    private const int F2053 = 8410;
    private const int F2562 = 10498;
    private const int F3072 = 12586;

    private const int ColumnShift         = 10;  // twelve constant bits, less the two kept for the row pass.
    private const int RowShift            = 17;  // twelve constant bits, the two kept bits and three for the 8x8 scaling.
    private const int ColumnRounding      = 1 << 9;  // (ColumnShift - 1).
    /// <summary>
    /// Adding 128 &lt;&lt; RowShift before the shift adds exactly 128 to every sample, and 1
    /// &lt;&lt; (RowShift - 1) rounds half up. An all-zero block gives (0 + 16777216 + 65536)
    /// &gt;&gt; 17 = 128, mid grey. A block whose only coefficient is a DC of 8 with quantizer 1
    /// gives 129 everywhere.
    /// </summary>
    private const int RowRoundingAndLevelShift = (128 << RowShift) + (1 << (RowShift - 1));  // RowShift - 1, plus the level shift.

    // -- Scan decoding -----------------------------------------------------
    //
    // A scan's header names the components it codes, their Huffman tables
    // and the band of coefficients it carries. A sequential scan codes
    // every coefficient at once; a progressive one codes one band at a
    // time, and a block is assembled over several scans.

    private const int LastCoefficient = 64 - 1;
    private const int ZeroRunLength   = 16 - 1;

    /// <summary>
    /// Reads the entropy-coded segment most significant bit first, dropping
    /// the stuffed zero after each 0xFF. Once a marker or the end of the
    /// data is reached it hands out zero bits.
    /// </summary>
    private struct BitReader
    {
        private readonly byte[] _data;
        private uint _bits;   // next bits at the high end
        private int _count;   // how many of the 32 are valid
        private bool _hitMarker;

        public BitReader(byte[] data, int position)
        {
            _data = data;
            Position = position;
        }

        /// <summary>
        /// How far into the data the reader has consumed: where the scan
        /// loop resumes its search for the next marker.
        /// </summary>
        public int Position { get; private set; }

        /// <summary>
        /// True once a marker or the end of the data was reached and every
        /// buffered bit has been handed out.
        /// </summary>
        public readonly bool Exhausted => _hitMarker && _count <= 0;

        private void Fill()
        {
            var data = _data;
            // Filling stops once more than 24 bits are valid, so after a call at least 25 are
            // buffered, more than the longest 16-bit code needs.
            while (_count <= 32 - 8)
            {
                var b = 0;
                if (!_hitMarker && Position < data.Length)
                {
                    b = data[Position];
                    if (b == MarkerPrefix)
                    {
                        // A 0xFF as the very last byte is taken as a stuffed data byte, since its
                        // missing follower reads as zero.
                        var next = Position + 1 < data.Length ? data[Position + 1] : 0;
                        if (next == StuffedZero)
                        {
                            Position += 2;
                        }
                        else if (next == MarkerPrefix)
                        {
                            // A prefix of fill bytes is legal: slide one byte
                            // along and read the marker following it.
                            Position += 1;
                            continue;
                        }
                        else
                        {
                            // The marker's 0xFF is not consumed, so Position still points at it
                            // for SyncRestart and NextMarker. From here on only zero bits are
                            // supplied.
                            _hitMarker = true;
                            b = 0;
                        }
                    }
                    else
                    {
                        Position += 1;
                    }
                }
                else if (Position >= data.Length)
                {
                    _hitMarker = true;
                }
                // With at most 24 bits valid, the new byte lands just below them, so the shift 24
                // - _count is never negative. Bytes after a marker or past the end arrive as zero.
                _bits |= (uint)b << (32 - 8 - _count);
                _count += 8;
            }
        }

        public int ReadBits(int n)
        {
            // Without this, _bits >> 32 would shift by zero, because a uint shift count is taken
            // modulo 32, and every buffered bit would come back instead of none.
            if (n == 0) { return 0; }
            if (_count < n) { Fill(); }
            var value = _bits >> (32 - n);
            _bits <<= n;
            _count -= n;
            return (int)value;
        }

        public bool ReadBit() => ReadBits(1) != 0;

        public int Decode(HuffmanTable table)
        {
            if (_count < HuffmanTable.MaxCodeLength) { Fill(); }
            // The top nine bits index the direct table. An entry holds the code length above the
            // value's byte, and is never zero for a real code because the length is at least 1. A
            // zero entry sends the decode to the bit-by-bit search.
            var fast = table.Fast[(int)(_bits >> (32 - 9))];
            if (fast != 0)
            {
                var consumed = fast >> 8;
                _bits <<= consumed;
                _count -= consumed;
                return fast & 0xFF;
            }

            var code = 0;
            for (var length = 1; length <= HuffmanTable.MaxCodeLength; length++)
            {
                code = (code << 1) | (int)(_bits >> 31);
                _bits <<= 1;
                _count--;
                if (code <= table.MaxCode[length])
                {
                    var index = code + table.ValueOffset[length];
                    // The counts can promise more codes than the segment held values for. Such a
                    // code decodes as symbol 0 instead of indexing past Values.
                    return (uint)index >= (uint)table.Values.Length ? 0 : table.Values[index];
                }
            }

            // When no code of up to 16 bits matches, symbol 0 comes back. That ends the AC band of
            // a block and gives a DC difference of zero.
            return 0;
        }

        /// <summary>
        /// Step past the next restart marker. True when one was found; false
        /// when another marker or the end of the data comes first.
        /// </summary>
        public bool SyncRestart()
        {
            var data = _data;
            // The search starts at Position, which may already sit on the restart marker where the
            // reader stopped. Stuffed zeros and fill bytes are stepped over.
            for (var p = Position; p + 1 < data.Length; p++)
            {
                if (data[p] != MarkerPrefix) { continue; }
                var b = data[p + 1];
                if (b >= Restart0 && b <= Restart7)
                {
                    // Any bits still buffered go: the next interval starts on a byte.
                    this = new BitReader(data, p + 2);
                    return true;
                }
                else if (b == StuffedZero || b == MarkerPrefix) { continue; }
                else { this = new BitReader(data, p); return false; }
            }
            // At the end of the data the reader is left as it was.
            return false;
        }
    }

    /// <summary>
    /// Standard <c>ZigZag</c>: the stream numbers coefficients
    /// diagonally, natural order is by rows and columns. The tail repeats
    /// the last position so an overlong run stays in range.
    /// </summary>
    private static readonly byte[] ZigZag = {
         0,  1,  8, 16,  9,  2,  3, 10, 17, 24, 32, 25, 18, 11,  4,  5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13,  6,  7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
        63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63,
    };

    private sealed class Component
    {
        public readonly int Id, H, V, QuantizationTable;
        public int BlocksPerLine, BlocksPerColumn;
        public short[] Coefficients = Array.Empty<short>();
        public int DcPrediction;
        public int DcTable, AcTable;
        public byte[] Plane = Array.Empty<byte>();
        public int PlaneStride;

        public Component(int id, int h, int v, int quantizationTable)
        {
            Id = id;
            H = h;
            V = v;
            QuantizationTable = quantizationTable;
        }
    }

    /// <summary>
    /// A Huffman table in its canonical numbering: codes are numbered in
    /// order of length then value, so each length's codes form a contiguous
    /// range and a code is recognised by comparing it with that range's
    /// end. Codes of up to nine bits are also looked up directly.
    /// </summary>
    private sealed class HuffmanTable
    {
        public const int MaxCodeLength = 16;
        public const int FastBits = 9;
        public readonly byte[] Values;
        public readonly ushort[] Fast = new ushort[1 << FastBits];

        /// <summary>
        /// The largest code of each length, or -1 when the length has none,
        /// and the offset from a code of that length to its value's index.
        /// </summary>
        public readonly int[] MaxCode = new int[MaxCodeLength + 1];
        public readonly int[] ValueOffset = new int[MaxCodeLength + 1];

        /// <summary>
        /// Builds the table from the sixteen length counts (indexed 1 to 16)
        /// and the values in code order.
        /// </summary>
        public HuffmanTable(ReadOnlySpan<int> counts, byte[] values)
        {
            Values = values;

            // Codes are numbered in order of length, and within a length,
            // as the values arrived.
            var huffcode = 0;
            var k = 0;
            for (var l = 1; l <= MaxCodeLength; l++)
            {
                // Two codes of length 2 (00 and 01) get offset 0. The next code, of length 3, is
                // 100 = 4 with k = 2, so its offset is -2 and code 4 maps to value index 2.
                ValueOffset[l] = k - huffcode;
                for (var i = 0; i < counts[l]; i++)
                {
                    // A code of nine bits or fewer fills every slot of the
                    // direct table that it prefixes, with its length and value.
                    if (l <= FastBits && k < values.Length)
                    {
                        // The 2-bit code 01 fills the 128 slots from 128 to 255: 01 followed by
                        // every seven-bit tail.
                        var spare = FastBits - l;
                        ((Span<ushort>)Fast).Slice(huffcode << spare, 1 << spare)
                            .Fill((ushort)((l << 8) | values[k]));
                    }

                    k++;
                    huffcode++;
                }
                // A length without codes gets -1, which a code never undercuts, since codes are
                // never negative, so the search passes over that length.
                MaxCode[l] = counts[l] > 0 ? huffcode - 1 : -1;
                // Moving to the next length appends a zero bit to the next free code.
                huffcode <<= 1;
            }
        }
    }

    /// <summary>
    /// A scan's band of coefficients: the first and last zigzag positions
    /// it codes, and the high and low bit positions of its successive
    /// approximation.
    /// </summary>
    private readonly record struct ScanBand(int Start, int End, int High, int Low);

    private int ReadScan(int p)
    {
        var data = _data;
        var length = ReadUInt16(p - 2);
        var count = data[p];
        var scanComponents = new Component[count];
        for (var i = 0; i < count; i++)
        {
            var id = data[p + 1 + i * 2];
            var tables = data[p + 2 + i * 2];
            // A scan naming an id absent from the frame falls back to the frame component in the
            // same position, or to the last one.
            var component = FindComponent(id) ?? _components[Math.Min(i, _components.Length - 1)];
            component.DcTable = (tables >> 4) & 0x3;
            component.AcTable = tables & 0x3;
            scanComponents[i] = component;
        }

        var at = p + 1 + count * 2;
        var band = new ScanBand(data[at], data[at + 1], data[at + 2] >> 4, data[at + 2] & 0xF);
        // The segment length counts its own two bytes, so p - 2 + length is the first byte of
        // entropy-coded data.
        _bits = new BitReader(data, p - 2 + length);
        ResetPredictions();

        // A scan of one component is not interleaved: it walks that
        // component's own blocks covering the image, one at a time.
        var single = count == 1;
        int blocksPerLine, total;
        if (single)
        {
            var component = scanComponents[0];
            // A non-interleaved scan covers only the component's own size rounded up to whole
            // blocks, which can be fewer than the MCU-padded BlocksPerLine. Width 17 with H and
            // hMax both 2 gives 3 blocks here against 4 allocated; the rest keep zero
            // coefficients.
            blocksPerLine = (_width * component.H + 8 * _hMax - 1) / (8 * _hMax);
            total = blocksPerLine * ((_height * component.V + 8 * _vMax - 1) / (8 * _vMax));
        }
        else
        {
            blocksPerLine = _mcusX;
            total = _mcusX * _mcusY;
        }

        var interval = _restartInterval;
        for (var n = 0; n < total; n++)
        {
            if (interval > 0 && n > 0 && n % interval == 0)
            {
                // If the restart marker cannot be found, the scan ends and what was decoded
                // stands.
                if (!_bits.SyncRestart()) { break; }
                ResetPredictions();
            }

            // In an interleaved scan n counts MCUs, in a single-component scan blocks, and the
            // restart interval counts the same unit.
            var row = n / blocksPerLine;
            var column = n % blocksPerLine;
            if (single)
            {
                DecodeBlock(scanComponents[0], row, column, band);
            }
            else
            {
                foreach (var component in scanComponents)
                {
                    for (var v = 0; v < component.V; v++)
                    {
                        for (var h = 0; h < component.H; h++)
                        {
                            // These are the component's H by V blocks within this MCU, in row
                            // order.
                            DecodeBlock(component, row * component.V + v, column * component.H + h, band);
                        }
                    }
                }
            }

            // A marker reached before the interval's end: the rest of the
            // scan is missing.
            if (_bits.Exhausted && n + 1 < total && (interval == 0 || (n + 1) % interval != 0)) { break; }
        }

        // The search skips restart markers, stuffed zeros and fill bytes, so ReadImage resumes at
        // the next real marker.
        return NextMarker(_bits.Position);
    }

    #region AC refinement and first scans

    /// <summary>
    /// A progressive AC refinement scan: coefficients already non-zero get
    /// a correction bit each, and a zero run ends where a new coefficient
    /// of plus or minus one bit's weight is placed.
    /// </summary>
    private void DecodeAcRefinement(Component c, Span<short> block, in ScanBand band)
    {
        // With Low 1, a new or refined coefficient moves by 2 or by -2.
        var beingCoded = 1 << band.Low;
        var alreadyPlotted = -1 << band.Low;
        var table = Table(_acTables, c.AcTable);
        var k = band.Start;

        if (_eobRun <= 0)
        {
            while (k <= band.End)
            {
                var s = _bits.Decode(table);
                int count = s >> 4, coded = s & 0xF, change = 0;
                if (coded == 0)
                {
                    // A run of 15 with no value is ZRL. It falls through with change 0, passing
                    // fifteen zero coefficients and then the sixteenth, and refines the non-zero
                    // ones met on the way.
                    if (count < ZeroRunLength)
                    {
                        // Unlike the first scan, this run counts the current block too, because
                        // the tail below still refines it. A count of 2 with extra bits 3 gives 4
                        // + 3 = 7 blocks, this one included.
                        _eobRun = 1 << count;
                        if (count <= 0) { break; }
                        _eobRun += _bits.ReadBits(count);
                        break;
                    }
                }
                else
                {
                    change = _bits.ReadBit() ? beingCoded : alreadyPlotted;
                }

                // Refine the coefficients already plotted until the zero
                // run has been spent on the ones that are still zero.
                while (k <= band.End)
                {
                    var z = ZigZag[k];
                    if (block[z] != 0) { RefineCoefficient(block, z, beingCoded, alreadyPlotted); }
                    else
                    {
                        // A zero coefficient: the new value goes here once
                        // the zero run is spent.
                        if (count == 0)
                        {
                            // Change is 0 only after ZRL, and then the sixteenth zero stays zero.
                            if (change != 0) { block[z] = (short)change; }
                            k++;
                            break;
                        }
                        count--;
                    }
                    k++;
                }
            }
        }

        if (_eobRun > 0)
        {
            // Inside an end-of-band run, non-zero coefficients still take one correction bit each.
            for (; k <= band.End; k++)
            {
                var z = ZigZag[k];
                if (block[z] != 0) { RefineCoefficient(block, z, beingCoded, alreadyPlotted); }
            }
            _eobRun--;
        }
    }

    /// <summary>
    /// A coefficient already non-zero gains the current bit, away from
    /// zero, when the stream says so and the bit is not yet set.
    /// </summary>
    private void RefineCoefficient(Span<short> block, int z, int plusOne, int minusOne)
    {
        if (!_bits.ReadBit()) { return; }
        // The bit is already part of the magnitude; adding it again would count it twice.
        if ((block[z] & plusOne) != 0) { return; }
        // Away from zero: a negative coefficient becomes more negative.
        block[z] = (short)(block[z] >= 0 ? block[z] + plusOne : block[z] + minusOne);
    }
    /// <summary>
    /// A progressive first AC scan of a band; an end-of-band run can span
    /// several blocks.
    /// </summary>
    private void DecodeAcFirst(Component c, Span<short> block, in ScanBand band)
    {
        // A block inside an end-of-band run holds nothing more in this band.
        if (_eobRun > 0) { _eobRun--; return; }
        var table = Table(_acTables, c.AcTable);
        for (var k = band.Start; k <= band.End; k++)
        {
            var s = _bits.Decode(table);
            int count = s >> 4, coded = s & 0xF;
            if (coded == 0)
            {
                if (count < ZeroRunLength)
                {
                    // End the band: this block has nothing more in it, and
                    // the run covers that many following blocks too.
                    _eobRun = (1 << count) - 1;
                    if (count <= 0) { break; }
                    _eobRun += _bits.ReadBits(count);
                    break;
                }
                // Together with the loop's own increment, this skips sixteen zero coefficients.
                k += ZeroRunLength;
            }
            else
            {
                k += count;
                // A run reaching past the last coefficient ends the band with nothing written.
                if (k > LastCoefficient) { break; }
                // Values are stored already shifted to the scan's low bit, so later refinement
                // scans can add the lower bits.
                block[ZigZag[k]] = (short)(Extend(_bits.ReadBits(coded), coded) << band.Low);
            }
        }
    }
    #endregion

    #region Block decoding

    /// <summary>
    /// Decodes one block of a scan into the component's coefficients.
    /// </summary>
    private void DecodeBlock(Component c, int blockRow, int blockColumn, in ScanBand band)
    {
        var block = c.Coefficients.AsSpan((blockRow * c.BlocksPerLine + blockColumn) * BlockSize, BlockSize);
        if (!_progressive) { DecodeSequential(c, block); return; }

        if (band.Start == 0)
        {
            // The DC band: a first scan codes the value, a refinement one bit.
            if (band.High == 0)
            {
                // A first DC scan stores the value shifted to its successive-approximation
                // position.
                block[0] = (short)(DecodeDc(c) << band.Low);
            }
            else if (_bits.ReadBit())
            {
                block[0] |= (short)(1 << band.Low);
            }
        }
        else if (band.High == 0)
        {
            DecodeAcFirst(c, block, band);
        }
        else
        {
            DecodeAcRefinement(c, block, band);
        }
    }

    private int DecodeDc(Component c)
    {
        var category = _bits.Decode(Table(_dcTables, c.DcTable));
        // Extend turns the category's bits into a signed difference. Category 3 with bits 2 gives
        // 2 - 8 + 1 = -5; with bits 5 it gives 5.
        var received = category == 0 ? 0 : Extend(_bits.ReadBits(category), category);
        // Predictions go back to zero at each scan start and at each restart.
        return c.DcPrediction += received; // each block codes its DC as a difference from the last
    }

    /// <summary>
    /// A sequential block: the DC and all 63 AC coefficients in one pass.
    /// </summary>
    private void DecodeSequential(Component c, Span<short> block)
    {
        block[0] = (short)DecodeDc(c);
        var table = Table(_acTables, c.AcTable);
        for (var k = 1; k <= LastCoefficient; k++)
        {
            var s = _bits.Decode(table);
            int count = s >> 4, coded = s & 0xF;
            if (coded == 0)
            {
                if (count != ZeroRunLength) { break; } // EOB
                // With the loop increment, sixteen zero coefficients are skipped.
                k += ZeroRunLength;
            }
            else
            {
                k += count;
                if (k > LastCoefficient) { break; } // truncated block; what is decoded stands
                block[ZigZag[k]] = (short)Extend(_bits.ReadBits(coded), coded);
            }
        }
    }

    /// <summary>
    /// Turns <c>size</c> received bits into a signed value: below half the
    /// range they encode a negative number.
    /// </summary>
    private static int Extend(int bits, int size) =>
        bits < 1 << (size - 1) ? bits - (1 << size) + 1 : bits;

    #endregion

    #region Helpers

    private Component? FindComponent(int id)
    {
        foreach (var c in _components)
        {
            if (c.Id == id) { return c; }
        }
        return null;
    }

    private void ResetPredictions()
    {
        foreach (var c in _components) { c.DcPrediction = 0; }
        // An end-of-band run never carries across a scan or restart boundary.
        _eobRun = 0;
    }

    private int NextMarker(int p)
    {
        var data = _data;
        for (; p + 1 < data.Length; p++)
        {
            if (data[p] == MarkerPrefix && data[p + 1] is not StuffedZero and not (>= Restart0 and <= Restart7) and not MarkerPrefix)
            {
                break;
            }
        }
        return p;
    }

    /// <summary>
    /// The exception is caught in Decode, which then salvages what was parsed.
    /// </summary>
    private static HuffmanTable Table(HuffmanTable?[] tables, int index) =>
        tables[index] ?? throw new InvalidDataException("Undefined Huffman table");
    #endregion
}
