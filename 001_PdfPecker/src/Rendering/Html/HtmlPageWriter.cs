using System.Globalization;
using System.Text;

namespace PdfPecker.Rendering.Html;

/// <summary>
/// Writes one <c>.pdf-page</c> element per page: the image, then an
/// invisible text layer, then clickable link rectangles. All geometry is
/// percentages of width or height via container query units.
/// </summary>
internal static class HtmlPageWriter
{
	/// <summary>
	/// Lines are laid out at ten times their size and scaled back by the same factor, so every cqw
	/// length and the 0.8 em origin offset are multiplied by this.
	/// </summary>
	const double LineScale = 10;

	public static void WriteStyles(StringBuilder sb)
	{
		sb.Append("@font-face{font-family:\"PdfPecker Text Layer\";src:url(")
		  .Append(TextLayerFont.DataUri).Append(") format(\"truetype\")}\n");
		sb.Append("html{background:#e8e8e8}\n");
		sb.Append("body{margin:0;padding:16px 8px}\n");
		sb.Append(".pdf-page{position:relative;max-width:100%;margin:0 auto 16px;background:#fff;" +
		          "box-shadow:0 1px 4px rgba(0,0,0,.3);overflow:hidden;container-type:inline-size}\n");
		sb.Append(".pdf-page>img{position:absolute;left:0;top:0;width:100%;height:100%;" +
		          "user-select:none;-webkit-user-select:none}\n");
		// The text layer: each line is set at ten times its size and scaled
		// down around the point 0.8 em below its top, which is the line's origin.
		sb.Append(".pdf-text{position:absolute;inset:0;overflow:hidden;font-size:0;line-height:1;" +
		          "font-family:\"PdfPecker Text Layer\";color:transparent;forced-color-adjust:none}\n");
		// The 0.8 em origin must match the 0.8 * lineSize * LineScale offset WriteLine subtracts
		// from the top, or scaled lines drift off their baseline.
		sb.Append(".pdf-text>span{position:absolute;white-space:pre;transform-origin:0 ").Append(Number(0.8)).Append("em;" +
		          "font-kerning:none;font-variant-ligatures:none;letter-spacing:0;word-spacing:0}\n");
		// Per-word spans inside the line span use the same geometry so bidi
		// reordering can't change which word lands where.
		sb.Append(".pdf-text>span>span{unicode-bidi:isolate;transform-origin:0 0}\n");
		// Multiply keeps the selection highlight from hiding the page image underneath it.
		sb.Append(".pdf-text{mix-blend-mode:multiply}\n");
		sb.Append(".pdf-text ::selection{background:#b3d4fc;color:transparent}\n");
		sb.Append(".pdf-link{position:absolute}\n");
		sb.Append("@page{margin:0}\n");
		sb.Append("@media print{html{background:none}body{padding:0}" +
		          ".pdf-page{margin:0;max-width:none;box-shadow:none;break-after:page}}\n");
	}

	public static void WritePage(
		StringBuilder sb,
		int pageNumber,
		double width,
		double height,
		string pageName,
		string mediaType,
		byte[] image,
		int imageWidth,
		int imageHeight,
		PdfTextPage? text,
		List<PageLink> links,
		Func<int, int> pageIds)
	{
		sb.Append("<div class=\"pdf-page\"");
		// A page number of zero or less gets no id, so no internal link can point at it.
		if (pageNumber > 0)
			sb.Append(" id=\"page-").Append(pageNumber.ToString(CultureInfo.InvariantCulture)).Append('"');
		sb.Append(" style=\"width:").Append(Number(width)).Append("pt;");
		sb.Append("aspect-ratio:").Append(Number(width)).Append('/').Append(Number(height)).Append(";");
		// The page name is written into the style attribute unescaped, so it must contain no quote
		// or semicolon.
		sb.Append("page:").Append(pageName).Append("\">\n");
		sb.Append("<img src=\"data:").Append(mediaType).Append(";base64,")
		  .Append(Convert.ToBase64String(image))
		  .Append("\" width=\"").Append(imageWidth.ToString(CultureInfo.InvariantCulture))
		  .Append("\" height=\"").Append(imageHeight.ToString(CultureInfo.InvariantCulture))
		  .Append("\" alt=\"\" draggable=\"false\">\n");
		// A page without text, or with no lines, gets no text layer at all rather than an empty
		// one.
		if (text is not null && text.Lines.Count > 0)
		{
			sb.Append("<div class=\"pdf-text\">");
			foreach (PdfTextLine line in text.Lines)
				WriteLine(sb, line, width, height);
			sb.Append("</div>\n");
		}
		foreach (PageLink link in links)
		{
			string? href = link.Uri;
			if (href is null)
			{
				int id = pageIds(link.Page);
				// Zero from the page id map means the target page is not in the output, so the
				// link is dropped rather than left dangling.
				if (id == 0)
					continue; // link to a page outside the rendered selection
				href = "#page-" + id.ToString(CultureInfo.InvariantCulture);
			}
			sb.Append("<a class=\"pdf-link\" href=\"");
			AppendEscaped(sb, href, true);
			sb.Append('"');
			// Only external addresses get noopener and noreferrer; internal page jumps stay in the
			// same document.
			if (link.Uri is not null)
				sb.Append(" rel=\"noopener noreferrer\"");
			sb.Append(" style=\"left:").Append(Percent(link.X, width)).Append(";top:")
			  .Append(Percent(link.Y, height)).Append(";width:").Append(Percent(link.Width, width))
			  .Append(";height:").Append(Percent(link.Height, height)).Append("\"></a>\n");
		}
		sb.Append("</div>\n");
	}

