using PdfPecker.Pdf;

namespace PdfPecker;

/// <summary>One selectable choice of a choice field.</summary>
public sealed class PdfFormFieldOption
{
    internal PdfFormFieldOption(string value, string text)
    {
        Value = value;
        Text = text;
    }

    /// <summary>What the field stores and submits.</summary>
    public string Value { get; }

    /// <summary>What is shown — the same string as <see cref="Value"/> when the option has no display alternate.</summary>
    public string Text { get; }

    /// <inheritdoc />
    public override string ToString() => Value == Text ? Value : $"{Value} ({Text})";
}

/// <summary>One form field: a widget terminal of the AcroForm field tree.</summary>
public sealed class PdfFormField
{
    internal PdfFormField(
        string name,
        PdfFormFieldType type,
        IReadOnlyList<string> values,
        IReadOnlyList<PdfFormFieldOption> options,
        bool readOnly,
        bool required,
        bool multiline,
        bool password,
        bool multiSelect,
        bool editable,
        int maxLength,
        string? toolTip,
        int page)
    {
        Name = name;
        Type = type;
        Values = values;
        Options = options;
        ReadOnly = readOnly;
        Required = required;
        Multiline = multiline;
        Password = password;
        MultiSelect = multiSelect;
        Editable = editable;
        MaxLength = maxLength;
        ToolTip = toolTip;
        Page = page;
    }

    /// <summary>The fully qualified field name — what <see cref="PdfForm.Fill(byte[], IDictionary{string, string}, PdfFormFillOptions, System.Threading.CancellationToken)"/> keys on.</summary>
    public string Name { get; }

    /// <summary>What the field holds.</summary>
    public PdfFormFieldType Type { get; }

    /// <summary>The current value as text — the first of <see cref="Values"/>; <see langword="null"/> when unset.</summary>
    public string? Value => Values.Count > 0 ? Values[0] : null;

    /// <summary>Every set value — the selections of a multi-select list box, a single one otherwise; empty when unset.</summary>
    public IReadOnlyList<string> Values { get; }

    /// <summary>A choice field's choices.</summary>
    public IReadOnlyList<PdfFormFieldOption> Options { get; }

    /// <summary><see langword="true"/> when the field is read-only — a writer must leave it alone.</summary>
    public bool ReadOnly { get; }

    /// <summary><see langword="true"/> when the field must be set before submission.</summary>
    public bool Required { get; }

    /// <summary><see langword="true"/> when a text field wraps over several lines.</summary>
    public bool Multiline { get; }

    /// <summary><see langword="true"/> when a text field masks its input with <c>*</c>s.</summary>
    public bool Password { get; }

    /// <summary><see langword="true"/> when a list box accepts several selections.</summary>
    public bool MultiSelect { get; }

    /// <summary><see langword="true"/> when a drop-down accepts typed text besides its options.</summary>
    public bool Editable { get; }

    /// <summary>A text field's character limit; <c>0</c> is unlimited.</summary>
    public int MaxLength { get; }

    /// <summary>The field's tooltip.</summary>
    public string? ToolTip { get; }

    /// <summary>The 1-based number of the first page a widget shows on; <c>0</c> when none carries a page binding.</summary>
    public int Page { get; }

    /// <inheritdoc />
    public override string ToString() => $"{Name} = {Value ?? "(none)"}";
}

/// <summary>Options for <see cref="PdfForm.Fill(byte[], System.Collections.Generic.IDictionary{string, string}, PdfFormFillOptions, System.Threading.CancellationToken)"/>.</summary>
public sealed class PdfFormFillOptions
{
    /// <summary>The password of an encrypted document; <see langword="null"/> reads it as the empty user password.</summary>
    public string? Password { get; set; }

    /// <summary>
    /// <see langword="true"/> removes the form instead of updating it: the widgets' appearances are
    /// baked into the page content — the printable export.
    /// </summary>
    public bool Flatten { get; set; }

    /// <summary>
    /// The font text appearances are drawn in; <see langword="null"/> for the default.
    /// </summary>
    public byte[]? Font { get; set; }

    /// <summary><see langword="true"/> skips keys that name no existing field instead of throwing.</summary>
    public bool IgnoreUnknownFields { get; set; }

    /// <summary>
    /// The update's creation date; <see langword="null"/> for no date.
    /// </summary>
    public DateTimeOffset? CreationDate { get; set; }
}

/// <summary>
/// Reads and fills a PDF's interactive form — a statement, invoice, or contract generated with named
/// AcroForm fields, listed and filled end to end. Filling writes back as an incremental update, leaving
/// the bytes of the old file untouched.
/// </summary>
public static class PdfForm
{
    /// <summary>
    /// Lists the form's interactive fields.
    /// </summary>
    /// <param name="pdf">The PDF to read.</param>
    /// <param name="password">
    /// The document password when <paramref name="pdf"/> is encrypted; <see langword="null"/> reads it
    /// as the empty user password.
    /// </param>
    /// <returns>Every field with a widget, by fully qualified name; empty when the document has no form.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="pdf"/> is <see langword="null"/>.</exception>
    /// <exception cref="System.IO.InvalidDataException"><paramref name="pdf"/> is not a readable PDF.</exception>
    public static IReadOnlyList<PdfFormField> GetFields(byte[] pdf, string? password = null)
    {
        // Validation happens here so the editor is always handed a non-null array.
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        return PdfFormEditor.GetFields(pdf, password);
    }

