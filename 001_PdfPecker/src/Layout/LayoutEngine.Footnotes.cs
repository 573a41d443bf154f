using System.Globalization;
using System.Text;
using PdfPecker.Css;
using PdfPecker.Html;

namespace PdfPecker.Layout;

/// <summary>Сноски: метки в потоке, размещение тел сносок по страницам и резерв места под них внизу страницы.
/// Сноска, не вместившаяся на своей странице, продолжается на следующих кусками по целым строкам раскладки
/// (каждый кусок меряется по ширине области сносок своей страницы).</summary>
internal sealed partial class LayoutEngine {
	public FootnoteSetup? Footnotes { get; init; }

	/// <summary>Место на странице, отнятое под её сноски (0 — сноски в колонках места на странице не отнимают).</summary>
	public float FootnoteReserve(int page) => _footnoteReserve.Count > 0 && _columnNotes is null && _footnoteReserve.TryGetValue(page, out var percent) ? percent : 0;

	/// <summary>Номера сносок и страницы их меток — в порядке размещения.</summary>
	public IEnumerable<(int Index, int Page)> FootnoteCallPages => _footnoteCalls.Select(c => (c.Index, c.Page));

	/// <summary>
	/// Text flow ends where the next page starts, minus this page's footnote reserve, edge reserve
	/// and split-row footer; every registered footnote therefore shortens the page it lands on.
	/// </summary>
	private float FlowEnd(int page) => _grid.Start(page + 1) - FootnoteReserve(page) - EdgeReserve(page) - SplitRowFoot(page);

	/// <summary>
	/// Returns just past the start of the last page that holds footnotes, or 0 when none are
	/// reserved, so content laid out later starts below every footnote area.
	/// </summary>
	private float FootnotesBottom() {
		var lastPage = -1;
		foreach (var p in _footnoteReserve.Keys) lastPage = Math.Max(lastPage, p);
		return lastPage >= 0 ? _grid.Start(lastPage) + 1 : 0;
	}

	/// <summary>
	/// Linear scan over placed calls; a footnote referenced twice is registered only once, at its
	/// first mark.
	/// </summary>
	private bool IsPlacedFootnote(int index) {
		foreach (var c in _footnoteCalls)
			if (c.Index == index) return true;
		return false;
	}

	/// <summary>Сноски — метки, стоящие в строке потока.</summary>
	private float PlaceFootnoteCalls(List<Item> items, float y, float lineH) {
		// Collects distinct, not yet placed footnote indices of this line in document order;
		// anchors that do not parse as call keys or point past the body list are ignored.
		List<int>? fresh = null;
		foreach (var item in items) {
			if (item.Kind != ItemKind.Anchor || !FootnoteSetup.TryParseCallKey(item.AnchorId, out var k)
				|| k >= Footnotes!.Bodies.Count || IsPlacedFootnote(k)) continue;
			if (fresh is null || !fresh.Contains(k)) (fresh ??= []).Add(k);
		}
		if (fresh is null) return y;

		// Не вверху страницы строку с меткой можно перенести на следующую страницу, если её сноски тут не вмещаются;
		// вверху страницы переносить некуда — сноски делятся на куски.
		if (!AtPageTop(y)) {
			// First try keeps the line here but refuses to split; on refusal the line moves to the
			// top of the next page, where splitting is then allowed.
			if (RegisterFootnotes(fresh, y, y + lineH, true)) return y;
			y = FitOnPage(FlowStart(PageOf(y) + 1), lineH);
		}
		// At page top, or after moving, registration is forced and always succeeds, carrying the
		// overflow onward.
		RegisterFootnotes(fresh, y, y + lineH, false);
		return y;
	}

	/// <summary>Метка сноски, оторванная от строки текста; в отложенном режиме копится до конца раскладки.</summary>
	private void PlaceFootnoteCallAt(string id, float y) {
		// While deferred, the mark is only queued; it is re-entered through this same method
		// later, once the flag is off.
		if (_deferFootnoteCalls) { (_deferredFootnoteCalls ??= []).Add((id, y)); return; }
		if (!FootnoteSetup.TryParseCallKey(id, out var k) || k >= Footnotes!.Bodies.Count || IsPlacedFootnote(k)) return;
		RegisterFootnotes([k], y, y, false); // оторвана от текста: вынуждать к переносу нельзя
	}

