/*
 * Turns laid-out form controls into interactive form fields and writes the stream, image,
 * watermark and layer-mask objects that the rest of the writer calls for. Field output happens in
 * three steps. AllocateFields runs first and reserves object ids for widgets, radio-group parents
 * and default-appearance fonts, recording them in _fieldIds, _radioGroups, _topFields and
 * _daFontIds. WriteAcroForm then writes the catalog's /AcroForm entry from those tables, and
 * WriteFields writes the matching objects under the same ids. Watermarks follow the same split:
 * PrepareWatermark decides what to draw and collects fonts, and WriteWatermark emits one
 * page-sized form XObject. Compressed and encrypted streams all pass through WriteStream and
 * WriteStreamObject.
 */
using System.Globalization;
using System.IO.Compression;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Images;
using PdfPecker.Layout;
using PdfPecker.Svg;

namespace PdfPecker.Pdf;

internal sealed partial class PdfDocumentWriter
{
    /// <summary>
    /// Reserves ids by advancing next, and returns one list per page. Pages at or past pages.Count
    /// get an empty list. Each field takes a widget id first; a new radio group then takes the
    /// following id for its parent, and a text or choice field whose font slot is still unallocated
    /// takes the one after. Example with next = 10, a text field then the first radio of a new
    /// group: widget 10, font slot 11, radio widget 12, group parent 13.
    /// </summary>
    private List<FieldBlock>[] AllocateFields(List<List<Placed>> pages, int pageCount, ref int next)
    {
        var pageFields = new List<FieldBlock>[pageCount];
        for (int p = 0; p < pageCount; p++)
        {
            var blocks = pageFields[p] = new List<FieldBlock>();
            if (p < pages.Count)
                CollectFields(pages[p], blocks);
            foreach (var block in blocks)
            {
                // The widget id is also the annotation object number that WriteFields later passes
                // to Begin.
                int widget = next++;
                _fieldIds[block] = widget;
                var group = block.Field.Field.Group;
                if (group is not null)
                {
                    // A radio group gets one parent id, allocated at its first member; every
                    // member becomes a kid of it.
                    if (!_radioGroups.TryGetValue(group, out var entry))
                    {
                        _radioGroups[group] = entry = (next++, []);
                        _topFields.Add(entry.Id);
                    }
                    entry.Kids.Add(widget);
                }
                else
                    _topFields.Add(widget);

                // Buttons carry no /DA; every other field needs its default-resource font.
                if (block.Field.Kind is not (ControlKind.CheckBox or ControlKind.Radio))
                {
                    int font = DaFont(block.Field.Font);
                    // A zero entry means the slot has no id yet, so only the first field that uses
                    // a slot allocates one; later fields reuse it.
                    _daFontIds[font] = _daFontIds[font] == 0 ? next++ : _daFontIds[font];
                }
            }
        }
        return pageFields;
    }

    /// <summary>
    /// Maps a font to a default-appearance slot: a standard font whose base name starts with
    /// Courier gives 1, Times gives 2, and every other standard or non-standard font gives 0. The
    /// slot indexes DaFonts, DaBaseFonts and _daFontIds alike.
    /// </summary>
    private static int DaFont(TextFont font) => font is StandardFont b
        ? b.BaseFont.StartsWith("Courier", StringComparison.Ordinal) ? 1
        : b.BaseFont.StartsWith("Times", StringComparison.Ordinal) ? 2 : 0 : 0;

    /// <summary>
    /// Appends to whatever dictionary _out is writing at the time, so it must be called while the
    /// catalog dictionary is open. It writes nothing when no fields were allocated. /DR lists only
    /// the slots that AllocateFields gave an id.
    /// </summary>
    private void WriteAcroForm()
    {
        if (_topFields.Count is 0)
            return;
        _out.Ascii(" /AcroForm << /Fields [");
        foreach (int f in _topFields)
            _out.Int(f).Ascii(" 0 R ");
        _out.Ascii("] /DR << /Font <<");
        for (int i = 0; i < DaFonts.Length; i++)
            if (_daFontIds[i] != 0)
                _out.Ascii(" /").Ascii(DaFonts[i]).Sp().Int(_daFontIds[i]).Ascii(" 0 R");
        _out.Ascii(" >> >> /DA ");
        // /Helv at size 0 is the form-wide default appearance; each text or choice widget writes
        // its own /DA below.
        WriteTextString(_out, "/Helv 0 Tf 0 g");
        _out.Ascii(" >>");
    }

