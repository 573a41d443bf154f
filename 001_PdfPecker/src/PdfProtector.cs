using PdfPecker.Pdf;
using PdfPecker.Rendering.Parsing;
using System.IO;
using System.Text.RegularExpressions;

namespace PdfPecker;

/// <summary>
/// Adds and removes the standard password protection while keeping everything
/// else. The document is rewritten, with every object copied to a fresh file.
/// </summary>
public static class PdfProtector
{
	/// <summary>Encrypt an unprotected PDF.</summary>
	public static byte[] Encrypt(byte[] pdf, PdfSecurity security, string? password = null) =>
		Encrypt(pdf, security, password, CancellationToken.None);

	public static byte[] Encrypt(byte[] pdf, PdfSecurity security, string? password, CancellationToken cancellationToken)
	{
		if (pdf == null)
		{
			throw new ArgumentNullException(nameof(pdf));
		}
		if (security == null)
		{
			throw new ArgumentNullException(nameof(security));
		}
		return EncryptCore(pdf, security, password, cancellationToken).Span.ToArray();
	}

	/// <summary>
	/// Encrypt a PDF into an existing output stream. The source is still read
	/// as bytes; the input stream is disposed by the caller.
	/// </summary>
	public static void Encrypt(Stream input, Stream output, PdfSecurity security, string? password = null) =>
		Encrypt(input, output, security, password, CancellationToken.None);

	public static void Encrypt(Stream input, Stream output, PdfSecurity security, string? password, CancellationToken cancellationToken)
	{
		CheckStreams(input, output);
		if (security == null)
		{
			throw new ArgumentNullException(nameof(security));
		}

		var encrypted = EncryptCore(PdfMerger.ReadAll(input), security, password, cancellationToken);
		// Only the first Length bytes of RawBuffer are written, because the buffer may be larger
		// than its content.
		output.Write(encrypted.RawBuffer, 0, encrypted.Length);
	}

	/// <summary>
	/// Decrypt a PDF with the current user/owner password when needed. An
	/// input that is already unprotected is returned as a copy.
	/// </summary>
	public static byte[] Decrypt(byte[] pdf, string password) =>
		Decrypt(pdf, password, CancellationToken.None);

	public static byte[] Decrypt(byte[] pdf, string password, CancellationToken cancellationToken)
	{
		if (pdf == null)
		{
			throw new ArgumentNullException(nameof(pdf));
		}
		var decrypted = DecryptCore(pdf, password, cancellationToken);
		// An unencrypted input returns a clone, so the caller never gets back the array it passed
		// in.
		return decrypted != null ? decrypted.Span.ToArray() : (byte[])pdf.Clone();
	}

	/// <summary>
	/// Decrypt a PDF into an existing output stream. An already unprotected
	/// input is copied byte-for-byte.
	/// </summary>
	public static void Decrypt(Stream input, Stream output, string password) =>
		Decrypt(input, output, password, CancellationToken.None);

	public static void Decrypt(Stream input, Stream output, string password, CancellationToken cancellationToken)
	{
		CheckStreams(input, output);
		var pdf = PdfMerger.ReadAll(input);
		var decrypted = DecryptCore(pdf, password, cancellationToken);
		if (decrypted == null)
		{
			output.Write(pdf);
		}
		else
		{
			output.Write(decrypted.RawBuffer, 0, decrypted.Length);
		}
	}

	/// <summary>True for a PDF that is encrypted or cannot be opened without a password.</summary>
	public static bool IsEncrypted(byte[] pdf)
	{
		if (pdf == null)
		{
			throw new ArgumentNullException(nameof(pdf));
		}
		try
		{
			// Opening with no password either exposes a decryptor or throws, and both count as
			// encrypted.
			return Open(pdf, null).Decryptor != null;
		}
		catch (Exception ex) when (ex is PdfPasswordException or NotSupportedException)
		{
			return true;
		}
	}

