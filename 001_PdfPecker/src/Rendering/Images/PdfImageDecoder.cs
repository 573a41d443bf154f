/*
 * Turns a PDF image's dictionary and stream bytes into a DecodedImage that holds either packed
 * pixels or a stencil alpha. Decode reads the size and flags, undoes the generic filters, and
 * picks a decoder by the remaining image filter. Each decoder rewrites a shared Samples value.
 * ConvertToRgb then turns the samples into one uint per pixel, with red in the low byte, then
 * green, blue, and alpha in the top byte. ApplyMasks adds alpha last, and its SMask and Mask
 * images come back through Decode as inline images so they get no masks of their own.
 */
using PdfPecker.Rendering.Content;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering.Images;

/// <summary>
/// Decodes an image XObject or inline image stream into a packed RGB pixel buffer or a stencil.
/// Generic filters are undone by the file's stream decoder. An image filter ends that pipeline,
/// and its samples are interpreted here. DCTDecode goes through the JPEG decoder. CCITTFaxDecode
/// and JBIG2Decode produce packed 1-bit samples, and JBIG2 uses the /JBIG2Globals stream from its
/// parameters. JPXDecode is decoded by JpxDecoder into its own channels. /SMaskInData makes the
/// codestream alpha the image's alpha. Soft masks, stencil mask images and color-key masks are
/// applied here, and the mask images go through this same decoder.
/// </summary>
internal static class PdfImageDecoder
{
    /// <summary>
    /// Upper bound on width times height for an image and for its SMask; for example 20000 x 10000
    /// = 200,000,000 is rejected before any buffer is allocated.
    /// </summary>
    public const long MaxPixels = 100_000_000L;

    /// <summary>
    /// Alpha lives in the top byte; the low three bytes hold red, green and blue in that order.
    /// </summary>
    private const uint OpaqueAlpha = 0xFF000000u;

    /// <summary>
    /// Decodes. dict is the image XObject or inline-image dictionary, rawOrDecoded its stream data
    /// (filter decoded here unless alreadyDecoded). resources resolves the color space and the
    /// /SMask and /Mask images. Abbreviated keys are accepted. Inline images get no masks.
    /// </summary>
    public static DecodedImage? Decode(PdfFile file, PdfDict dict, byte[] rawOrDecoded,
        bool alreadyDecoded, PdfDict? resources, bool inline, uint fillRgbForStencil = 0)
    {
        int width = GetInt(file, dict, "Width", "W");
        int height = GetInt(file, dict, "Height", "H");
        // The product is taken in long so large dimensions cannot overflow int before the
        // MaxPixels check; zero or negative sizes are rejected too.
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
        {
            return null;
        }
        // An image mask is read at one bit per sample whatever /BitsPerComponent says, and it
        // never gets a color space (see the ColorSpace step below).
        bool isMask = GetBool(file, dict, "ImageMask", "IM");
        var samples = new Samples
        {
            Width = width,
            Height = height,
            BitsPerComponent = isMask ? 1 : GetInt(file, dict, "BitsPerComponent", "BPC"),
            Decode = file.ToNumbers(file.Resolve(dict["Decode"] ?? dict["D"]) as PdfArray),
        };
        string? lastFilter = null;
        PdfDict? lastParms = null;
        if (alreadyDecoded)
        {
            // Already decoded bytes leave lastFilter null, so they are interpreted by
            // UseRawSamples.
            samples.Data = rawOrDecoded;
        }
        else if (dict is PdfStream stream)
        {
            // With stopAtImageFilter the data stays encoded by the image filter, and that filter's
            // name and parameters come back for the switch below.
            samples.Data = file.DecodeStream(stream, stopAtImageFilter: true, out lastFilter, out lastParms);
        }
        else
        {
            // A dictionary that is not a stream is an inline image, whose filters are read from
            // the dictionary itself.
            samples.Data = InlineDecode(file, dict, rawOrDecoded, out lastFilter, out lastParms);
        }
        if (!isMask && (dict["ColorSpace"] ?? dict["CS"]) is { } csObject)
        {
            samples.ColorSpace = ColorSpace.Parse(file, csObject, resources);
        }

        // Each decoder replaces the data, size, depth and components in samples; an unknown image
        // filter gives false and the whole decode returns null.
        bool usable = lastFilter switch
        {
            null => UseRawSamples(ref samples, isMask),
            "DCTDecode" => DecodeJpeg(ref samples),
            "CCITTFaxDecode" => DecodeFax(ref samples, file, lastParms),
            "JPXDecode" => DecodeJpx(ref samples, file, dict),
            "JBIG2Decode" => DecodeJbig2(ref samples, file, lastParms, isMask),
            _ => false,
        };
        if (!usable)
        {
            return null;
        }
        // JPEG and JPX data carry their own size, which can differ from /Width and /Height, so the
        // result uses the size the decoder produced.
        width = samples.Width;
        height = samples.Height;
        var result = new DecodedImage
        {
            Width = width,
            Height = height,
            Interpolate = GetBool(file, dict, "Interpolate", "I"),
        };
        if (isMask)
        {
            // A /Decode array of [1 0] flips the stencil, so that 1 bits paint instead of 0 bits.
            bool invert = samples.Decode is { Length: >= 2 } decode && decode[0] > decode[1];
            result.Stencil = UnpackMask(samples.Data, width, height, invert);
            return result;
        }

        var pixels = new uint[width * height];
        ConvertToRgb(samples.Data, width, height, samples.BitsPerComponent, samples.Components,
            samples.ColorSpace!, samples.Decode, pixels);
        result.Pixels = pixels;
        // Starts opaque; the mask steps below clear this flag when they add transparency.
        result.Opaque = true;
        // Inline images, including every mask image decoded from ApplyMasks, stop here, which also
        // keeps the mask decoding from recursing further.
        if (inline)
        {
            return result;
        }

        // The JPX codestream alpha is used only when no /SMask stream is present; an explicit
        // SMask is handled by ApplyMasks instead.
        if (samples.JpxAlpha != null && file.Resolve(dict["SMask"]) is not PdfStream)
        {
            ApplyAlpha(pixels, samples.JpxAlpha);
            result.Opaque = false;
            return result;
        }

        if (dict is PdfStream)
        {
            // Color-key masking needs the raw sample codes, so it is allowed only when no image
            // filter rewrote the data.
            ApplyMasks(file, dict, resources, result, samples, lastFilter == null);
        }
        return result;
    }

