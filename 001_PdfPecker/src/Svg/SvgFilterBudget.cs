namespace PdfPecker.Svg;

// Work limits for filter effects, shared across one render.
internal sealed class SvgFilterBudget
{
  /// <summary>
  /// Work units charged by callers; the check happens before charging, so the last accepted call
  /// may overshoot this.
  /// </summary>
  const long Limit = 250_000_000;

  long _spent;
  int _backdrops;

  // At most 64 backdrop captures per render.
  public bool TryBackdrop() => _backdrops++ < 64;

  // True while the render is within budget; the work is then charged to it.
  public bool TrySpend(long work)
  {
    // Only spending already past the limit refuses; one large charge is still let through.
    if (_spent >= Limit) return false;
    _spent += work;
    return true;
  }
}
