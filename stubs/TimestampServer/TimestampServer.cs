// Stand-in for a timestamp authority (RFC 3161), for the tests only. A real signing setup asks a
// public timestamp authority; the tests must not leave this machine, so this small server answers
// on 127.0.0.1 instead. It does the real work of one: it reads the TimeStampReq, and answers with a
// TimeStampResp holding a TSTInfo (echoing the message imprint and the nonce) signed as CMS with a
// certificate it makes itself for timestamping. It speaks just enough HTTP/1.1 for one POST per
// connection.
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TimestampAuthority;

/// <summary>An RFC 3161 timestamp server on 127.0.0.1, at a free port, until disposed.</summary>
public sealed class TimestampServer : IDisposable
{
    private const string IdTstInfo = "1.2.840.113549.1.9.16.1.4";
    private const string IdSigningCertificateV2 = "1.2.840.113549.1.9.16.2.47";
    private const string IdKpTimeStamping = "1.3.6.1.5.5.7.3.8";
    private const string Policy = "2.999.1";

    private readonly TcpListener _listener;
    private readonly RSA _key;
    private long _serial;

    private TimestampServer()
    {
        _key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Timestamp Authority", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(IdKpTimeStamping) }, true));
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/tsa";
        _ = AcceptAsync();
    }

    /// <summary>The address to post timestamp requests to.</summary>
    public string Url { get; }

    /// <summary>The authority's self-signed certificate (with the timestamping usage); trust it to trust the tokens.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>How many timestamps were granted.</summary>
    public int Granted => (int)Interlocked.Read(ref _serial);

    /// <summary>Starts a server on a free port of 127.0.0.1.</summary>
    public static TimestampServer Start() => new();

    public void Dispose()
    {
        _listener.Stop();
        Certificate.Dispose();
        _key.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException)
            {
                return;
            }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>Reads one HTTP request, answers it, and closes the connection.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = new List<byte>();
                var one = new byte[1];
                while (!EndsWith(head, "\r\n\r\n"))
                {
                    if (await stream.ReadAsync(one).ConfigureAwait(false) == 0) return;
                    head.Add(one[0]);
                }
                int length = 0;
                foreach (var line in Encoding.ASCII.GetString(head.ToArray()).Split("\r\n"))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line["Content-Length:".Length..].Trim());
                }
                var body = new byte[length];
                await stream.ReadExactlyAsync(body).ConfigureAwait(false);

                byte[] answer = Answer(body);
                var header = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nContent-Type: application/timestamp-reply\r\n" +
                    $"Content-Length: {answer.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(header).ConfigureAwait(false);
                await stream.WriteAsync(answer).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or SocketException or FormatException)
            {
            }
        }
    }

    private static bool EndsWith(List<byte> bytes, string end) =>
        bytes.Count >= end.Length && Encoding.ASCII.GetString(bytes.GetRange(bytes.Count - end.Length, end.Length).ToArray()) == end;

    /// <summary>The TimeStampResp for a DER TimeStampReq: granted with a token, or rejected (badRequest) when unreadable.</summary>
    private byte[] Answer(byte[] request)
    {
        byte[] hashAlgorithm, imprint;
        BigInteger? nonce = null;
        bool certReq = false;
        try
        {
            // TimeStampReq ::= SEQUENCE { version, messageImprint, reqPolicy OPTIONAL,
            //     nonce OPTIONAL, certReq BOOLEAN DEFAULT FALSE, extensions [0] OPTIONAL }
            var req = new AsnReader(request, AsnEncodingRules.DER).ReadSequence();
            if (req.ReadInteger() != 1) return Rejection();
            var messageImprint = req.ReadSequence();
            hashAlgorithm = messageImprint.ReadEncodedValue().ToArray();
            imprint = messageImprint.ReadOctetString();
            if (req.HasData && req.PeekTag().HasSameClassAndValue(Asn1Tag.ObjectIdentifier)) req.ReadObjectIdentifier();
            if (req.HasData && req.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)) nonce = req.ReadInteger();
            if (req.HasData && req.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean)) certReq = req.ReadBoolean();
        }
        catch (AsnContentException)
        {
            return Rejection();
        }

        long serial = Interlocked.Increment(ref _serial);
        // TSTInfo ::= SEQUENCE { version, policy, messageImprint, serialNumber, genTime,
        //     accuracy OPTIONAL, ordering DEFAULT FALSE, nonce OPTIONAL, tsa [0] OPTIONAL, extensions [1] OPTIONAL }
        var info = new AsnWriter(AsnEncodingRules.DER);
        info.PushSequence();
        info.WriteInteger(1);
        info.WriteObjectIdentifier(Policy);
        info.PushSequence();
        info.WriteEncodedValue(hashAlgorithm);
        info.WriteOctetString(imprint);
        info.PopSequence();
        info.WriteInteger(serial);
        info.WriteGeneralizedTime(DateTimeOffset.UtcNow, omitFractionalSeconds: true);
        if (nonce != null) info.WriteInteger(nonce.Value);
        info.PopSequence();

        var cms = new SignedCms(new ContentInfo(new Oid(IdTstInfo), info.Encode()), detached: false);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, Certificate, _key)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            // RFC 3161: the certificate goes in only when the request asks for it.
            IncludeOption = certReq ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
        };
        signer.SignedAttributes.Add(new AsnEncodedData(IdSigningCertificateV2, SigningCertificateV2()));
        cms.ComputeSignature(signer);

        // TimeStampResp ::= SEQUENCE { status PKIStatusInfo, timeStampToken OPTIONAL }
        var response = new AsnWriter(AsnEncodingRules.DER);
        response.PushSequence();
        response.PushSequence();
        response.WriteInteger(0); // granted
        response.PopSequence();
        response.WriteEncodedValue(cms.Encode());
        response.PopSequence();
        return response.Encode();
    }

    /// <summary>SigningCertificateV2 (RFC 5035) naming the authority's certificate by its SHA-256 hash.</summary>
    private byte[] SigningCertificateV2()
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.PushSequence();
        writer.PushSequence();
        writer.PushSequence();
        writer.WriteOctetString(SHA256.HashData(Certificate.RawData));
        writer.PopSequence();
        writer.PopSequence();
        writer.PopSequence();
        return writer.Encode();
    }

    /// <summary>A TimeStampResp with status rejection (2) and no token.</summary>
    private static byte[] Rejection()
    {
        var response = new AsnWriter(AsnEncodingRules.DER);
        response.PushSequence();
        response.PushSequence();
        response.WriteInteger(2);
        response.PopSequence();
        response.PopSequence();
        return response.Encode();
    }
}