    /// <summary>
    /// The abbreviated key is consulted only when the full key is absent.
    /// </summary>
    private static int GetInt(PdfFile file, PdfDict d, string key, string abbr)
        => file.GetIntValue(d[key] ?? d[abbr]);

    /// <summary>
    /// Only a value that resolves to a PdfBool holding true counts; anything else reads as false.
    /// </summary>
    private static bool GetBool(PdfFile file, PdfDict d, string key, string abbr)
        => file.Resolve(d[key] ?? d[abbr]) is PdfBool b && b.Value;

    /// <summary>
    /// Working state handed by ref from the filter decoders to the conversion and mask steps;
    /// Components and BitsPerComponent describe Data as it is now, not as the dictionary declared
    /// it.
    /// </summary>
    private struct Samples
    {
        public byte[] Data;
        public int Width, Height, BitsPerComponent, Components;
        public ColorSpace? ColorSpace;
        public double[]? Decode;
        public byte[]? JpxAlpha;
    }

    private static bool UseRawSamples(ref Samples samples, bool isMask)
    {
        // Any unsupported depth is read as 8 bits per component.
        if (samples.BitsPerComponent is not (1 or 2 or 4 or 8 or 16))
        {
            samples.BitsPerComponent = 8;
        }
        // An image with no color space is read as gray; masks keep a null space and one component.
        samples.ColorSpace ??= isMask ? null : ColorSpace.Gray;
        samples.Components = samples.ColorSpace?.Components ?? 1;
        // Guards the sample-size arithmetic in ConvertToRgb against a color space that reports no
        // components.
        if (samples.Components <= 0)
        {
            samples.Components = 1;
        }
        return true;
    }

