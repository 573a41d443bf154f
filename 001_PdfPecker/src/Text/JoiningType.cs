namespace PdfPecker.Text;

/// <summary>
/// The Arabic joining type of a character; Syriac Alaph and Dalath/Rish have joining groups of their own.
/// </summary>
internal enum JoiningType
{
    /// <summary>Non-joining.</summary>
    U,
    D,
    L,
    R,
    T,
    Alaph,
    DalathRish,
}
