using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Pdf;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

// An ordered paint/clip/group: layout emits these and the renderer paints them.
internal class GroupOp : DrawOp
{
   public List<DrawOp> Ops
   {
      get
      {
         // Pending offsets are applied on the first read and cleared before the loop. Nested
         // groups inherit them lazily through OffsetLater, so each level is moved only when it is
         // read.
         if (_later)
         {
            _later = false;
            foreach (var op in _ops)
            {
               if (op is GroupOp g)
                  g.OffsetLater(_laterX, _laterY);
               else
                  op.Offset(_laterX, _laterY);
            }
         }

         return _ops;
      }
      private set => _ops = value;
   }
   private List<DrawOp> _ops = [];

   /// <summary>The group's horizontal reach, <c>NaN</c> when unset; it moves with horizontal offsets.</summary>
   public float Reach = float.NaN;

   public override void Offset(float dx, float dy)
   {
      // Reading Ops first flushes any pending lazy offset, so children receive both shifts in
      // order.
      foreach (var op in Ops)
         op.Offset(dx, dy);
      // NaN plus dx stays NaN, so an unset reach stays unset.
      Reach += dx;
      OffsetOwn(dx, dy);
   }

   private float _laterX, _laterY;
   private bool _later;

   /// <summary>Like <see cref="Offset"/>, but the children are only moved when <see cref="Ops"/>
   /// is next read; the group's own geometry moves at once.</summary>
   public void OffsetLater(float dx, float dy)
   {
      // Offsets still pending accumulate. For example, a shift of (5, 0) followed by (3, 2) leaves
      // one pending shift of (8, 2).
      if (_later)
      {
         _laterX += dx;
         _laterY += dy;
      }
      else
         (_laterX, _laterY, _later) = (dx, dy, true);

      Reach += dx;
      OffsetOwn(dx, dy);
   }
   protected virtual void OffsetOwn(float dx, float dy) { }
   /// <summary>
   /// A copy starts with an empty children list and discards any pending offset. Whatever fills the
   /// copy's list must already hold moved ops.
   /// </summary>
   protected override void OwnArrays() { Ops = new(2); _later = false; }
   public bool Ink;
}

/// <summary>A group clipped to a rectangle, optionally with rounded corners or a hole.</summary>
internal sealed class ClipOp : GroupOp
{
   /// <summary>A rect this far outside the viewport is a clip off.</summary>
   public const float Far = 1e6f;

   public float X, Y, W, H;
   public CornerRadii? Radii;
   public bool OfViewport;

   /// <summary>A rectangle <c>(x, y, w, h)</c> cut out of the clip area; it moves with the clip.</summary>
   public (float X, float Y, float W, float H)? Hole;

   public ClipOp(float x, float y, float w, float h, CornerRadii? radii = null) =>
      (X, Y, W, H, Radii) = (x, y, w, h, radii);

   protected override void OffsetOwn(float dx, float dy)
   {
      X += dx;
      Y += dy;

      // The hole keeps its size and moves with the clip, so its cutout stays aligned.
      if (Hole is { } h)
         Hole = (h.X + dx, h.Y + dy, h.W, h.H);
   }
}

/// <summary>A form control: geometry and the field's state, for the renderer to paint.</summary>
internal sealed class FieldOp : GroupOp
{
   public float X, Y, W, H;
   public PdfFormField Field;
   public ControlKind Kind;
   public bool Checked;
   /// <summary>The control's font and size; <c>null</c> when none was set.</summary>
   public TextFont Font;
   public float FontSize;
   /// <summary>The control's text colour.</summary>
   public uint Color;
   /// <summary>The field's quadding: 0 left, 1 center, 2 right.</summary>
   public int Align;
   /// <summary>The field's structure element; <c>null</c> when untagged.</summary>
   public StructElem Form;

   public FieldOp(float x, float y, float w, float h, PdfFormField field) =>
      (X, Y, W, H, Field, Font) = (x, y, w, h, field, null);

   protected override void OffsetOwn(float dx, float dy)
   {
      X += dx;
      Y += dy;
   }
}

/// <summary>A transform with a 3D component: the owning element, its functions, the box size and the origin.</summary>
internal sealed record Transform3D(
   Element Owner,
   TransformFn[] Functions,
   float W,
   float H,
   float OriginX,
   float OriginY);

internal sealed class LayerOp : GroupOp
{
   /// <summary>Paint order among sibling ops (z-index based, CSS 2.2 Appendix E).</summary>
   public float Order;

   /// <summary>Fixed orders for layers that paint between in-flow content and positioned boxes.</summary>
   public const float OutlineOrder = 0.125f;
   public const float FloatOrder = 0.25f;
   public const float InlineOverFloatsOrder = 0.375f;
   public const float PositionedOrder = 0.5f;

   /// <summary>The layer's document tree position, else <c>-1</c>: the tie-break when two layers
   /// have equal <see cref="Order"/>.</summary>
   public int TreeOrder = -1;

   public bool StackingContext;

   /// <summary>The <c>transform</c> as an affine matrix; null when the element has none.</summary>
   public PdfPecker.Svg.Matrix? Transform;
   public float OriginX, OriginY;

   /// <summary>The <c>transform</c> when it has a 3D component; null for 2D.</summary>
   public Transform3D Transform3D;
   public float Opacity = 1f;

