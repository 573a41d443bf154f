namespace PdfPecker.Rendering.Images;

internal sealed partial class JpxDecoder
{
    private sealed class TileComponent
    {
        public int X0, Y0, X1, Y1;
        public int RoiShift;
        public int Width => X1 - X0;
        public int Height => Y1 - Y0;
        public ComponentCodingStyle Style { get; set; } = null!;
        public Resolution[] Resolutions = [];
        public float[] Buffer = [];
    }

    /// <summary>
    /// One resolution level: subbands lie between reduced values of its rectangle,
    /// and grow continuously with resolution, so band extents come from division
    /// rather than table lookups.
    /// </summary>
    private sealed class Resolution
    {
        public int X0, Y0, X1, Y1;
        public int PrecinctWidthLog2, PrecinctHeightLog2;
        public int PrecinctX0, PrecinctY0;
        public int PrecinctsAcross, PrecinctsDown;
        public int CodeBlockWidthLog2, CodeBlockHeightLog2;
        public int CodeBlockStyle;
        public Band[] Bands = [];
        public BandPrecinct[][] Precincts = [];
        public int[] NextLayer = [];
    }

    private sealed class TileData(int index)
    {
        public int Index => index;
        public List<(int Start, int End)> Parts { get; } = [];
        public CodingParameters Parameters { get; } = new();
        public List<byte[]> PackedHeaders { get; } = [];

        /// <summary>
        /// PPM headers cut out of the main header. They arrive one per tile part,
        /// in the order tile parts are read, so the ones a tile needs are the next
        /// groups taken off the queue of main packed headers.
        /// </summary>
        public List<byte[]> MainPackedHeaders { get; } = [];
        public bool FirstPartRead { get; set; }
    }

    /// <summary>The coding parameters in effect: from the main header, overridden by tile parts.</summary>
    private sealed class CodingParameters
    {
        public GeneralCodingStyle? General;
        public ComponentCodingStyle? Style;
        public Quantization? Quantization;
        public readonly Dictionary<int, ComponentCodingStyle> ComponentStyles = [];
        public readonly Dictionary<int, Quantization> ComponentQuantizations = [];
        public readonly Dictionary<int, int> RoiShifts = [];
        public readonly List<ProgressionChange> ProgressionChanges = [];
    }
    private readonly record struct Segment(int Start, int End)
    {
        public int Length => End - Start;
    }

    private sealed record GeneralCodingStyle(
        bool StartOfPacketMarkers, bool EndOfPacketHeaderMarkers, int Progression, int Layers,
        int ComponentTransform);

    private sealed record ComponentCodingStyle(
        int Levels, int CodeBlockWidthLog2, int CodeBlockHeightLog2, int CodeBlockStyle,
        bool Reversible, int[] PrecinctWidthLog2, int[] PrecinctHeightLog2);

    /// <summary>Quantization parameters in effect for a component; without quantization only exponents are read.</summary>
    private sealed record Quantization(int GuardBits, int Style, int[] Exponents, int[] Mantissas);

    private readonly record struct ProgressionChange(
        int FirstResolution, int FirstComponent, int EndLayer, int EndResolution, int EndComponent, int Order);

    /// <summary>A precinct located on the coordinate system shared by all resolutions of a tile component.</summary>
    private readonly record struct PrecinctRef(int Component, int Resolution, int Precinct, long X, long Y);
}
