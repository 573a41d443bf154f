/*
 * Records path geometry as verbs beside a flat list of coordinates, which SvgPathMeasure reads in
 * step.
 */
using System;
using System.Collections.Generic;

namespace PdfPecker.Svg;

// Verbs + flat floats.
internal sealed class PathBuilder
{
  public readonly List<byte> Verbs = new();
  /// <summary>
  /// Two floats per MoveTo or LineTo, six per CurveTo, none per Close.
  /// </summary>
  public readonly List<float> Points = new();
  // Verb counts at the end of each command.
  public List<int> Ends;
  /// <summary>
  /// Records the current verb count, skipping it when no verbs exist or it repeats the last entry,
  /// so an empty command adds nothing.
  /// </summary>
  public void EndCommand()
  {
    Ends ??= new List<int>();
    if (Verbs.Count > 0 && (Ends.Count == 0 || Ends[^1] != Verbs.Count)) Ends.Add(Verbs.Count);
  }

  public void MoveTo(float x, float y) { Verbs.Add(SvgShape.MoveTo); Points.Add(x); Points.Add(y); }
  public void LineTo(float x, float y) { Verbs.Add(SvgShape.LineTo); Points.Add(x); Points.Add(y); }
  public void CurveTo(float x1, float y1, float x2, float y2, float x, float y)
  { Verbs.Add(SvgShape.CurveTo); Points.Add(x1); Points.Add(y1); Points.Add(x2); Points.Add(y2); Points.Add(x); Points.Add(y); }
  public void Close() => Verbs.Add(SvgShape.Close);
}
