/*
 * Checks that HtmlToPdf turns an HTML form into PDF form fields, and that PdfForm reads, fills,
 * checks and flattens those fields. One PDF built from FormHtml is made on first use and shared by
 * most tests. Each test either reads that PDF or passes it to PdfForm.Fill, then reads the
 * returned bytes back through Fields for stored values and Text for drawn text.
 * FillFile_MayWriteOverItsInput takes the same route through a temp file.
 */
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class FormTests
{
    private const string FormHtml =
        "<html><body><form>" +
        "<p>Name <input type='text' name='fullname' value='Ann Smith' maxlength='20' required title='Your name'></p>" +
        "<p>Agree <input type='checkbox' name='agree' value='yes'></p>" +
        "<p><select name='color'><option value='r'>Red</option><option value='g' selected>Green</option></select></p>" +
        "<p>Kind <input type='radio' name='kind' value='a' checked> A <input type='radio' name='kind' value='b'> B</p>" +
        "<p><select name='tags' multiple><option>one</option><option selected>two</option><option selected>three</option></select></p>" +
        "<textarea name='notes'>first line</textarea>" +
        "<p><input name='locked' value='fixed' readonly></p>" +
        "</form></body></html>";

    /// <summary>
    /// Built on first use and then reused by every test that reads Form.Value, so the conversion
    /// runs once per test run; FormFieldsOff_DrawsTheControlsWithoutAForm converts FormHtml again
    /// with its own options.
    /// </summary>
    private static readonly Lazy<byte[]> Form = new(() => HtmlToPdf.Convert(FormHtml));

    /// <summary>
    /// ToDictionary throws if two fields share a name, so a duplicate name fails whichever test
    /// calls this.
    /// </summary>
    private static Dictionary<string, PdfFormField> Fields(byte[] pdf) =>
        PdfForm.GetFields(pdf).ToDictionary(field => field.Name);

    /// <summary>
    /// The text of all pages joined with newlines: what is drawn, as opposed to the values stored
    /// in the fields.
    /// </summary>
    private static string Text(byte[] pdf) =>
        string.Join("\n", PdfTextExtractor.Extract(pdf).Select(page => page.Text));

    [Fact]
    public void HtmlInputs_BecomeFormFieldsWithTheirValuesAndAttributes()
    {
        var fields = Fields(Form.Value);

        // Sorted with Order so the check does not depend on the order GetFields returns; the two
        // radio inputs named kind make one field, so eight controls give seven names.
        Assert.Equal(new[] { "agree", "color", "fullname", "kind", "locked", "notes", "tags" }, fields.Keys.Order());
        var name = fields["fullname"];
        // The maxlength, required and title attributes come through as MaxLength 20, Required and
        // ToolTip; Page is 1 for the only page.
        Assert.Equal((PdfFormFieldType.Text, "Ann Smith", 20, true, "Your name", 1),
            (name.Type, name.Value, name.MaxLength, name.Required, name.ToolTip, name.Page));
        // An unchecked box reads as Off, not as its value yes.
        Assert.Equal((PdfFormFieldType.CheckBox, "Off"), (fields["agree"].Type, fields["agree"].Value));
        Assert.Equal(PdfFormFieldType.ComboBox, fields["color"].Type);
        Assert.Equal("g", fields["color"].Value);
        Assert.Equal(new[] { "r", "g" }, fields["color"].Options.Select(option => option.Value));
        Assert.Equal(new[] { "Red", "Green" }, fields["color"].Options.Select(option => option.Text));
        Assert.Equal((PdfFormFieldType.RadioButton, "a"), (fields["kind"].Type, fields["kind"].Value));
        Assert.Equal((PdfFormFieldType.ListBox, true), (fields["tags"].Type, fields["tags"].MultiSelect));
        // These options have no value attribute, so their text serves as the value.
        Assert.Equal(new[] { "two", "three" }, fields["tags"].Values);
        Assert.Equal((PdfFormFieldType.Text, true, "first line"), (fields["notes"].Type, fields["notes"].Multiline, fields["notes"].Value));
        Assert.True(fields["locked"].ReadOnly);
    }

    [Fact]
    public void FormFieldsOff_DrawsTheControlsWithoutAForm()
    {
        byte[] pdf = HtmlToPdf.Convert(FormHtml, new PdfOptions { FormFields = false });

        Assert.Empty(PdfForm.GetFields(pdf));
        Assert.Contains("Ann Smith", Text(pdf));
    }

    [Fact]
    public void Fill_SetsEachKindOfFieldAndDrawsTheNewValues()
    {
        byte[] filled = PdfForm.Fill(Form.Value, new Dictionary<string, string>
        {
            ["fullname"] = "Bob Jones",
            ["agree"] = "yes",
            ["color"] = "r",
            ["kind"] = "b",
            ["notes"] = "a new note",
        });

        var fields = Fields(filled);
        Assert.Equal("Bob Jones", fields["fullname"].Value);
        Assert.Equal("yes", fields["agree"].Value);
        Assert.Equal("r", fields["color"].Value);
        Assert.Equal("b", fields["kind"].Value);
        Assert.Equal("a new note", fields["notes"].Value);
        // Fields not named keep their values.
        Assert.Equal(new[] { "two", "three" }, fields["tags"].Values);
        // The appearances are redrawn, so the new text is what a viewer shows.
        string text = Text(filled);
        Assert.Contains("Bob Jones", text);
        Assert.Contains("a new note", text);
        // Ann Smith must be gone from the drawn text, not only from the field value.
        Assert.DoesNotContain("Ann Smith", text);
    }

    [Fact]
    public void FillFile_MayWriteOverItsInput()
    {
        // A fresh name for each run from a Guid in N format, so runs do not collide on the file.
        string path = Path.Combine(Path.GetTempPath(), "pdfpecker-form-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            File.WriteAllBytes(path, Form.Value);

            // Input and output are the same path, so the test passes only if FillFile has read its
            // input before overwriting it.
            PdfForm.FillFile(path, path, new Dictionary<string, string> { ["fullname"] = "Carla Diaz" });

            var fields = Fields(File.ReadAllBytes(path));
            Assert.Equal("Carla Diaz", fields["fullname"].Value);
            // notes was not named, so its value from FormHtml must survive the rewrite.
            Assert.Equal("first line", fields["notes"].Value);
        }
        finally
        {
            // Runs even when an assertion fails, so the temp file is not left behind.
            File.Delete(path);
        }
    }

    [Fact]
    public void Flatten_RemovesTheFieldsAndKeepsTheirValuesOnThePage()
    {
        byte[] filled = PdfForm.Fill(Form.Value, new Dictionary<string, string> { ["fullname"] = "Dora Flat" });

        byte[] flat = PdfForm.Flatten(filled);

        Assert.Empty(PdfForm.GetFields(flat));
        string text = Text(flat);
        Assert.Contains("Dora Flat", text);
        Assert.Contains("first line", text);
    }

    [Fact]
    public void Fill_UnknownFieldName_IsAnArgumentExceptionUnlessIgnored()
    {
        var values = new Dictionary<string, string> { ["fullname"] = "Eve", ["no_such_field"] = "x" };

        var error = Assert.Throws<ArgumentException>(() => PdfForm.Fill(Form.Value, values));
        // The exception names the dictionary parameter and quotes the unknown key.
        Assert.Equal("values", error.ParamName);
        Assert.Contains("\"no_such_field\"", error.Message);

        // With IgnoreUnknownFields the unknown key is skipped while the known one is still
        // applied.
        byte[] filled = PdfForm.Fill(Form.Value, values, new PdfFormFillOptions { IgnoreUnknownFields = true });
        Assert.Equal("Eve", Fields(filled)["fullname"].Value);
    }

    [Theory]
    [InlineData("fullname", "This name is far longer than twenty", "at most 20")]
    [InlineData("color", "blue", "not a choice")]
    public void Fill_ValueThatDoesNotFitItsField_IsRefused(string name, string value, string expected)
    {
        var error = Assert.Throws<ArgumentException>(() =>
            PdfForm.Fill(Form.Value, new Dictionary<string, string> { [name] = value }));
        // The first value has 35 characters against maxlength 20; blue is not among the options r
        // and g.
        Assert.Contains(expected, error.Message);
    }

    [Fact]
    public void Fill_ListBoxHighlightsOnlyTheNewSelection()
    {
        // Pixels of the filler's row highlight colour, 0.6 0.75 0.86.
        static int Highlighted(byte[] pdf)
        {
            // Renders page 0 at 72 dpi as RGB, three bytes per pixel; 0.6, 0.75 and 0.86 of 255
            // are about 153, 191 and 219, and each channel may differ by up to 7.
            var (_, _, rgb) = TestPng.Decode(PdfToImage.ConvertPage(pdf, 0, new ImageOptions { Dpi = 72 }), 3);
            int n = 0;
            for (int i = 0; i < rgb.Length; i += 3)
                if (Math.Abs(rgb[i] - 153) < 8 && Math.Abs(rgb[i + 1] - 191) < 8 && Math.Abs(rgb[i + 2] - 219) < 8) n++;
            return n;
        }

        var one = new Dictionary<string, string> { ["tags"] = "one" };
        byte[] once = PdfForm.Fill(Form.Value, one);
        // twice selects three and then one; if the row of three stayed highlighted, twice would
        // count more highlighted pixels than once.
        byte[] twice = PdfForm.Fill(PdfForm.Fill(Form.Value, new Dictionary<string, string> { ["tags"] = "three" }), one);

        Assert.Equal(new[] { "one" }, Fields(twice)["tags"].Values);
        // The row chosen first is no longer highlighted: both show only the "one" row.
        Assert.True(Highlighted(once) > 0);
        Assert.Equal(Highlighted(once), Highlighted(twice));
    }
}
