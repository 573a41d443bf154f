using System;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Signing;

/// <summary>Certification, ISO 32000-2 12.8.2 and 12.7.2: when the first signature of a file carries a /Perms /DocMDP,
/// only changes the signature permits may follow.</summary>
internal static class DocMdp
{
    public static int Level(PdfFile file, PdfDict sig)
    {
        PdfArray? refs = file.GetArray(sig, "Reference");
        if (refs is null) return 0;
        // At most 16 Reference entries are looked at, and the first DocMDP transform found wins.
        for (int i = 0; i < refs.Count && i < 16; i++)
        {
            if (file.Resolve(refs[i]) is not PdfDict r || file.GetName(r, "TransformMethod") != "DocMDP") continue;
            // A missing /P means level 2, the default of the transform parameters.
            int p = file.GetInt(file.GetDict(r, "TransformParams"), "P", 2);
            // Anything that isn't a known level is at least a DocMDP transform, so the most restrictive reading applies.
            return p is >= 1 and <= 3 ? p : 1;
        }
        return 0;
    }

    /// <summary>
    /// Either lookup may return null, and then the file is not certified.
    /// </summary>
    public static PdfDict? Certification(PdfFile file) => file.GetDict(file.GetDict(file.Catalog, "Perms"), "DocMDP");

    /// <summary>Certifying is refused when the file is certified or signed already; signing is refused when the
    /// file's certification allows no changes.</summary>
    public static void CheckCanSign(PdfFile file, PdfCertificationLevel level)
    {
        // The range check runs first, so an unknown level is rejected even for a file that could
        // otherwise be signed.
        if ((int)level is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(level), level, "Unknown certification level.");
        PdfDict? cert = Certification(file);
        if (level != 0)
        {
            // The DocMDP transform params travel in a signature's Reference, so certifying a file that already has one
            // would leave the document with two contradictory permission dictionaries. /Perms is refused as well:
            // it is the document's promise of what may be changed, and a signature promising more contradicts it.
            if (cert is not null || SignatureScanner.Find(file).Count > 0)
            {
                throw new PdfSignatureException("The PDF is already signed. Only the first signature of a document can certify it.");
            }
            return;
        }
        // Levels 2 and 3 still allow approval signatures, so only level 1 blocks plain signing.
        if (cert is not null && Level(file, cert) == 1)
        {
            throw new PdfSignatureException("The PDF is certified with no changes allowed, so another signature would break the certification.");
        }
    }

    /// <summary>
    /// Any level other than 1 or 2 is described as level 3.
    /// </summary>
    public static string Allows(int level) => level switch {
        1 => "which allows no changes",
        2 => "which allows only form filling and signing",
        _ => "which allows only form filling, signing and annotations"
    };
}
