namespace PdfPecker.Pdf;

/// <summary>Encrypts the strings and streams of one indirect object as a security handler writes them.</summary>
internal interface IPdfObjectEncryption
{
    /// <summary>The encrypted bytes of a string of object <paramref name="num"/>, generation <paramref name="gen"/>.</summary>
    byte[] EncryptString(byte[] data, int num, int gen);

    /// <summary>The encrypted bytes of the stream of object <paramref name="num"/>, generation <paramref name="gen"/>.</summary>
    byte[] EncryptStream(byte[] data, int num, int gen);
}