    /// <summary>
    /// Writes every widget with the ids that AllocateFields reserved, so it must run after that
    /// call. Then it writes each radio-group parent and each used default-appearance font. Nothing
    /// is written when no field got an id.
    /// </summary>
    private void WriteFields(List<FieldBlock>[] pageFields, int[] pageIds,
        Dictionary<PdfImage, int> imageIds, Dictionary<int, int> annotKeys, ref int next)
    {
        if (_fieldIds.Count is 0)
            return;
        // Appearance streams are written outside any marked-content scope.
        var mc = _mc;
        // _mc is restored after the loop, so later page content resumes its marked-content scope.
        _mc = null;
        for (int p = 0; p < pageFields.Length; p++)
        {
            foreach (var block in pageFields[p])
            {
                var op = block.Field;
                var field = op.Field;
                // The rectangle is found from the page's scale, margins and band, converted to PDF
                // units with the y axis flipped.
                SetPage(p, out _);
                float scale = _page.Scale, top = _page.MarginTop + _page.BandTop, pageTop = PageTop(p);
                float x0 = (_page.MarginLeft + op.X) * scale, x1 = x0 + op.W * scale;
                // Example: scale 0.75, MarginLeft 20, op.X 100, W 50 gives x0 90 and x1 127.5.
                // Height 1000, top 40, op.Y − pageTop 200, H 20 and _paperDy 0 give y1 570 and y0
                // 555.
                float y1 = (_page.Height - top - (op.Y - pageTop)) * scale + _paperDy, y0 = y1 - op.H * scale;
                float w = x1 - x0, hgt = y1 - y0;
                bool button = op.Kind is ControlKind.CheckBox or ControlKind.Radio;

                var app = new ByteBuffer(512);
                ResetState();
                _yOrigin = top;
                if (!button)
                    app.Ascii("/Tx BMC\n");
                // The cm keeps the page scale and shifts the widget's lower-left corner to the
                // form origin, because the /BBox below starts at 0 0.
                app.Ascii("q ").Ascii(scale.ToString("0.######", CultureInfo.InvariantCulture)).Ascii(" 0 0 ")
                    .Ascii(scale.ToString("0.######", CultureInfo.InvariantCulture)).Sp().Num(-x0)
                    .Sp().Num(_paperDy - y0).Ascii(" cm\n");
                foreach (var placed in block.Items)
                    if (placed.Op is not LinkOp)
                        WriteOp(app, in placed, pageTop, imageIds);
                // Closes any text object WriteOp left open, so BT/ET stays balanced inside the q/Q
                // pair.
                EndText(app);
                app.Ascii("Q\n");
                if (!button)
                    app.Ascii("EMC\n");

                string dict = "/Type /XObject /Subtype /Form /BBox [0 0 " + N(w) + " " + N(hgt) + "]";
                int normal = next++;
                // This stream is the normal appearance. It is the only appearance for text and
                // choice fields, and the on state for buttons.
                WriteStream(normal, app.Span, _compress, dict + " /Resources " + _resourcesId +
                    " 0 R");
                int off = 0;
                if (button)
                {
                    // Buttons also need an off appearance. That is an empty, uncompressed form
                    // with the same box, so /Off draws nothing.
                    off = next++;
                    WriteStream(off, default, false, dict);
                }

                // /F 4 sets the annotation's Print flag, and /P links the widget back to its page
                // object.
                Begin(_fieldIds[block]).Ascii("<< /Type /Annot /Subtype /Widget /Rect [").Num(x0)
                    .Sp().Num(y0).Sp().Num(x1).Sp().Num(y1).Ascii("] /F 4 /P ").Int(pageIds[p])
                    .Ascii(" 0 R");
                // /StructParent ties the widget to the structure tree; /Contents gives it an
                // accessible name from the tooltip or the field name.
                if (annotKeys.TryGetValue(_fieldIds[block], out int key))
                {
                    _out.Ascii(" /StructParent ").Int(key).Ascii(" /Contents ");
                    WriteTextString(_out, field.Tooltip ?? field.Name);
                }
                if (field.Group is { } grp)
                {
                    // A group member leaves the name, type and value to its parent.
                    _out.Ascii(" /Parent ").Int(_radioGroups[grp].Id).Ascii(" 0 R");
                    if (field.Tooltip is not null)
                    {
                        _out.Ascii(" /TU ");
                        WriteTextString(_out, field.Tooltip);
                    }
                }
                else
                {
                    _out.Ascii(" /T ");
                    WriteTextString(_out, field.Name);
                    if (field.Tooltip is not null)
                    {
                        _out.Ascii(" /TU ");
                        WriteTextString(_out, field.Tooltip);
                    }
                    // Flags combine bitwise: read-only and required apply to every kind, and the
                    // cases below add their own bits.
                    int ff = (field.ReadOnly ? FfReadOnly : 0) | (field.Required ? FfRequired : 0);
                    switch (op.Kind)
                    {
                        case ControlKind.CheckBox:
                            _out.Ascii(" /FT /Btn");
                            if (ff != 0) _out.Ascii(" /Ff ").Int(ff);
                            _out.Ascii(" /V ");
                            // /V names the same state that /AS selects below, so value and
                            // appearance agree.
                            WriteName(_out, op.Checked ? field.OnState : "Off");
                            break;
                        case ControlKind.Text:
                            // A password field also turns off spell checking.
                            ff |= (field.Multiline ? FfMultiline : 0) |
                                (field.Password ? FfPassword | FfDoNotSpellCheck : 0);
                            _out.Ascii(" /FT /Tx");
                            if (ff != 0) _out.Ascii(" /Ff ").Int(ff);
                            if (field.MaxLength > 0) _out.Ascii(" /MaxLen ").Int(field.MaxLength);
                            if (!string.IsNullOrEmpty(field.Value))
                            {
                                _out.Ascii(" /V ");
                                WriteTextString(_out, field.Value);
                            }
                            break;
                        // Every other kind is written as a choice field. Combo sets the combo
                        // flag; otherwise the multi-select flag is set only when the field allows
                        // several selections.
                        default:
                            ff |= op.Kind is ControlKind.Combo ? FfCombo :
                                field.MultiSelect ? FfMultiSelect : 0;
                            _out.Ascii(" /FT /Ch");
                            if (ff != 0) _out.Ascii(" /Ff ").Int(ff);
                            _out.Ascii(" /Opt [");
                            foreach ((string export, string display) in field.Options)
                            {
                                // An option whose export and display text match is a single
                                // string; otherwise it is an [export display] pair.
                                if (export == display)
                                    WriteTextString(_out, display);
                                else
                                {
                                    _out.Ascii("[");
                                    WriteTextString(_out, export);
                                    _out.Sp();
                                    WriteTextString(_out, display);
                                    _out.Ascii("]");
                                }
                                _out.Sp();
                            }
                            _out.Ascii("]");
                            // Selected holds indexes into Options, and /V is written with export
                            // values. Example: options (a,A), (b,B), (c,C) with Selected [0, 2]
                            // give /V [(a) (c) ] and /I [0 2 ]; one selection gives a plain
                            // string; none writes neither entry.
                            var sel = field.Selected;
                            if (sel.Count is 1)
                            {
                                _out.Ascii(" /V ");
                                WriteTextString(_out, field.Options[sel[0]].Item1);
                            }
                            else if (sel.Count > 1)
                            {
                                _out.Ascii(" /V [");
                                foreach (int s in sel)
                                {
                                    WriteTextString(_out, field.Options[s].Item1);
                                    _out.Sp();
                                }
                                _out.Ascii("]");
                            }
                            if (sel.Count > 0)
                            {
                                _out.Ascii(" /I [");
                                foreach (int s in sel)
                                    _out.Int(s).Sp();
                                _out.Ascii("]");
                            }
                            break;
                    }
                }
                if (button)
                {
                    // /AS picks which of the two /N entries is shown: the field's on-state name
                    // maps to the drawn stream and /Off to the empty one.
                    _out.Ascii(" /AS ");
                    WriteName(_out, op.Checked ? field.OnState : "Off");
                    _out.Ascii(" /AP << /N << ");
                    WriteName(_out, field.OnState);
                    _out.Sp().Int(normal).Ascii(" 0 R /Off ").Int(off).Ascii(" 0 R >> >>");
                }
                else
                {
                    uint c = op.Color;
                    // The font size is scaled into PDF units and the colour is split into RGB
                    // fractions. Example: Color 0xFF336699, FontSize 12 and scale 0.75 give "9 Tf
                    // 0.2 0.4 0.6 rg"; the top byte is ignored.
                    string da = "/" + DaFonts[DaFont(op.Font)] + " " +
                        N(op.FontSize * scale) + " Tf " + N(((c >> 16) & 255) / 255f) + " " +
                        N(((c >> 8) & 255) / 255f) + " " + N((c & 255) / 255f) + " rg";
                    _out.Ascii(" /DA ");
                    WriteTextString(_out, da);
                    // /Q is written only when the alignment is nonzero, since zero is the default.
                    if (op.Align != 0)
                        _out.Ascii(" /Q ").Int(op.Align);
                    _out.Ascii(" /AP << /N ").Int(normal).Ascii(" 0 R >>");
                }
                _out.Ascii(" >>");
                End();
            }
        }
        _mc = mc;

        // Parents are written after all widgets; their /Kids are the widget ids gathered in
        // allocation order.
        foreach (var (group, entry) in _radioGroups)
        {
            int flags = FfNoToggleToOff | FfRadio | (group.ReadOnly ? FfReadOnly : 0) | (group.Required ? FfRequired : 0);
            Begin(entry.Id).Ascii("<< /FT /Btn /Ff ").Int(flags).Ascii(" /T ");
            WriteTextString(_out, group.Name);
            // A group with no selected member gets /Off, the off state every widget has.
            _out.Ascii(" /V ");
            // group.Value is written as a name, so it should match a member's on state.
            WriteName(_out, group.Value ?? "Off");
            _out.Ascii(" /Kids [");
            foreach (int kid in entry.Kids)
                _out.Int(kid).Ascii(" 0 R ");
            _out.Ascii("] >>");
            End();
        }

        // Only slots with a reserved id get a font object: a standard Type1 font with
        // WinAnsiEncoding, whose name matches the /DR entry written by WriteAcroForm.
        for (int i = 0; i < DaFonts.Length; i++)
            if (_daFontIds[i] != 0)
            {
                Begin(_daFontIds[i]).Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /")
                    .Ascii(DaBaseFonts[i]).Ascii(" /Encoding /WinAnsiEncoding >>");
                End();
            }
    }

