using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfPecker.Signing;

/// <summary>
/// Builds CMS (PKCS#7 detached SignedData) structures - the structures a
/// signer signs over, the container the signature travels in, and the RFC 3161
/// attribute a timestamp rides in.
/// </summary>
/// <remarks>
/// Every signature style needs this shape, so it is built once: the signed
/// attributes are the DER of exactly what the signature commits to, hashed and
/// signed by whoever holds the key (the library here, a hardware token there). The
/// signature format then records that same DER under an implicit [0] tag - which
/// is why the attributes are returned as the DER the signer must sign, with no
/// re-encoding in between to invalidate the signature.
/// </remarks>
internal static class Cms
{
    internal const string IdData = "1.2.840.113549.1.7.1";
    internal const string IdSignedData = "1.2.840.113549.1.7.2";
    const string IdContentType = "1.2.840.113549.1.9.3";
    const string IdMessageDigest = "1.2.840.113549.1.9.4";
    const string IdSigningTime = "1.2.840.113549.1.9.5";
    const string IdSigningCertificateV2 = "1.2.840.113549.1.9.16.2.47";
    const string IdTimestampToken = "1.2.840.113549.1.9.16.2.14";
    const string IdRsaEncryption = "1.2.840.113549.1.1.1";

    /// <summary>The digest algorithm OID a hash algorithm maps to.</summary>
    internal static string HashOid(HashAlgorithmName h) => h.Name switch
    {
        "SHA256" => "2.16.840.1.101.3.4.2.1",
        "SHA384" => "2.16.840.1.101.3.4.2.2",
        "SHA512" => "2.16.840.1.101.3.4.2.3",
        _ => throw new NotSupportedException(
            $"Signatures support SHA-256, SHA-384 and SHA-512, not {h.Name}.")
    };

    static string EcdsaOid(HashAlgorithmName h) => h.Name switch
    {
        "SHA256" => "1.2.840.10045.4.3.2",
        "SHA384" => "1.2.840.10045.4.3.3",
        _        => "1.2.840.10045.4.3.4"   // ecdsa-with-SHA512
    };