   /// <summary><c>mix-blend-mode</c>; null when none.</summary>
   public string BlendMode;
   public bool Isolated;

   /// <summary>The clip path's verbs and points when <c>clip-path</c> applies; null otherwise.</summary>
   public byte[] ClipVerbs;
   public float[] ClipPoints;
   public bool ClipEvenOdd;

   /// <summary>The <c>filter</c> applied by rasterising the layer; null when none.</summary>
   public SvgFilter Raster;

   public float RasterDensity;

   public bool RasterReplaces;

   /// <summary><c>backdrop-filter</c> and the rectangle it applies to; null when none.</summary>
   public SvgFilter Backdrop;
   public float BackdropX, BackdropY, BackdropW, BackdropH;
   public CornerRadii? BackdropRadii;

   public bool TextShadow;

   public uint? MaskFill;

   public bool TextClip;

   /// <summary>The <c>mask-image</c> layers; null when none.</summary>
   public MaskLayerOps[] Mask;

   /// <summary>
   /// Any of these effects needs its own wrapping block in the renderer. Offsets and 3D transforms
   /// alone do not.
   /// </summary>
   public bool NeedsBlock =>
      Transform.HasValue || Opacity < 1f || BlendMode != null || Isolated || ClipVerbs != null || Raster != null
      || MaskFill.HasValue || TextClip || Mask != null || Backdrop != null;

   /// <summary>
   /// These effects need the layer composited as a whole group, rather than painted op by op.
   /// </summary>
   public bool NeedsGroup => Opacity < 1f || BlendMode != null || Isolated || Mask != null;

   /// <summary>Gives a copy its own clip points and mask layers, so copies never share mutable state.</summary>
   protected override void OwnArrays()
   {
      base.OwnArrays();
      // The arrays are cloned because OffsetOwn edits clip points and mask ops in place; a shared
      // array would move the original as well.
      ClipPoints = (float[])ClipPoints?.Clone();
      Mask = Mask is null ? null : [.. Mask.Select(m => m.Copy())];
   }

   protected override void OffsetOwn(float dx, float dy)
   {
      OriginX += dx;
      OriginY += dy;
      BackdropX += dx;
      BackdropY += dy;

      // Mask ops are not in Ops, so they must be moved here to stay registered with the content.
      if (Mask is not null)
         foreach (var layer in Mask)
            foreach (var op in layer.Ops)
               op.Offset(dx, dy);

      if (ClipPoints is null) return;
      for (int i = 0; i + 1 < ClipPoints.Length; i += 2)
      {
         ClipPoints[i] += dx;
         ClipPoints[i + 1] += dy;
      }
   }

   /// <summary>A <see cref="LayerOp"/>'s ordering key (CSS 2.2 Appendix E: within each stacking context, group by
   /// <c>z-index</c>).</summary>
   private readonly record struct SortedOp(DrawOp Op, float Order, int TreeOrder, int Index) : IComparable<SortedOp>
   {
      public int CompareTo(SortedOp other)
      {
         int c = Order.CompareTo(other.Order);
         if (c != 0)
            return c;

         // Equal order: document tree order decides, else recording order.
         if (TreeOrder >= 0 && other.TreeOrder >= 0 && TreeOrder != other.TreeOrder)
            return TreeOrder.CompareTo(other.TreeOrder);
         return Index.CompareTo(other.Index);
      }
   }

   /// <summary>Reorders ops by <see cref="LayerOp.Order"/> (CSS 2.2 Appendix E), depth first through
   /// clips and layers; the first <paramref name="pinned"/> ops keep their place. No-op for lists
   /// without a layer.</summary>
   public static void SortLayers(List<DrawOp> ops, int pinned = 0)
   {
      bool any = false;
      foreach (var op in ops)
      {
         // A clip is not a stacking context. Its children are sorted in place, but the clip itself
         // keeps its position in its parent.
         if (op is ClipOp c)
            SortLayers(c.Ops);

         if (op is LayerOp l)
         {
            any = true;
            // In a stacking context the first child is pinned, so it stays first while the layers
            // below it are reordered.
            SortLayers(l.Ops, l.StackingContext ? 1 : 0);
         }
      }

      if (!any)
         return;

      // Only the ops after the pinned prefix are keyed. Index is relative to that prefix, which
      // keeps the sort stable, since Array.Sort is not stable on its own.
      var keyed = new SortedOp[ops.Count - pinned];
      for (int i = 0; i < keyed.Length; i++)
      {
         var op = ops[pinned + i];
         // Ops that aren't layers sort at order 0; Index keeps equal keys in recorded order.
         keyed[i] = op is LayerOp l ? new(op, l.Order, l.TreeOrder, i) : new(op, 0f, -1, i);
      }
      Array.Sort(keyed);
      for (int i = 0; i < keyed.Length; i++)
         ops[pinned + i] = keyed[i].Op;
   }
}

/// <summary>One <c>mask-image</c> layer as draw ops.</summary>
internal sealed class MaskLayerOps
{
   public List<DrawOp> Ops = new(1);

   public bool Luminance;

   /// <summary>This layer's <c>mask-composite</c>.</summary>
   public MaskComposite Composite;

   public MaskLayerOps Copy() => new() { Ops = [.. Ops.Select(op => op.Copy())], Luminance = Luminance, Composite = Composite };
}
