using System;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Content;

/// <summary>PDF functions (PDF 32000-1:2008 §7.10): turning a shading's single t
/// or a tint value into colour components. Types 0, 2 and 3 and arrays of
/// single-output functions are built here; Type 4 by PostScriptFunction.</summary>
internal abstract class PdfFunction
{
    private const int MaxNestingDepth = 8;

    /// <summary>Output (min, max) pairs, or null when absent.</summary>
    protected double[]? Range;

    /// <summary>Input (min, max) pairs.</summary>
    protected double[] Domain = { 0, 1 };

    /// <summary>Evaluates the function. PDF-supplied arguments, including an
    /// undersized <paramref name="input"/>, are treated as untrusted: evaluators
    /// default missing values to 0 rather than throwing.</summary>
    public abstract void Eval(ReadOnlySpan<double> input, Span<double> output);

    /// <summary>Number of input values (Domain pairs), ≥1.</summary>
    public int Inputs => Domain.Length / 2;

    /// <summary>Number of output values: explicit Range, else 1.</summary>
    public virtual int Outputs => Range is null ? 1 : Range.Length / 2;

    /// <summary>Clips one input value to its Domain component.</summary>
    protected double ClipInput(double value, int input)
    {
        // An input index beyond the Domain pairs is passed through unclipped.
        if (2 * input + 1 >= Domain.Length) return value;
        double lo = Domain[2 * input], hi = Domain[2 * input + 1];
        // NaN fails both comparisons, so it is mapped to the lower bound explicitly.
        return value < lo ? lo : value > hi ? hi : double.IsNaN(value) ? lo : value;
    }

    /// <summary>Clips outputs to the Range when one is given.</summary>
    protected void ClipOutput(Span<double> output)
    {
        if (Range is null) return;
        for (int i = 0; i < output.Length && 2 * i + 1 < Range.Length; i++)
            output[i] = Math.Clamp(output[i], Range[2 * i], Math.Max(Range[2 * i], Range[2 * i + 1]));
    }

    /// <summary>Linear interpolation common to the stitching and exponential cases.</summary>
    protected static double Interpolate(double x, double xMin, double xMax, double yMin, double yMax)
        => xMax == xMin ? yMin : yMin + (x - xMin) * (yMax - yMin) / (xMax - xMin);

    /// <summary>Reads the function from a dictionary or stream (Types 0, 2, 3, 4),
    /// or an array of single-output functions combined into one.</summary>
    public static PdfFunction? Create(PdfFile file, PdfObject? obj, int depth = 0)
    {
        // Self-referencing arrays or stitching functions stop here, and any nesting deeper than 8
        // yields null.
        if (depth > MaxNestingDepth) return null;
        var value = file.Resolve(obj);
        if (value is PdfArray array) return CreateCombined(file, array, depth);
        if (value is PdfDict dict) return CreateFromDictionary(file, dict, depth);
        return null;
    }

    private static CombinedFunction? CreateCombined(PdfFile file, PdfArray array, int depth)
    {
        var parts = new System.Collections.Generic.List<PdfFunction>();
        foreach (var item in array.Items)
        {
            var part = Create(file, item, depth + 1);
            // One unreadable part discards the whole combination.
            if (part is null) return null;
            parts.Add(part);
        }
        return parts.Count == 0 ? null : new CombinedFunction(parts);
    }

    private static PdfFunction? CreateFromDictionary(PdfFile file, PdfDict dict, int depth)
    {
        var function = file.GetInt(dict, "FunctionType", -1) switch
        {
            0 when dict is PdfStream stream => (PdfFunction?)SampledFunction.Create(file, stream),
            2 => new ExponentialFunction(file, dict),
            3 => StitchingFunction.Create(file, dict, depth),
            4 when dict is PdfStream stream => PostScriptFunction.Create(file, stream),
            _ => null,
        };
        if (function is null) return null;
        // Domain keeps its default of [0 1] unless at least one pair is given; Range becomes null
        // when fewer than two numbers are given.
        if (file.GetNumbers(dict, "Domain") is { Length: >= 2 } domain) function.Domain = domain;
        function.Range = file.GetNumbers(dict, "Range") is { Length: >= 2 } range ? range : null;
        return function;
    }

    /// <summary>Concatenation of single-output functions over the same inputs: the
    /// n-th part supplies the n-th output. The combined domain is unbounded;
    /// each part clips to its own.</summary>
    private sealed class CombinedFunction : PdfFunction
    {
        private const int PartOutputCapacity = 8;
        private readonly System.Collections.Generic.List<PdfFunction> _parts;

        public CombinedFunction(System.Collections.Generic.List<PdfFunction> parts)
        {
            _parts = parts;
            Domain = new[] { double.MinValue, double.MaxValue };
        }

        public override int Outputs => _parts.Count;

        public override void Eval(ReadOnlySpan<double> input, Span<double> output)
        {
            // Each part writes into an 8-slot buffer, and only its first output is used.
            Span<double> one = stackalloc double[PartOutputCapacity];
            for (int i = 0; i < _parts.Count && i < output.Length; i++)
            {
                _parts[i].Eval(input, one);
                output[i] = one[0];
            }
        }
    }
}