	static void WriteLine(StringBuilder sb, PdfTextLine line, double width, double height)
	{
		IReadOnlyList<PdfTextWord> words = line.Words;
		int start = -1;
		double lineSize = 0;
		for (int i = 0; i < words.Count; i++)
		{
			// Words the font gives no width or with no positive size are skipped, so they place
			// nothing and break no spacing.
			if (TextLayerFont.Ems(words[i].Text) == 0 || words[i].FontSize <= 0)
				continue;
			if (start < 0)
				start = i;
			lineSize = Math.Max(lineSize, words[i].FontSize);
		}
		if (start < 0)
		{
			sb.Append("<br>\n"); // empty or invisible line
			return;
		}

		// Angles within a millionth of a degree count as unrotated, so no rotate() is written for
		// float noise.
		bool rotated = Math.Abs(line.Angle) > 0.000001;
		double radians = line.Angle * Math.PI / 180;
		double cos = Math.Cos(radians);
		// Sine is negated because page y grows downward, so along and across are measured in
		// screen orientation.
		double sin = -Math.Sin(radians);

		PdfTextWord first = words[start];
		sb.Append("<span style=\"left:").Append(Percent(first.OriginX, width))
		  .Append(";top:").Append(Percent(first.OriginY - 0.8 * lineSize * LineScale, height))
		  .Append(";font-size:").Append(Cqw(lineSize, width)).Append(";transform:");
		if (rotated)
			sb.Append("rotate(").Append(Number(-line.Angle)).Append("deg) ");
		sb.Append("scale(").Append(Number(1 / LineScale)).Append(")\">");

		double written = 0;
		for (int i = start; i < words.Count; i++)
		{
			PdfTextWord word = words[i];
			int ems = TextLayerFont.Ems(word.Text);
			if (ems == 0 || word.FontSize <= 0)
				continue;
			double size = word.FontSize;
			double advance = word.Advance;

			// Word spacing: when the next word starts further along than this
			// word's advance, by less than three font sizes, the gap is taken
			// into this word's advance so the next word follows on from it.
			if (i < words.Count - 1)
			{
				PdfTextWord next = words[i + 1];
				double along = (next.OriginX - word.OriginX) * cos + (next.OriginY - word.OriginY) * sin;
				// Gaps of three font sizes or more are left as a margin on the next word, so
				// columns are not merged into one stretched word.
				if (along > advance && along - advance < 3 * size)
					advance = along;
			}
			// Every word but the last carries a trailing space, so its width counts one em more;
			// with 4 ems that is 5 ems at the word's size.
			int etx = i == words.Count - 1 ? ems : ems + 1;
			double advanceEm = etx * size;

			double dx = word.OriginX - first.OriginX;
			double dy = word.OriginY - first.OriginY;
			double along2 = dx * cos + dy * sin;
			double across = dy * cos - dx * sin;
			// Left is the distance from where the previous word ended, so each word's margin only
			// corrects accumulated drift.
			double left = along2 - written;
			bool spaced = LetterSpaced(word.Text);
			// Letter-spaced words end at their true advance, scaled words at their unscaled em
			// width, because scaleX does not change layout width.
			written = along2 + (spaced ? advance : advanceEm);

			sb.Append("<span style=\"");
			int mark = sb.Length;
			if (Math.Abs(size - lineSize) > 0.000001)
				sb.Append("font-size:").Append(Cqw(size, width)).Append(';');
			if (Math.Abs(left) > 0.001)
				sb.Append("margin-left:").Append(Cqw(left, width)).Append(';');
			if (Math.Abs(across) > 0.001)
				sb.Append("position:relative;top:").Append(Cqw(across, width)).Append(';');
			if (spaced)
			{
				// Spread the difference over the word's characters and the separator.
				double spacing = (advance - advanceEm) / etx / size;
				if (Math.Abs(spacing) > 0.000001)
					sb.Append("letter-spacing:").Append(Number(spacing)).Append("em;");
			}
			else if (Math.Abs(advance - advanceEm) > 0.000001 * advanceEm)
			{
				// Otherwise stretch the word horizontally to its advance.
				sb.Append("display:inline-block;transform:scaleX(")
				  .Append(Number(advance / advanceEm)).Append(");");
			}
			// When nothing was written the opening style attribute is removed again, leaving a
			// bare span.
			if (sb.Length == mark)
				sb.Length -= " style=\"".Length;
			else
			{
				sb.Length--; // the trailing ';'
				sb.Append('"');
			}
			sb.Append('>');
			AppendEscaped(sb, word.Text, false);
			if (i != words.Count - 1)
				sb.Append(' ');
			sb.Append("</span>");
		}
		sb.Append("</span><br>\n");
	}

