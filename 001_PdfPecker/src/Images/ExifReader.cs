using System;
using System.Buffers.Binary;
using System.Globalization;

namespace PdfPecker.Images;

/// <summary>
/// Stored camera metadata: reads the standard EXIF tags of a JPEG.
/// </summary>
/// <remarks>
/// The metadata sits in an APP1 segment ahead of the compressed data, so only the segments before the scan are walked.
/// </remarks>
internal static class ExifReader
{
    /// <summary>The byte that opens every JPEG marker.</summary>
    private const byte MarkerPrefix = 0xFF;

    /// <summary>Markers that end the search for the metadata segment.</summary>
    private const byte StartOfImage = 0xD8;
    private const byte StartOfScan = 0xDA;
    private const byte EndOfImage = 0xD9;

    /// <summary>Application segment 1, the only one that carries EXIF.</summary>
    private const byte App1 = 0xE1;

    /// <summary>The six bytes that open an APP1 segment's EXIF payload, before its TIFF structure.</summary>
    private static ReadOnlySpan<byte> ExifHeader => "Exif\0\0"u8;

    private const int Make = 0x010F;
    private const int Model = 0x0110;
    private const int Orientation = 0x0112;
    private const int Software = 0x0131;
    private const int DateTime = 0x0132;
    private const int ExifDirectory = 0x8769;
    private const int GpsDirectory = 0x8825;
    private const int DateTimeOriginal = 0x9003;

    private const int GpsLatitudeRef = 0x0001;
    private const int GpsLatitude = 0x0002;
    private const int GpsLongitudeRef = 0x0003;
    private const int GpsLongitude = 0x0004;
    private const int GpsAltitudeRef = 0x0005;
    private const int GpsAltitude = 0x0006;

    /// <summary>The image's stored metadata, or null when it carries no readable EXIF directory.</summary>
    public static PdfImageExif? Read(byte[] jpeg)
    {
        byte[]? tiff = Find(jpeg);
        TiffDirectory? root = tiff is null ? null : TiffDirectory.Read(tiff, 0);
        if (root is null)
        {
            return null;
        }

        // An offset of 0 would point back at the TIFF header, so only positive offsets are
        // followed to the EXIF and GPS directories.
        TiffDirectory? exif = root.Single(ExifDirectory, 0) is > 0 and long exifOffset ? TiffDirectory.ReadAt(tiff!, exifOffset) : null;
        TiffDirectory? gps = root.Single(GpsDirectory, 0) is > 0 and long gpsOffset ? TiffDirectory.ReadAt(tiff!, gpsOffset) : null;

        double? altitude = gps?.Rationals(GpsAltitude) is [var value] && double.IsFinite(value) ? value : null;
        // A GPS altitude reference of 1 means below sea level.
        if (altitude is not null && gps!.Single(GpsAltitudeRef, 0) == 1)
        {
            altitude = -altitude;
        }

        // This defaults to 0, unlike ReadOrientation, so an absent or out-of-range tag yields no
        // orientation rather than upright.
        long orientation = root.Single(Orientation, 0);

        return new PdfImageExif(
            tiff!,
            Text(root, Make),
            Text(root, Model),
            Text(root, Software),
            Date(exif, DateTimeOriginal),
            Date(root, DateTime),
            orientation is >= 1 and <= 8 ? (int)orientation : null,
            Coordinate(gps, GpsLatitude, GpsLatitudeRef, 'S', 90),
            Coordinate(gps, GpsLongitude, GpsLongitudeRef, 'W', 180),
            altitude);
    }

    /// <summary>
    /// The stored orientation, <c>1..8</c>, defaulting to upright.
    /// </summary>
    public static int ReadOrientation(byte[] jpeg)
    {
        byte[]? tiff = Find(jpeg);
        TiffDirectory? root = tiff is null ? null : TiffDirectory.Read(tiff, 0);
        if (root is null)
        {
            return 1;
        }

        // Values outside 1..8 also fall back to upright.
        long value = root.Single(Orientation, 1);
        return value is >= 1 and <= 8 ? (int)value : 1;
    }

    /// <summary>The APP1 EXIF segment's TIFF structure, or null when the bytes carry none.</summary>
    private static byte[]? Find(byte[] d)
    {
        if (FindSegment(d) is not (int at, int length))
        {
            return null;
        }

        // This skips the marker bytes, the length bytes and the six-byte header, where the length
        // counts its own two bytes. A segment at 2 with length 256 gives TIFF bytes 12 through
        // 259.
        return d.AsSpan(at + 4 + ExifHeader.Length, length - 2 - ExifHeader.Length).ToArray();
    }

