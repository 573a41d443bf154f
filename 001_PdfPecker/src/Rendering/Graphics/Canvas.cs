using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace PdfPecker.Rendering.Graphics
{
  /// <summary>
  /// A 32-bit pixel buffer holding premultiplied-alpha pixels.
  /// </summary>
  internal sealed class Canvas
  {
    public int Width { get; }

    public int Height { get; }

    public uint[] Pixels { get; }

    public Canvas(int width, int height, uint background = 0)
    {
      Width = width;
      Height = height;
      // checked makes an oversized width times height throw instead of wrapping into a small
      // buffer.
      Pixels = new uint[checked(width * height)];
      if (background != 0) Array.Fill(Pixels, background);
    }

    // R at bits 0..7, G at 8, B at 16, A at 24.
    const int GreenShift = 8, BlueShift = 16, AlphaShift = 24, Opaque = 255;
    const uint RedBlueMask = 0x00FF00FFu, AlphaGreenMask = 0xFF00FF00u, RoundingBias = 0x0080_0080u;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Pack(int r, int g, int b, int a = Opaque)
    {
      // Only partly transparent colors are premultiplied, rounding to nearest; a = 0 gives all
      // zero channels.
      if (a < Opaque)
      {
        static int Pre(int c, int a) => (c * a + 127) / Opaque;
        r = Pre(r, a); g = Pre(g, a); b = Pre(b, a);
      }
      return (uint)(r | g << GreenShift | b << BlueShift | a << AlphaShift);
    }

    /// <summary>Scales every channel of <paramref name="p"/> by
    /// <paramref name="a"/>/256, two channels per multiply.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Scale(uint p, uint a)
    {
      // Red and blue sit 16 bits apart, so one multiply scales both without their products
      // overlapping. Shifting right by 8 divides by 256, not 255.
      uint rb = ((p & RedBlueMask) * a >> 8) & RedBlueMask;
      uint ag = ((p >> 8 & RedBlueMask) * a) & AlphaGreenMask;
      return rb | ag;
    }

    /// <summary>Scales every channel of <paramref name="p"/> by a
    /// <c>[0,255]</c> factor <paramref name="k"/>, dividing by 255 with
    /// rounding, two channels per multiply.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Mul255(uint p, uint k)
    {
      uint t = (p & RedBlueMask) * k + RoundingBias;
      // Adding t >> 8 before the final shift turns the division by 256 into a rounded division by
      // 255; for example a channel of 255 times k = 255 stays 255.
      uint rb = ((t + (t >> 8 & RedBlueMask)) >> 8) & RedBlueMask;
      uint u = (p >> 8 & RedBlueMask) * k + RoundingBias;
      uint ag = (u + (u >> 8 & RedBlueMask)) & AlphaGreenMask;
      return rb | ag;
    }

    /// <summary>
    /// Porter–Duff source-over on premultiplied pixels. Opaque and fully
    /// transparent sources return without a multiply.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Over(uint s, uint d)
    {
      uint a = s >> AlphaShift;
      // With premultiplied pixels, source-over is s + d(1 - as), so the source is added unscaled.
      return a == Opaque ? s : a == 0 ? d : s + Mul255(d, Opaque - a);
    }
  }
}