/// <summary>Type 0 sampled function (§7.10.2): a grid of samples over 1 to 4
/// inputs.</summary>
internal sealed partial class SampledFunction : PdfFunction
{
    /// <summary>Limits on the input count and on the total sample count
    /// (grid points × outputs).</summary>
    private const int MaxInputs = 4;
    private const long MaxSamples = 16_000_000;

    private int[] _sizes = [];
    private double[] _encode = [];
    private double[] _decode = [];
    private double[] _samples = [];
    private int _outputs;

    public override int Outputs => _outputs;

    /// <summary>Builds from the dictionary and its decoded samples; null when a
    /// required entry is absent or the grid is too large to hold.</summary>
    public static SampledFunction? Create(PdfFile file, PdfStream stream)
    {
        var size = file.GetNumbers(stream, "Size");
        var range = file.GetNumbers(stream, "Range");
        var domain = file.GetNumbers(stream, "Domain");
        int bits = file.GetInt(stream, "BitsPerSample", 8);
        if (size is null || range is null || domain is null
            || bits is not (1 or 2 or 4 or 8 or 12 or 16 or 24 or 32))
            return null;
        int inputs = domain.Length / 2, outputs = range.Length / 2;
        // Size must give one entry per input.
        if (inputs < 1 || inputs > MaxInputs || outputs < 1 || size.Length < inputs)
            return null;
        var f = new SampledFunction { _outputs = outputs, _sizes = new int[inputs] };
        long points = outputs;
        for (int i = 0; i < inputs; i++)
        {
            // Sizes below 1 are raised to 1. The count is checked after each multiply, so it stays
            // far inside long range.
            f._sizes[i] = Math.Max(1, (int)size[i]);
            if ((points *= f._sizes[i]) > MaxSamples) return null;
        }
        f._encode = file.GetNumbers(stream, "Encode") ?? DefaultEncode(f._sizes);
        f._decode = file.GetNumbers(stream, "Decode") ?? range;
        // Encode and Decode need one pair per input and one pair per output respectively.
        if (f._encode.Length < 2 * inputs || f._decode.Length < 2 * outputs) return null;
        f._samples = ReadSamples(file.DecodeStream(stream), points, bits);
        return f;
    }

    private static double[] DefaultEncode(int[] sizes)
    {
        var e = new double[2 * sizes.Length];
        // The default maps each input onto 0 to size − 1; for example, Size 5 gives [0 4].
        for (int i = 0; i < sizes.Length; i++) e[2 * i + 1] = sizes[i] - 1;
        return e;
    }

    /// <summary>Unpacks the samples, first dimension most significant,
    /// <paramref name="bitsPerSample"/> per value from the top of each byte.</summary>
    private static double[] ReadSamples(byte[] data, long count, int bitsPerSample)
    {
        var samples = new double[count];
        // For 32 bits, 1 << 32 would overflow int, so the maximum comes from uint. For 8 bits, the
        // maximum is 255.
        double max = bitsPerSample == 32 ? 0xFFFFFFFFu : (1 << bitsPerSample) - 1;
        var reader = new SampleReader(data);
        for (long i = 0; i < count; i++) samples[i] = reader.Read(bitsPerSample) / max;
        return samples;
    }

    /// <summary>Where `input` (after Domain clipping and Encode) pins one input's
    /// cell: the lower point index and the remainder (0..1) toward the next.</summary>
    private void LocateInCell(ReadOnlySpan<double> input, int i, out int start, out double fraction)
    {
        // A missing input is read as 0.
        double e = Interpolate(ClipInput(i < input.Length ? input[i] : 0, i),
            Domain[2 * i], Domain[2 * i + 1], _encode[2 * i], _encode[2 * i + 1]);
        int last = _sizes[i] - 1;
        e = Math.Clamp(e, 0, last);
        // Start is capped at last − 1 so that start + 1 is still a grid point. For example, size 5
        // and e = 4 give start 3 and fraction 1; size 1 gives start 0 and fraction 0.
        start = Math.Max(0, Math.Min((int)e, last - 1));
        fraction = _sizes[i] == 1 ? 0 : e - start;
    }

    /// <summary>Samples one grid corner: its interpolation weight and the first
    /// of its output values.</summary>
    private (double Weight, long Offset) Corner(int corner, ReadOnlySpan<int> cellStart, ReadOnlySpan<double> cellFraction)
    {
        double weight = 1;
        // The stride starts at the output count and grows by each size, so the first dimension
        // varies fastest. For example, sizes [3 4] with 2 outputs put index (1, 2) at 1·2 + 2·6 =
        // 14.
        long base_ = 0, stride = _outputs;
        for (int d = 0; d < cellStart.Length; d++)
        {
            bool upper = ((corner >> d) & 1) == 1;
            // Min keeps the upper corner inside dimensions of size 1, where its weight is 0.
            int index = Math.Min(cellStart[d] + (upper ? 1 : 0), _sizes[d] - 1);
            weight *= upper ? cellFraction[d] : 1 - cellFraction[d];
            base_ += index * stride;
            stride *= _sizes[d];
        }
        return (weight, base_);
    }

