/*
 * Turns one block's raw inline text into a tree of child nodes, following the CommonMark inline
 * rules and, when gfm is set, adding strikethrough, bare URL and email autolinks and footnote
 * references. Parse trims the content, then repeatedly dispatches on the character under a shared
 * cursor. Each handler appends nodes to the block. Delimiter runs go onto a linked delimiter stack
 * and `[` or `![` onto a bracket stack; closing a link runs emphasis matching for the delimiters
 * inside it. Once the text is consumed, the remaining emphasis is matched, partly used runs are
 * shortened, adjacent text is merged and bare links are found. ParseReference reuses the same
 * cursor and the label, destination and title parsers to read link reference definitions into the
 * shared reference map.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;

namespace PdfPecker.Markdown;

// https://spec.commonmark.org/0.31.2/#phase-2-inline-structure
internal sealed class InlineParser(Dictionary<string, LinkReference> refmap, Dictionary<string, MdNode> footnotes, bool gfm)
{
	/// <summary>
	/// The one cursor over the current subject; both Parse and ParseReference restart it, so an
	/// instance works on one subject at a time.
	/// </summary>
	private SubjectCursor _cursor;

	/// <summary>
	/// Fixed buffer of fourteen delimiter references that ProcessEmphasis uses as a span; each slot
	/// holds the delimiter below which openers for that kind of closer need not be searched again.
	/// </summary>
	[InlineArray(OpenersBottomSlots)]
	private struct OpenersBottom { private Delimiter? _element; }
	/// <summary>
	/// Strong emphasis consumes two delimiters, and a strikethrough run of this length picks the
	/// second strikethrough slot.
	/// </summary>
	private const int StrongDelimiters = 2;
	/// <summary>
	/// Modulus of the multiple-of-three rule, used both for pairing and for choosing a slot.
	/// </summary>
	private const int RuleOfThree = 3;
	// Openers-bottom slots: `_` uses 0..5 and `*` uses 6..11, by (closer can open, length % 3);
	// `~` uses 12..13, by whether the closer's run is two long.
	private const int SlotsPerEmphasisChar = 6;
	private const int StrikethroughSlot = 12;
	/// <summary>
	/// Two emphasis characters with six slots each, plus two strikethrough slots: 6 + 6 + 2 = 14.
	/// </summary>
	private const int OpenersBottomSlots = 14;

	// https://spec.commonmark.org/0.31.2/#backtick-string
	private readonly Dictionary<int, int> _lastBacktickRun = [];
	/// <summary>
	/// Set once a scan has reached the end of the text, so every run after that scan's start is
	/// recorded in the map.
	/// </summary>
	private bool _allBacktickRunsSeen;

	// https://spec.commonmark.org/0.31.2/#autolink
	private const string SchemeSeparator = "://";

	/// <summary>
	/// Resets all per-subject state before parsing. The order of the final steps matters: all
	/// matching must finish before delimiter texts are shortened, merging must wait until
	/// delimiters no longer need their own nodes, and linkifying runs on merged text, so a URL
	/// split across adjacent text nodes is seen whole.
	/// </summary>
	public void Parse(MdNode block)
	{
		_cursor.Start(TrimmedText(block.Content));
		block.Content = null;
		_delimiters = null;
		_brackets = null;
		_linksInactiveBefore = 0;
		ResetCodeSpanCache();

		while (!_cursor.AtEnd)
			ParseInline(block);

		// A null bottom processes the whole stack and leaves it empty.
		ProcessEmphasis(null);
		ShortenPartlyUsedDelimiters();
		MergeAdjacentText(block);
		if (_gfm)
			Linkify(block);
	}

	// The spec strips spaces and tabs at the ends of a paragraph's raw content; here the
	// paragraph is still in its StringBuilder, so trim without materializing the whole string.
	private static string TrimmedText(StringBuilder? content)
	{
		if (content is null)
			return "";
		int start = 0;
		int end = content.Length;
		while (end > start && IsTrimmedWhitespace(content[end - 1]))
			--end;
		while (start < end && IsTrimmedWhitespace(content[start]))
			++start;
		return content.ToString(start, end - start);
	}

	private static bool IsTrimmedWhitespace(char c) =>
		c is '\t' or '\n' or ' ' or '\r';

	// https://spec.commonmark.org/0.31.2/#phase-2-inline-structure
	private void ParseInline(MdNode block)
	{
		var c = _cursor.Current;
		switch (c)
		{
			case '\n':
				ParseLineEnding(block);
				return;
			case '\\':
				ParseBackslash(block);
				return;
			case '`':
				ParseCodeSpan(block);
				return;
			// Outside GFM, `~` does not form delimiter runs and falls through to the literal case
			// below.
			case '*' or '_':
			case '~' when _gfm:
				ParseDelimiterRun(c, block);
				return;
			case '[':
				ParseOpenBracket(block);
				return;
			case '!':
				ParseBang(block);
				return;
			case ']':
				ParseCloseBracket(block);
				return;
			case '<' when TryParseAutolink(block) || TryParseHtmlTag(block):
				return;
			case '&' when TryParseEntity(block):
				return;
			// A `<` or `&` that began no autolink, HTML tag or entity, and a `~` outside GFM,
			// become one-character text that the final merge joins to its neighbours.
			case '~' or '<' or '&':
				break;
			default:
				ParseText(block);
				return;
		}

		_cursor.Advance();
		block.AppendChild(Text(c.ToString()));
	}

	/// <summary>
	/// Tries the email form before the URI form at the cursor, and consumes the whole match. An
	/// email gets a "mailto:" destination while its visible text stays the bare captured address.
	/// </summary>
	private bool TryParseAutolink(MdNode block)
	{
		var email = MdRegex.EmailAutolink().Match(_cursor.Text, _cursor.Position);
		if (email.Success)
		{
			var address = email.Groups[1].Value;
			block.AppendChild(AutolinkNode(MdUtil.NormalizeUri("mailto:" + address), address));
			_cursor.Advance(email.Length);
			return true;
		}

		var label = MdRegex.UriAutolink().Match(_cursor.Text, _cursor.Position);
		if (label.Success)
		{
			var urlText = label.Groups[1].Value;
			block.AppendChild(AutolinkNode(MdUtil.NormalizeUri(urlText), urlText));
			_cursor.Advance(label.Length);
			return true;
		}

		return false;
	}

	// https://spec.commonmark.org/0.31.2/#autolinks
	private static MdNode AutolinkNode(string destination, string text)
	{
		var link = new MdNode(MdNodeType.Link) { Destination = destination, Title = "" };
		link.AppendChild(Text(text));
		return link;
	}

	// https://spec.commonmark.org/0.31.2/#raw-html
	private bool TryParseHtmlTag(MdNode block)
	{
		var match = MdRegex.InlineHtml().Match(_cursor.Text, _cursor.Position);
		if (!match.Success)
			return false;

		block.AppendChild(new MdNode(MdNodeType.HtmlInline) { Literal = match.Value });
		_cursor.Advance(match.Length);
		return true;
	}

	/// <summary>
	/// Cached positions are indices into one subject string, so they must be cleared whenever a new
	/// subject starts.
	/// </summary>
	private void ResetCodeSpanCache()
	{
		_lastBacktickRun.Clear();
		_allBacktickRunsSeen = false;
	}

	/// <summary>
	/// Example: for "``a`b``" the opener is two long; the scan records a run of one at the inner
	/// backtick, then matches the run of two, giving code "a`b". Without a closer, the run becomes
	/// literal backticks and the text after it is parsed as ordinary inline content.
	/// </summary>
	private void ParseCodeSpan(MdNode block)
	{
		var openerLength = _cursor.ConsumeRun('`');
		var contentStart = _cursor.Position;

		// Every stretch of text that mentions no backtick run of this length is known to be
		// closer-free: remember the last backtick run seen for every length met on the way,
		// and consecutive unclosed openers run this scan from the cache instead of again.
		if (!KnownToHaveNoCloser(openerLength, contentStart) && TryFindCloser(openerLength, contentStart, out var closerStart))
		{
			block.AppendChild(new MdNode(MdNodeType.Code) { Literal = CodeSpanContent(contentStart, closerStart) });
			_cursor.Position = closerStart + openerLength;
			return;
		}

		block.AppendChild(Text(new string('`', openerLength)));
	}

	/// <summary>
	/// Example: in "`x``y", the failed scan for a single backtick records a run of length 2 at
	/// index 2 and sets the flag. The next opener, "``", has its content start at 4, and 2 &lt; 4,
	/// so it is known to have no closer without a second scan.
	/// </summary>
	private bool KnownToHaveNoCloser(int length, int contentStart) =>
		_allBacktickRunsSeen && (!_lastBacktickRun.TryGetValue(length, out var seenAt) || seenAt < contentStart);

	// Walk the backtick runs forward from `from`, remembering where a run of each length was
	// last seen, until a run of the wanted length turns up.
	private bool TryFindCloser(int length, int from, out int closerStart)
	{
		var text = _cursor.Text;
		for (var runStart = from; runStart < text.Length;)
		{
			runStart = text.IndexOf('`', runStart);
			if (runStart < 0)
				break;
			// IndexOfAnyExcept returns -1 when the run reaches the end of the text.
			var runLength = text.AsSpan(runStart).IndexOfAnyExcept('`');
			if (runLength < 0)
				runLength = text.Length - runStart;
			if (!_lastBacktickRun.TryGetValue(runLength, out var lastSeen) || lastSeen < runStart)
				_lastBacktickRun[runLength] = runStart;
			if (runLength == length)
			{
				closerStart = runStart;
				return true;
			}
			runStart += runLength;
		}
		// Getting here means the scan went to the end, so every run from `from` onward is now in
		// the cache.
		_allBacktickRunsSeen = true;
		closerStart = -1;
		return false;
	}

	/// <summary>
	/// Line endings become spaces before the strip. Example: " a " becomes "a", while "   " stays
	/// unchanged because it holds only spaces.
	/// </summary>
	private string CodeSpanContent(int start, int end)
	{
		var content = _cursor.Text[start..end].Replace('\n', ' ');
		// Strip one leading and one trailing space, unless the content is only spaces.
		return content is [' ', .. var inner, ' '] && inner.AsSpan().ContainsAnyExcept(' ')
			? content[1..^1]
			: content;
	}

	/// <summary>
	/// The bracket's index points at `[`, not `!`, so a shortcut or collapsed reference label taken
	/// from it leaves out the bang.
	/// </summary>
	private void ParseBang(MdNode block)
	{
		_cursor.Advance();
		if (_cursor.TryConsume('['))
			OpenBracket(block, "![", _cursor.Position - 1, image: true);
		else
			block.AppendChild(Text("!"));
	}

	// Adjacent text is merged only once inline parsing has finished, after emphasis has run:
	// a flanking run must stay a single delimiter node until it is matched.
	private static void MergeAdjacentText(MdNode root)
	{
		var parents = new List<MdNode>();
		foreach (var (node, entering) in root.Walk())
		{
			if (entering && node.FirstChild is not null)
				parents.Add(node);
		}
		foreach (var node in parents)
		{
			MdNode? next;
			for (var child = node.FirstChild; child is not null; child = next)
			{
				next = child.Next;
				if (child.Type != MdNodeType.Text)
					continue;

				if (next is not null && next.Type == MdNodeType.Text)
					next = AppendFollowingText(child, next);

				if (child.Literal.Length == 0)
					child.Unlink();
			}
		}
	}

	/// <summary>
	/// Returns the first sibling after the merged run that is not text, so the caller resumes
	/// there.
	/// </summary>
	private static MdNode? AppendFollowingText(MdNode node, MdNode? next)
	{
		var text = new StringBuilder(node.Literal);
		while (next is not null && next.Type == MdNodeType.Text)
		{
			text.Append(next.Literal);
			var after = next.Next;
			next.Unlink();
			next = after;
		}
		node.Literal = text.ToString();
		return next;
	}

	/// <summary>
	/// The start and end of the subject count as a line ending for flanking. The run is always
	/// appended as a text node; only a run that can open or close is also pushed as a delimiter
	/// pointing at that node.
	/// </summary>
	private void ParseDelimiterRun(char c, MdNode block)
	{
		var start = _cursor.Position;
		var length = _cursor.ConsumeRun(c);
		var before = start == 0 ? '\n' : _cursor.Text[start - 1];
		var after = _cursor.AtEnd ? '\n' : _cursor.Current;

		var (canOpen, canClose) = OpensAndCloses(c, length, before, after);

		var text = Text(_cursor.Text[start.._cursor.Position]);
		block.AppendChild(text);

		if (canOpen || canClose)
			PushDelimiter(c, length, text, canOpen, canClose);
	}

	private const int MaxStrikethroughRun = 2;

	// https://spec.commonmark.org/0.31.2/#can-open-emphasis
	private static (bool Open, bool Close) OpensAndCloses(char c, int length, char before, char after)
	{
		var afterWhitespace = MdUtil.IsUnicodeWhitespace(after);
		var afterPunctuation = MdUtil.IsPunctuation(after);
		var beforeWhitespace = MdUtil.IsUnicodeWhitespace(before);
		var beforePunctuation = MdUtil.IsPunctuation(before);

		var leftFlanking = !afterWhitespace && (!afterPunctuation || beforeWhitespace || beforePunctuation);
		var rightFlanking = !beforeWhitespace && (!beforePunctuation || afterWhitespace || afterPunctuation);

		return c switch
		{
			'_' => (leftFlanking && (!rightFlanking || beforePunctuation),
				    rightFlanking && (!leftFlanking || afterPunctuation)),
			'~' => (leftFlanking && length <= MaxStrikethroughRun,
				    rightFlanking && length <= MaxStrikethroughRun),
			_ => (leftFlanking, rightFlanking),
		};
	}

	/// <summary>
	/// Entry in the doubly linked delimiter stack. Remaining shrinks as matches consume delimiters,
	/// while OriginalLength stays fixed for the multiple-of-three rule and the slot choice.
	/// </summary>
	private sealed class Delimiter
	{
		public char Char;
		public int Remaining;
		public int OriginalLength;
		public MdNode Node = null!;
		public Delimiter? Previous;
		public Delimiter? Next;
		public bool CanOpen;
		public bool CanClose;
		public bool PartlyUsed;
	}

	/// <summary>
	/// Top of the delimiter stack, the most recently pushed run, linked downward through Previous.
	/// </summary>
	private Delimiter? _delimiters;

	private void PushDelimiter(char c, int length, MdNode node, bool canOpen, bool canClose)
	{
		var delimiter = new Delimiter
		{
			Char = c,
			Remaining = length,
			OriginalLength = length,
			Node = node,
			Previous = _delimiters,
			CanOpen = canOpen,
			CanClose = canClose,
		};
		if (_delimiters is not null)
			_delimiters.Next = delimiter;
		_delimiters = delimiter;
	}

	/// <summary>
	/// Unlinks d from anywhere in the stack; removing the top moves _delimiters down. d keeps its
	/// own Previous and Next.
	/// </summary>
	private void RemoveDelimiter(Delimiter d)
	{
		if (d.Previous is not null)
			d.Previous.Next = d.Next;
		if (d.Next is null)
			_delimiters = d.Previous;
		else
			d.Next.Previous = d.Previous;
	}

	/// <summary>
	/// Links bottom and top directly, dropping every delimiter between them; these are the
	/// delimiters whose nodes have just moved into an emphasis node.
	/// </summary>
	private static void RemoveDelimitersBetween(Delimiter bottom, Delimiter top)
	{
		if (bottom.Next == top)
			return;
		bottom.Next = top;
		top.Previous = bottom;
	}

	// https://spec.commonmark.org/0.31.2/#process-emphasis
	private void ProcessEmphasis(Delimiter? stackBottom)
	{
		var openersBottom = new OpenersBottom();
		Span<Delimiter?> slots = openersBottom;
		slots.Fill(stackBottom);

		// Closer candidates only: scan from after the stack bottom's own node.
		var closer = _delimiters == stackBottom ? null : _delimiters;
		while (closer is not null && closer.Previous != stackBottom)
			closer = closer.Previous;

		while (closer is not null)
		{
			if (!closer.CanClose)
			{
				closer = closer.Next;
				continue;
			}

			var openerBottom = OpenersBottomSlot(closer);
			var opener = FindOpener(closer, stackBottom, openersBottom[openerBottom]);
			if (opener is null)
			{
				// No opener for this kind of closer exists at or below closer.Previous, so later
				// closers of the same kind stop their search there instead of rescanning.
				openersBottom[openerBottom] = closer.Previous;
				// A closer that can't also open is dropped from the stack.
				var next = closer.Next;
				if (!closer.CanOpen)
					RemoveDelimiter(closer);
				closer = next;
				continue;
			}

			// Returns the same closer while it still has delimiters left, otherwise the delimiter
			// above it.
			closer = MatchEmphasis(opener, closer);
		}

		// Delimiters left unmatched above the bottom become plain text and leave the stack.
		while (_delimiters is not null && _delimiters != stackBottom)
			RemoveDelimiter(_delimiters);
	}

	/// <summary>
	/// Example: a `*` closer that can also open, with length 4, uses 6 + 3 + 4 % 3 = 10; a `~` run
	/// of two uses 13.
	/// </summary>
	private static int OpenersBottomSlot(Delimiter closer) =>
		closer.Char switch
		{
			'*' => SlotsPerEmphasisChar + EmphasisSlot(closer),
			'_' => EmphasisSlot(closer),
			_ => StrikethroughSlot + (closer.OriginalLength == StrongDelimiters ? 1 : 0),
		};

	private static int EmphasisSlot(Delimiter closer) =>
		(closer.CanOpen ? RuleOfThree : 0) + closer.OriginalLength % RuleOfThree;

	/// <summary>
	/// Both stackBottom and searchBottom are excluded from the search.
	/// </summary>
	private static Delimiter? FindOpener(Delimiter closer, Delimiter? stackBottom, Delimiter? searchBottom)
	{
		for (var opener = closer.Previous; opener is not null && opener != stackBottom && opener != searchBottom; opener = opener.Previous)
		{
			if (opener.Char == closer.Char && opener.CanOpen && CanPair(opener, closer))
				return opener;
		}
		return null;
	}

	/// <summary>
	/// For `*` and `_`: when either side can both open and close, the sum of the original lengths
	/// must not be a multiple of three unless the closer's is. In "*foo**bar*", the "**" run
	/// (length 2) cannot close the "*" (1 + 2 = 3). Tildes pair only when their remaining lengths
	/// are equal.
	/// </summary>
	private static bool CanPair(Delimiter opener, Delimiter closer) =>
		closer.Char switch
		{
			'~' => opener.Remaining == closer.Remaining,
			_ => !(closer.CanOpen || opener.CanClose) ||
			     closer.OriginalLength % RuleOfThree == 0 ||
			     (opener.OriginalLength + closer.OriginalLength) % RuleOfThree != 0,
		};

	/// <summary>
	/// Strikethrough consumes the whole closer run, which equals the opener's by CanPair. Emphasis
	/// takes two when both sides have at least two, else one; "***a**" makes a Strong with one `*`
	/// left on the opener. Nodes strictly between the two runs move into the new node, placed right
	/// after the opener's node.
	/// </summary>
	private Delimiter MatchEmphasis(Delimiter opener, Delimiter closer)
	{
		var strike = closer.Char == '~';
		var length = strike
			? closer.Remaining
			: closer.Remaining >= StrongDelimiters && opener.Remaining >= StrongDelimiters
				? StrongDelimiters : 1;

		opener.Remaining -= length;
		closer.Remaining -= length;

		// Text literals are fixed up later in ShortenPartlyUsedDelimiters, so both sides are
		// recorded here.
		MarkPartlyUsed(opener);
		MarkPartlyUsed(closer);

		var inline = new MdNode(strike
			? MdNodeType.Strikethrough
			: (length == 1 ? MdNodeType.Emph : MdNodeType.Strong));
		MoveSiblingsInto(inline, opener.Node.Next, closer.Node);
		opener.Node.InsertAfter(inline);

		RemoveDelimitersBetween(opener, closer);

		if (opener.Remaining == 0)
		{
			opener.Node.Unlink();
			RemoveDelimiter(opener);
		}

		if (closer.Remaining == 0)
		{
			closer.Node.Unlink();
			var next = closer.Next;
			RemoveDelimiter(closer);
			// At the top of the stack this is null, which ends the caller's loop.
			return next!;
		}

		return closer;
	}

	/// <summary>
	/// Delimiters whose text still shows the full run and must be cut down to Remaining characters
	/// once all matching is done.
	/// </summary>
	private readonly List<Delimiter> _partlyUsed = [];

	private void MarkPartlyUsed(Delimiter delimiter)
	{
		if (!delimiter.PartlyUsed)
		{
			delimiter.PartlyUsed = true;
			_partlyUsed.Add(delimiter);
		}
	}

	/// <summary>
	/// Example: a "***" opener that gave one Strong keeps "*". Fully used delimiters also get "",
	/// but their nodes were already unlinked.
	/// </summary>
	private void ShortenPartlyUsedDelimiters()
	{
		foreach (var delimiter in _partlyUsed)
			delimiter.Node.Literal = new string(delimiter.Char, delimiter.Remaining);
		_partlyUsed.Clear();
	}

	/// <summary>
	/// stop is exclusive, and null means to the end of the sibling list; the next node is read
	/// before AppendChild relinks n.
	/// </summary>
	private static void MoveSiblingsInto(MdNode container, MdNode? first, MdNode? stop)
	{
		for (var n = first; n is not null && n != stop;)
		{
			var nextNode = n.Next;
			container.AppendChild(n);
			n = nextNode;
		}
	}

	/// <summary>
	/// Subject index before which link brackets are inactive. After a link closes it moves to the
	/// cursor, so every link bracket still open cannot form a link and a link never contains
	/// another link.
	/// </summary>
	private int _linksInactiveBefore;

	// https://github.github.com/gfm/#autolinks-extension-
	private static void Linkify(MdNode root)
	{
		List<MdNode>? texts = null;

		var linkDepth = 0;
		foreach (var (node, entering) in root.Walk())
		{
			if (node.Type is MdNodeType.Link or MdNodeType.Image)
			{
				linkDepth += entering ? 1 : -1;
				continue;
			}
			if (node.Type == MdNodeType.Text && linkDepth == 0)
				(texts ??= []).Add(node);
		}

		if (texts is not null)
		{
			foreach (var text in texts)
				LinkifyText(text);
		}
	}

	private static void LinkifyText(MdNode node)
	{
		var literal = node.Literal;
		var i = 0;
		var textStart = 0;
		var urlScanned = false;
		var emailScanned = false;
		var www = false;
		var urlFrom = -1;
		var emailFrom = -1;
		var emailEnd = 0;
		var after = node;
		while (i < literal.Length)
		{
			if (!urlScanned || (urlFrom >= 0 && urlFrom < i))
			{
				urlFrom = FindUrlStart(literal, i, out www);
				urlScanned = true;
			}

			if (!emailScanned || (emailFrom >= 0 && emailFrom < i))
			{
				emailFrom = FindEmail(literal, i, out emailEnd);
				emailScanned = true;
			}

			int start, end;
			string destination;
			if (emailFrom >= 0 && (urlFrom < 0 || emailFrom < urlFrom))
			{
				start = emailFrom;
				end = emailEnd;
				destination = string.Concat("mailto:".AsSpan(), literal.AsSpan(start, end - start));
			}
			else if (urlFrom >= 0)
			{
				start = urlFrom;
				end = FindUrlEnd(literal, start);
				// A `www.` match starts at the domain; otherwise the domain follows the scheme.
				var destStart = www ? start : literal.IndexOf(SchemeSeparator, start, StringComparison.Ordinal) + SchemeSeparator.Length;
				if (!ValidDomain(literal, destStart, end))
				{
					// An invalid host skips one character; urlFrom is now behind i, so the next
					// pass rescans.
					i = start + 1;
					continue;
				}
				destination = www ? string.Concat("http://".AsSpan(), literal.AsSpan(start, end - start)) : literal[start..end];
			}
			else
			{
				break;
			}

			if (start > textStart)
				after = InsertTextAfter(after, literal[textStart..start]);

			var link = AutolinkNode(MdUtil.NormalizeUri(destination), literal[start..end]);
			after.InsertAfter(link);
			after = link;
			// Both the copied-text start and the scan position jump past the link.
			textStart = i = end;
		}

		if (after == node)
			return;
		if (textStart < literal.Length)
			InsertTextAfter(after, literal[textStart..]);
		node.Unlink();
	}

	private static MdNode InsertTextAfter(MdNode sibling, string text)
	{
		var node = Text(text);
		sibling.InsertAfter(node);
		return node;
	}

	private static bool IsEmailLocalChar(char c) =>
		char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '+' or '-';

	private static bool IsEmailDomainChar(string s, int index)
	{
		var c = s[index];
		return char.IsAsciiLetterOrDigit(c) || c is '-' or '_' || (c == '.' && index + 1 < s.Length && char.IsAsciiLetterOrDigit(s[index + 1]));
	}

	// https://github.github.com/gfm/#email-autolink-extension-
	private static int FindEmail(string s, int from, out int end)
	{
		for (var at = s.IndexOf('@', from); at >= 0; at = s.IndexOf('@', at + 1))
		{
			var beginning = at;
			while (beginning > from && IsEmailLocalChar(s[beginning - 1]))
				--beginning;
			if (beginning == at)
				continue;

			var domainEnd = at + 1;
			var periods = 0;
			while (domainEnd < s.Length && IsEmailDomainChar(s, domainEnd))
			{
				if (s[domainEnd] == '.')
					++periods;
				++domainEnd;
			}
			if (periods == 0 || domainEnd == at + 1 || s[domainEnd - 1] is '-' or '_')
				continue;

			end = domainEnd;
			return beginning;
		}
		end = -1;
		return -1;
	}

	// https://github.github.com/gfm/#autolink-extension-
	private static int FindUrlStart(string s, int from, out bool www)
	{
		for (var i = from; i < s.Length; i++)
		{
			if (s[i] is not ('H' or 'h' or 'F' or 'f' or 'W' or 'w') || (i > 0 && !char.IsWhiteSpace(s[i - 1]) && s[i - 1] is not ('*' or '_' or '~' or '(')))
				continue;

			var rest = s.AsSpan(i);
			www = rest.StartsWith("www.".AsSpan(), StringComparison.OrdinalIgnoreCase);
			if (www || rest.StartsWith("http://".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
				rest.StartsWith("https://".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
				rest.StartsWith("ftp://".AsSpan(), StringComparison.OrdinalIgnoreCase))
				return i;
		}
		www = false;
		return -1;
	}

	// https://github.github.com/gfm/#autolink-extension-
	private static int FindUrlEnd(string s, int start)
	{
		var end = start;
		while (end < s.Length && !char.IsWhiteSpace(s[end]) && s[end] != '<')
			end++;

		while (end > start)
		{
			var c = s[end - 1];
			if (IsTrailingUrlPunctuation(c) ||
				(c == ')' && HasUnmatchedCloseParen(s, start, end)))
				end--;
			else if (c == ';' && TryFindTrailingEntity(s, start, end, out var ampersand))
				end = ampersand;
			else
				break;
		}
		return end;
	}

	private static bool IsTrailingUrlPunctuation(char c) =>
		c is '?' or '!' or '.' or ',' or ':' or '*' or '_' or '~' or '\'' or '"';

	private static bool HasUnmatchedCloseParen(string s, int start, int end)
	{
		var candidate = s.AsSpan(start, end - start);
		return candidate.Count(')') > candidate.Count('(');
	}

	/// <summary>
	/// Scans back from just before the `;` over alphanumerics and needs a `&amp;` with at least one
	/// alphanumeric after it; "x&amp;amp;" yields the index of `&amp;`.
	/// </summary>
	private static bool TryFindTrailingEntity(string s, int start, int end, out int ampersand)
	{
		ampersand = end - 2;
		while (ampersand > start && char.IsAsciiLetterOrDigit(s[ampersand]))
			ampersand--;
		return ampersand >= start && s[ampersand] == '&' && ampersand < end - 2;
	}

	private static bool ValidDomain(string s, int start, int end)
	{
		var dots = 0;
		var labelChars = 0;
		for (var i = start; i < end; i++)
		{
			var c = s[i];
			if (c is '/' or '?' or ':' or '#') break;
			if (c == '.') { if (labelChars == 0) return false; dots++; labelChars = 0; continue; }
			if (char.IsLetterOrDigit(c) || c is '-' or '_') { labelChars++; continue; }
			return false;
		}
		return dots >= 1 && labelChars > 0;
	}

	/// <summary>
	/// Bracket-stack entry for `[` or `![`. PreviousDelimiter is the delimiter top when it opened,
	/// which becomes the emphasis bottom for the link text. BracketAfter is set once another
	/// bracket opens after it, which turns off the shortcut and collapsed reference forms.
	/// </summary>
	private sealed class Bracket
	{
		public MdNode Node = null!;
		public Bracket? Previous;
		public Delimiter? PreviousDelimiter;
		public int Index;
		public bool Image;
		public bool BracketAfter;
	}
	private Bracket? _brackets;

	/// <summary>
	/// Images stay active; a link bracket is active only if it opened at or after
	/// _linksInactiveBefore.
	/// </summary>
	private bool IsActive(Bracket bracket) => bracket.Image || bracket.Index >= _linksInactiveBefore;
	private readonly Dictionary<string, LinkReference> _refmap = refmap;
	private readonly Dictionary<string, MdNode> _footnotes = footnotes;
	private readonly bool _gfm = gfm;

	// https://spec.commonmark.org/0.31.2/#link-reference-definition
	private const int MaxLinkParenDepth = 32;
	private const int MaxLinkLabelLength = 999;
	/// <summary>
	/// "[]" is two characters, so a label of this length or less means no explicit label and the
	/// bracket's own text is looked up instead.
	/// </summary>
	private const int EmptyLabelLength = 2;

	/// <summary>
	/// A footnote reference is tried first; otherwise the `[` opens an ordinary bracket.
	/// </summary>
	private void ParseOpenBracket(MdNode block)
	{
		var openerPosition = _cursor.Position;
		if (!TryParseFootnoteReference(block))
		{
			_cursor.Advance();
			OpenBracket(block, "[", openerPosition, image: false);
		}
	}

	/// <summary>
	/// The bracket text is appended as a literal node and only disappears if the bracket closes
	/// into a link.
	/// </summary>
	private void OpenBracket(MdNode block, string text, int index, bool image)
	{
		var node = Text(text);
		block.AppendChild(node);
		if (_brackets is not null)
			_brackets.BracketAfter = true;
		_brackets = new Bracket
		{
			Node = node,
			Previous = _brackets,
			PreviousDelimiter = _delimiters,
			Index = index,
			Image = image,
		};
	}

	/// <summary>
	/// closerPosition is just after `]`. On any failure the opener is popped and `]` is appended as
	/// text, while the opener's own text stays.
	/// </summary>
	private void ParseCloseBracket(MdNode block)
	{
		_cursor.Advance();

		var closerPosition = _cursor.Position;
		var opener = _brackets;
		if (opener is null)
		{
			block.AppendChild(Text("]"));
			return;
		}
		if (!IsActive(opener))
		{
			block.AppendChild(Text("]"));
			_brackets = opener.Previous;
			return;
		}

		if (!TryParseInlineLinkTail(out var destination, out var title) &&
			!TryParseReferenceLinkTail(opener, closerPosition, out destination, out title))
		{
			_brackets = opener.Previous;
			_cursor.Position = closerPosition;
			block.AppendChild(Text("]"));
			return;
		}

		CloseLink(block, opener, destination, title);
	}

	private bool TryParseFootnoteReference(MdNode block)
	{
		// Only references to defined footnotes become FootnoteReference nodes; otherwise the
		// caller treats `[` normally.
		if (_footnotes is null || _footnotes.Count == 0)
			return false;
		var extent = BlockParser.FootnoteLabelLength(_cursor.Rest, 0);
		if (extent == 0)
			return false;
		var label = MdUtil.NormalizeFootnoteLabel(_cursor.Rest.Slice(2, extent));
		if (!_footnotes.ContainsKey(label))
			return false;
		_cursor.Advance(extent + 3);
		block.AppendChild(new MdNode(MdNodeType.FootnoteReference) { Label = label });
		return true;
	}

	// https://spec.commonmark.org/0.31.2/#inline-link
	private bool TryParseInlineLinkTail(out string destination, out string? title)
	{
		destination = "";
		title = null;
		var startPosition = _cursor.Position;

		if (!_cursor.TryConsume('('))
			return false;
		SkipLinkWhitespace();
		var link = ParseLinkDestination();
		if (link is not null)
		{
			SkipLinkWhitespace();
			if (MdUtil.IsUnicodeWhitespace(_cursor.Previous))
				title = ParseLinkTitle();
			SkipLinkWhitespace();
			if (_cursor.TryConsume(')'))
			{
				destination = link;
				return true;
			}
		}

		_cursor.Position = startPosition;
		return false;
	}

	/// <summary>
	/// A full reference uses the explicit label; a collapsed "[]" or shortcut form uses the link
	/// text from the opening `[` through `]`. Both keep their brackets, as ParseReference does for
	/// the keys it stores. A failed lookup can leave the cursor past a label; ParseCloseBracket
	/// restores it.
	/// </summary>
	private bool TryParseReferenceLinkTail(Bracket opener, int afterBracket, out string destination, out string? title)
	{
		var labelStart = _cursor.Position;
		var explicitLabel = ParseLinkLabel();

		var candidate = explicitLabel > EmptyLabelLength
			? _cursor.Text[labelStart.._cursor.Position]
			: (opener.BracketAfter ? null : _cursor.Text[opener.Index..afterBracket]);
		if (candidate is not null && _refmap.TryGetValue(MdUtil.NormalizeReference(candidate), out var reference))
		{
			destination = reference.Destination;
			title = reference.Title;
			return true;
		}

		destination = "";
		title = null;
		return false;
	}

	// https://spec.commonmark.org/0.31.2/#link-text
	private void CloseLink(MdNode block, Bracket opener, string destination, string? title)
	{
		var link = new MdNode(opener.Image ? MdNodeType.Image : MdNodeType.Link)
		{
			Destination = destination,
			Title = title ?? "",
		};
		MoveSiblingsInto(link, opener.Node.Next, null);

		block.AppendChild(link);
		ProcessEmphasis(opener.PreviousDelimiter);
		_brackets = opener.Previous;
		opener.Node.Unlink();

		if (!opener.Image)
			_linksInactiveBefore = _cursor.Position;
	}

	/// <summary>
	/// Skips spaces and tabs, with at most one line ending among them.
	/// </summary>
	private void SkipLinkWhitespace()
	{
		_cursor.SkipSpacesAndTabs();
		if (_cursor.TryConsume('\n'))
			_cursor.SkipSpacesAndTabs();
	}

	private static bool IsEscapedPunctuation(string s, int index) =>
		s[index] == '\\' && index + 1 < s.Length && MdUtil.IsAsciiPunctuation(s[index + 1]);

	private string? ParseLinkDestination() =>
		_cursor.Current == '<' ? ParseBracketedDestination() : ParseBareDestination();

	/// <summary>
	/// An angle-bracket destination may hold spaces but not a line ending or an unescaped `&lt;`.
	/// The cursor moves only on success.
	/// </summary>
	private string? ParseBracketedDestination()
	{
		var	text = _cursor.Text;
		var contentStart = _cursor.Position + 1;
		for (var i = contentStart; i < text.Length; i++)
		{
			if (IsEscapedPunctuation(text, i))
			{
				i++;
				continue;
			}
			var c = text[i];
			if (c is '\n' or '<')
				return null;
			if (c == '>')
			{
				_cursor.Position = i + 1;
				return MdUtil.NormalizeUri(MdUtil.Unescape(text[contentStart..i]));
			}
		}
		return null;
	}

	// https://spec.commonmark.org/0.31.2/#link-destination
	private string? ParseBareDestination()
	{
		var start = _cursor.Position;
		var depth = 0;
		while (!_cursor.AtEnd)
		{
			var c = _cursor.Current;
			if (IsEscapedPunctuation(_cursor.Text, _cursor.Position))
				_cursor.Advance(2);
			else if (c == '(')
			{
				if (depth >= MaxLinkParenDepth)
					return null;
				_cursor.Advance();
				++depth;
			}
			else if (c == ')')
			{
				if (depth == 0)
					break;
				_cursor.Advance();
				--depth;
			}
			else if (c <= ' ')
				break;
			else
				_cursor.Advance();
		}
		if (_cursor.Position == start && _cursor.Current != ')')
			return null;
		if (depth != 0)
			return null;
		return MdUtil.NormalizeUri(MdUtil.Unescape(_cursor.Text[start.._cursor.Position]));
	}

	// https://spec.commonmark.org/0.31.2/#link-title
	private string? ParseLinkTitle()
	{
		var c = _cursor.Current;
		var delimiter = c switch { '"' => '"', '\'' => '\'', '(' => ')', _ => '\0' };
		if (delimiter == '\0')
			return null;

		var text = _cursor.Text;
		var start = _cursor.Position + 1;
		for (var i = start; i < text.Length; i++)
		{
			var ch = text[i];
			if (ch == '\\' && i + 1 < text.Length)
				i++;
			else if (ch == delimiter)
			{
				_cursor.Position = i + 1;
				return MdUtil.Unescape(text[start..i]);
			}
			else if (c == '(' && ch == '(')
				return null;
		}
		return null;
	}

	// https://spec.commonmark.org/0.31.2/#link-label
	private int ParseLinkLabel()
	{
		if (_cursor.Current != '[')
			return 0;

		var s = _cursor.Text;
		var startPos = _cursor.Position;
		var maxLength = startPos + MaxLinkLabelLength + 1;
		for (var i = startPos + 1; i < s.Length && i <= maxLength; i++)
		{
			var ch = s[i];
			if (ch == '\\' && i + 1 < s.Length)
				i++;
			else if (ch == '[')
				return 0;
			else if (ch == ']')
			{
				_cursor.Position = i + 1;
				return i + 1 - startPos;
			}
		}
		return 0;
	}

	// https://spec.commonmark.org/0.31.2/#link-reference-definition
	public int ParseReference(string s, int start)
	{
		_cursor.Start(s, start);
		var length = ParseLinkLabel();
		if (length == 0)
			return 0;
		var label = s[start..(start + length)];

		if (!_cursor.TryConsume(':'))
			return 0;

		SkipLinkWhitespace();
		var destination = ParseLinkDestination();
		if (destination is null || !TryParseDefinitionTitle(out var title))
			return 0;

		var key = MdUtil.NormalizeReference(label);
		if (key.Length == 0)
			return 0;
		_refmap.TryAdd(key, new LinkReference(destination, title));
		return _cursor.Position - start;
	}

	/// <summary>
	/// A title must be separated from the destination by whitespace and must end its line. If it
	/// does not, the definition falls back to having no title. Example: with "/u" followed by a
	/// newline and then "\"t\" x", the title fails its line check, so the definition ends after
	/// "/u" and the next line is left to the caller.
	/// </summary>
	private bool TryParseDefinitionTitle(out string title)
	{
		var beforeGap = _cursor.Position;
		SkipLinkWhitespace();
		var parsed = _cursor.Position != beforeGap ? ParseLinkTitle() : null;
		if (parsed is null)
			_cursor.Position = beforeGap;

		title = parsed ?? "";
		if (TrySkipToNextLine())
			return true;

		// A title must end its own line, so without one only a destination can remain.
		if (title.Length == 0)
			return false;

		title = "";
		_cursor.Position = beforeGap;
		return TrySkipToNextLine();
	}

	/// <summary>
	/// Succeeds if only spaces or tabs remain before a newline or the end, and consumes through
	/// that newline.
	/// </summary>
	private bool TrySkipToNextLine()
	{
		var rest = _cursor.Rest;
		var first = rest.IndexOfAnyExcept(' ', '\t');
		if (first < 0)
		{
			_cursor.Advance(rest.Length);
			return true;
		}
		if (rest[first] != '\n')
			return false;
		_cursor.Advance(first + 1);
		return true;
	}

	private void ParseText(MdNode block)
	{
		var start = _cursor.Position;

		var e = _cursor.Rest.IndexOfAny(SpecialCharacters);
		if (e < 0)
			e = _cursor.Text.Length - start;

		_cursor.Advance(e);
		block.AppendChild(Text(_cursor.Text[start.._cursor.Position]));
	}

	/// <summary>
	/// Must contain every character ParseInline dispatches on; otherwise ParseText would swallow it
	/// as plain text.
	/// </summary>
	private static readonly SearchValues<char> SpecialCharacters = SearchValues.Create("\n\\`*_~[!]<&");

	// https://spec.commonmark.org/0.31.2/#soft-line-break
	private void ParseLineEnding(MdNode block)
	{
		_cursor.Advance();

		block.AppendChild(new MdNode(TrimSpacesBeforeLineEnding(block)
			? MdNodeType.LineBreak
			: MdNodeType.SoftBreak));

		_cursor.ConsumeRun(' ');
	}

	// https://spec.commonmark.org/0.31.2/#hard-line-break
	private const int HardBreakSpaces = 2;

	/// <summary>
	/// Trailing spaces are trimmed whatever the result. Example: "foo  " becomes "foo" and gives a
	/// hard break; "foo " becomes "foo" and gives a soft break.
	/// </summary>
	private static bool TrimSpacesBeforeLineEnding(MdNode block)
	{
		if (block.LastChild is not { Type: MdNodeType.Text } text || !text.Literal.EndsWith(' '))
			return false;
		var literal = text.Literal;
		text.Literal = literal.TrimEnd(' ');
		return literal.Length >= HardBreakSpaces && literal[^HardBreakSpaces] == ' ';
	}

	/// <summary>
	/// A backslash before a line ending is a hard break, and one before ASCII punctuation makes
	/// that character literal. Otherwise the backslash stays as text and the following character is
	/// parsed normally.
	/// </summary>
	private void ParseBackslash(MdNode block)
	{
		_cursor.Advance();

		var c = _cursor.Current;
		if (c == '\n')
		{
			_cursor.Advance();
			block.AppendChild(new MdNode(MdNodeType.LineBreak));
		}
		else if (MdUtil.IsAsciiPunctuation(c))
		{
			_cursor.Advance();
			block.AppendChild(Text(c.ToString()));
		}
		else
		{
			block.AppendChild(Text("\\"));
		}
	}

	private bool TryParseEntity(MdNode block)
	{
		if (!MdUtil.TryDecodeEntity(_cursor.Text, _cursor.Position, out var decoded, out var length))
			return false;

		block.AppendChild(Text(decoded));
		_cursor.Advance(length);
		return true;
	}

	private static MdNode Text(string s) => new(MdNodeType.Text) { Literal = s };

	/// <summary>
	/// Mutable struct kept in a field, so calls through _cursor change that field in place. Current
	/// returns '\0' past the end so look-ahead needs no bounds checks, while Previous needs
	/// Position above zero.
	/// </summary>
	private struct SubjectCursor
	{
		public string Text { get; private set; }
		public int Position { get; set; }

		public void Start(string text, int position = 0)
		{
			Text = text;
			Position = position;
		}

		public readonly bool AtEnd => Position >= Text.Length;

		public readonly char Current => Position >= Text.Length ? '\0' : Text[Position];

		public readonly char Previous => Text[Position - 1];

		public readonly ReadOnlySpan<char> Rest => Text.AsSpan(Position);

		/// <summary>
		/// Not clamped; AtEnd compares with &gt;= so overshooting still counts as the end.
		/// </summary>
		public void Advance(int count = 1) => Position += count;

		public bool TryConsume(char c)
		{
			if (Current != c)
				return false;
			Position++;
			return true;
		}

		public int ConsumeRun(char c)
		{
			var start = Position;
			while (Position < Text.Length && Text[Position] == c)
				Position++;
			return Position - start;
		}

		public void SkipSpacesAndTabs()
		{
			while (MdUtil.IsSpaceOrTab(Current))
				Position++;
		}
	}
}