    /// <summary>
    /// A copy of this JPEG's EXIF segment with Orientation reset to 1, or null when EXIF is absent, unreachable or
    /// carries no single SHORT orientation tag. The copy is byte-for-byte the original elsewhere.
    /// </summary>
    public static byte[]? UprightSegment(byte[] jpeg)
    {
        if (FindSegment(jpeg) is not (int at, int segmentLength))
        {
            return null;
        }

        // The copy holds the marker bytes, the length bytes and the payload, so it can be written
        // back as a whole segment. TIFF offsets count from offset 10 within it.
        byte[] segment = jpeg.AsSpan(at, 2 + segmentLength).ToArray();
        Span<byte> tiff = segment.AsSpan(4 + ExifHeader.Length);
        bool little = tiff[0] == (byte)'I';
        uint U32(ReadOnlySpan<byte> n) => little ? BinaryPrimitives.ReadUInt32LittleEndian(n) : BinaryPrimitives.ReadUInt32BigEndian(n);
        int U16(ReadOnlySpan<byte> o) => little ? BinaryPrimitives.ReadUInt16LittleEndian(o) : BinaryPrimitives.ReadUInt16BigEndian(o);

        uint root = U32(tiff[4..]);
        // The root directory offset must leave room for the two-byte entry count.
        if (root > tiff.Length - 2)
        {
            return null;
        }

        int entries = U16(tiff[(int)root..]);
        for (int i = 0; i < entries; i++)
        {
            // Each entry is 12 bytes: tag, type, count, then a four-byte value or offset.
            int entry = (int)root + 2 + (i * 12);
            if (entry > tiff.Length - 12)
            {
                return null;
            }

            if (U16(tiff[entry..]) != Orientation)
            {
                continue;
            }

            // Only type 3 (SHORT) with count 1 is rewritten; any other layout returns null rather
            // than guessing where the value lives.
            if (U16(tiff[(entry + 2)..]) != 3 || U32(tiff[(entry + 4)..]) != 1)
            {
                return null;
            }

            // SHORT values up to four bytes live in the value field, so the single short is the entry's leading two.
            if (little)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(tiff[(entry + 8)..], 1);
            }
            else
            {
                BinaryPrimitives.WriteUInt16BigEndian(tiff[(entry + 8)..], 1);
            }

            return segment;
        }

        return null;
    }

    /// <summary>The offset and declared length of the EXIF APP1 segment in this JPEG, covering its two length bytes.</summary>
    private static (int At, int Length)? FindSegment(byte[] d)
    {
        // The scan starts past the two-byte start-of-image marker, which is not checked here.
        int at = 2;
        while (at + 4 <= d.Length && d[at] == MarkerPrefix)
        {
            byte marker = d[at + 1];
            // A run of 0xFF bytes is fill before a marker.
            if (marker == MarkerPrefix)
            {
                at++;
                continue;
            }

            // EXIF precedes the scan, so reaching the scan, or another image start or end, means
            // there is no EXIF segment.
            if (marker is StartOfImage or EndOfImage or StartOfScan)
            {
                return null;
            }

            int length = (d[at + 2] << 8) | d[at + 3];
            // The length counts its own two bytes, so anything under 2 is malformed, and the
            // segment must end within the data.
            if (length < 2 || at + 2 + length > d.Length)
            {
                return null;
            }

            ReadOnlySpan<byte> payload = d.AsSpan(at + 4, length - 2);
            if (marker == App1 && payload.StartsWith(ExifHeader))
            {
                // It must carry a TIFF structure; a recognizable header over garbage would otherwise yield no tags.
                ReadOnlySpan<byte> tiff = payload[ExifHeader.Length..];
                // Eight bytes cover byte order, magic and root offset. II marks little-endian and
                // MM marks big-endian.
                if(!(tiff.Length >= 8 && (tiff.StartsWith("II*\0"u8) || tiff.StartsWith("MM\0*"u8))))
                {
                    return null;
                }

                return (at, length);
            }

            at += 2 + length;
        }

        return null;
    }

    /// <summary>A tag's ASCII text, trimmed of the unused tail of its value.</summary>
    private static string? Text(TiffDirectory? directory, int tag)
    {
        byte[]? bytes = directory?.Bytes(tag);
        if (bytes is null)
        {
            return null;
        }

        // Text stops at the first NUL, and whitespace-only text counts as absent.
        int terminator = bytes.AsSpan().IndexOf((byte)0);
        string text = System.Text.Encoding.ASCII.GetString(bytes, 0, terminator < 0 ? bytes.Length : terminator).Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>An EXIF local time, <c>yyyy:MM:dd HH:mm:ss</c>, with its invariant separators.</summary>
    private static System.DateTime? Date(TiffDirectory? directory, int tag)
    {
        // Under the invariant culture the colons in the pattern match literal colons. The result
        // carries no time zone.
        return Text(directory, tag) is { } text && System.DateTime.TryParseExact(text, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out System.DateTime value)
            ? value
            : null;
    }

    /// <summary>
    /// A coordinate as degrees, from its three-rational value and hemisphere. Out of range or non-finite stored
    /// values yield no coordinate rather than a wrong one.
    /// </summary>
    private static double? Coordinate(TiffDirectory? gps, int tag, int refTag, char negative, double limit)
    {
        if (gps?.Rationals(tag) is not [var d, var m, var s])
        {
            return null;
        }

        // For example, 51, 30 and 36 give 51 + 0.5 + 0.01 = 51.51 degrees.
        double degrees = d + (m / 60) + (s / 3600);
        if (!double.IsFinite(degrees) || degrees > limit)
        {
            return null;
        }

        string? reference = Text(gps, refTag);
        // Only a one-letter reference equal to the negative hemisphere flips the sign; a missing
        // or longer reference leaves the value positive.
        return reference is not { Length: 1 } ? degrees : reference[0] == negative ? -degrees : degrees;
    }
}
