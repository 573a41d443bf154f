/*
 * Turns a PDF Standard-security Encrypt dictionary and a password into a file key, then decrypts
 * and encrypts strings and streams object by object with it. Create reads the dictionary and
 * resolves the stream and string methods from crypt filters. It then derives the key either by the
 * SHA-256 based path for revision 5 and later or by the MD5 and RC4 based path for earlier
 * revisions, trying the password as the user password before the owner password. The resulting
 * instance keeps the key and both methods. DecryptStream, DecryptString and the Encrypt
 * counterparts derive a per-object key from the object and generation numbers, except AES-256,
 * which uses the file key directly.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using PdfPecker.Pdf;

namespace PdfPecker.Rendering.Parsing;

internal sealed class Decryptor : IPdfObjectEncryption
{
    /// <summary>
    /// Layout of the 48-byte U and O entries for revision 5 and later: a 32-byte hash, then an
    /// 8-byte validation salt at offset 32 and an 8-byte key salt at offset 40.
    /// </summary>
    const int PasswordEntryBytes = 48;
    const int HashBytes = 32;
    const int SaltBytes = 8;
    const int ValidationSaltOffset = 32;
    const int KeySaltOffset = 40;
    const int MaxPasswordBytes = 127;
    const int FileKeyBytes = 32;
    const int Revision5 = 5;
    const int Repetitions = 64;
    /// <summary>
    /// With Repetitions at 64 this is 63, the first round whose output's last byte can end the
    /// revision 6 loop.
    /// </summary>
    const int RoundsBeforeLastByteMatters = Repetitions - 1;
    const int LastByteOffset = 31;
    const int MaxRound = 1000;
    const int AesBlockBytes = 16;
    const int Rc4StateBytes = 256;
    const int FirstAes256Revision = Revision5;
    /// <summary>
    /// Legacy key length bounds are in bytes; the default Length of 40 bits gives the 5-byte
    /// minimum.
    /// </summary>
    const int MinKeyBytes = 5, MaxKeyBytes = 16, DefaultLengthBits = 40;
    const int ObjectNumberBytes = 3, GenerationBytes = 2;

    /// <summary>
    /// Returns null when an entry is shorter than 48 bytes or the password matches neither check;
    /// Create treats null as a wrong password.
    /// </summary>
    static byte[] Aes256FileKey(PdfFile file, PdfDict encrypt, int revision, byte[] owner, byte[] user, string password)
    {
        if (owner.Length < PasswordEntryBytes || user.Length < PasswordEntryBytes)
        {
            return null;
        }
        // The password is NFKC-normalized and UTF-8 encoded, then cut to its first 127 bytes.
        byte[] passwordBytes = System.Text.Encoding.UTF8
            .GetBytes(password.Normalize(System.Text.NormalizationForm.FormKC));
        if (passwordBytes.Length > MaxPasswordBytes)
        {
            passwordBytes = passwordBytes.AsSpan(0, MaxPasswordBytes).ToArray();
        }
        byte[] ue = file.GetBytes(encrypt, "UE");
        byte[] oe = file.GetBytes(encrypt, "OE");
        ReadOnlySpan<byte> userData = user.AsSpan(0, PasswordEntryBytes);
        // User check: hash the password with the validation salt and no user data, and compare
        // with the first 32 bytes of U. Only when that matches and UE holds at least 32 bytes is
        // the key salt used to unwrap UE.
        if (Hash(revision, passwordBytes, user.AsSpan(ValidationSaltOffset, SaltBytes), [])
                .AsSpan(0, HashBytes).SequenceEqual(user.AsSpan(0, HashBytes))
            && ue is not null && ue.Length >= HashBytes)
        {
            return DecryptFileKey(
                Hash(revision, passwordBytes, user.AsSpan(KeySaltOffset, SaltBytes), []), ue);
        }
        // The owner check mixes the first 48 bytes of U into the hash as user data and unwraps OE
        // instead. It runs only after the user check fails, so a password matching both opens as
        // user.
        if (Hash(revision, passwordBytes, owner.AsSpan(ValidationSaltOffset, SaltBytes), userData)
                .AsSpan(0, HashBytes).SequenceEqual(owner.AsSpan(0, HashBytes))
            && oe is not null && oe.Length >= HashBytes)
        {
            return DecryptFileKey(
                Hash(revision, passwordBytes, owner.AsSpan(KeySaltOffset, SaltBytes), userData), oe);
        }
        return null;
    }

    /// <summary>
    /// Unwraps the first 32 bytes of UE or OE with AES in CBC mode, a zero-filled IV and no
    /// padding; the intermediate key is 32 bytes because Hash returns a SHA-256 digest or a 32-byte
    /// slice.
    /// </summary>
    static byte[] DecryptFileKey(byte[] intermediateKey, byte[] encryptedKey)
    {
        using Aes aes = Aes.Create();
        aes.Key = intermediateKey;
        return aes.DecryptCbc(
            encryptedKey.AsSpan(0, FileKeyBytes), new byte[AesBlockBytes], PaddingMode.None);
    }

    /// <summary>
    /// Hashes password, salt and user data, in that order, with SHA-256. Revision 5 returns that
    /// digest and any other revision feeds it to the iterated hash. User data is empty for user
    /// checks and the 48-byte U prefix for owner checks.
    /// </summary>
    internal static byte[] Hash(
        int revision, ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> userData)
    {
        byte[] sha256Input = new byte[password.Length + salt.Length + userData.Length];
        password.CopyTo(sha256Input);
        salt.CopyTo(sha256Input.AsSpan(password.Length));
        userData.CopyTo(sha256Input.AsSpan(password.Length + salt.Length));
        byte[] first = SHA256.HashData(sha256Input);
        return revision == Revision5 ? first : HashRevision6(password, userData, first);
    }

    /// <summary>
    /// Each round repeats password, current digest and user data 64 times and AES-128-CBC encrypts
    /// the result, using the digest's first 16 bytes as key and the next 16 as IV. It then rehashes
    /// the ciphertext into the digest. The 64-byte digest fits a SHA-512 result, and the buffers
    /// are sized for a 64-byte digest so no round reallocates.
    /// </summary>
    static byte[] HashRevision6(ReadOnlySpan<byte> password, ReadOnlySpan<byte> userData, byte[] first)
    {
        Span<byte> digest = stackalloc byte[Repetitions];
        first.CopyTo(digest);
        int digestLength = HashBytes;
        byte[] input = new byte[Repetitions * (password.Length + Repetitions + userData.Length)];
        byte[] encrypted = new byte[input.Length];
        byte[] key = new byte[AesBlockBytes];
        using Aes aes = Aes.Create();
        for (int round = 0; ; round++)
        {
            // Because each unit is repeated 64 times, inputLength is always a multiple of 16 and
            // unpadded CBC accepts it; for example, a 5-byte password, a 48-byte digest and no
            // user data give 53 × 64 = 3392 bytes.
            int unitLength = password.Length + digestLength + userData.Length;
            int inputLength = unitLength * Repetitions;
            for (int i = 0; i < Repetitions; i++)
            {
                Span<byte> unit = input.AsSpan(i * unitLength, unitLength);
                password.CopyTo(unit);
                digest[..digestLength].CopyTo(unit[password.Length..]);
                userData.CopyTo(unit[(password.Length + digestLength)..]);
            }
            digest[..AesBlockBytes].CopyTo(key);
            aes.Key = key;
            Span<byte> output = encrypted.AsSpan(0, inputLength);
            aes.EncryptCbc(input.AsSpan(0, inputLength), digest.Slice(AesBlockBytes, AesBlockBytes), output,
                PaddingMode.None);
            // digestLength becomes 32, 48 or 64 depending on the hash this round picked, which
            // changes the unit length of the next round.
            digestLength = HashSelectedByRound(output, digest);
            // && binds tighter than ||, so the loop ends once round is at least 63 and the
            // ciphertext's last byte is at most round − 31, or unconditionally after round 1000.
            // At round 63 it stops only if that byte is 32 or less.
            if (round >= RoundsBeforeLastByteMatters
                && output[inputLength - 1] <= round - LastByteOffset
                || round > MaxRound)
            {
                break;
            }
        }
        // Only the first 32 bytes are returned, even when the last round produced a 48- or 64-byte
        // digest.
        return digest[..HashBytes].ToArray();
    }

    /// <summary>
    /// Sums the first 16 output bytes and picks the hash by the sum modulo 3, returning the bytes
    /// written; for example, a sum of 1000 leaves 1, so SHA-384 writes 48 bytes.
    /// </summary>
    static int HashSelectedByRound(ReadOnlySpan<byte> roundOutput, Span<byte> destination)
    {
        int checksum = 0;
        for (int i = 0; i < AesBlockBytes; i++)
        {
            checksum += roundOutput[i];
        }
        return (checksum % 3) switch
        {
            0 => SHA256.HashData(roundOutput, destination),
            1 => SHA384.HashData(roundOutput, destination),
            _ => SHA512.HashData(roundOutput, destination),
        };
    }

    /// <summary>
    /// The first 16 bytes are the IV and the rest is ciphertext. Input that is short or not
    /// block-aligned is cut to the IV plus whole blocks: 37 bytes become 32, leaving one body
    /// block, while 16 to 31 bytes, such as 20, yield an empty result.
    /// </summary>
    static byte[] AesCbcDecrypt(byte[] key, byte[] data)
    {
        ReadOnlySpan<byte> input = data;
        if (data.Length < 32 || data.Length % AesBlockBytes != 0)
        {
            if (data.Length < AesBlockBytes)
            {
                return [];
            }
            int usable = AesBlockBytes + (data.Length - AesBlockBytes) / AesBlockBytes * AesBlockBytes;
            if (usable <= AesBlockBytes)
            {
                return [];
            }
            input = input[..usable];
        }
        ReadOnlySpan<byte> iv = input[..AesBlockBytes], body = input[AesBlockBytes..];
        using Aes aes = Aes.Create();
        aes.Key = key;
        // If the PKCS#7 padding does not check out, the same body is decrypted again without
        // removing padding, so the caller gets the raw plaintext blocks instead of an exception.
        try
        {
            return aes.DecryptCbc(body, iv, PaddingMode.PKCS7);
        }
        catch (CryptographicException)
        {
            return aes.DecryptCbc(body, iv, PaddingMode.None);
        }
    }

    /// <summary>
    /// RC4 key schedule followed by the keystream XOR. Since the output is data XOR keystream, the
    /// same call both encrypts and decrypts, and the result has the data's length.
    /// </summary>
    public static byte[] Rc4(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data)
    {
        Span<byte> sbox = stackalloc byte[Rc4StateBytes];
        for (int i = 0; i < Rc4StateBytes; i++)
        {
            sbox[i] = (byte)i;
        }
        int count = 0, j = 0;
        for (; count < Rc4StateBytes; count++)
        {
            // The key repeats cyclically over the 256 schedule steps, so a 5-byte key is cycled
            // through about 51 times.
            j = (j + sbox[count] + key[count % key.Length]) & 0xFF;
            (sbox[count], sbox[j]) = (sbox[j], sbox[count]);
        }
        byte[] result = new byte[data.Length];
        int x = 0, y = 0, k = 0;
        for (; x < data.Length; x++)
        {
            y = (y + 1) & 0xFF;
            k = (k + sbox[y]) & 0xFF;
            (sbox[y], sbox[k]) = (sbox[k], sbox[y]);
            result[x] = (byte)(data[x] ^ sbox[(sbox[y] + sbox[k]) & 0xFF]);
    }
        return result;
    }

    enum Method { None, Rc4, Aes128, Aes256 }

    /// <summary>
    /// File key, used as-is for AES-256 and as the seed of per-object keys for RC4 and AES-128.
    /// </summary>
    readonly byte[] key;
    readonly Method streamMethod;
    readonly Method stringMethod;

    Decryptor(byte[] key, Method streamMethod, Method stringMethod, bool encryptMetadata)
    {
        this.key = key;
        this.streamMethod = streamMethod;
        this.stringMethod = stringMethod;
        this.EncryptMetadata = encryptMetadata;
    }

    public bool EncryptMetadata { get; }

    /// <summary>Builds a decryptor from the Encrypt dictionary. The empty (or null) password is the
    /// standard user password; throws <see cref="PdfPasswordException"/> when it does not open the
    /// document and <see cref="NotSupportedException"/> for unsupported handlers.</summary>
    public static Decryptor Create(PdfFile file, PdfDict encrypt, byte[] id0, string password)
    {
        // A missing Filter is accepted like Standard; any other handler name is rejected before
        // any key work.
        string handler = file.GetName(encrypt, "Filter");
        if (handler is not (null or "Standard"))
        {
            throw new NotSupportedException("Unsupported security handler " + handler + ".");
        }
        int version = file.GetInt(encrypt, "V", 0);
        int revision = file.GetInt(encrypt, "R", 2);
        byte[] owner = file.GetBytes(encrypt, "O") ?? [];
        byte[] user = file.GetBytes(encrypt, "U") ?? [];
        // P is read as a number and narrowed through uint, so a negative value and its unsigned
        // form keep the same 32 bits; both 4294967292 and −4 become −4.
        int permissions = (int)(uint)(long)file.Num(encrypt["P"], 0);
        int lengthBits = file.GetInt(encrypt, "Length", DefaultLengthBits);
        // EncryptMetadata defaults to true; only an explicit false boolean turns it off.
        bool encryptMetadata = file.Resolve(encrypt["EncryptMetadata"]) is not PdfBool metadata || metadata.Value;

        Method streamMethod = Method.Rc4, stringMethod = Method.Rc4;
        // Crypt filters are read only from V 4 on; below that both methods stay RC4. StmF is read
        // before StrF, so a length declared by the string filter wins.
        if (version >= 4)
        {
            PdfDict filters = file.Resolve(encrypt["CF"]) as PdfDict;
            streamMethod = ReadCryptFilterMethod(file, filters, file.GetName(encrypt, "StmF"), ref lengthBits);
            stringMethod = ReadCryptFilterMethod(file, filters, file.GetName(encrypt, "StrF"), ref lengthBits);
        }

        byte[] fileKey;
        if (revision >= FirstAes256Revision)
        {
            fileKey = Aes256FileKey(file, encrypt, revision, owner, user, password ?? "");
            // AESV3 is the only method defined for /R 5 and 6 files.
            if (streamMethod != Method.None)
            {
                streamMethod = Method.Aes256;
            }
            if (stringMethod != Method.None)
            {
                stringMethod = Method.Aes256;
            }
        }
        else
        {
            // Revision 2 always uses 5 bytes. Later revisions divide Length in bits by 8 and clamp
            // to 5–16 bytes, so 128 bits give 16 and 256 bits are also clamped to 16.
            int keyBytes = revision == 2 ? MinKeyBytes : Math.Clamp(lengthBits / 8, MinKeyBytes, MaxKeyBytes);
            fileKey = StandardFileKey(password ?? "", owner, user, permissions, id0, revision, keyBytes,
                encryptMetadata);
        }
        // A null key means the password opened the file neither as user nor as owner; the message
        // depends on whether any password was supplied.
        if (fileKey is null)
        {
            throw new PdfPasswordException(string.IsNullOrEmpty(password)
                ? "The PDF is password protected."
                : "The password is incorrect.");
        }
        return new Decryptor(fileKey, streamMethod, stringMethod, encryptMetadata);
    }

    /// <summary>Reads /StmF or /StrF into the method it names, replacing <paramref name="lengthBits"/>
    /// when the crypt filter itself declares a key length.</summary>
    static Method ReadCryptFilterMethod(PdfFile file, PdfDict filters, string name, ref int lengthBits)
    {
        // A missing name or Identity means no encryption. A name without a matching filter or CFM,
        // or an unrecognized CFM, falls back to RC4.
        if (name is null or "Identity")
        {
            return Method.None;
        }
        PdfDict filter = filters is null ? null : file.Resolve(filters[name]) as PdfDict;
        string method = filter is null ? null : file.GetName(filter, "CFM");
        if (filter is not null)
        {
            int declared = file.GetInt(filter, "Length", 0);   // bytes if <= 32, else bits
            if (declared > 0)
            {
                // A declared 16 becomes 128 bits, while a declared 128 is already in bits.
                lengthBits = declared <= 32 ? declared * 8 : declared;
            }
        }
        return method switch
        {
            "AESV2" => Method.Aes128,
            "AESV3" => Method.Aes256,
            "None" => Method.None,
            _ => Method.Rc4,
        };
    }

    public byte[] DecryptStream(byte[] data, int num, int gen) => Decrypt(data, num, gen, this.streamMethod);

    public byte[] DecryptString(byte[] data, int num, int gen) => Decrypt(data, num, gen, this.stringMethod);

    /// <summary>
    /// The None method and empty data both return the same array unchanged.
    /// </summary>
    byte[] Decrypt(byte[] data, int num, int gen, Method method)
    {
        if (method == Method.None || data.Length == 0)
        {
            return data;
        }
        // AES-256 decrypts with the file key directly; RC4 and AES-128 first derive the object
        // key.
        if (method == Method.Aes256)
        {
            return AesCbcDecrypt(this.key, data);
        }
        byte[] objectKey = ObjectKey(num, gen, method);
        return method == Method.Aes128 ? AesCbcDecrypt(objectKey, data) : Rc4(objectKey, data);
    }

    /// <summary>Encrypts string bytes for an object, AES objects get a fresh random
    /// IV prepended (the reverse of <see cref="AesCbcDecrypt"/>).</summary>
    public byte[] EncryptString(byte[] data, int num, int gen) => Encrypt(data, num, gen, stringMethod);

    /// <summary>Encrypts stream data for an object the same way.</summary>
    public byte[] EncryptStream(byte[] data, int num, int gen) => Encrypt(data, num, gen, streamMethod);

    /// <summary>
    /// For AES the output is a random 16-byte IV followed by PKCS#7-padded ciphertext, the layout
    /// AesCbcDecrypt reads. Empty input still yields the IV plus one padding block, 32 bytes in
    /// all. RC4 output keeps the input's length.
    /// </summary>
    byte[] Encrypt(byte[] data, int num, int gen, Method method)
    {
        if (method == Method.None)
        {
            return data;
        }
        if (method == Method.Rc4)
        {
            return Rc4(ObjectKey(num, gen, method), data);
        }
        using Aes aes = Aes.Create();
        aes.Key = method == Method.Aes256 ? this.key : ObjectKey(num, gen, method);
        byte[] iv = RandomNumberGenerator.GetBytes(AesBlockBytes);
        byte[] cipher = aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
        byte[] output = new byte[AesBlockBytes + cipher.Length];
        iv.CopyTo(output, 0);
        cipher.CopyTo(output, AesBlockBytes);
        return output;
    }

    /// <summary>
    /// The seed is the file key, the low three bytes of the object number and the low two of the
    /// generation, each little-endian, plus sAlT for AES-128 only. It is hashed with MD5 and cut to
    /// the key length plus 5, at most 16: a 5-byte file key gives a 10-byte object key, and a
    /// 16-byte key gives 16.
    /// </summary>
    byte[] ObjectKey(int num, int gen, Method method)
    {
        ReadOnlySpan<byte> salt = "sAlT"u8;
        bool useSalt = method == Method.Aes128;
        // The seed is sized for the salt in every case, but only the used prefix is hashed.
        Span<byte> seed = stackalloc byte[this.key.Length + ObjectNumberBytes + GenerationBytes + salt.Length];
        this.key.CopyTo(seed);
        Span<byte> tail = seed[this.key.Length..];
        tail[0] = (byte)num;
        tail[1] = (byte)(num >> 8);
        tail[2] = (byte)(num >> 16);
        tail[3] = (byte)gen;
        tail[4] = (byte)(gen >> 8);
        int used = this.key.Length + ObjectNumberBytes + GenerationBytes;
        if (useSalt)
        {
            salt.CopyTo(seed[used..]);
            used += salt.Length;
        }
        Span<byte> keySource = stackalloc byte[16];
        MD5.HashData(seed[..used], keySource);
        int length = Math.Min(this.key.Length + ObjectNumberBytes + GenerationBytes, MaxKeyBytes);
        return keySource[..length].ToArray();
    }

    /// <summary>
    /// Fixed 32-byte padding that fills short passwords; it also serves as the plaintext in the
    /// user-entry checks.
    /// </summary>
    static ReadOnlySpan<byte> PasswordPadding =>
        new byte[]
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
        };
    const int PaddedPasswordBytes = 32;
    const int UserCheckBytesRevision2 = 32;   // the full 32-byte user string is compared
    const int UserCheckBytesRevision3 = 16;   // 16 bytes via a 19-pass RC4 chain
    const int KeyRehashRounds = 50;   // MD5 passes for revision 3 and later
    const int UserCheckRc4Passes = 19;   // RC4 passes in computing the revision 3/4 user check

    /// <summary>Standard-handler authentication: tries the password as the user password first, then
    /// as the owner password (ISO 32000-2 7.6.4.3.2 and 7.6.4.4.6); the empty password is allowed.</summary>
    static byte[] StandardFileKey(
        string password, byte[] owner, byte[] user, int permissions, byte[] id0,
        int revision, int keyBytes, bool encryptMetadata)
    {
        // The first try treats the password as the user password, and a match returns that key.
        byte[] padded = PadPassword(password);
        byte[] key = LegacyKey(padded, owner, permissions, id0, revision, keyBytes, encryptMetadata);
        if (IsUserKey(key, user, id0, revision))
        {
            return key;
        }
        // Otherwise the password is taken as the owner password. The user password is recovered
        // from O, and the key computed from it must still pass the user check.
        key = LegacyKey(OwnerToUserPassword(padded, owner, revision, keyBytes),
            owner, permissions, id0, revision, keyBytes, encryptMetadata);
        return IsUserKey(key, user, id0, revision) ? key : null;
    }

    /// <summary>
    /// Latin-1 bytes of the password, cut to 32 bytes and filled with the start of the padding. A
    /// 5-character password keeps 5 bytes and takes the first 27 padding bytes; the empty password
    /// becomes the whole padding.
    /// </summary>
    static byte[] PadPassword(string password)
    {
        byte[] raw = System.Text.Encoding.Latin1.GetBytes(password);
        byte[] padded = new byte[PaddedPasswordBytes];
        int used = Math.Min(PaddedPasswordBytes, raw.Length);
        raw.AsSpan(0, used).CopyTo(padded);
        PasswordPadding[..(PaddedPasswordBytes - used)].CopyTo(padded.AsSpan(used));
        return padded;
    }

    /// <summary>
    /// MD5 over the padded password, at most 32 bytes of O, P as four little-endian bytes and the
    /// first file identifier, plus four 0xFF bytes when revision 4 or later leaves metadata
    /// unencrypted.
    /// </summary>
    static byte[] LegacyKey(
        byte[] paddedPassword, byte[] owner, int permissions, byte[] id0,
        int revision, int keyBytes, bool encryptMetadata)
    {
        static void AppendPermissions(IncrementalHash hash, int permissions)
        {
            Span<byte> buffer = stackalloc byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(buffer, permissions);
            hash.AppendData(buffer);
        }

        using IncrementalHash md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(paddedPassword);
        md5.AppendData(owner.AsSpan(0, Math.Min(PaddedPasswordBytes, owner.Length)));
        AppendPermissions(md5, permissions);
        md5.AppendData(id0);
        if (revision >= 4 && !encryptMetadata)
        {
            md5.AppendData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        }
        byte[] keySource = md5.GetHashAndReset();
        if (revision >= 3)
        {
            // Revision 3 and later rehash only the first keyBytes bytes 50 times; keyBytes is at
            // most 16, within the 16-byte MD5 digest.
            for (int i = 0; i < KeyRehashRounds; i++)
            {
                keySource = MD5.HashData(keySource.AsSpan(0, keyBytes));
            }
        }
        return keySource.AsSpan(0, keyBytes).ToArray();
    }

    /// <summary>Revision 2 compares the RC4 of the padding with the full 32-byte user string; revisions
    /// 3 and 4 RC4 the MD5 of the padding plus the first file identifier string and then run the
    /// 19-pass RC4 chain over it, comparing 16 bytes.</summary>
    static bool IsUserKey(byte[] fileKey, byte[] user, byte[] id0, int revision)
    {
        if (revision == 2)
        {
            byte[] encrypted = Rc4(fileKey, PasswordPadding);
            return user.Length >= PaddedPasswordBytes
                && encrypted.AsSpan().SequenceEqual(user.AsSpan(0, PaddedPasswordBytes));
        }
        using IncrementalHash md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(PasswordPadding);
        md5.AppendData(id0);
        byte[] check = Rc4(fileKey, md5.GetHashAndReset());
        byte[] xored = new byte[fileKey.Length];
        // Each pass RC4-encrypts again with the file key XORed bytewise by the pass number, 1
        // through 19.
        for (int round = 1; round <= UserCheckRc4Passes; round++)
        {
            XorEach(fileKey, round, xored);
            check = Rc4(xored, check);
        }
        // Every pass runs before U's length is checked, so a U shorter than 16 bytes simply fails
        // the match.
        return user.Length >= UserCheckBytesRevision3
            && check.AsSpan(0, UserCheckBytesRevision3).SequenceEqual(user.AsSpan(0, UserCheckBytesRevision3));
    }

    /// <summary>Algorithm 7: derives the user password from the owner entry by undoing the 20-pass
    /// RC4 chain — then <see cref="IsUserKey"/> authenticates the result.</summary>
    static byte[] OwnerToUserPassword(byte[] paddedOwnerPassword, byte[] owner, int revision, int keyBytes)
    {
        // Owner key: MD5 of the padded owner password, rehashed 50 times over the full 16 bytes
        // for revision 3 and later, then cut to keyBytes.
        byte[] hash = MD5.HashData(paddedOwnerPassword);
        if (revision >= 3)
        {
            for (int i = 0; i < KeyRehashRounds; i++)
            {
                hash = MD5.HashData(hash);
            }
        }
        byte[] ownerKey = hash.AsSpan(0, keyBytes).ToArray();
        byte[] derived = owner.AsSpan(0, Math.Min(PaddedPasswordBytes, owner.Length)).ToArray();
        if (revision == 2)
        {
            return Rc4(ownerKey, derived);
        }
        byte[] xored = new byte[ownerKey.Length];
        // Twenty passes with the XOR value counting down from 19 to 0. Round 0 XORs nothing, so
        // the last pass uses the owner key itself, and the result goes straight to LegacyKey as a
        // padded password.
        for (int round = UserCheckRc4Passes; round >= 0; round--)
        {
            XorEach(ownerKey, round, xored);
            derived = Rc4(xored, derived);
        }
        return derived;
    }

    /// <summary>
    /// Writes destination.Length bytes, so destination must not be longer than source; with value 0
    /// it copies the source.
    /// </summary>
    static void XorEach(byte[] source, int value, byte[] destination)
    {
        for (int i = 0; i < destination.Length; i++)
        {
            destination[i] = (byte)(source[i] ^ value);
        }
    }
}
