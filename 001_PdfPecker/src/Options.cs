namespace PdfPecker;

/// <summary>ZUGFeRD/Factur-X profile of the invoice XML.</summary>
public enum EInvoiceProfile { Minimum, BasicWL, Basic, En16931, Extended, XRechnung }

/// <summary>Relationship the attached invoice XML has to the visual document.</summary>
public enum EInvoiceRelationship { Alternative, Data, Source }

/// <summary>Invoice TypeCode, as a UNTDID 1001 document type code.</summary>
public enum InvoiceType
{
    /// <summary>
    /// The numeric values are written into the invoice XML, so they must not be renumbered.
    /// </summary>
    Commercial = 380,
    CreditNote = 381,
    Corrected = 384,
    Prepayment = 386,
    SelfBilled = 389,
}
