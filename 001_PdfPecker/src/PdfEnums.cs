namespace PdfPecker;

/// <summary>The accessibility standard a generated PDF declares and is tagged for.</summary>
public enum PdfAccessibility
{
    /// <summary>No tags and no PDF/UA claim.</summary>
    None,
    /// <summary>PDF/UA-1 (ISO 14289-1), on PDF 1.7.</summary>
    PdfUA1,
    /// <summary>PDF/UA-2 (ISO 14289-2), on PDF 2.0.</summary>
    PdfUA2,
}

/// <summary>
/// What a certifying signature allows to change afterwards: the DocMDP <c>/P</c> value 1, 2 or 3
/// (PDF 32000-1 12.8.2.2 Table 254). <see cref="None"/> signs without certifying.
/// </summary>
public enum PdfCertificationLevel
{
    /// <summary>An approval signature: the document is not certified.</summary>
    None = 0,

    /// <summary>Certified: no changes are allowed.</summary>
    NoChanges = 1,

    /// <summary>Certified: filling in forms and signing are allowed.</summary>
    FormFilling = 2,

    /// <summary>Certified: filling in forms, signing and annotating are allowed.</summary>
    FormFillingAndAnnotations = 3,
}

/// <summary>The PDF/A conformance a generated PDF is written for.</summary>
public enum PdfConformance
{
    /// <summary>A plain PDF with no PDF/A claim.</summary>
    None,
    /// <summary>PDF/A-2b (ISO 19005-2, level B).</summary>
    PdfA2b,
    /// <summary>PDF/A-2u (ISO 19005-2, level U: all text maps to Unicode).</summary>
    PdfA2u,
    /// <summary>PDF/A-3b (ISO 19005-3, level B): any file may be attached.</summary>
    PdfA3b,
    /// <summary>PDF/A-3u (ISO 19005-3, level U).</summary>
    PdfA3u,
    /// <summary>PDF/A-4 (ISO 19005-4), on PDF 2.0.</summary>
    PdfA4,
    /// <summary>PDF/A-4f (ISO 19005-4), on PDF 2.0, for files with attachments.</summary>
    PdfA4f,
    /// <summary>Written like PDF/A, with embedded fonts, an sRGB output intent and XMP metadata, but claiming no
    /// PDF/A part, so images keep their own colour spaces.</summary>
    Flexible,
}

/// <summary>The paper handling a print dialog offers first (<c>/ViewerPreferences /Duplex</c>).</summary>
public enum PdfDuplex
{
    /// <summary>No preference is written.</summary>
    NotSpecified,
    /// <summary>Print single-sided.</summary>
    Simplex,
    /// <summary>Print double-sided, flipping on the short edge.</summary>
    FlipShortEdge,
    /// <summary>Print double-sided, flipping on the long edge.</summary>
    FlipLongEdge,
}

/// <summary>What kind of form field a <see cref="PdfFormField"/> is.</summary>
public enum PdfFormFieldType
{
    /// <summary>A text field (<c>/FT /Tx</c>).</summary>
    Text,
    /// <summary>A check box (<c>/FT /Btn</c>).</summary>
    CheckBox,
    /// <summary>A radio button group (<c>/FT /Btn</c> with the Radio flag).</summary>
    RadioButton,
    /// <summary>A push button (<c>/FT /Btn</c> with the Pushbutton flag); it holds no value.</summary>
    PushButton,
    /// <summary>A combo box (<c>/FT /Ch</c> with the Combo flag).</summary>
    ComboBox,
    /// <summary>A list box (<c>/FT /Ch</c>).</summary>
    ListBox,
    /// <summary>A signature field (<c>/FT /Sig</c>).</summary>
    Signature,
}

/// <summary>An image file format.</summary>
public enum PdfImageFormat
{
    /// <summary>PNG, lossless, with alpha.</summary>
    Png,
    /// <summary>JPEG (JFIF), lossy, without alpha.</summary>
    Jpeg,
}

