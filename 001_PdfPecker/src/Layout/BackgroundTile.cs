namespace PdfPecker.Layout;

/// <summary>
/// Period of a cosmetic background fill: tiles extend from <c>(X,Y)</c> with
/// step <c>(StepX, StepY)</c>.
/// </summary>
internal readonly record struct BackgroundTile(
    float X, float Y, float W, float H, float StepX, float StepY, bool RepeatX, bool RepeatY);