	private static ByteBuffer EncryptCore(byte[] pdf, PdfSecurity security, string? password,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		using var scope = PdfFile.BeginRender(cancellationToken);
		var file = Open(pdf, password);
		// The signature check runs before rewriting, because a rewrite would break the signed byte
		// ranges.
		CheckNotSigned(file);
		var xmp = Xmp(file);
		// The pattern matches pdfaid:part written either as an element (>1) or as an attribute
		// (="1").
		if (xmp != null && Regex.IsMatch(xmp, "pdfaid:part\\s*(>\\s*|=\\s*[\"'])\\d"))
		{
			throw new ArgumentException("The PDF claims PDF/A conformance, which does not allow encryption.", nameof(pdf));
		}
		// PDF/UA is rejected only when the accessibility-extraction permission is off.
		if (xmp != null && xmp.Contains("http://www.aiim.org/pdfua/ns/id/", StringComparison.Ordinal)
			&& (security.Permissions & PdfPermissions.ExtractForAccessibility) == 0)
		{
			throw new ArgumentException(
				"The PDF claims PDF/UA, which needs PdfPermissions.ExtractForAccessibility so screen readers can read an encrypted file.",
				nameof(security));
		}
		using var encryptor = new PdfEncryptor(security);
		return PdfRewriter.Write(file, encryptor);
	}

	/// <summary>Returns null when the PDF is unencrypted.</summary>
	private static ByteBuffer? DecryptCore(byte[] pdf, string? password, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		using var scope = PdfFile.BeginRender(cancellationToken);
		var file = Open(pdf, password);
		if (file.Decryptor == null)
		{
			return null;
		}
		CheckNotSigned(file);
		return PdfRewriter.Write(file, null);
	}

	private static PdfFile Open(byte[] pdf, string? password)
	{
		try
		{
			var file = PdfFile.Open(pdf, password);
			if (file.Catalog == null)
			{
				throw new InvalidDataException("The PDF is not readable: it has no catalog.");
			}
			return file;
		}
		catch (PdfFormatException ex)
		{
			throw new InvalidDataException("The PDF is not readable: " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Fails for a digitally signed PDF: rewriting it would break the signatures.
	/// </summary>
	internal static void CheckNotSigned(PdfFile file)
	{
		var catalog = file.Catalog!;
		var perms = file.GetDict(catalog, "Perms");
		// A non-empty /Perms dictionary counts as signed even when no signature field is found.
		if ((perms != null && perms.Entries is { Count: > 0 })
			|| HasSignedField(file, file.GetArray(file.GetDict(catalog, "AcroForm"), "Fields")))
		{
			throw new ArgumentException("The PDF is digitally signed: rewriting it would break the signatures.", "pdf");
		}
	}

	private static bool HasSignedField(PdfFile file, PdfArray? fields)
	{
		if (fields == null)
		{
			return false;
		}
		// Reference equality and the depth cap of 64 stop cycles and very deep Kids trees from
		// looping forever.
		var seen = new HashSet<PdfDict>(ReferenceEqualityComparer.Instance);
		var todo = new Stack<(PdfObject Field, string? InheritedType, int Depth)>();
		foreach (var item in fields.Items)
		{
			todo.Push((item, null, 0));
		}
		while (todo.Count > 0)
		{
			var (item, inherited, depth) = todo.Pop();
			if (depth > 64 || file.Resolve(item) is not PdfDict field || !seen.Add(field))
			{
				continue;
			}
			// A field without /FT inherits its type from its parent, so signature widgets under a
			// typed parent are found.
			var type = file.GetName(field, "FT") ?? inherited;
			// A Sig field counts as signed only when its /V resolves to a dictionary; empty
			// signature fields are allowed.
			if (type == "Sig" && file.Resolve(field["V"]) is PdfDict)
			{
				return true;
			}
			if (file.GetArray(field, "Kids") is { } kids)
			{
				foreach (var kid in kids.Items)
				{
					todo.Push((kid, type, depth + 1));
				}
			}
		}
		return false;
	}

	/// <summary>The decoded document-level XMP stream, or null.</summary>
	private static string? Xmp(PdfFile file)
	{
		if (file.Resolve(file.Catalog!["Metadata"]) is not PdfStream metadata)
		{
			return null;
		}
		try
		{
			// An unreadable metadata stream counts as no XMP, which skips both conformance checks.
			return System.Text.Encoding.UTF8.GetString(file.DecodeStream(metadata));
		}
		catch (Exception ex) when (ex is PdfFormatException or InvalidDataException or NotSupportedException)
		{
			return null;
		}
	}

	private static void CheckStreams(Stream input, Stream output)
	{
		if (input == null)
		{
			throw new ArgumentNullException(nameof(input));
		}
		if (output == null)
		{
			throw new ArgumentNullException(nameof(output));
		}
		if (!output.CanWrite)
		{
			throw new ArgumentException("The output stream is not writable.", nameof(output));
		}
	}
}