    /// <summary>
    /// Writes at most three decimals with the invariant culture, so the decimal point never depends
    /// on the locale. Example: 1/3 becomes "0.333" and 9f becomes "9".
    /// </summary>
    private static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes a PDF name from the UTF-8 bytes of the string. Any byte outside 33–126, '#' and every
    /// delimiter is written as #XX in hex. Example: "Yes No" becomes /Yes#20No.
    /// </summary>
    private static void WriteName(ByteBuffer b, string name)
    {
        b.Byte((byte)'/');
        foreach (byte c in System.Text.Encoding.UTF8.GetBytes(name))
        {
            if (c < 33 || c > 126 || c is (byte)'#' or (byte)'%' or (byte)'(' or (byte)')' or
                (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}')
                b.Byte((byte)'#').Ascii(c.ToString("X2", CultureInfo.InvariantCulture));
            else
                b.Byte(c);
        }
    }

    /// <summary>
    /// Compresses only when asked and the data is longer than 64 bytes; shorter data is written raw
    /// without /Filter.
    /// </summary>
    private void WriteStream(int id, ReadOnlySpan<byte> data, bool compress, string? extraDict = null)
    {
        ReadOnlySpan<byte> body = data;
        bool filtered = false;
        if (compress && data.Length > 64)
        {
            // One MemoryStream is reused across calls and cleared with SetLength. The body span
            // points into its buffer, so the span must be used before the next WriteStream call.
            var mem = _deflated ??= new MemoryStream(
                Math.Max(4096, data.Length / 3 + 64));
            mem.SetLength(0);
            // Disposing the zlib stream flushes it before the buffer is read. The zlib format is
            // what /FlateDecode expects.
            using (var z = new ZLibStream(mem, _level, leaveOpen: true))
                z.Write(data);
            body = mem.GetBuffer().AsSpan(0, (int)mem.Length);
            filtered = true;
        }
        WriteStreamObject(id, body, filtered, extraDict);
    }

    /// <summary>
    /// Encryption, when _crypt is set, runs after compression, and /Length gives the size of the
    /// bytes actually written.
    /// </summary>
    private void WriteStreamObject(int id, ReadOnlySpan<byte> body, bool filtered, string? extraDict)
    {
        byte[]? enc = _crypt?.Encrypt(body);
        if (enc is not null)
            body = enc;
        Begin(id).Ascii("<< /Length ").Int(body.Length);
        if (filtered)
            _out.Ascii(" /Filter /FlateDecode");
        if (extraDict is not null)
            _out.Sp().Ascii(extraDict);
        _out.Ascii(" >>\nstream\n");
        _out.Bytes(body);
        _out.Ascii("\nendstream");
        End();
    }

    /// <summary>
    /// Writes an image XObject under its preassigned ObjectNumber with the image's filter, decode
    /// entries and optional soft-mask reference.
    /// </summary>
    private void WriteImage(PdfImage img)
    {
        string colorSpace = img.ColorSpace;
        if (_crypt is not null)
        {
            // An indexed palette's lookup string sits inside the colour space and is encrypted too.
            int start = colorSpace.IndexOf('<');
            if (start >= 0)
            {
                int end = colorSpace.IndexOf('>', start);
                byte[] table = Convert.FromHexString(colorSpace.AsSpan(start + 1, end - start - 1));
                var palette = new ByteBuffer(64 + table.Length * 2);
                palette.Ascii(colorSpace[..start]);
                PdfSyntax.Hex(palette, _crypt.Encrypt(table), true);
                palette.Ascii(colorSpace[(end + 1)..]);
                colorSpace = System.Text.Encoding.ASCII.GetString(palette.Span);
            }
        }

        // Metadata is removed only from DCT data, and only when StripImageMetadata is set. This
        // happens before encryption, so /Length counts the final bytes.
        byte[] data = StripImageMetadata && img.IsDct
            ? PdfImage.WithoutMetadata(img.Data) : img.Data;
        if (_crypt is not null)
            data = _crypt.Encrypt(data);
        Begin(img.ObjectNumber)
            .Ascii("<< /Type /XObject /Subtype /Image /Width ").Int(img.Width)
            .Ascii(" /Height ").Int(img.Height)
            .Ascii(" /ColorSpace ").Ascii(colorSpace)
            .Ascii(" /BitsPerComponent ").Int(img.BitsPerComponent)
            .Ascii(" /Filter ").Ascii(img.Filter);
        if (img.DecodeParms is not null)
            _out.Ascii(" /DecodeParms ").Ascii(img.DecodeParms);
        if (img.Decode is not null)
            _out.Ascii(" /Decode ").Ascii(img.Decode);
        if (img.SMask is not null)
            _out.Ascii(" /SMask ").Int(img.SMask.ObjectNumber).Ascii(" 0 R");
        _out.Ascii(" /Length ").Int(data.Length).Ascii(" >>\nstream\n").Bytes(data).Ascii("\nendstream");
        End();
    }

    /// <summary>
    /// Images here already carry object numbers. Each image's soft mask is written right after it.
    /// </summary>
    private void WriteImages(WriteState doc)
    {
        foreach (var img in doc.Images)
        {
            WriteImage(img);
            if (img.SMask is not null)
                WriteImage(img.SMask);
        }
    }

    // Filter rasters get their object numbers only here, as they are written.
    private void WriteFilterImages(WriteState doc)
    {
        foreach (var img in _rasters)
        {
            // Numbers are set before writing because the image dictionary refers to
            // SMask.ObjectNumber.
            img.ObjectNumber = doc.Next++;
            if (img.SMask is not null)
                img.SMask.ObjectNumber = doc.Next++;
            WriteImage(img);
            if (img.SMask is not null)
                WriteImage(img.SMask);
        }
    }

    /// <summary>
    /// Replaces each image that ToRgb turns into a different object. The object id recorded for the
    /// old image is copied to the new one, so lookups by the replacement find the same number. The
    /// old key is left in place.
    /// </summary>
    private static void ConvertCmykImages(WriteState doc)
    {
        var images = doc.Images;
        var converted = doc.ImageIds;
        for (int i = 0; i < images.Count; i++)
        {
            var rgb = images[i].ToRgb();
            if (rgb is not null && !ReferenceEquals(rgb, images[i]))
            {
                foreach (var key in converted.Where(kv => ReferenceEquals(kv.Key, images[i])).Select(kv => kv.Key).ToList())
                    converted[rgb] = converted[key];
                images[i] = rgb;
            }
        }
    }

    /// <summary>
    /// Lays out watermark lines centred on the origin and returns them with the rotation's cosine
    /// and sine; WriteWatermark later moves the origin to the page centre.
    /// </summary>
    private (List<TextOp> Ops, float Cos, float Sin) LayoutWatermarkText(PdfWatermark wm, TextFont font)
    {
        float pageW = _page.Width, pageH = _page.Height;
        // Lines are centred and stacked about the page centre.
        string[] lines = wm.Text.Replace("\r\n", "\n").Split('\n');
        // With no angle set, the text follows the page diagonal, atan2(height, width). Example: a
        // 600×800 page gives about 53.1°.
        double radians = (wm.Angle ?? Math.Atan2((double)pageH, pageW) * 180d / Math.PI) * Math.PI / 180d;
        float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
        // Letter spacing becomes Tc, clamped; a non-finite value is dropped.
        float tc = float.IsFinite(wm.LetterSpacing) ? Math.Clamp(wm.LetterSpacing, -100f, 100f) : 0f;
        // With letter spacing, the font without ligatures is used, so Tc spaces every character.
        if (tc != 0f)
            font = font.WithoutLigatures();
        // longest starts at 1, which keeps widthFactor above zero for blank text. A tie goes to
        // the later line, whose length then feeds the spacing term.
        int longest = 1, longestLen = 0;
        foreach (string line in lines)
        {
            int units = font.MeasureUnits(line, 0, line.Length);
            if (units >= longest)
            {
                longest = units;
                longestLen = line.Length;
            }
        }
        float size = wm.FontSize;
        // A size of zero or less means fit automatically: the turned box, width size·widthFactor +
        // inflate and height size·heightFactor, must fit 80% of each page side. Example: 600×800,
        // angle 0, one line of 5000 units, no spacing: min(480/5, 640/0.72) = 96, then clamped to
        // 4–400.
        if (size <= 0f)
        {
            float widthFactor = longest / 1000f;
            float heightFactor = 1.15f * (lines.Length - 1) + 0.72f;
            // Fit the turned block, letter spacing included, into 80% of the page.
            float inflate = tc * longestLen;
            float ca = Math.Abs(cos), sa = Math.Abs(sin);
            size = Math.Min((0.8f * pageW - inflate * ca) / (widthFactor * ca + heightFactor * sa),
                (0.8f * pageH - inflate * sa) / (widthFactor * sa + heightFactor * ca));
            size = Math.Clamp(size, 4f, 400f);
        }
        // When the colour does not parse, mid gray 0xFF808080 is used.
        uint color = Css.CssColor.TryParse(wm.Color ?? "", 0xFF000000, out uint parsed) ? parsed : 0xFF808080;
        float stack = size * (1.15f * (lines.Length - 1) + 0.72f);
        var ops = new List<TextOp>(lines.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            // Tc is counted between glyphs only.
            float advance = font.Measure(lines[i], size) + tc * Math.Max(0, lines[i].Length - 1);
            // Baselines are spaced 1.15·size apart and the block is centred vertically. Example:
            // two lines at size 100 give stack 187, baseline 21.5 for the first line and −93.5 for
            // the second.
            float x = -advance / 2f, y = stack / 2f - 0.72f * size - i * 1.15f * size;
            ops.Add(new TextOp(x, y, 0, font, size, color, lines[i], 0, tc));
        }
        return (ops, cos, sin);
    }

    /// <summary>
    /// Sets doc.Watermark only when there is text, a raster image or an SVG to draw. It throws when
    /// the image bytes are neither a readable raster nor backed by WatermarkSvg.
    /// </summary>
    private void PrepareWatermark(WriteState doc)
    {
        if (Watermark is not { } wm)
            return;
        if (wm.Image is not null)
        {
            // Raster decoding is tried first; the SVG path is taken only when FromBytes returns
            // null, and its fonts are then collected.
            if ((doc.WatermarkImage = PdfImage.FromBytes(wm.Image, false)) is null)
            {
                doc.WatermarkSvg = WatermarkSvg
                    ?? throw new ArgumentException("The watermark image is not a PNG, JPEG, GIF, WebP, BMP, TIFF or SVG image this library can read.");
                CollectSvgFonts(doc.WatermarkSvg, doc.UsedFonts);
            }
        }
        if (doc.WatermarkImage is not null)
            AddImage(doc, doc.WatermarkImage);
        if (!string.IsNullOrEmpty(wm.Text))
        {
            // Without a WatermarkFont, the standard Helvetica is used, bold when the watermark
            // asks for it. Its fonts are collected so the font resources include them.
            doc.WatermarkText = LayoutWatermarkText(wm, WatermarkFont ?? StandardFont.Get(FontFamily.Helvetica, wm.Bold, false));
            foreach (var op in doc.WatermarkText.Value.Ops)
                CollectFonts(op, doc.UsedFonts);
        }
        if (doc.WatermarkText is not null || doc.WatermarkImage is not null || doc.WatermarkSvg is not null)
            doc.Watermark = wm;
    }

    /// <summary>
    /// Builds the font entries once and passes them to the overload, which puts them in the
    /// watermark form's resources.
    /// </summary>
    private void WriteWatermark(WriteState doc)
    {
        var fontDict = new ByteBuffer(128);
        WriteFontEntries(fontDict, doc);
        WriteWatermark(doc.WatermarkId, doc.Watermark, doc.WatermarkText, fontDict,
            doc.WatermarkImage, doc.WatermarkSvg, doc.WatermarkSvgId);
    }

    /// <summary>
    /// Writes the watermark as one form the size of the page. The /Gw ExtGState sets both fill and
    /// stroke opacity, clamped to 0–1, and is applied before each part is drawn.
    /// </summary>
    private void WriteWatermark(int id, PdfWatermark wm,
        (List<TextOp> Ops, float Cos, float Sin)? text, ByteBuffer fontDict,
        PdfImage? image, SvgImage? svg, int svgId)
    {
        float pageW = _page.Width, pageH = _page.Height, cx = pageW / 2f, cy = pageH / 2f;
        float opacity = Math.Clamp(wm.Opacity, 0f, 1f);

        var ops = new ByteBuffer(512);
        ResetState();
        _noAlpha = true;
        ops.Ascii("q /Gw gs\n");
        if (image is not null)
        {
            // The image's unit square is scaled to the mark box, turned, and placed so its
            // centre sits on the page centre.
            float mw = wm.ImageWidth > 0f ? wm.ImageWidth : pageW / 2f;
            float mh = mw * image.Height / Math.Max(1, image.Width);
            double radians = wm.Angle.GetValueOrDefault() * Math.PI / 180d;
            float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
            // The cm maps the image's unit square to an mw×mh box, turns it, and moves its centre
            // to the page centre. Example at angle 0: [mw 0 0 mh cx−mw/2 cy−mh/2].
            ops.Num(mw * cos).Sp().Num(mw * sin).Sp().Num(-mh * sin).Sp().Num(mh * cos).Sp()
                .Num(cx - mw * cos / 2 + mh * sin / 2).Sp().Num(cy - mw * sin / 2 - mh * cos / 2)
                .Ascii(" cm /Iw Do\n");
            // Closes the image transform and opens a fresh state with the same opacity for any
            // text that follows.
            ops.Ascii("Q q /Gw gs\n");
        }
        else if (svg is not null)
        {
            float mw = wm.ImageWidth > 0f ? wm.ImageWidth : pageW / 2f;
            float mh = mw * SvgAspect(svg);
            double radians = wm.Angle.GetValueOrDefault() * Math.PI / 180d;
            float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
            // Rotation only, with no scaling, because the SVG form is already drawn at mw×mh in
            // its own units. The translation is the same centring as for the raster case.
            ops.Num(cos).Sp().Num(sin).Sp().Num(-sin).Sp().Num(cos).Sp()
                .Num(cx - mw * cos / 2 + mh * sin / 2).Sp().Num(cy - mw * sin / 2 - mh * cos / 2)
                .Ascii(" cm /Iw Do\n");
            ops.Ascii("Q q /Gw gs\n");
            // The vector is written once into its own form XObject, drawn under the same /Gw
            // opacity state the text gets.
            var src = new ByteBuffer(1024);
            // The page's drawing state is saved and reset before the SVG is drawn into its own
            // buffer, then restored, so the watermark content does not inherit it.
            var state = SaveState();
            _noAlpha = false;
            _fill = _stroke = 1;
            _lineWidth = -1;
            _fillAlpha = _strokeAlpha = -1;
            _anyAlpha = true;
            var space = StartStreamSpace();
            WriteSvg(src, svg, 0, mh, mw, mh, false);
            _streamSpace = space;
            RestoreState(state);
            _noAlpha = true;
            WriteStream(svgId, src.Span, _compress, "/Type /XObject /Subtype /Form /BBox [0 0 " + Fmt(mw) + " " +
                Fmt(mh) + "] /Group << /S /Transparency >> /Resources " + _resourcesId + " 0 R");
        }
        if (text is not null)
        {
            var (tops, cos, sin) = text.Value;
            // Turns the text about the page centre; the line offsets from LayoutWatermarkText are
            // relative to that point.
            ops.Num(cos).Sp().Num(sin).Sp().Num(-sin).Sp().Num(cos).Sp().Num(cx).Sp().Num(cy)
                .Ascii(" cm\nBT\n");
            _fill = 0;
            foreach (var op in tops)
            {
                SetFill(ops, op.Color);
                // Tc is written only when it differs from the current value, which ResetState
                // reset above.
                if (_tc != op.CharSpacing)
                {
                    _tc = op.CharSpacing;
                    ops.Num(op.CharSpacing).Ascii(" Tc\n");
                }
                WriteTextLine(ops, op, op.X, op.Baseline);
            }
            ops.Ascii("ET\n");
        }
        ops.Ascii("Q\n");
        _noAlpha = false;

        var extra = new ByteBuffer(256);
        // The form's resources hold the opacity state, the fonts only when there is text, and /Iw
        // pointing at the raster image or the SVG form.
        extra.Ascii("/Type /XObject /Subtype /Form /BBox [0 0 ").Num(pageW).Sp().Num(pageH)
            .Ascii("] /Resources << /ExtGState << /Gw << /Type /ExtGState /ca ").Num(opacity)
            .Ascii(" /CA ").Num(opacity).Ascii(" >> >>");
        if (text is not null)
            extra.Ascii(" /Font <<").Bytes(fontDict.Span).Ascii(" >>");
        if (image is not null)
            extra.Ascii(" /XObject << /Iw ").Int(image.ObjectNumber).Ascii(" 0 R >>");
        else if (svg is not null)
            extra.Ascii(" /XObject << /Iw ").Int(svgId).Ascii(" 0 R >>");
        extra.Ascii(" >>");
        WriteStream(id, ops.Span, _compress, System.Text.Encoding.ASCII.GetString(extra.Span));
    }

    // Height over width: from the width and height when both are positive, else from the
    // viewBox, else one to two.
    private static float SvgAspect(SvgImage svg)
    {
        if (svg.Width is { } width and > 0 && svg.Height is { } height and > 0)
            return height / width;
        if (svg.HasViewBox)
            return svg.ViewBoxHeight / svg.ViewBoxWidth;
        return 0.5f;
    }

    /// <summary>
    /// Formats a number to at most three decimals in the invariant culture, the same as N.
    /// </summary>
    private static string Fmt(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // Builds one mask form from the mask layers, combining them last to first by their
    // composite mode.
    private int AddLayerMask(MaskLayerOps[] layers, float pageTop,
        Dictionary<PdfImage, int> imageIds)
    {
        // The mask frame covers the union of every op in every layer. When that union is empty or
        // inverted, an empty mask form is returned.
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        foreach (var layer in layers)
            foreach (var op in layer.Ops)
                Bounds(op, ref left, ref top, ref right, ref bottom);
        if (!(right > left && bottom > top))
            return AddMaskForm([], true);
        var frame = new ByteBuffer(64);
        // The background rectangle sits one unit outside the bounds on each side; every layer's
        // content is built with it.
        frame.Num(PX(left - 1)).Sp().Num(PY(bottom + 1, pageTop)).Sp().Num(right - left + 2).Sp().Num(bottom - top + 2)
            .Ascii(" re f");
        string bg = System.Text.Encoding.ASCII.GetString(frame.Span);
        byte[]? bytes = null;
        int prev = 0;
        // Layers are combined from last to first. The last layer starts the result, and each
        // earlier layer is merged with everything after it using that earlier layer's own
        // composite mode. Example: [A add, B intersect, C] gives C, then B shown through a mask of
        // C, then that result plus A.
        for (int layer = layers.Length - 1; layer >= 0; layer--)
        {
            byte[] next = MaskLayerContent(layers[layer], bg, pageTop, imageIds);
            if (bytes is null)
            {
                bytes = next;
                continue;
            }
            // The result so far is wrapped in a plain form, so the composed content can draw it or
            // build a mask from it.
            prev = prev != 0 ? prev : AddPlainForm(bytes);
            var composed = new ByteBuffer(next.Length + 64);
            switch (layers[layer].Composite)
            {
                case MaskComposite.Add:
                    // Add draws the earlier result and then the new layer, so their coverage adds.
                    composed.Ascii("/Fx").Int(prev).Ascii(" Do\n").Bytes(next);
                    break;
                case MaskComposite.Intersect:
                    // The new layer is drawn through a mask made of the earlier layers, so the
                    // coverage is the product of both.
                    composed.Ascii("q /s").Int(AddMaskForm(FormDo(prev), true)).Ascii(" gs /Fx")
                        .Int(AddPlainForm(next)).Ascii(" Do Q\n");
                    break;
                case MaskComposite.Subtract:
                    // Subtract shows the new layer only where the inverted mask of the earlier
                    // result lets it through.
                    composed.Ascii("q /s").Int(InverseMask(prev, bg)).Ascii(" gs /Fx")
                        .Int(AddPlainForm(next)).Ascii(" Do Q\n");
                    break;
                default:
                    // Exclude: each side is drawn where the other is not.
                    int lo = AddPlainForm(next);
                    composed.Ascii("q /s").Int(InverseMask(prev, bg)).Ascii(" gs /Fx").Int(lo)
                        .Ascii(" Do Q\nq /s").Int(InverseMask(lo, bg)).Ascii(" gs /Fx").Int(prev)
                        .Ascii(" Do Q\n");
                    break;
            }
            // prev is reset to 0 so the next pass wraps the newly composed bytes in a new form.
            bytes = composed.Span.ToArray();
            prev = 0;
        }
        // bytes is set here, because passing the bounds check needs at least one op and so at
        // least one layer.
        return AddMaskForm(bytes!, true);
    }
}
