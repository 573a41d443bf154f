using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace PdfPecker.Signing;

/// <summary>
/// The SignedData of a PDF signature - the counterpart of <see cref="Cms"/>, which
/// builds the structures this holds.
/// </summary>
internal sealed class CmsSignedData
{
    public string ContentType = "";
    public List<byte[]> Certificates = new();
    /// <summary>
    /// This is null! until the signer info is filled in, so reading it before then gives null.
    /// </summary>
    public CmsSignerInfo Signer = null!;
    public byte[]? Content;               // the encapsulated message, if the content type declared one
}

/// <summary>
/// The SignerInfo of a SignedData, field by field.
/// </summary>
internal sealed class CmsSignerInfo
{
    public string SignatureOid = "";
    public string DigestOid = "";
    /// <summary>The DER of signedAttrs as it appeared on the wire (implicit [0] tag). RFC 5652 5.4 digests that exact encoding.</summary>
    public byte[]? SignedAttributesDer;
    // RSASSA-PSS parameters, DER of the RSASSA-PSS-params SEQUENCE - none for a
    // key algorithm that takes none. Kept apart from the digest algorithm's own
    // parameters, which are unrelated.
    public byte[]? SignatureParameters;
    public byte[] Signature = Array.Empty<byte>();
    /// <summary>Issuer and serial of whichever certificate the sid names.</summary>
    public byte[]? IssuerName;
    public BigInteger Serial;
    /// <summary>
    /// Either this or IssuerName with Serial is set, depending on which form the sid takes.
    /// </summary>
    public byte[]? SubjectKeyId;
    public List<(string Oid, byte[] Der)> SignedAttributes = new();
    public List<(string Oid, byte[] Der)> UnsignedAttributes = new();
    /// <summary>
    /// This returns the first match, or null when the attribute is absent, because the default
    /// tuple has a null Der.
    /// </summary>
    public byte[]? SignedAttribute(string oid) => SignedAttributes.FirstOrDefault(a => a.Oid == oid).Der;
}
