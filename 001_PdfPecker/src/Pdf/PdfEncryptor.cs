/*
 * Produces the revision-6 Standard security handler for one document: the constructor draws a
 * random 32-byte file key, derives the O, U, OE, UE, Perms and P entries from the passwords and
 * permissions, and WriteDictionary writes them into the encryption dictionary. Every string and
 * stream is then encrypted by Encrypt with that same file key, so the object number and generation
 * are not used. U must be complete before the owner entries are hashed, because both owner hashes
 * take U as input. The AES instance is held until Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

/// <summary>
/// Standard security handler, revision 6: AES-256 strings and streams under
/// a file key that is random per document.
/// </summary>
internal sealed class PdfEncryptor : IPdfObjectEncryption, IDisposable
{
    // O/U/OE/UE/Perms of the Standard handler (revision 6): object keys come
    // from the file key, but the dictionary must carry these values to open.
    public readonly byte[] O, U, OE, UE, Perms;
    public readonly int P;
    private readonly byte[] _fileKey = RandomNumberGenerator.GetBytes(32);
    private readonly Aes _aes = Aes.Create();

    public PdfEncryptor(PdfSecurity security)
    {
        _aes.Key = _fileKey;
        var user = PasswordBytes(security.UserPassword);
        // With no owner password, 32 random bytes are hashed in its place.
        var owner = string.IsNullOrEmpty(security.OwnerPassword) ? RandomNumberGenerator.GetBytes(32) : PasswordBytes(security.OwnerPassword);
        // Bytes 0-7 and 8-15 salt the user hash and user key; bytes 16-23 and 24-31 salt the owner
        // ones.
        var salts = RandomNumberGenerator.GetBytes(32); // validation salt + key salt, per entry
        byte[]? uHash = null, ueKey = null, oHash = null, oeKey = null;
        System.Threading.Tasks.Parallel.Invoke(
            () => uHash = Decryptor.Hash(6, user, salts.AsSpan(0, 8), []),
            () => ueKey = Decryptor.Hash(6, user, salts.AsSpan(8, 8), []));
        // U is the 32-byte hash followed by both 8-byte salts, 48 bytes in all; O below has the
        // same layout.
        U = new byte[48];
        uHash!.CopyTo(U, 0);
        salts.AsSpan(0, 16).CopyTo(U.AsSpan(32));
        UE = EncryptKey(ueKey!);
        var u = U;
        System.Threading.Tasks.Parallel.Invoke(
            () => oHash = Decryptor.Hash(6, owner, salts.AsSpan(16, 8), u),
            () => oeKey = Decryptor.Hash(6, owner, salts.AsSpan(24, 8), u));
        O = new byte[48];
        oHash!.CopyTo(O, 0);
        salts.AsSpan(16, 16).CopyTo(O.AsSpan(32));
        OE = EncryptKey(oeKey!);
        // Only the permission bits come from the settings; the reserved
        // bits are set.
        P = (int)security.Permissions & 0xF3C | unchecked((int)0xFFFFF0C0);
        var perms = new byte[16];
        BitConverter.TryWriteBytes(perms.AsSpan(0, 4), P);
        perms[4] = perms[5] = perms[6] = perms[7] = 0xFF;
        // Byte 8 is 'T' to match /EncryptMetadata true in the dictionary.
        perms[8] = (byte)'T'; perms[9] = (byte)'a'; perms[10] = (byte)'d'; perms[11] = (byte)'b';
        RandomNumberGenerator.Fill(perms.AsSpan(12));
        // The block is exactly 16 bytes, so a single ECB block without padding encrypts it.
        Perms = _aes.EncryptEcb(perms, PaddingMode.None);
    }

    /// <summary>
    /// Passwords are normalized to NFKC and cut to 127 UTF-8 bytes; null or empty gives an empty
    /// array.
    /// </summary>
    static byte[] PasswordBytes(string? password) =>
        string.IsNullOrEmpty(password) ? [] : Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormKC)) is { Length: > 127 } b
            ? b.AsSpan(0, 127).ToArray() : Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormKC));

    byte[] EncryptKey(byte[] intermediateKey)
    {
        using var a = Aes.Create();
        a.Key = intermediateKey;
        // A zero IV and no padding turn the 32-byte file key into exactly 32 bytes.
        return a.EncryptCbc(_fileKey, new byte[16], PaddingMode.None);
    }

    /// <summary>IV + AES-CBC(PKCS7, file key).</summary>
    public byte[] Encrypt(ReadOnlySpan<byte> data)
    {
        // PKCS7 always pads by 1 to 16 bytes, so 5 bytes need 16 and 32 bytes need 48.
        var outLen = (data.Length / 16 + 1) * 16;
        var output = new byte[16 + outLen];
        RandomNumberGenerator.Fill(output.AsSpan(0, 16));
        _aes.EncryptCbc(data, output.AsSpan(0, 16), output.AsSpan(16), PaddingMode.PKCS7);
        return output;
    }

    public void WriteDictionary(ByteBuffer b)
    {
        b.Ascii("<< /Filter /Standard /V 5 /R 6 /Length 256 /CF << /StdCF << /Type /CryptFilter /AuthEvent /DocOpen /CFM /AESV3 /Length 32 >> >>")
            .Ascii(" /StmF /StdCF /StrF /StdCF /P ").Int(P)
            .Ascii(" /EncryptMetadata true");
        PdfSyntax.Hex(b.Ascii(" /O "), O, true);
        PdfSyntax.Hex(b.Ascii(" /U "), U, true);
        PdfSyntax.Hex(b.Ascii(" /OE "), OE, true);
        PdfSyntax.Hex(b.Ascii(" /UE "), UE, true);
        PdfSyntax.Hex(b.Ascii(" /Perms "), Perms, true);
        b.Ascii(" >>");
    }

    byte[] IPdfObjectEncryption.EncryptString(byte[] data, int num, int gen) => Encrypt(data);
    byte[] IPdfObjectEncryption.EncryptStream(byte[] data, int num, int gen) => Encrypt(data);

    public void Dispose() => _aes.Dispose();
}
