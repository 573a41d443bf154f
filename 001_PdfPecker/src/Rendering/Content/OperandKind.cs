namespace PdfPecker.Rendering.Content;

/// <summary>What a content-stream <see cref="Operand"/> holds.</summary>
internal enum OperandKind
{
    Number,
    Name,
    String,
    Array,
    Dict,
    Bool,
    Null,
}
