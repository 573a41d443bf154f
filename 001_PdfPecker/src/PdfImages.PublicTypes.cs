using PdfPecker.Images;

namespace PdfPecker;

/// <summary>
/// One image pulled out of a PDF by <see cref="PdfImages.Extract(byte[], PdfImagesOptions?, System.Threading.CancellationToken)"/> (1.21): a JPEG image
/// drawn 1:1 keeps its own file bytes verbatim ("keeps JPEG images as is"); every other
/// image is decoded to pixels and re-encoded as PNG. Every use of the image is listed.
/// </summary>
public sealed class PdfExtractedImage
{
    /// <summary>
    /// Placements is stored as given and not copied.
    /// </summary>
    internal PdfExtractedImage(byte[] data, PdfImageFormat format, int width, int height, bool isMask,
        IReadOnlyList<PdfImagePlacement> placements, PdfImageExif? exif, string? xmpMetadata)
    {
        Data = data;
        Format = format;
        Width = width;
        Height = height;
        IsMask = isMask;
        Placements = placements;
        Exif = exif;
        XmpMetadata = xmpMetadata;
    }

    /// <summary>The image's file bytes: the PDF's own JPEG file verbatim, or the decoded pixels re-encoded as PNG.</summary>
    public byte[] Data { get; }

    /// <summary>Whether <see cref="Data"/> is the PDF's own file verbatim (<see cref="PdfImageFormat.Jpeg"/>) or re-encoded pixels (<see cref="PdfImageFormat.Png"/>).</summary>
    public PdfImageFormat Format { get; }

    /// <summary>The natural file extension for <see cref="Format"/>: <c>.jpg</c> for <see cref="PdfImageFormat.Jpeg"/>, <c>.png</c> for <see cref="PdfImageFormat.Png"/>.</summary>
    public string FileExtension => Format == PdfImageFormat.Jpeg ? ".jpg" : ".png";

    /// <summary>
    /// For a verbatim JPEG this is the file header's pixel width; otherwise it is the decoded
    /// width.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// For a verbatim JPEG this is the file header's pixel height; otherwise it is the decoded
    /// height.
    /// </summary>
    public int Height { get; }

    /// <summary>Whether the PDF draws the image as a stencil mask (the fill color applied through its coverage).</summary>
    public bool IsMask { get; }

    /// <summary>
    /// The image's uses — the placements its distinct file bytes are drawn at, over every
    /// extracted page; more than one use means the image was extracted once.
    /// </summary>
    public IReadOnlyList<PdfImagePlacement> Placements { get; }

    /// <summary>
    /// The JPEG image's EXIF read from the file's own APP1/Exif segment, or <c>null</c>.
    /// </summary>
    public PdfImageExif? Exif { get; }

    /// <summary>
    /// The image XObject's <c>/Metadata</c> stream decoded to its XMP packet text, or
    /// <c>null</c>.
    /// </summary>
    public string? XmpMetadata { get; }

    /// <summary>Writes <see cref="Data"/> to <paramref name="path"/>.</summary>
    public void Save(string path) => File.WriteAllBytes(path ?? throw new ArgumentNullException(nameof(path)), Data);
}

/// <summary>
/// One image use (pdfcpu's <c>-n</c> mode): a 1-based page number and the sampled unit
/// square's bounding box in PDF default user space.
/// </summary>
public sealed class PdfImagePlacement
{
    /// <summary>
    /// The coordinates are a bounding box, so for a rotated draw the width and height are those of
    /// the enclosing rectangle, not of the image itself.
    /// </summary>
    internal PdfImagePlacement(int pageNumber, double x, double y, double width, double height)
    {
        PageNumber = pageNumber;
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>The 1-based number of the page the image is drawn on.</summary>
    public int PageNumber { get; }

    /// <summary>The placement's bounding box's left edge, in PDF default user space (points).</summary>
    public double X { get; }

    /// <summary>The placement's bounding box's bottom edge, in PDF default user space (points).</summary>
    public double Y { get; }

    /// <summary>The placement's bounding box's width, in PDF default user space (points).</summary>
    public double Width { get; }

    /// <summary>The placement's bounding box's height, in PDF default user space (points).</summary>
    public double Height { get; }

    /// <summary>The clip in effect where the image is drawn, or <c>null</c>.</summary>
    internal (double, double, double, double)? Clip { get; init; }
}

/// <summary>
/// The EXIF of a JPEG image, read from the file's own APP1/Exif segment.
/// </summary>
public sealed class PdfImageExif
{
    /// <summary>
    /// All fields are stored as given, and every parsed value may be null when its tag is absent.
    /// </summary>
    internal PdfImageExif(byte[] data, string? make, string? model, string? software, DateTime? dateTaken,
        DateTime? dateModified, int? orientation, double? latitude, double? longitude, double? altitude)
    {
        Data = data;
        Make = make;
        Model = model;
        Software = software;
        DateTaken = dateTaken;
        DateModified = dateModified;
        Orientation = orientation;
        Latitude = latitude;
        Longitude = longitude;
        Altitude = altitude;
    }

    /// <summary>The EXIF segment's bytes.</summary>
    public byte[] Data { get; }

    /// <summary>The camera maker, or <c>null</c>.</summary>
    public string? Make { get; }

    /// <summary>The camera model, or <c>null</c>.</summary>
    public string? Model { get; }

    /// <summary>The software that wrote the image, or <c>null</c>.</summary>
    public string? Software { get; }

    /// <summary>When the picture was taken, or <c>null</c>.</summary>
    public DateTime? DateTaken { get; }

    /// <summary>When the image was last modified, or <c>null</c>.</summary>
    public DateTime? DateModified { get; }

    /// <summary>The EXIF orientation, or <c>null</c>.</summary>
    public int? Orientation { get; }

    /// <summary>The GPS latitude, or <c>null</c>.</summary>
    public double? Latitude { get; }

    /// <summary>The GPS longitude, or <c>null</c>.</summary>
    public double? Longitude { get; }

    /// <summary>The GPS altitude, or <c>null</c>.</summary>
    public double? Altitude { get; }
}