    private static bool DecodeJpeg(ref Samples samples)
    {
        if (JpegDecoder.Decode(samples.Data) is not { } jpeg)
        {
            return false;
        }
        (byte[] rgb, int jpegWidth, int jpegHeight, int jpegComps) = jpeg;
        samples.Data = rgb;
        samples.Width = jpegWidth;
        samples.Height = jpegHeight;
        samples.Components = jpegComps;
        samples.BitsPerComponent = 8;
        // The declared space is kept only if its component count matches the JPEG; for example a
        // DeviceRGB image whose JPEG has one component is read as gray.
        if (samples.ColorSpace == null || samples.ColorSpace.Components != jpegComps)
        {
            samples.ColorSpace = DeviceSpace(jpegComps);
        }
        return true;
    }

    /// <summary>
    /// Maps 1 component to gray and 4 to CMYK; any other count is treated as RGB.
    /// </summary>
    private static ColorSpace DeviceSpace(int components) => components switch
    {
        1 => ColorSpace.Gray,
        4 => ColorSpace.Cmyk,
        _ => ColorSpace.RgbSpace,
    };

    private static bool DecodeFax(ref Samples samples, PdfFile file, PdfDict? parms)
    {
        // Returns packed one-bit rows for the declared size, or null when the fax data cannot be
        // decoded.
        byte[]? bits = CcittFaxDecoder.Decode(samples.Data, parms, file, samples.Width, samples.Height);
        if (bits == null)
        {
            return false;
        }
        SetBilevel(ref samples, bits);
        // A fax image without a declared space is read as gray.
        samples.ColorSpace ??= ColorSpace.Gray;
        return true;
    }

    private static bool DecodeJbig2(ref Samples samples, PdfFile file, PdfDict? parms, bool isMask)
    {
        // The /JBIG2Globals stream is fully decoded and passed along with the page data.
        var globals = file.GetStream(parms, "JBIG2Globals");
        byte[]? bits = Jbig2Decoder.Decode(samples.Data, globals != null ? file.DecodeStream(globals) : null,
            samples.Width, samples.Height);
        if (bits == null)
        {
            return false;
        }
        SetBilevel(ref samples, bits);
        samples.ColorSpace ??= isMask ? null : ColorSpace.Gray;
        return true;
    }

    /// <summary>
    /// Bilevel decoder output is one component at one bit per sample.
    /// </summary>
    private static void SetBilevel(ref Samples samples, byte[] bits)
    {
        samples.Data = bits;
        samples.BitsPerComponent = 1;
        samples.Components = 1;
    }

    private static bool DecodeJpx(ref Samples samples, PdfFile file, PdfDict dict)
    {
        var jpx = JpxDecoder.Decode(samples.Data);
        if (jpx == null)
        {
            return false;
        }
        samples.Width = jpx.Width;
        samples.Height = jpx.Height;
        samples.Data = jpx.Data;
        samples.Components = jpx.Components;
        samples.BitsPerComponent = 8;
        // The JPX output is already final 8-bit values, so the dictionary's /Decode array is
        // dropped.
        samples.Decode = null;
        if (samples.ColorSpace == null || samples.ColorSpace.Components != jpx.Components)
        {
            // The space is chosen from the codestream's own color type when the declared one does
            // not fit.
            samples.ColorSpace = jpx.Color switch
            {
                JpxColor.Gray => ColorSpace.Gray,
                JpxColor.Cmyk => ColorSpace.Cmyk,
                _ => ColorSpace.RgbSpace,
            };
        }
        // Rejects the image when even the codestream's color type does not match its component
        // count.
        if (samples.ColorSpace.Components != jpx.Components)
        {
            return false;
        }
        // A nonzero /SMaskInData keeps the codestream alpha, which Decode applies when there is no
        // /SMask.
        if (file.GetInt(dict, "SMaskInData") != 0)
        {
            samples.JpxAlpha = jpx.Alpha;
        }
        return true;
    }