    /// <summary>
    /// The signedAttrs DER a conforming signature is made over: the attributes in
    /// their required canonical (sorted, SET OF) order. Returned as bytes rather
    /// than an AsnWriter because the same bytes - re-tagged from SET to an implicit
    /// [0] - are what the final SignerInfo must carry, byte for byte, for the
    /// signature to verify.
    ///
    /// PAdES deviations from generic CAdES: contentType is id-data (the document),
    /// no signingTime attribute is written, and signingCertificateV2 is always present.
    /// </summary>
    public static byte[] SignedAttributes(byte[] digest, X509Certificate2 cert,
        HashAlgorithmName hash, bool pades, DateTimeOffset signingTime)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        // DER sorts SET OF elements by their encodings when the set is closed, so the write order
        // below does not decide the order in the signed bytes.
        using (w.PushSetOf())
        {
            // contentType is id-data in both modes, because the signed content is the document's
            // byte ranges, not a nested CMS type.
            WriteAttribute(w, IdContentType, w => w.WriteObjectIdentifier(IdData));
            // signingTime is left out for PAdES, where the signing time is recorded outside the
            // CMS.
            if (!pades)
                WriteAttribute(w, IdSigningTime, w => w.WriteUtcTime(signingTime.ToUniversalTime()));
            // The digest must come from the same hash algorithm later passed to Assemble, or the
            // messageDigest will not match what a verifier computes.
            WriteAttribute(w, IdMessageDigest, w => w.WriteOctetString(digest));
            WriteAttribute(w, IdSigningCertificateV2, w => WriteSigningCertificateV2(w, cert, hash));
        }
        // These bytes start with the SET tag 0x31. Assemble overwrites only that first byte, so
        // the rest must reach the SignerInfo unchanged.
        return w.Encode();
    }

    /// <summary>
    /// Signs the attributes DER with a certificate whose key is held by the library
    /// - a .pfx or store certificate. The on-HSM path never comes here: the HSM
    /// hashes and pads itself, and hands back a signature over the attributes.
    /// </summary>
    public static (byte[] Signature, PdfSignatureAlgorithm Algorithm) SignWithPrivateKey(
        X509Certificate2 cert, byte[] signedAttrs, HashAlgorithmName hash)
    {
        // RSA is tried first, so a certificate that yields both key types is always signed with
        // PKCS#1 v1.5 here, never with PSS.
        using var rsa = cert.GetRSAPrivateKey();
        if (rsa is not null)
            return (rsa.SignData(signedAttrs, hash, RSASignaturePadding.Pkcs1), PdfSignatureAlgorithm.RsaPkcs1);

        using var ec = cert.GetECDsaPrivateKey();
        // The DER SEQUENCE format is requested because that is the form the SignerInfo signature
        // field carries, with no conversion needed.
        return ec is not null
            ? (ec.SignData(signedAttrs, hash, DSASignatureFormat.Rfc3279DerSequence), PdfSignatureAlgorithm.Ecdsa)
            : throw new ArgumentException("The signing certificate has no RSA or ECDSA private key. "
                + "Load it from a .pfx file or a certificate store entry that includes the key.");
    }

    /// <summary>
    /// Fails fast when the certificate's key type cannot produce the declared
    /// algorithm, before anything is sent to an external signer. PSS and PKCS#1 v1.5
    /// both need an RSA key.
    /// </summary>
    public static void CheckKeyType(X509Certificate2 cert, PdfSignatureAlgorithm algorithm)
    {
        var rsa = algorithm is PdfSignatureAlgorithm.RsaPkcs1 or PdfSignatureAlgorithm.RsaPss;
        // A missing OID value becomes "", which matches neither key type, so both branches below
        // reject it.
        var oid = cert.PublicKey.Oid.Value ?? "";
        var isRsa = oid == IdRsaEncryption;   // rsaEncryption
        var isEc = oid == "1.2.840.10045.2.1";   // id-ecPublicKey
        if (rsa && !isRsa)
            throw new ArgumentException(
                $"The external signer uses {algorithm}, but the certificate's public key is not an RSA key.");
        // Every algorithm that is not RSA is treated as ECDSA and needs an EC key.
        if (!rsa && !isEc)
            throw new ArgumentException(
                "The external signer uses ECDSA, but the certificate's public key is not an EC key.");
    }

    /// <summary>
    /// Checks a signature from a party this library cannot ask to re-sign: one
    /// supplied by hand, or returned by an external signer. Verification against the
    /// certificate's own public key is the only proof that the round trip was not
    /// corrupted - altered bytes, a certificate that does not match the key, or an
    /// algorithm declared wrong are all rejected here rather than producing a
    /// signature that fails only when someone validates the file.
    ///
    /// ECDSA is accepted in both the DER form PdfPecker requests and the raw P1363
    /// form PKCS#11 tokens natively emit; the latter is converted to DER, because
    /// that is what CAdES's SignatureValue carries.
    /// </summary>
    public static byte[] CheckExternalSignature(X509Certificate2 cert,
        PdfSignatureAlgorithm algorithm, byte[] signedAttrs, HashAlgorithmName hash, byte[] signature)
    {
        // An empty signature is rejected before verification, so it never reaches P1363ToDer,
        // whose halving would produce empty integers.
        if (signature is null || signature.Length == 0)
            throw new PdfSignatureException("The external signer returned no signature.");

        if (algorithm == PdfSignatureAlgorithm.Ecdsa)
        {
            using var ec = cert.GetECDsaPublicKey()
                ?? throw new PdfSignatureException("The certificate has no EC public key.");

            // DER is tried first because a well-formed DER signature fails the fixed-width check,
            // so the two forms cannot both match.
            if (ec.VerifyData(signedAttrs, signature, hash, DSASignatureFormat.Rfc3279DerSequence))
                return signature;
            // A P1363 signature is converted to DER only after it has verified, so unverified
            // bytes are never re-encoded.
            if (ec.VerifyData(signedAttrs, signature, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return P1363ToDer(signature);
        }
        else
        {
            using var rsa = cert.GetRSAPublicKey()
                ?? throw new PdfSignatureException("The certificate has no RSA public key.");

            var padding = algorithm == PdfSignatureAlgorithm.RsaPss
                ? RSASignaturePadding.Pss
                : RSASignaturePadding.Pkcs1;
            // The padding must match the algorithm the caller declared, or a correct signature is
            // rejected here.
            if (rsa.VerifyData(signedAttrs, signature, hash, padding))
                return signature;
        }

        throw new PdfSignatureException(
            "The external signer's signature does not verify with the certificate's public key. "
            + "Check that the signer uses the certificate's key, the declared algorithm and the hash algorithm of the request.");
    }

    // R || S, each fixed width, as a token emits it -> the SEQUENCE CAdES carries.
    static byte[] P1363ToDer(byte[] signature)
    {
        // P1363 splits R and S into equal halves, so an odd length puts the extra byte into S. For
        // example, P-256 gives 64 bytes, split into 32 for R and 32 for S.
        int n = signature.Length / 2;
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            // Leading zeros are trimmed because a DER INTEGER must be minimal.
            // WriteIntegerUnsigned adds back a 0x00 byte when the top bit is set.
            w.WriteIntegerUnsigned(TrimLeadingZeros(signature.AsSpan(0, n)));
            w.WriteIntegerUnsigned(TrimLeadingZeros(signature.AsSpan(n)));
        }
        return w.Encode();
    }

    /// <summary>
    /// The finished signature: the CMS ContentInfo with the signed attributes, the
    /// signer's signature over them, the certificates the verifier will need, and -
    /// when one is given - a timestamp token over that signature. The attributes go
    /// in as the exact DER the signature is over, re-tagged from SET to the [0]
    /// implicit tag CMS uses for them.
    /// </summary>
    public static byte[] Assemble(byte[] signedAttrs, byte[] signature,
        PdfSignatureAlgorithm algorithm, byte[]? token, X509Certificate2 cert,
        IReadOnlyList<X509Certificate2> certs, HashAlgorithmName hash)
    {
        // This throws for any hash other than SHA-256, SHA-384 or SHA-512, before anything is
        // written.
        string digestOid = HashOid(hash);

        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())                                 // ContentInfo
        {
            w.WriteObjectIdentifier(IdSignedData);
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))   // content [0]
            using (w.PushSequence())                             // SignedData
            {
                w.WriteInteger(1);                               // version 1
                                                                 // DigestAlgorithmIdentifiers
                using (w.PushSetOf()) WriteAlgorithm(w, digestOid);
                // Only the content type is written, with no eContent, so the signed document bytes
                // stay outside the container (detached).
                using (w.PushSequence()) w.WriteObjectIdentifier(IdData);      // EncapsulatedContentInfo: detached
                // The certificate set is written even when certs is empty, which yields an empty
                // [0] SET.
                using (w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0))) // certificates [0]
                    foreach (var c in certs)
                        w.WriteEncodedValue(c.RawData);          // already DER, embedded verbatim
                using (w.PushSetOf())                            // SignerInfos
                using (w.PushSequence())
                {
                    w.WriteInteger(1);                           // version 1: identified by issuer+serial
                    // The sid uses issuer and serial; version 1 above must stay in step with that
                    // choice.
                    WriteIssuerAndSerial(w, cert, wrapIssuerInGeneralNames: false);
                    WriteAlgorithm(w, digestOid);
                    // The array is cloned so the caller's signedAttrs keep their SET tag and can
                    // still be verified or reused.
                    var tagged = (byte[])signedAttrs.Clone();
                    // 0x31 (SET, constructed) becomes 0xA0, a context-specific, constructed [0].
                    // The length and content bytes stay identical, so the signature still covers
                    // them.
                    tagged[0] = 0xA0;                            // [0] IMPLICIT, constructed
                    w.WriteEncodedValue(tagged);
                    switch (algorithm)
                    {
                        case PdfSignatureAlgorithm.RsaPkcs1:
                            WriteAlgorithm(w, IdRsaEncryption, nullParams: true);
                            break;
                        case PdfSignatureAlgorithm.RsaPss:
                            WritePssAlgorithm(w, hash);
                            break;
                        default:
                            // Any algorithm other than the two RSA cases falls through to ECDSA.
                            WriteAlgorithm(w, EcdsaOid(hash));   // params are absent, per RFC 5758
                            break;
                    }
                    w.WriteOctetString(signature);
                    // The timestamp goes in the unsigned attributes because it is made over the
                    // finished signature, so the signature cannot cover it.
                    if (token is not null)
                        using (w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 1))) // unsignedAttrs [1]
                            WriteAttribute(w, IdTimestampToken, v => v.WriteEncodedValue(token));
                }
            }
        }
        return w.Encode();
    }

    // id-RSASSA-PSS is the OID for the RSA-PSS signature-algorithm family in X.509 / PKCS#1.
    // PKCS #1 v2.2, Appendix A.2.3
    const string IdRsaPss = "1.2.840.113549.1.1.10";
    const string IdMgf1 = "1.2.840.113549.1.1.8";

    static void WritePssAlgorithm(AsnWriter w, HashAlgorithmName hash)
    {
        string hashOid = HashOid(hash);
        // The PSS parameters are written out in full rather than left to their defaults, because
        // the defaults are SHA-1 with a 20-byte salt.
        using var _ = w.PushSequence();
        w.WriteObjectIdentifier(IdRsaPss);
        using (var __ = w.PushSequence())   // RSASSA-PSS-params
        {
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))   // hashAlgorithm
                WriteAlgorithm(w, hashOid, nullParams: true);
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1)))   // maskGenAlgorithm
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier(IdMgf1);
                WriteAlgorithm(w, hashOid, nullParams: true);
            }
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 2)))   // saltLength
                w.WriteInteger(HashLength(hash));
            // trailerField [3] omitted: the default, trailerFieldBC 0xBC.
        }
    }

    // The output length of the hash, used as the PSS salt length.
    internal static int HashLength(HashAlgorithmName hash) => hash.Name switch
    {
        "SHA384" => 48,
        "SHA512" => 64,
        _        => 32
    };

    static void WriteAttribute(AsnWriter w, string oid, Action<AsnWriter> value)
    {
        using var _ = w.PushSequence();                          // Attribute ::= SEQUENCE { type, SET OF value }
        w.WriteObjectIdentifier(oid);
        using var __ = w.PushSetOf();
        value(w);
    }

    internal static void WriteAlgorithm(AsnWriter w, string oid, bool nullParams = false)
    {
        using var _ = w.PushSequence();                          // AlgorithmIdentifier ::= SEQUENCE { algorithm, parameters ANY OPTIONAL }
        w.WriteObjectIdentifier(oid);
        if (nullParams)
            w.WriteNull();                                       // absent for ECDSA, NULL for RSA - what verifiers expect
    }

    /// <summary>
    /// The ESSCertIDv2 of the signing certificate: its hash under the signature's
    /// own digest algorithm (the hashAlgorithm field left out for SHA-256, its
    /// default), followed by the IssuerSerial that identifies it.
    /// </summary>
    static void WriteSigningCertificateV2(AsnWriter w, X509Certificate2 cert, HashAlgorithmName hash)
    {
        using var _ = w.PushSequence();                          // SigningCertificateV2
        using var __ = w.PushSequence();                         // SEQUENCE OF ESSCertIDv2
        using var ___ = w.PushSequence();                        // ESSCertIDv2
        // Under DER a field equal to its DEFAULT must be omitted, so writing it for SHA-256 would
        // give a non-canonical encoding.
        if (hash != HashAlgorithmName.SHA256)
            WriteAlgorithm(w, HashOid(hash));                    // hashAlgorithm defaults to SHA-256, so omit it for SHA-256
        // This hash is over the whole certificate DER, using the signature's own hash algorithm.
        w.WriteOctetString(HashData(hash, cert.RawData));
        WriteIssuerAndSerial(w, cert, wrapIssuerInGeneralNames: true);
    }

    // IssuerAndSerialNumber for a SignerInfo, or IssuerSerial (issuer as GeneralNames) for an ESSCertIDv2.
    static void WriteIssuerAndSerial(AsnWriter w, X509Certificate2 cert, bool wrapIssuerInGeneralNames)
    {
        using var _ = w.PushSequence();
        if (wrapIssuerInGeneralNames)
        {
            using (w.PushSequence())                                              // GeneralNames
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4)))      // directoryName [4]
                w.WriteEncodedValue(cert.IssuerName.RawData);
        }
        else
        {
            w.WriteEncodedValue(cert.IssuerName.RawData);
        }
        // SerialNumber is big-endian hex, and its bytes are written unchanged as the
        // two's-complement INTEGER content.
        w.WriteInteger(Convert.FromHexString(cert.SerialNumber));
    }

    internal static byte[] HashData(HashAlgorithmName hash, ReadOnlySpan<byte> data) => hash.Name switch
    {
        "SHA256" => SHA256.HashData(data),
        "SHA384" => SHA384.HashData(data),
        "SHA512" => SHA512.HashData(data),
        _ => throw new NotSupportedException(hash.Name)
    };

    /// <summary>
    /// The signer's certificate and the chain above it. Signing does not trust the
    /// chain - validation decides that - but the chain should be complete: a signer
    /// that sends only its own certificate is for every verifier practically
    /// unverifiable, however correct the signature. When extra certificates are
    /// given they are used as they are; otherwise the chain is built offline and
    /// best-effort.
    /// </summary>
    public static List<X509Certificate2> CertificateChain(X509Certificate2 cert, IEnumerable<X509Certificate2>? extra)
    {
        var chain = new List<X509Certificate2> { cert };
        if (extra is not null)
        {
            foreach (var c in extra)
                if (!chain.Any(x => x.RawData.AsSpan().SequenceEqual(c.RawData)))
                    chain.Add(c);
            // Extra certificates are taken as given, in their given order, and no chain is built.
            return chain;
        }

        // Without extra certificates the issuers come from what the system already
        // holds; nothing is downloaded.
        try
        {
            using var chainBuilder = new X509Chain();
            chainBuilder.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chainBuilder.ChainPolicy.DisableCertificateDownloads = true;   // resolve from caches and the store, not the URL
            // AllFlags lets Build complete even when the chain is invalid, because only the
            // elements are collected here and trust is not judged.
            chainBuilder.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chainBuilder.Build(cert);

            foreach (var element in chainBuilder.ChainElements)
            {
                var c = element.Certificate;
                if (c.RawData.AsSpan().SequenceEqual(cert.RawData))
                    continue;
                // A certificate whose subject equals its issuer is treated as a self-signed root
                // and left out.
                if (c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData))
                    continue;
                chain.Add(c);   // self-signed roots are left out
            }
        }
        catch (CryptographicException)
        {
            // The chain is as complete as could be found
        }
        return chain;
    }

    /// <summary>
    /// The value without its leading zero bytes, keeping at least one byte.
    /// </summary>
    internal static ReadOnlySpan<byte> TrimLeadingZeros(ReadOnlySpan<byte> value)
    {
        int s = 0;
        // The loop stops at the last byte, so an all-zero input becomes one zero byte, not an
        // empty span.
        while (s < value.Length - 1 && value[s] == 0)
            s++;
        return value[s..];
    }
}
