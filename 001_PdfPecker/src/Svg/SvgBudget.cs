using System;

namespace PdfPecker.Svg;

internal sealed class SvgBudget
{
  /// <summary>
  /// A shared countdown of work units, spent by callers as they go; its unit and what stops at zero
  /// are set outside this type.
  /// </summary>
  public long Remaining = 4_000_000;
}

// Root user space is SVG's y-down space.
internal readonly struct Matrix
{
  /// <summary>
  /// A point maps as x' = A*x + C*y + E, y' = B*x + D*y + F.
  /// </summary>
  public readonly float A, B, C, D, E, F;
  public Matrix(float a, float b, float c, float d, float e, float f)
  { A = a; B = b; C = c; D = d; E = e; F = f; }

  public static Matrix Translate(float x, float y) => new(1, 0, 0, 1, x, y);
  public static Matrix Scale(float x, float y) => new(x, 0, 0, y, 0, 0);
  public static Matrix Rotate(float degrees)
  {
    var r = degrees * Math.PI / 180;
    var c = (float)Math.Cos(r);
    var s = (float)Math.Sin(r);
    // With y pointing down, positive degrees turn clockwise on screen.
    return new(c, s, -s, c, 0, 0);
  }
  // Row-vector convention: this transform first, then o.
  public Matrix Then(Matrix o) => new(
      o.A * A + o.C * B, o.B * A + o.D * B,
      o.A * C + o.C * D, o.B * C + o.D * D,
      o.A * E + o.C * F + o.E, o.B * E + o.D * F + o.F);

  public void Apply(ref float x, ref float y)
  {
    var nx = A * x + C * y + E;
    y = B * x + D * y + F;
    x = nx;
  }

  // False for a degenerate (singular) transform, where the returned matrix
  // is identity.
  public bool TryInvert(out Matrix inverse)
  {
    var det = A * D - B * C;
    // Tolerance on the determinant keeps near-singular matrices from yielding huge inverse
    // entries.
    if (Math.Abs(det) < 1e-12f) { inverse = Identity; return false; }
    inverse = new Matrix(D / det, -B / det, -C / det, A / det,
        (C * F - D * E) / det, (B * E - A * F) / det);
    return true;
  }

  // Square root of the absolute determinant.
  public float ScaleFactor => (float)Math.Sqrt(Math.Abs(A * D - B * C));

  public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);
}