    /// <summary>
    /// Lists the form's interactive fields read from <paramref name="pdf"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="pdf"/> is <see langword="null"/>.</exception>
    /// <exception cref="System.IO.InvalidDataException">See <see cref="GetFields(byte[], string)"/>.</exception>
    /// <exception cref="System.IO.IOException">The stream could not be read.</exception>
    public static IReadOnlyList<PdfFormField> GetFields(Stream pdf, string? password = null)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        return GetFields(PdfMerger.ReadAll(pdf), password);
    }

    /// <summary>
    /// Fills named form fields and returns the file with the updates appended as an incremental rewrite.
    /// </summary>
    /// <param name="pdf">The PDF to fill.</param>
    /// <param name="values">
    /// Field values by fully qualified name. A text field takes its string; a check box or radio group
    /// its button state name, as <see cref="GetFields(byte[], string)"/> reports <see cref="PdfFormField.Value"/>.
    /// </param>
    /// <param name="options">Password, flattening, font, unknown-field policy, and creation date; <see langword="null"/> for the defaults.</param>
    /// <param name="cancellationToken">Observed while filling.</param>
    /// <returns><paramref name="pdf"/> with the updates appended.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="pdf"/> or <paramref name="values"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">A key names no field and <see cref="PdfFormFillOptions.IgnoreUnknownFields"/> is off, or a value does not fit its field.</exception>
    /// <exception cref="System.IO.InvalidDataException"><paramref name="pdf"/> is not a readable PDF.</exception>
    public static byte[] Fill(
        byte[] pdf,
        IDictionary<string, string> values,
        PdfFormFillOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        if (values == null) throw new ArgumentNullException(nameof(values));
        // Null options mean all defaults: no password, no flattening, unknown keys throw.
        return PdfFormEditor.Fill(pdf, values, options ?? new PdfFormFillOptions(), cancellationToken);
    }

    /// <summary>
    /// Fills form fields of the PDF read from <paramref name="input"/>, writing the incrementally
    /// updated file to <paramref name="output"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="input"/> or <paramref name="output"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="output"/> is not writable.</exception>
    /// <exception cref="System.IO.InvalidDataException">See <see cref="Fill(byte[], IDictionary{string, string}, PdfFormFillOptions, CancellationToken)"/>.</exception>
    /// <exception cref="System.IO.IOException">A stream could not be read or written.</exception>
    public static void Fill(
        Stream input,
        Stream output,
        IDictionary<string, string> values,
        PdfFormFillOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (output == null) throw new ArgumentNullException(nameof(output));
        // Writability is checked before the input is read and filled, so a bad output fails fast.
        if (!output.CanWrite) throw new ArgumentException("The output stream is not writable.", nameof(output));
        output.Write(Fill(PdfMerger.ReadAll(input), values, options, cancellationToken));
    }

    /// <summary>
    /// Fills form fields of the PDF at <paramref name="inputPath"/> and writes the incrementally
    /// updated file to <paramref name="outputPath"/> — which may be the same path.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="inputPath"/> is <see langword="null"/>.</exception>
    /// <exception cref="System.IO.InvalidDataException">See <see cref="Fill(byte[], IDictionary{string, string}, PdfFormFillOptions, CancellationToken)"/>.</exception>
    /// <exception cref="System.IO.IOException">A file could not be read or written.</exception>
    /// <exception cref="UnauthorizedAccessException"><paramref name="outputPath"/> could not be written.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="outputPath"/> is <see langword="null"/>, empty, or contains invalid path characters.
    /// </exception>
    public static void FillFile(
        string inputPath,
        string outputPath,
        IDictionary<string, string> values,
        PdfFormFillOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (inputPath == null) throw new ArgumentNullException(nameof(inputPath));
        // The input is read in full before anything is written, which lets the output path be the
        // same file.
        byte[] result = Fill(File.ReadAllBytes(inputPath), values, options, cancellationToken);
        // The output is written whole through AtomicFile, so a failed write does not leave a
        // half-written file at outputPath.
        AtomicFile.Write(outputPath, output => output.Write(result));
    }

    /// <summary>
    /// The <paramref name="pdf"/>'s form burnt in: the widgets' appearances baked into the pages as
    /// static content — the printable export, filled with no new values.
    /// </summary>
    /// <param name="pdf">The PDF to flatten.</param>
    /// <param name="password">The document password when <paramref name="pdf"/> is encrypted; <see langword="null"/> for the empty user password.</param>
    /// <param name="cancellationToken">Observed while flattening.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pdf"/> is <see langword="null"/>.</exception>
    /// <exception cref="System.IO.InvalidDataException"><paramref name="pdf"/> is not a readable PDF.</exception>
    public static byte[] Flatten(byte[] pdf, string? password = null, CancellationToken cancellationToken = default) =>
        Fill(pdf, new Dictionary<string, string>(), new PdfFormFillOptions { Password = password, Flatten = true }, cancellationToken);
}