/// <summary>How a viewer lays out the pages when the document opens (<c>/PageLayout</c>).</summary>
/// <remarks>The default value, 0, writes nothing and leaves the layout to the viewer.</remarks>
public enum PdfPageLayout
{
    /// <summary>One page at a time.</summary>
    SinglePage = 1,
    /// <summary>The pages in one continuous column.</summary>
    OneColumn,
    /// <summary>Two continuous columns, odd pages on the left.</summary>
    TwoColumnLeft,
    /// <summary>Two continuous columns, odd pages on the right.</summary>
    TwoColumnRight,
    /// <summary>Two pages at a time, odd pages on the left (PDF 1.5).</summary>
    TwoPageLeft,
    /// <summary>Two pages at a time, odd pages on the right (PDF 1.5).</summary>
    TwoPageRight,
}

/// <summary>Which panel a viewer shows when the document opens (<c>/PageMode</c>).</summary>
/// <remarks>The default value, 0, writes nothing and leaves the panel to the viewer.</remarks>
public enum PdfPageMode
{
    /// <summary>No panel (<c>/UseNone</c>).</summary>
    PagesOnly = 1,
    /// <summary>The bookmarks (<c>/UseOutlines</c>).</summary>
    Bookmarks,
    /// <summary>The page thumbnails (<c>/UseThumbs</c>).</summary>
    Thumbnails,
    /// <summary>The attachments (<c>/UseAttachments</c>, PDF 1.6).</summary>
    Attachments,
    /// <summary>Full-screen mode, no menu bar and no window controls (<c>/FullScreen</c>).</summary>
    FullScreen,
}

/// <summary>The numbering style of a page label range (<c>/S</c>, PDF 32000-1 12.4.2 Table 159).</summary>
public enum PdfPageNumberStyle
{
    /// <summary>Decimal arabic numerals: 1, 2, 3.</summary>
    Decimal,
    /// <summary>Upper-case roman numerals: I, II, III.</summary>
    UpperRoman,
    /// <summary>Lower-case roman numerals: i, ii, iii.</summary>
    LowerRoman,
    /// <summary>Upper-case letters: A to Z, then AA to ZZ.</summary>
    UpperLetters,
    /// <summary>Lower-case letters: a to z, then aa to zz.</summary>
    LowerLetters,
    /// <summary>No number: the label is the prefix alone.</summary>
    None,
}

/// <summary>What a reader of an encrypted PDF may do: the user access bits of the <c>/P</c> entry
/// (PDF 32000-1 7.6.3.2 Table 22).</summary>
[Flags]
public enum PdfPermissions
{
    /// <summary>Print (bit 3); at a low resolution only, unless <see cref="PrintHighQuality"/> is set too.</summary>
    Print = 1 << 2,
    /// <summary>Change the document otherwise than by the other bits (bit 4).</summary>
    Modify = 1 << 3,
    /// <summary>Copy or extract text and graphics (bit 5).</summary>
    Copy = 1 << 4,
    /// <summary>Add or change annotations and fill in form fields (bit 6).</summary>
    Annotate = 1 << 5,
    /// <summary>Fill in form fields, including signature fields (bit 9).</summary>
    FillForms = 1 << 8,
    /// <summary>Extract text and graphics for accessibility, as screen readers do (bit 10).</summary>
    ExtractForAccessibility = 1 << 9,
    /// <summary>Insert, rotate or delete pages and create bookmarks and thumbnails (bit 11).</summary>
    Assemble = 1 << 10,
    /// <summary>Print at full quality (bit 12).</summary>
    PrintHighQuality = 1 << 11,
    /// <summary>Every permission.</summary>
    All = Print | Modify | Copy | Annotate | FillForms | ExtractForAccessibility | Assemble | PrintHighQuality,
}

/// <summary>The signature algorithm of a signing key.</summary>
public enum PdfSignatureAlgorithm
{
    /// <summary>RSA with PKCS #1 v1.5 padding.</summary>
    RsaPkcs1,
    /// <summary>RSA with PSS padding.</summary>
    RsaPss,
    /// <summary>ECDSA.</summary>
    Ecdsa,
}

