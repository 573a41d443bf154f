namespace PdfPecker.Text;

/// <summary>
/// The bidirectional character types of the Unicode Bidirectional Algorithm.
/// </summary>
internal enum BidiClass
{
    L,
    R,
    AL,
    EN,
    ES,
    ET,
    AN,
    CS,
    NSM,
    BN,
    B,
    S,
    WS,
    ON,
    LRE,
    LRO,
    RLE,
    RLO,
    PDF,
    LRI,
    RLI,
    FSI,
    PDI,

    Al = AL,
}