    /// <summary>
    /// Decodes an inline image stream through its filter list. The first image filter stops the
    /// pipeline and is returned with its parameters for the sample interpreter to consume.
    /// </summary>
    private static byte[] InlineDecode(PdfFile file, PdfDict dict, byte[] data,
        out string? imageFilter, out PdfDict? imageParms)
    {
        imageFilter = null;
        imageParms = null;
        var filter = file.Resolve(dict["Filter"] ?? dict["F"]);
        var parms = file.Resolve(dict["DecodeParms"] ?? dict["DP"]);
        // Filters in stream order, each paired with its canonical name and its parameters, or
        // null.
        var list = new List<(string Name, PdfDict? Parms)>();
        if (filter is PdfName n)
        {
            // A single filter takes /DecodeParms directly when it is a dictionary.
            list.Add((Filters.Canonical(n.Value), parms as PdfDict));
        }
        else if (filter is PdfArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                // Entries that are not names are skipped; parameters are paired by index, and a
                // short or absent parameter array gives null.
                if (file.Resolve(array[i]) is PdfName fn)
                {
                    list.Add((Filters.Canonical(fn.Value),
                        parms is PdfArray pa && i < pa.Count ? file.Resolve(pa[i]) as PdfDict : null));
                }
            }
        }
        foreach (var (name, filterParms) in list)
        {
            // The first image filter ends decoding, and any filters listed after it are not
            // applied.
            if (Filters.IsImageFilter(name))
            {
                imageFilter = name;
                imageParms = filterParms;
                break;
            }
            data = Filters.Decode(name, data, filterParms, file);
        }
        return data;
    }

    private static void ApplyMasks(PdfFile file, PdfDict dict, PdfDict? resources,
        DecodedImage img, in Samples samples, bool unfiltered)
    {
        // Enlarge can replace the pixel array, so the local is reassigned from its result.
        var pixels = img.Pixels!;
        if (file.Resolve(dict["SMask"]) is PdfStream smask)
        {
            (int w, int h) = MaskedSize(img, file.GetInt(smask, "Width"), file.GetInt(smask, "Height"));
            if (DecodeAlpha(file, smask, w, h, resources) is { } alpha)
            {
                pixels = Enlarge(img, w, h);
                var cs = samples.ColorSpace!;
                // /Matte needs at least as many values as the image's color space has components.
                if (file.GetNumbers(smask, "Matte") is { } matte && matte.Length >= cs.Components)
                {
                    UnblendMatte(pixels, alpha, cs, matte);
                }
                ApplyAlpha(pixels, alpha);
            }
            // An /SMask marks the image non-opaque even when its alpha could not be decoded, and
            // /Mask is then not consulted.
            img.Opaque = false;
            return;
        }
        if (file.Resolve(dict["Mask"]) is PdfStream maskImage)
        {
            // The mask image is decoded from its own stream as an inline image, so it gets no
            // masks of its own.
            var mask = Decode(file, maskImage, Array.Empty<byte>(), false, resources, true);
            // Only a stencil result, that is a mask image with /ImageMask true, is applied.
            if (mask?.Stencil is { } stencil)
            {
                (int w, int h) = MaskedSize(img, mask.Width, mask.Height);
                pixels = Enlarge(img, w, h);
                // The stencil is resampled to the target size before it is applied as alpha.
                ApplyAlpha(pixels, Resample(stencil, mask.Width, mask.Height, w, h));
                img.Opaque = false;
            }
        }
        else if (file.Resolve(dict["Mask"]) is PdfArray key && unfiltered
                 && ApplyColorKey(samples.Data, img.Width, img.Height, samples.BitsPerComponent,
                     samples.Components, file.ToNumbers(key), pixels))
        {
            img.Opaque = false;
        }
    }

    /// <summary>
    /// Uses the mask size only when it is at least the image size on both axes and its area stays
    /// within MaxPixels, or when it equals the image size. Otherwise the image size is used: for a
    /// 100 x 50 image, a 200 x 100 mask gives (200, 100), and a 50 x 50 mask gives (100, 50).
    /// </summary>
    private static (int W, int H) MaskedSize(DecodedImage img, int maskWidth, int maskHeight)
        => 0 < maskWidth && img.Width <= maskWidth && 0 < maskHeight && img.Height <= maskHeight
           && ((long)maskWidth * maskHeight <= MaxPixels || maskWidth <= img.Width && maskHeight <= img.Height)
            ? (maskWidth, maskHeight)
            : (img.Width, img.Height);

    /// <summary>
    /// Nearest-neighbor scaling that samples the source at each target pixel center, and it updates
    /// the image's pixels and size in place.
    /// </summary>
    private static uint[] Enlarge(DecodedImage img, int w, int h)
    {
        if (w == img.Width && h == img.Height)
        {
            return img.Pixels!;
        }
        var src = img.Pixels!;
        int sw = img.Width, sh = img.Height;
        var dst = new uint[w * h];
        for (int y = 0; y < h; y++)
        {
            // For sh = 2 and h = 4, rows 0 to 3 map to (0.25, 0.75, 1.25, 1.75), which truncate to
            // source rows 0, 0, 1, 1.
            int sy = Math.Min(sh - 1, (int)((y + 0.5) * sh / h)) * sw;
            for (int x = 0; x < w; x++)
            {
                dst[y * w + x] = src[sy + Math.Min(sw - 1, (int)((x + 0.5) * sw / w))];
            }
        }
        img.Pixels = dst;
        img.Width = w;
        img.Height = h;
        return dst;
    }

    private static byte[]? DecodeAlpha(PdfFile file, PdfStream smask, int w, int h,
        PdfDict? resources)
    {
        // The SMask's declared size is checked before the costly decode.
        int mw = file.GetInt(smask, "Width");
        int mh = file.GetInt(smask, "Height");
        if (mw <= 0 || mh <= 0 || (long)mw * mh > MaxPixels)
        {
            return null;
        }
        var mask = Decode(file, smask, Array.Empty<byte>(), false, resources, true);
        if (mask?.Pixels == null)
        {
            return null;
        }
        var alpha = new byte[mask.Width * mask.Height];
        for (int i = 0; i < alpha.Length; i++)
        {
            // Takes the red byte of each pixel as the alpha; a gray mask has equal channels, so
            // this is its gray level.
            alpha[i] = (byte)(mask.Pixels[i] & 0xFF);
        }
        if (mask.Width != w || mask.Height != h)
        {
            alpha = Resample(alpha, mask.Width, mask.Height, w, h);
        }
        return alpha;
    }

    /// <summary>
    /// The same nearest-neighbor sampling as Enlarge, but for byte planes, and it also shrinks; an
    /// equal size returns a copy.
    /// </summary>
    private static byte[] Resample(byte[] src, int sw, int sh, int w, int h)
    {
        if (sw == w && sh == h)
        {
            return (byte[])src.Clone();
        }
        var dst = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            int sy = Math.Min(sh - 1, (int)((y + 0.5) * sh / h));
            for (int x = 0; x < w; x++)
            {
                int sx = Math.Min(sw - 1, (int)((x + 0.5) * sw / w));
                dst[y * w + x] = src[sy * sw + sx];
            }
        }
        return dst;
    }

    /// <summary>
    /// Removes the matte color an SMask image was blended onto. The source color C is recovered
    /// from the composite color M, the matte color m and the alpha a: C = m + (M - m) * 255 / a.
    /// </summary>
    private static void UnblendMatte(uint[] pixels, byte[] alpha, ColorSpace cs, double[] matte)
    {
        Span<float> comps = stackalloc float[cs.Components];
        for (int i = 0; i < comps.Length; i++)
        {
            comps[i] = (float)matte[i];
        }
        // The matte values are converted through the image's own color space, so matte and pixels
        // compare in RGB.
        uint matteRgb = cs.ToRgb(comps);
        int mr = (int)(matteRgb & 0xFF), mg = (int)(matteRgb >> 8 & 0xFF), mb = (int)(matteRgb >> 16 & 0xFF);
        // Only the pixels that have an alpha value are processed.
        int count = Math.Min(pixels.Length, alpha.Length);
        for (int i = 0; i < count; i++)
        {
            int a = alpha[i];
            // An alpha of 0 would divide by zero, and an alpha of 255 leaves the color unchanged.
            if (a == 0 || a == 255)
            {
                continue;
            }
            uint px = pixels[i];
            int r = Unblend((int)px & 0xFF, mr, a), g = Unblend((int)(px >> 8) & 0xFF, mg, a),
                b = Unblend((int)(px >> 16) & 0xFF, mb, a);
            // The existing alpha byte is kept; only the color bytes are rewritten.
            pixels[i] = (px & OpaqueAlpha) | (uint)(r | g << 8 | b << 16);
        }
    }

    private static int Unblend(int c, int m, int a)
    {
        // Rounds away from the matte. For c=150, m=100, a=128: (50*255 + 64) / 128 = 100, giving
        // 200, and the result is clamped to 0..255.
        int round = c >= m ? a / 2 : -a / 2;
        return Math.Clamp(m + ((c - m) * 255 + round) / a, 0, 255);
    }

    private static void ApplyAlpha(uint[] pixels, byte[] alpha)
    {
        // Premultiplies the color by the alpha; a + (a >> 7) maps 0..255 onto 0..256.
        int n = Math.Min(pixels.Length, alpha.Length);
        for (int i = 0; i < n; i++)
        {
            int a = alpha[i];
            // Full alpha leaves the pixel as it is, and zero alpha clears the pixel entirely.
            if (a == 255)
            {
                continue;
            }
            if (a == 0)
            {
                pixels[i] = 0;
                continue;
            }
            uint color = Canvas.Scale(pixels[i] & 0x00FFFFFFu, (uint)(a + (a >> 7)));
            // The scaled color is stored with the alpha in the top byte.
            pixels[i] = (color & 0x00FFFFFF) | ((uint)a << 24);
        }
    }

    /// <summary>
    /// Packs an opaque pixel with red in the low byte.
    /// </summary>
    private static uint Rgb(int r, int g, int b) => (uint)(r | g << 8 | b << 16) | OpaqueAlpha;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int Sample(byte[] data, long bitPos, int bpc, int maxValue)
    {
        // Byte index of the sample. 16-bit samples are read big-endian. Smaller samples are
        // counted from the high bit, so bpc=2 at bitPos=10 reads (data[1] >> 4) & 3. Reads past
        // the data give 0.
        long pos = bitPos >> 3;
        return bpc switch
        {
            8 => pos < data.Length ? data[pos] : 0,
            16 => pos + 1 < data.Length ? (data[pos] << 8) | data[pos + 1] : 0,
            _ => pos < data.Length ? (data[pos] >> (8 - bpc - (int)(bitPos & 7))) & maxValue : 0,
        };
    }

    /// <summary>
    /// Rows are padded to whole bytes. When not inverted, a 0 bit gives alpha 255; bytes past the
    /// data count as 1 bits.
    /// </summary>
    private static byte[] UnpackMask(byte[] data, int w, int h, bool invert)
    {
        var alpha = new byte[w * h];
        int rowBytes = (w + 7) / 8;
        for (int y = 0; y < h; y++)
        {
            int off = y * rowBytes;
            for (int x = 0; x < w; x++)
            {
                int bit = off + (x >> 3) < data.Length ? (data[off + (x >> 3)] >> (7 - (x & 7))) & 1 : 1;
                alpha[y * w + x] = (bit == 0) != invert ? (byte)0xFF : (byte)0;
            }
        }
        return alpha;
    }

    private static void ConvertToRgb(byte[] data, int w, int h, int bpc, int comps,
        ColorSpace cs, double[]? decode, uint[] pixels)
    {
        // Each row starts on a byte boundary; for example w=3, comps=1, bpc=1 needs 1 byte per
        // row.
        int rowBytes = (w * comps * bpc + 7) / 8;
        var defaultDecode = cs.DefaultDecode(bpc);
        // A missing or too short /Decode array, or one equal to the default, is treated as the
        // default, which lets the fast paths below be used.
        bool defaultUsed = decode == null || decode.Length < 2 * comps || IsDefault(decode, defaultDecode);
        if (defaultUsed)
        {
            decode = defaultDecode;
        }

        // The fast 8-bit paths skip the generic color-space call; the CMYK path handles only the
        // inverted [1 0] form of /Decode.
        if (bpc == 8 && defaultUsed && cs is DeviceRgb)
        {
            ConvertRgb8(data, w, h, rowBytes, pixels);
            return;
        }
        if (bpc == 8 && defaultUsed && cs is DeviceGray)
        {
            ConvertGray8(data, w, h, rowBytes, pixels);
            return;
        }
        if (bpc == 8 && cs is DeviceCmyk && comps == 4)
        {
            ConvertCmyk8(data, w, h, rowBytes, decode![0] > decode[1], pixels);
            return;
        }
        // CalRGB-style spaces are converted through linear tables and a 3x3 matrix.
        if (cs is CalSpace cal && comps == 3 && bpc <= 8)
        {
            ConvertCalRgb(data, w, h, rowBytes, bpc, cal, decode!, pixels);
            return;
        }
        // Single-component images up to 8 bits go through a table with one entry per sample code.
        if (comps == 1 && bpc <= 8)
        {
            ConvertWithLookup(data, w, h, rowBytes, bpc, cs, decode!, pixels);
            return;
        }
        ConvertGeneral(data, w, h, rowBytes, bpc, comps, cs, decode!, pixels);
    }

    /// <summary>
    /// Compares over the shorter length with a tolerance of 1e-6.
    /// </summary>
    private static bool IsDefault(double[] d, double[] defaultDecode)
    {
        for (int i = 0; i < defaultDecode.Length && i < d.Length; i++)
        {
            if (Math.Abs(d[i] - defaultDecode[i]) > 1e-6)
            {
                return false;
            }
        }
        return true;
    }

    private static void ConvertRgb8(byte[] data, int w, int h, int rowBytes, uint[] pixels)
    {
        for (int y = 0; y < h; y++)
        {
            int src = y * rowBytes, dst = y * w;
            // Only pixels whose three bytes all exist are converted; the rest of the row is filled
            // with opaque black.
            int n = Math.Min(w, Math.Max(0, (data.Length - src) / 3));
            for (int x = 0; x < n; x++, src += 3)
            {
                pixels[dst + x] = Rgb(data[src], data[src + 1], data[src + 2]);
            }
            pixels.AsSpan(dst + n, w - n).Fill(OpaqueAlpha);
        }
    }

    private static void ConvertGray8(byte[] data, int w, int h, int rowBytes, uint[] pixels)
    {
        for (int y = 0; y < h; y++)
        {
            int src = y * rowBytes, dst = y * w;
            for (int x = 0; x < w; x++)
            {
                // A missing sample reads as 0, which is black.
                int g = src + x < data.Length ? data[src + x] : 0;
                pixels[dst + x] = Rgb(g, g, g);
            }
        }
    }

    private static void ConvertCmyk8(byte[] data, int w, int h, int rowBytes, bool inverted, uint[] pixels)
    {
        for (int y = 0; y < h; y++)
        {
            int src = y * rowBytes, dst = y * w;
            for (int x = 0; x < w; x++, src += 4)
            {
                // A pixel with fewer than four bytes left becomes opaque black.
                if (src + 3 >= data.Length)
                {
                    pixels[dst + x] = OpaqueAlpha;
                    continue;
                }
                float c = data[src] / 255f, m = data[src + 1] / 255f, yy = data[src + 2] / 255f, k = data[src + 3] / 255f;
                if (inverted)
                {
                    c = 1 - c; m = 1 - m; yy = 1 - yy; k = 1 - k;
                }
                (int r, int g, int b) = DeviceCmyk.Convert(c, m, yy, k);
                pixels[dst + x] = Rgb(r, g, b);
            }
        }
    }

    private static void ConvertCalRgb(byte[] data, int w, int h, int rowBytes, int bpc, CalSpace cal,
        double[] decode, uint[] pixels)
    {
        // Clamps a linear value in 0..1 to an index in 0..0xFFF of the encode table, rounding to
        // the nearest index.
        int Index(double v) => v <= 0 ? 0 : v >= 1 ? 0xFFF : (int)(v * 0xFFF + 0.5);
        int maxValue = (1 << bpc) - 1;
        // One linear value per channel and sample code. For bpc=8 and /Decode [0 1], code 255 maps
        // to an input of 1.0.
        var linear = new double[3][];
        for (int c = 0; c < 3; c++)
        {
            linear[c] = new double[maxValue + 1];
            for (int i = 0; i <= maxValue; i++)
            {
                linear[c][i] = cal.Linear(decode[2 * c] + i * (decode[2 * c + 1] - decode[2 * c]) / maxValue, c);
            }
        }
        // A 3x3 matrix read row by row, one row per output channel.
        var m = cal.ToLinearSrgb;
        var encode = CalSpace.EncodeTable;
        for (int y = 0; y < h; y++)
        {
            // Bit offset of the row's start, kept in long so large images do not overflow.
            long rowPos = (long)y * rowBytes * 8;
            int dst = y * w;
            for (int x = 0; x < w; x++, rowPos += 3 * bpc)
            {
                double a = linear[0][Sample(data, rowPos, bpc, maxValue)];
                double b = linear[1][Sample(data, rowPos + bpc, bpc, maxValue)];
                double c = linear[2][Sample(data, rowPos + 2 * bpc, bpc, maxValue)];
                pixels[dst + x] = Rgb(encode[Index(m[0] * a + m[1] * b + m[2] * c)],
                    encode[Index(m[3] * a + m[4] * b + m[5] * c)],
                    encode[Index(m[6] * a + m[7] * b + m[8] * c)]);
            }
        }
    }

    private static void ConvertWithLookup(byte[] data, int w, int h, int rowBytes, int bpc,
        ColorSpace cs, double[] decode, uint[] pixels)
    {
        int maxValue = (1 << bpc) - 1;
        // One packed color per sample code, so ToRgb runs at most 256 times however large the
        // image is.
        var table = new uint[maxValue + 1];
        Span<float> comp = stackalloc float[1];
        if (cs is SeparationSpace sep)
        {
            // The separation's lookup is built before the table is filled.
            sep.BuildLut();
        }
        for (int i = 0; i <= maxValue; i++)
        {
            // For bpc=1 and /Decode [1 0], code 0 maps to 1.0 and code 1 maps to 0.0.
            comp[0] = (float)(decode[0] + i * (decode[1] - decode[0]) / maxValue);
            table[i] = cs.ToRgb(comp) | OpaqueAlpha;
        }
        for (int y = 0; y < h; y++)
        {
            int dst = y * w;
            if (bpc == 8)
            {
                int src = y * rowBytes;
                for (int x = 0; x < w; x++)
                {
                    // Bytes past the data read as code 0.
                    pixels[dst + x] = src + x < data.Length ? table[data[src + x]] : table[0];
                }
            }
            else
            {
                long pos = (long)y * rowBytes * 8;
                for (int x = 0; x < w; x++, pos += bpc)
                {
                    pixels[dst + x] = table[Sample(data, pos, bpc, maxValue)];
                }
            }
        }
    }

    private static void ConvertGeneral(byte[] data, int w, int h, int rowBytes, int bpc, int comps,
        ColorSpace cs, double[] decode, uint[] pixels)
    {
        int maxValue = (1 << bpc) - 1;
        // At least one slot, even when the component count is zero.
        Span<float> comp = stackalloc float[Math.Max(1, comps)];
        var ranges = new double[comps];
        for (int c = 0; c < comps; c++)
        {
            // Step per code for each component; for example bpc=4 with /Decode [0 1] gives a step
            // of 1/15.
            ranges[c] = (decode[2 * c + 1] - decode[2 * c]) / (bpc == 16 ? 65535.0 : maxValue);
        }
        for (int y = 0; y < h; y++)
        {
            long pos = (long)y * rowBytes * 8;
            int dst = y * w;
            for (int x = 0; x < w; x++)
            {
                for (int c = 0; c < comps; c++)
                {
                    // Components are interleaved, so the bit position advances after each
                    // component.
                    comp[c] = (float)(decode[2 * c] + Sample(data, pos, bpc, maxValue) * ranges[c]);
                    pos += bpc;
                }
                pixels[dst + x] = cs.ToRgb(comp) | OpaqueAlpha;
            }
        }
    }

    /// <summary>
    /// A pixel becomes transparent when every raw component code lies within its [min, max] pair;
    /// the result reports whether any pixel matched.
    /// </summary>
    private static bool ApplyColorKey(byte[] data, int w, int h, int bpc, int comps, double[] key, uint[] pixels)
    {
        // A key with fewer than two values per component leaves the image unchanged.
        if (key.Length < 2 * comps)
        {
            return false;
        }
        int rowBytes = (w * comps * bpc + 7) / 8;
        int maxValue = (1 << bpc) - 1;
        bool any = false;
        for (int y = 0; y < h; y++)
        {
            long pos = (long)y * rowBytes * 8;
            for (int x = 0; x < w; x++)
            {
                bool match = true;
                for (int c = 0; c < comps; c++)
                {
                    int v = Sample(data, pos, bpc, maxValue);
                    // The key is compared with raw sample codes, before any /Decode mapping.
                    if (v < key[2 * c] || v > key[2 * c + 1])
                    {
                        match = false;
                    }
                    pos += bpc;
                }
                if (match)
                {
                    // Zero is fully transparent premultiplied black.
                    pixels[y * w + x] = 0;
                    any = true;
                }
            }
        }
        return any;
    }
}