	/// <summary>
	/// Whether a word may take its width difference as <c>letter-spacing</c>.
	/// Scripts whose letters join (Arabic, Mongolian, Hangul jamo, the Thai
	/// and Lao AM vowels) and marks, controls, format characters, surrogates,
	/// private-use and unassigned code points would have their shaping broken,
	/// so they keep the horizontal scale instead.
	/// </summary>
	static bool LetterSpaced(string text)
	{
		foreach (char c in text)
		{
			if (c is >= '\u0600' and <= '\u08FF' or '\u0E33' or '\u0EB3'
				or >= '\u1100' and <= '\u11FF' or >= '\u1800' and <= '\u18AF'
				or >= '\uA960' and <= '\uA97F' or >= '\uD7B0' and <= '\uD7FF'
				or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF')
			{
				return false;
			}
			UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
			if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
				or UnicodeCategory.EnclosingMark or UnicodeCategory.Control
				or UnicodeCategory.Format or UnicodeCategory.Surrogate
				or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Escapes character data and double-quoted attribute values. Characters
	/// XML rejects drop out: lone surrogates, non-characters and C0/C1
	/// controls.
	/// </summary>
	public static void AppendEscaped(StringBuilder sb, string s, bool attribute)
	{
		for (int i = 0; i < s.Length; i++)
		{
			char c = s[i];
			if (char.IsHighSurrogate(c))
			{
				if (i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
				{
					// Code points ending in FFFE or FFFF are non-characters in every plane and are
					// dropped with both halves of the pair.
					if ((char.ConvertToUtf32(c, s[i + 1]) & 0xFFFE) != 0xFFFE)
						sb.Append(c).Append(s[i + 1]);
					// The low surrogate is consumed with its high surrogate whether the pair was
					// kept or dropped.
					i++;
				}
				continue; // a lone high surrogate is dropped
			}
			if (char.IsLowSurrogate(c) || c < ' ' || c is >= '\u007F' and <= '\u009F'
				|| c is '\uFFFE' or '\uFFFF')
			{
				continue;
			}
			else switch (c)
			{
				case '&': sb.Append("&amp;"); break;
				case '<': sb.Append("&lt;"); break;
				case '>': sb.Append("&gt;"); break;
				case '"' when attribute: sb.Append("&quot;"); break;
				default: sb.Append(c); break;
			}
		}
	}

	static string Percent(double value, double of) => Number(value / of * 100) + "%";

	static string Cqw(double value, double width) => Number(value * LineScale / width * 100) + "cqw";

	public static string Number(double value)
	{
		// Infinite or NaN values, such as from a zero page size, become 0 so the CSS stays valid.
		if (!double.IsFinite(value))
			return "0";
		string s = Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);
		// Rounding tiny negatives to four places can give "-0", which is written as plain 0.
		return s == "-0" ? "0" : s;
	}
}