	/// <summary>Отложенные метки ложатся на страницы после раскладки всех частей — до неё найденное место могло оказаться
	/// не окончательным (<see cref="RegisterFootnotes(List{int}, float, float, bool)"/>).</summary>
	private void PlaceDeferredFootnoteCalls() {
		// The list is cleared before replaying so the replayed calls are placed directly instead
		// of being queued again.
		var pending = _deferredFootnoteCalls!;
		_deferredFootnoteCalls = null;
		foreach (var (id, y) in pending) PlaceFootnoteCallAt(id, y);
	}

	/// <summary>Размещает новые сноски строки: целиком на её странице, если вмещаются, иначе кусками на следующих.
	/// При <paramref name="allowMove"/> вместо рассечения возвращает false — строку с меткой лучше перенести.</summary>
	private bool RegisterFootnotes(List<int> fresh, float lineTop, float lineBottom, bool allowMove) {
		// Room is what lies below the line on its page minus the area frame, capped by the area's
		// maximum content height.
		var page = PageOf(lineTop);
		var frame = AreaFrameHeight(page); // отступы и рамка области сносок — поверх текста
		var existing = PartsOn(page); // части, уже лежащие на этой странице — им тоже место на ней
		var room = Math.Min(_grid.Start(page + 1) - lineBottom - frame, MaxAreaContent(page));
		var planned = new List<FootnotePart>(); // куски сносок, разложенные за эту попытку на следующие страницы
		var newCalls = new List<FootnoteCall>(fresh.Count);
		// Once one footnote overflows, later ones on the same line go wholly to following pages,
		// keeping note order on the page.
		var anyCarried = false; // после первой перенесённой сноски остальные уходят на следующие страницы
		foreach (var k in fresh) {
			var call = new FootnoteCall { Index = k, Page = page, Owner = _ops, OpsIndex = _ops.Count };
			newCalls.Add(call);
			var e = Footnotes!.Bodies[k];
			if (!anyCarried) {
				var whole = new FootnotePart(k, page, 0, float.PositiveInfinity, false, page);
				existing.Add(whole);
				// The 0.01 tolerance absorbs float rounding so an exact fit is not treated as
				// overflow.
				if (AreaContent(existing) <= room + 0.01f) { call.Parts.Add(whole); continue; }
				existing.RemoveAt(existing.Count - 1); // не вмещается целиком
				// Only footnotes with the Auto policy may be split; others make the whole line
				// move when moving is allowed.
				if (allowMove && e.Style.FootnotePolicy != FootnotePolicy.Auto) return false; // такую сноску не делят: переносится строка с меткой
				// Inline footnotes are never cut into pieces, so they get no room here and
				// continue whole on the next page.
				var room2 = e.Style.Display == Display.Inline ? 0 : BestCut(k, page, 0, room - AreaContent(existing));
				if (room2 <= 0 && allowMove) return false; // не влезает ни одной строки сноски
				anyCarried = true;
				if (room2 > 0) {
					var part = new FootnotePart(k, page, 0, room2, false, page);
					existing.Add(part);
					call.Parts.Add(part);
					Continue(call, room2, page + 1, planned);
				} else Continue(call, 0, page + 1, planned);
				continue;
			}
			Continue(call, 0, page + 1, planned);
		}
		// Calls are committed only after the loop, so an early false return leaves no trace of the
		// attempt.
		_footnoteCalls.AddRange(newCalls);
		UpdateFootnoteReserves();
		return true;
	}

