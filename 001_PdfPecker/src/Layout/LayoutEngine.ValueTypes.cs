/*
 * Declares the enums, field-only structs and glyph visitor interface that the partial LayoutEngine
 * class uses to carry layout data; none of them has behavior of its own.
 */
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Text;
using PdfPecker.Svg;
using System.Collections.Generic;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>
    /// Backed by byte; a default-initialized field of this type holds None.
    /// </summary>
    enum BreakAfter : byte
    {
        None,
        Break,
        SoftHyphen,
    }
    struct FloatBox
    {
        public float X0, Y0, X1, Y1;
        public bool Right, InitialLetter;
        public int OpsIndex;
        public FloatShape Shape;
    }
    struct FlowMark
    {
        public int Index, OpsCount, ListIndex, CurrentListIndex;
        public float Y, Top;
        public Collapsed PendingMargin;
        public bool AnyContent;
        public ListMarker Marker;
        public int FirstPage, BoxOps, BoxEnd;
    }
    /// <summary>
    /// As a mutable struct, a copy gets its own scalar fields, but Children, Marks and Run are List
    /// references, so a copy still shares those lists with the original.
    /// </summary>
    struct FlowState
    {
        public Element Parent;
        public List<Node> Children;
        public float X, Y, W;
        public PageBox Pages;
        public KeepProbe Probe;
        public List<FlowResume> Marks;
        public List<Node> Run;
        public bool InColumns;
        public Collapsed PendingMargin;
        public bool AnyContent, AbsorbFirst, FirstBlock;
        public int ListIndex;
        public bool ListReversed;
        public int Index;
        /// <summary>
        /// A struct field cannot be null, so HasPrev and HasChain record whether Prev and Chain
        /// currently hold a stored mark.
        /// </summary>
        public FlowMark Prev, Chain;
        public bool HasPrev, HasChain, PrevAvoidAfter;
        public int ForcedAt;
        public bool AfterForcedBreak;
    }
    enum FlowStep : byte
    {
        Proceed,
        Next,
        Stop,
    }
    struct FragmentProgress
    {
        public float Total, Before;
        public int Count, Seen;
    }
    /// <summary>
    /// The overloads split glyphs by font kind: a FontProgram glyph comes by id with dy and skew, a
    /// StandardFont glyph by char with only x.
    /// </summary>
    interface IGlyphVisitor
    {
        void Glyph(FontProgram program, int gid, string text, int start, float x, float dy, float skew);
        void Glyph(StandardFont font, char c, string text, int start, float x);
    }
    struct InlineFragment
    {
        public InlineDeco Deco;
        public float X, Y, W, H;
        public GroupOp Group;
        public List<DrawOp> Ops;
        public int TextFrom, TextTo;
    }
    enum ItemKind : byte
    {
        Text,
        Space,
        Break,
        Image,
        Box,
        Spacer,
        Anchor,
        Float,
        Absolute,
        Leader,
        Bidi,
        /// <summary>
        /// Word has the same underlying value as Text, so the two compare equal and cannot both be
        /// case labels in one switch.
        /// </summary>
        Word = Text,
    }
    struct LineChunk
    {
        public int Start, Lines, Fragment;
        public float Top;
    }
    struct WrapBreak
    {
        public int Item;
        public float NoBreak, IfBreak, Penalty;
        public bool Hyphenated;
    }
}
