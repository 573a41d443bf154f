namespace PdfPecker.Text;

/// <summary>
/// The line breaking classes of Unicode line breaking that <see cref="LineBreaker"/> tells apart.
/// </summary>
internal enum LineBreakClass
{
    XX,
    AL,
    B2,
    BA,
    BB,
    CJ,
    CL,
    CM,
    CP,
    EX,
    GL,
    H2,
    H3,
    HL,
    HY,
    ID,
    IN,
    IS,
    JL,
    JT,
    JV,
    NS,
    NU,
    OP,
    PO,
    PR,
    QU,
    SY,
    WJ,
    ZW,
    ZWJ,
}