	/// <summary>Раскладывает остаток сноски по следующим страницам. <paramref name="planned"/> — куски, добавленные
	/// за время попытки: они занимают место на своих страницах.</summary>
	private void Continue(FootnoteCall call, float from, int page, List<FootnotePart> planned) {
		var k = call.Index;
		var inline = Footnotes!.Bodies[k].Style.Display == Display.Inline;
		// A note moved whole is measured at the width of each target page; a continuation keeps
		// the width of the page where its first piece was laid out, so line breaks stay consistent
		// across pieces.
		var basis = from == 0 ? -1 : call.Page; // целиком перенесённая сноска меряется по своей странице, продолжение — по странице прежнего куска
		// Bounded to 1000 pages so a note that never fits cannot loop forever.
		for (var n = 0; n < 1000; n++, page++) {
			var at = basis < 0 ? page : basis;
			var m = inline ? null : Measure(k, at);
			var parts = PartsOn(page);
			foreach (var p in planned)
				if (p.Page == page) parts.Add(p);
			var used = AreaContent(parts);
			var room = MaxAreaContent(page) - used;
			if (m is null || m.Height - from <= room + 0.01f) {
				// вмещает остаток
				planned.Add(call.Place(new FootnotePart(k, page, from, float.PositiveInfinity, true, at)));
				return;
			}
			// кусок режется по целым строкам раскладки, сколько вмещает страница
			var to = BestCut(k, at, from, room);
			if (to <= from) {
				// A page already holding footnotes is skipped rather than given a fragment too
				// small for even one line.
				if (used > 0) continue; // не вмещается, но на странице уже есть сноски: пробуем следующую
				// On an empty page at least one line is forced; with no cut beyond from, the rest
				// is placed whole to guarantee progress.
				to = m.Cuts.FirstOrDefault(c => c > from); // на пустой странице — хотя бы одна строка
				if (to <= from) to = float.PositiveInfinity;
			}
			planned.Add(call.Place(new FootnotePart(k, page, from, to, true, at)));
			if (float.IsPositiveInfinity(to)) return;
			from = to;
			basis = at;
		}
	}

	/// <summary>Самый дальний разрез между строками сноски, при котором кусок от <paramref name="from"/> вмещается в <paramref name="room"/>; 0 — ни одного.</summary>
	private float BestCut(int k, int basis, float from, float room) {
		// Cuts are in ascending order, so the last qualifying one is the farthest; 0 means no line
		// fits.
		var best = 0f;
		foreach (var cut in Measure(k, basis).Cuts)
			if (cut > from + 0.01f && cut - from <= room + 0.01f) best = cut;
		return best;
	}

	/// <summary>Копия списка частей сносок, лежащих на странице.</summary>
	private List<FootnotePart> PartsOn(int page) => _footnoteParts.TryGetValue(page, out var parts) ? new List<FootnotePart>(parts) : [];

	/// <summary>Пересобирает части сносок по страницам (сначала продолжения, затем новые) и место под них.</summary>
	private void UpdateFootnoteReserves() {
		_footnoteReserve.Clear();
		_footnoteParts.Clear();
		// Carried continuations are listed before new footnotes on each page, so pieces from
		// earlier pages sit above new notes.
		foreach (var carried in new[] { true, false })
			foreach (var call in _footnoteCalls)
				foreach (var part in call.Parts) {
					if (part.Carried != carried) continue;
					if (!_footnoteParts.TryGetValue(part.Page, out var list)) _footnoteParts[part.Page] = list = [];
					list.Add(part);
				}
		foreach (var (page, parts) in _footnoteParts) _footnoteReserve[page] = AreaFrameHeight(page) + AreaContent(parts);
	}

	/// <summary>Откат раскладки до <paramref name="count"/> операций: метки за этой границей снимаются, а при <paramref name="wrapped"/> — привязываются к ней.</summary>
	private void TruncateFootnotes(int count, bool wrapped) {
		var removed = false;
		// Calls are appended in layout order, so the scan stops at the first call owned by another
		// op list or lying before the rollback point.
		for (var i = _footnoteCalls.Count - 1; i >= 0; i--) {
			var call = _footnoteCalls[i];
			if (call.Owner != _ops || call.OpsIndex < count) break;
			// When the content is wrapped rather than discarded, the marks stay but are
			// re-anchored to the truncation point.
			if (wrapped) call.OpsIndex = count;
			else {
				_footnoteCalls.RemoveAt(i);
				removed = true;
			}
		}
		if (removed) UpdateFootnoteReserves();
	}

	/// <summary>Ширина области сносок на странице: при страницах разного размера — с поправкой на ширину их содержимого.</summary>
	private float AreaWidth(int page) => _paginate && _grid.Varies ? _rootWidth + _grid.SetupOf(page).ContentWidth - _grid.SetupOf(0).ContentWidth : _rootWidth;

	private float AreaFrameHeight(int page) {
		var st = Footnotes!.Area;
		var width = AreaWidth(page);
		return (st.MarginTop.IsAuto ? 0 : st.MarginTop.Resolve(width)) + st.BorderTop + st.PaddingTop.Resolve(width)
			+ st.PaddingBottom.Resolve(width) + st.BorderBottom + (st.MarginBottom.IsAuto ? 0 : st.MarginBottom.Resolve(width));
	}