    /// <summary>MSB-first bit reader over a sample array.</summary>
    private ref struct SampleReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private long _bitPosition;

        public SampleReader(ReadOnlySpan<byte> data)
        {
            _data = data;
            _bitPosition = 0;
        }

        public uint Read(int bits)
        {
            long byteIndex = _bitPosition >> 3;
            int bitOffset = (int)(_bitPosition & 7);
            // Bytes spanned by the value: bit offset 6 and 12 bits give 3 bytes. At most 5 bytes
            // are read, which fits in a ulong.
            int bytes = (bitOffset + bits + 7) >> 3;
            ulong value = 0;
            for (int b = 0; b < bytes; b++) value = (value << 8) | ByteAt(byteIndex + b);
            _bitPosition += bits;
            int shift = (8 * bytes) - bitOffset - bits;
            return (uint)((long)(value >> shift) & ((1L << bits) - 1));
        }

        /// <summary>
        /// Reads past the end give zero, so short sample data yields zero samples.
        /// </summary>
        private readonly byte ByteAt(long index) => index < _data.Length ? _data[(int)index] : (byte)0;
    }
}

/// <summary>Type 2 exponential function (§7.10.3): C0 + t^N (C1 − C0).</summary>
internal sealed class ExponentialFunction : PdfFunction
{
    private readonly double[] _c0;
    private readonly double[] _c1;
    private readonly double _exponent;

    public ExponentialFunction(PdfFile file, PdfDict dict)
    {
        _c0 = file.GetNumbers(dict, "C0") ?? new double[] { 0 };
        _c1 = file.GetNumbers(dict, "C1") ?? new double[] { 1 };
        _exponent = file.GetNumber(dict, "N", 1);
    }

    /// <summary>
    /// Outputs follow the shorter of C0 and C1.
    /// </summary>
    public override int Outputs => Math.Min(_c0.Length, _c1.Length);

    public override void Eval(ReadOnlySpan<double> input, Span<double> output)
    {
        double x = ClipInput(input.Length > 0 ? input[0] : 0, 0);
        double e = _exponent == 1 ? x : Math.Pow(x, _exponent);
        if (double.IsNaN(e)) e = 0; // negative base with fractional N
        int n = Math.Min(Outputs, output.Length);
        for (int i = 0; i < n; i++) output[i] = _c0[i] + e * (_c1[i] - _c0[i]);
        ClipOutput(output[..n]);
    }
}

/// <summary>Type 3 stitching function (§7.10.4): splits the domain among n functions.</summary>
internal sealed class StitchingFunction : PdfFunction
{
    private PdfFunction[] _functions = [];
    private double[] _bounds = []; // n-1 interior split points
    private double[] _encode = [];

    public override int Outputs => Range is not null ? Range.Length / 2
        : (_functions.Length == 0 ? 1 : _functions[0].Outputs);

    public static StitchingFunction? Create(PdfFile file, PdfDict dict, int depth)
    {
        var functions = file.GetArray(dict, "Functions");
        if (functions is null || functions.Count == 0) return null;
        var parts = new PdfFunction[functions.Count];
        for (int i = 0; i < parts.Length; i++)
            if ((parts[i] = PdfFunction.Create(file, functions[i], depth + 1)!) is null) return null;
        var bounds = file.GetNumbers(dict, "Bounds") ?? Array.Empty<double>();
        var encode = file.GetNumbers(dict, "Encode") ?? DefaultEncode(parts.Length);
        // Bounds must hold at least n − 1 values, and Encode needs one pair per function.
        if (encode.Length < 2 * parts.Length || bounds.Length < parts.Length - 1) return null;
        return new StitchingFunction { _functions = parts, _bounds = bounds, _encode = encode };
    }

    private static double[] DefaultEncode(int functions)
    {
        var e = new double[2 * functions];
        for (int i = 0; i < functions; i++) e[2 * i + 1] = 1;
        return e;
    }

    public override void Eval(ReadOnlySpan<double> input, Span<double> output)
    {
        double x = ClipInput(input.Length > 0 ? input[0] : 0, 0);
        int part = FindPart(x);
        // The outer parts extend to the Domain ends. For example, Domain [0 1], Bounds [0.5] and x
        // = 0.75 select part 1 over 0.5 to 1, which the default Encode maps to 0.5.
        double lo = part == 0 ? Domain[0] : _bounds[part - 1];
        double hi = part == _functions.Length - 1 ? Domain[1] : _bounds[part];
        Span<double> sub = stackalloc double[1]{ Interpolate(x, lo, hi, _encode[2 * part], _encode[2 * part + 1]) };
        _functions[part].Eval(sub, output);
        ClipOutput(output);
    }

    private int FindPart(double x)
    {
        int i = 0;
        while (i < _functions.Length - 1 && x >= _bounds[i]) i++;
        return i;
    }
}
