using System.IO;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Pdf;

internal sealed partial class PdfMergeWriter
{
    /// <summary>
    /// Pages null means the whole document; Invert makes Pages the pages to remove.
    /// </summary>
    internal sealed class PageSpec { public PdfPageRange? Pages; public bool Invert; public int Rotate; public PdfPageRange? RotatePages; }

    private readonly record struct SourcePage(PdfDict Page, int Num, PdfObject? Resources,
                                              PdfObject? MediaBox, PdfObject? CropBox, PdfObject? Rotate);

    /// <summary>
    /// Src indexes Source; Turn is the added rotation in degrees.
    /// </summary>
    private readonly record struct OutPage(int Src, int Id, bool Repeat, int Turn);

    /// <summary>The state of one input document while it is merged.</summary>
    private sealed class Input
    {
        public PdfFile File = null!;
        public readonly List<SourcePage> Source = new();
        public readonly List<OutPage> Out = new();
        public readonly HashSet<int> PageNums = new();
        public bool Partial;
        /// <summary>Whether any page is written more than once.</summary>
        public bool Repeats;
        /// <summary>The annotations kept for a partial selection, by object number.</summary>
        public HashSet<int>? KeptAnnots;
        /// <summary>The top structure elements left after filtering a partial selection.</summary>
        public List<PdfObject>? StructKids;
        /// <summary>This document's named destinations, read on first use.</summary>
        public NamedDestinations? NamedDests;
        /// <summary>Whether the document's form asks viewers to build field appearances.</summary>
        public bool NeedAppearances;
        /// <summary>The parent tree entries of the document's structure tree.</summary>
        public SortedDictionary<int, PdfObject>? ParentNums;
        public PdfDict? StructRoot;
        /// <summary>
        /// −1 means this document's structure is not kept.
        /// </summary>
        public int StructOffset = -1;
        public readonly HashSet<int> DroppedKeys = new();
        /// <summary>
        /// Entry changes by source object number; a null value removes the key.
        /// </summary>
        public readonly Dictionary<int, Dictionary<string, PdfObject>> Overrides = new();
        /// <summary>Entries changed in an object written under a fresh number, by that number.</summary>
        public readonly Dictionary<int, Dictionary<string, PdfObject>> IdOverrides = new();
        /// <summary>
        /// Source object number to output id; 0 means the object is left out and written as null.
        /// </summary>
        public readonly Dictionary<int, int> Map = new();
        public readonly List<int> TopOutline = new();
        public readonly List<int> Fields = new();
    }
}
