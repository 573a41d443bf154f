using PdfPecker.Html;

namespace PdfPecker.Layout;

/// <summary>
/// A bookmark and its in-document anchor. Key is the outline destination. An element-backed
/// heading carries Element. Closed marks a heading whose bookmark is shown collapsed.
/// </summary>
internal readonly record struct OutlineHeading(string Title, int Level, string Key, Element? Element = null, bool Closed = false);
