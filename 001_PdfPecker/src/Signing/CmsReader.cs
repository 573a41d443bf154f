/*
 * Decodes a CMS SignedData blob taken from a PDF signature into a CmsSignedData that holds the
 * encapsulated content, raw certificate encodings and the first signer's info. Parse walks the
 * structure in field order and hands the SignerInfo to ReadSignerInfo, which uses ReadAttributes
 * for both attribute sets. A caller then picks the certificate with FindSigner (certificates
 * decoded by LoadCertificate) and passes a content digest, made with HashFromOid and Hash, to
 * Verify. Verify compares the messageDigest attribute and checks the signature through VerifyHash,
 * using the hash that SignatureHash and PssHash select. ReadTime and ReadTstInfo decode attribute
 * values and timestamp token contents.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfPecker.Signing;

/// <summary>Reads and checks the parts of RFC 5652 signed data that a PDF signature uses.</summary>
internal static partial class CmsReader
{
    internal const string IdMessageDigest = "1.2.840.113549.1.9.4";
    internal const string IdSigningTime = "1.2.840.113549.1.9.5";
    internal const string IdTimestampToken = "1.2.840.113549.1.9.16.2.14";
    internal const string IdTstInfo = "1.2.840.113549.1.9.16.1.4";

    /// <summary>
    /// These caps bound the lists built from the blob: certificates past 64 are skipped without
    /// error, and attribute reading stops after 64 entries, leaving the rest unread.
    /// </summary>
    private const int MaxCertificates = 64;
    private const int MaxAttributes = 64;

    public static CmsSignedData Parse(ReadOnlyMemory<byte> data)
    {
        try
        {
            var outer = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();   // ContentInfo
            // ContentInfo is a content type OID followed by [0] EXPLICIT content, and only the
            // SignedData type is accepted.
            if (outer.ReadObjectIdentifier() != Cms.IdSignedData)
            {
                throw new CryptographicException("The signature is not CMS signed data.");
            }
            var sd = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence(); // [0] EXPLICIT
            var cms = new CmsSignedData();
            // The version and the digestAlgorithms set are read only to move past them; the digest
            // actually used comes from the SignerInfo.
            sd.ReadInteger();                                                      // version
            sd.ReadSetOf();                                                        // digestAlgorithms
            var encap = sd.ReadSequence();                                         // encapContentInfo
            cms.ContentType = encap.ReadObjectIdentifier();
            // eContent is optional, so for a detached signature Content stays unset.
            if (encap.HasData)
            {
                var content = encap.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
                // With BER rules a constructed octet string is also accepted here, its segments
                // joined into one array.
                cms.Content = content.ReadOctetString();
            }
            if (sd.HasData)
            {
                // The certificates [0] and crls [1] fields are both optional and come in this
                // order, so each tag is peeked before it is read.
                if (sd.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
                {
                    var certs = sd.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
                    while (certs.HasData)
                    {
                        var value = certs.ReadEncodedValue();
                        // Only SEQUENCE-tagged entries are plain X.509 certificates; the other
                        // choices carry context tags. The raw bytes are kept and decoded later by
                        // LoadCertificate.
                        if (value.Span[0] == 0x30 && cms.Certificates.Count < MaxCertificates) cms.Certificates.Add(value.ToArray());
                        // attribute certificates [2] and others are none of our business
                    }
                }
            }
            if (sd.HasData)
            {
                if (sd.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
                {
                    sd.ReadEncodedValue();   // crls
                }
            }
            // Only the first SignerInfo is read, and any further signers are ignored. An empty set
            // throws AsnContentException, which becomes a CryptographicException below.
            var signers = sd.ReadSetOf();
            cms.Signer = ReadSignerInfo(signers.ReadSequence());
            return cms;
        }
        catch (AsnContentException ex)
        {
            // Only ASN.1 decoding errors are rewrapped here; the CryptographicException for a
            // wrong content type passes through unchanged.
            throw new CryptographicException("The signature is not valid CMS: " + ex.Message, ex);
        }
    }

    private static CmsSignerInfo ReadSignerInfo(AsnReader si)
    {
        var info = new CmsSignerInfo();
        si.ReadInteger();                                                 // version
        // SignerIdentifier is either a [0] subject key identifier or an IssuerAndSerialNumber
        // SEQUENCE, and FindSigner matches on whichever of the two is set.
        if (si.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
        {
            info.SubjectKeyId = si.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0));
        }
        else
        {
            var issuer = si.ReadSequence();
            // The issuer name is kept as raw encoded bytes so FindSigner can compare it byte for
            // byte with the certificate's issuer.
            info.IssuerName = issuer.ReadEncodedValue().ToArray();
            info.Serial = issuer.ReadInteger();
        }
        info.DigestOid = si.ReadSequence().ReadObjectIdentifier();
        if (si.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
        {
            // signedAttrs is optional and tagged [0] IMPLICIT. Without it, Verify checks the
            // signature directly over the content digest.
            var attributes = si.ReadEncodedValue();
            info.SignedAttributesDer = attributes.ToArray();
            // In the SignerInfo these wear the [0] tag, the same content is what the signature was computed over only as a SET
            info.SignedAttributesDer[0] = 0x31;
            info.SignedAttributes = ReadAttributes(new AsnReader(info.SignedAttributesDer, AsnEncodingRules.BER).ReadSetOf());
        }
        var algorithm = si.ReadSequence();
        info.SignatureOid = algorithm.ReadObjectIdentifier();
        // The algorithm parameters are optional. When present they are kept raw, and PssHash
        // decodes them for RSASSA-PSS.
        if (algorithm.HasData)
        {
            info.SignatureParameters = algorithm.ReadEncodedValue().ToArray();
        }
        info.Signature = si.ReadOctetString();
        if (si.HasData)
        {
            if (si.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
            {
                info.UnsignedAttributes = ReadAttributes(si.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 1)));
            }
        }
        return info;
    }

    private static List<(string Oid, byte[] Der)> ReadAttributes(AsnReader set)
    {
        var list = new List<(string, byte[])>();
        // Each attribute keeps only its first value, and an attribute whose value set is empty is
        // dropped.
        while (set.HasData && list.Count < MaxAttributes)
        {
            var attr = set.ReadSequence();
            var oid = attr.ReadObjectIdentifier();
            var values = attr.ReadSetOf();
            if (values.HasData) list.Add((oid, values.ReadEncodedValue().ToArray()));
        }
        return list;
    }

    /// <summary>
    /// Bare digest OIDs and the combined RSA and ECDSA signature-with-hash OIDs both map to the
    /// hash they use. This lets one lookup serve DigestOid, SignatureOid and timestamp imprints,
    /// and any other OID gives null.
    /// </summary>
    public static HashAlgorithmName? HashFromOid(string oid) => oid switch {
        "1.3.14.3.2.26" or "1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
        "2.16.840.1.101.3.4.2.1" or "1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
        "2.16.840.1.101.3.4.2.2" or "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
        "2.16.840.1.101.3.4.2.3" or "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
        _ => null
    };

    public static byte[] Hash(HashAlgorithmName hash, ReadOnlySpan<byte> data) => hash.Name switch {
        "SHA1" => SHA1.HashData(data),
        _ => Cms.HashData(hash, data)
    };

    /// <summary>The certificate the signature was made with, or null if the list has none of them.</summary>
    public static X509Certificate2? FindSigner(CmsSignerInfo s, IEnumerable<X509Certificate2> certs)
    {
        // The first certificate that matches wins, so the order of certs decides between
        // duplicates.
        foreach (var cert in certs)
        {
            // When the signer is identified by key id, issuer and serial are not consulted, and a
            // certificate without the extension never matches.
            if (s.SubjectKeyId is not null)
            {
                var ski = cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault();
                if (ski is null || !ski.SubjectKeyIdentifierBytes.Span.SequenceEqual(s.SubjectKeyId)) continue;
                return cert;
            }
            // SignerIdentifier is the issuer DN exactly as the certificate has it, and the serial number.
            if (s.IssuerName is not null && cert.IssuerName.RawData.AsSpan().SequenceEqual(s.IssuerName))
            {
                // The serial bytes are read as a signed big-endian integer, the same way
                // ReadInteger decoded the SignerInfo serial. For example, the bytes 00 FF give 255
                // on both sides.
                var serial = new System.Numerics.BigInteger(cert.SerialNumberBytes.Span, isUnsigned: false, isBigEndian: true);
                if (serial == s.Serial) return cert;
            }
        }
        return null;
    }

    /// <returns>Whether <c>messageDigest</c> matches the content, and whether the signature checks; without signed
    /// attributes the first takes the result of the second once a signer is known.</returns>
    public static (bool digest, bool signature) Verify(CmsSignerInfo s, byte[] contentDigest, X509Certificate2? signer)
    {
        // An unknown digest algorithm throws rather than reporting a failed check.
        var hash = HashFromOid(s.DigestOid)
            ?? throw new CryptographicException("Unsupported digest algorithm " + s.DigestOid + ".");

        bool digest;
        byte[] toVerify;
        if (s.SignedAttributesDer is not null)
        {
            var stated = s.SignedAttribute(IdMessageDigest);
            // A missing messageDigest attribute counts as a digest mismatch.
            digest = stated is not null &&
                new AsnReader(stated, AsnEncodingRules.BER).ReadOctetString().AsSpan().SequenceEqual(contentDigest);
            // With signed attributes the signature covers the hash of their SET encoding, not the
            // content, and that hash can differ from the digest algorithm.
            toVerify = Hash(SignatureHash(s, hash), s.SignedAttributesDer);
        }
        else
        {
            // Without signed attributes the signature covers the content digest itself, so there
            // is no separate digest check until the signature result is copied in below.
            digest = true;
            toVerify = contentDigest;
        }

        // Without a certificate the signature is reported as failed, while a digest result already
        // known is still returned.
        if (signer is null) return (digest, false);
        var signature = VerifyHash(s, signer, toVerify, SignatureHash(s, hash));
        if (s.SignedAttributesDer is null) digest = signature;
        return (digest, signature);
    }

    /// <summary>Whether the signature value checks against the hash with the signer's public key: RSA (PKCS#1 v1.5 or PSS, as the signature algorithm says) or ECDSA.</summary>
    private static bool VerifyHash(CmsSignerInfo s, X509Certificate2 signer, byte[] hashValue, HashAlgorithmName hash)
    {
        // RSA is tried first. A non-RSA key makes GetRSAPublicKey return null, which falls through
        // to ECDSA.
        using var rsa = PublicKey(() => signer.GetRSAPublicKey()!);
        if (rsa is not null)
        {
            // The RSASSA-PSS OID selects PSS padding, and every other algorithm OID uses PKCS#1
            // v1.5.
            var padding = s.SignatureOid == "1.2.840.113549.1.1.10" ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
            return rsa.VerifyHash(hashValue, s.Signature, hash, padding);
        }
        using var ec = PublicKey(() => signer.GetECDsaPublicKey()!);
        // CMS carries ECDSA signatures as a DER SEQUENCE of r and s. A key that is neither RSA nor
        // ECDSA yields false.
        return ec is not null && ec.VerifyHash(hashValue, s.Signature, DSASignatureFormat.Rfc3279DerSequence);
    }

    /// <summary>The hash the signature mathematics uses, which is not always the one the digest was made with.</summary>
    private static HashAlgorithmName SignatureHash(CmsSignerInfo s, HashAlgorithmName digestHash) =>
        s.SignatureOid switch {
            "1.2.840.113549.1.1.10" => PssHash(s.SignatureParameters) ?? digestHash,
            "1.2.840.113549.1.1.1" or "1.2.840.10045.2.1" => digestHash,
            _ => HashFromOid(s.SignatureOid) ?? digestHash
        };

    /// <summary>The hash named in RSASSA-PSS-params.</summary>
    private static HashAlgorithmName? PssHash(byte[]? parameters)
    {
        // Absent parameters and an absent hashAlgorithm field both fall back to SHA-1. A hash OID
        // that HashFromOid does not know returns null, and SignatureHash then uses the digest
        // hash.
        if (parameters is null) return HashAlgorithmName.SHA1;
        var seq = new AsnReader(parameters, AsnEncodingRules.BER).ReadSequence();
        if (!seq.HasData || !seq.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
        {
            return HashAlgorithmName.SHA1;    // absent parameters mean SHA-1
        }
        // [0] EXPLICIT AlgorithmIdentifier
        return HashFromOid(seq.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence().ReadObjectIdentifier());
    }

    /// <summary>A key the signer's certificate carries that the platform has no algorithm for, or one that is malformed.</summary>
    internal static T PublicKey<T>(Func<T> read) where T : class
    {
        // Only these three exception types are turned into a CryptographicException. A null result
        // passes straight through so VerifyHash can try the next key type.
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is OverflowException or ArgumentException or FormatException)
        {
            throw new CryptographicException("The signer's public key could not be read.", ex);
        }
    }

    public static DateTimeOffset? ReadTime(byte[]? value)
    {
        if (value is null) return null;
        var reader = new AsnReader(value, AsnEncodingRules.BER);
        // Tag 23 is UTCTime. Any other tag is read as GeneralizedTime, which throws if the value
        // is neither.
        return reader.PeekTag().TagValue == 23 ? reader.ReadUtcTime() : reader.ReadGeneralizedTime();
    }

    // RFC 3161 TSTInfo; we only need the message imprint and the time.
    public static (HashAlgorithmName hash, byte[] digest, DateTimeOffset time) ReadTstInfo(byte[] tstInfo)
    {
        // Fields are read strictly in order. Version, policy and serial number are skipped, and
        // the optional fields after genTime are left unread.
        var seq = new AsnReader(tstInfo, AsnEncodingRules.BER).ReadSequence();
        seq.ReadInteger();                                // version
        seq.ReadObjectIdentifier();                       // policy
        var imprint = seq.ReadSequence();
        var oid = imprint.ReadSequence().ReadObjectIdentifier();
        // An imprint hash that HashFromOid does not know throws instead of returning a partial
        // result.
        var hash = HashFromOid(oid) ?? throw new CryptographicException("Unsupported timestamp hash " + oid + ".");
        var digest = imprint.ReadOctetString();
        seq.ReadInteger();                                // serial number
        return (hash, digest, seq.ReadGeneralizedTime());
    }

    public static X509Certificate2? LoadCertificate(byte[] der)
    {
        try
        {
            // Undecodable bytes give null so callers can skip that certificate, while other
            // exception types still propagate.
            return X509CertificateLoader.LoadCertificate(der);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