	private (float Left, float Right) AreaFrameX(int page) {
		var st = Footnotes!.Area;
		var width = AreaWidth(page);
		return ((st.MarginLeft.IsAuto ? 0 : st.MarginLeft.Resolve(width)) + st.BorderLeft + st.PaddingLeft.Resolve(width),
			(st.MarginRight.IsAuto ? 0 : st.MarginRight.Resolve(width)) + st.BorderRight + st.PaddingRight.Resolve(width));
	}

	/// <summary>Ширина текста области сносок на этой странице.</summary>
	private float AreaContentWidth(int page) {
		var (left, right) = AreaFrameX(page);
		// Clamped to at least 1 so wrapping in the area never gets a zero or negative width.
		return Math.Max(1, AreaWidth(page) - left - right);
	}

	/// <summary>Наибольшая высота текста области сносок на странице: высота страницы без рамки области,
	/// не больше <c>max-height</c> области.</summary>
	private float MaxAreaContent(int page) {
		var st = Footnotes!.Area;
		var pageHeight = _grid.Height(page);
		var frame = AreaFrameHeight(page);
		var width = AreaWidth(page);
		var result = pageHeight - frame;
		if (!st.MaxHeight.IsAuto) {
			// Percentages resolve against the page height; under border-box, padding and border
			// are subtracted to get the content limit.
			var max = st.MaxHeight.Resolve(pageHeight);
			if (st.BorderBox) max -= st.BorderTop + st.BorderBottom + st.PaddingTop.Resolve(width) + st.PaddingBottom.Resolve(width);
			result = Math.Min(result, max);
		}
		return Math.Max(0, result);
	}

	/// <summary>Высота текста частей сносок на странице: смежные целые строчные сноски меряются группой, остальные — по своим кускам.</summary>
	private float AreaContent(List<FootnotePart> parts) {
		var sum = 0f;
		for (var i = 0; i < parts.Count;) {
			var inline = InlineRunEnd(parts, i);
			// Whole inline notes next to each other share lines, so their height is measured as
			// one group, not summed.
			if (inline > i) { sum += InlineGroupHeight(parts, i, inline); i = inline; }
			else { var part = parts[i++]; sum += (float.IsPositiveInfinity(part.To) ? Measure(part.Index, part.Basis).Height : part.To) - part.From; }
		}
		return sum;
	}

	/// <summary>Конец смежной группы целых сносок, укладывающихся одной строкой.</summary>
	private int InlineRunEnd(List<FootnotePart> parts, int i) {
		var end = i;
		while (end < parts.Count && parts[end].Whole && Footnotes!.Bodies[parts[end].Index].Style.Display == Display.Inline) end++;
		return end;
	}

	/// <summary>Высота текста группы сносок, уложенной одной строкой с переносом по словам. Результат кэшируется.</summary>
	private float InlineGroupHeight(List<FootnotePart> parts, int start, int end) {
		var key = new StringBuilder();
		foreach (var part in parts.Skip(start).Take(end - start)) key.Append(part.Index).Append(',');
		// The key holds the note indices and the area width, so the same group at another page
		// width is measured separately.
		key.Append(AreaContentWidth(parts[start].Page).ToString(CultureInfo.InvariantCulture));
		var sKey = key.ToString();
		if (!_footnoteGroups.TryGetValue(sKey, out var h)) _footnoteGroups[sKey] = h = LayoutInlineFootnotes(parts, start, end).Height;
		return h;
	}

	/// <summary>Укладывает группу строчных сносок в область сносок одним проходом; тела сносок на это время подключаются к дереву.</summary>
	private Captured LayoutInlineFootnotes(List<FootnotePart> parts, int start, int end) {
		var bodies = new List<Node>(end - start);
		for (var i = start; i < end; i++) bodies.Add(Footnotes!.Bodies[parts[i].Index]);
		_footnoteArea ??= new Element("::footnote-area") { Generated = true, Style = Footnotes!.Area };
		// Bodies are attached only for this capture and detached again in finally, even if layout
		// throws.
		foreach (var b in bodies) ((Element)b).Detached = false;
		var cb = _cbHeight;
		_cbHeight = null; // высота содержащего блока текущего обхода к области сносок не относится
		try { return CaptureRun(bodies, _footnoteArea, AreaContentWidth(parts[start].Page)); }
		finally {
			_cbHeight = cb;
			foreach (var b in bodies) ((Element)b).Detached = true;
		}
	}
}