/// <summary>The format of a signature's CMS container (<c>/SubFilter</c>).</summary>
/// <remarks>The default value, 0, writes <c>adbe.pkcs7.detached</c>.</remarks>
public enum PdfSignatureFormat
{
    /// <summary>PAdES (ETSI EN 319 142): <c>ETSI.CAdES.detached</c> with the signing certificate as a signed attribute.</summary>
    PAdES = 1,
}

/// <summary>Where a stamp is placed on a page.</summary>
/// <remarks>The default value, 0, centres the stamp.</remarks>
public enum PdfStampPosition
{
    /// <summary>The top left corner.</summary>
    TopLeft = 1,
    /// <summary>Centred at the top edge.</summary>
    Top,
    /// <summary>The top right corner.</summary>
    TopRight,
    /// <summary>Centred at the left edge.</summary>
    Left,
    /// <summary>Centred at the right edge.</summary>
    Right,
    /// <summary>The bottom left corner.</summary>
    BottomLeft,
    /// <summary>Centred at the bottom edge.</summary>
    Bottom,
    /// <summary>The bottom right corner.</summary>
    BottomRight,
}

/// <summary>The zoom a document opens at.</summary>
public enum PdfZoom
{
    /// <summary>The viewer's own zoom.</summary>
    Default,
    /// <summary>The whole page fits the window (<c>/Fit</c>).</summary>
    FitPage,
    /// <summary>The page width fits the window (<c>/FitH</c>).</summary>
    FitWidth,
    /// <summary>100 % (<c>/XYZ</c> with zoom 1).</summary>
    ActualSize,
}

/// <summary>The error correction level of a QR code (ISO/IEC 18004): how much of the symbol may be lost and still be read.</summary>
public enum QrErrorCorrection
{
    /// <summary>About 7 % of the codewords can be restored.</summary>
    Low,
    /// <summary>About 15 % of the codewords can be restored.</summary>
    Medium,
    /// <summary>About 25 % of the codewords can be restored.</summary>
    Quartile,
    /// <summary>About 30 % of the codewords can be restored.</summary>
    High,
}

/// <summary>The UBL customization an invoice is written and checked for.</summary>
public enum UblFormat
{
    /// <summary>Peppol BIS Billing 3.0.</summary>
    PeppolBis3,
    /// <summary>XRechnung, the German CIUS of EN 16931.</summary>
    XRechnung,
}

/// <summary>The VAT category of an invoice line or allowance (UNTDID 5305, as EN 16931 uses it).</summary>
public enum VatCategory
{
    /// <summary>Standard rate (<c>S</c>).</summary>
    Standard,
    /// <summary>Zero-rated goods (<c>Z</c>).</summary>
    ZeroRated,
    /// <summary>Exempt from VAT (<c>E</c>).</summary>
    Exempt,
    /// <summary>VAT reverse charge (<c>AE</c>).</summary>
    ReverseCharge,
    /// <summary>VAT-exempt intra-community supply of goods and services (<c>K</c>).</summary>
    IntraCommunitySupply,
    /// <summary>Free export item, VAT not charged (<c>G</c>).</summary>
    Export,
    /// <summary>Services outside the scope of tax (<c>O</c>).</summary>
    OutsideScope,
    /// <summary>Canary Islands general indirect tax (<c>L</c>).</summary>
    CanaryIslands,
    /// <summary>Tax for production, services and importation in Ceuta and Melilla (<c>M</c>).</summary>
    CeutaMelilla,
}

/// <summary>How an attached file relates to the document (<c>/AFRelationship</c>, PDF 2.0 14.13).</summary>
public enum PdfAttachmentRelationship
{
    /// <summary>No stated relationship.</summary>
    Unspecified,
    /// <summary>The original source the document was made from.</summary>
    Source,
    /// <summary>Data the document's content is based on, such as a table's values.</summary>
    Data,
    /// <summary>Another representation of the document's content, such as an e-invoice's XML.</summary>
    Alternative,
    /// <summary>A supplement to the document's content.</summary>
    Supplement,
}
