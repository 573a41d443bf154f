/*
 * Reads big-endian integers at byte offsets of a wrapped array; an offset past the end throws
 * IndexOutOfRangeException.
 */
namespace PdfPecker.Fonts;

// Big-endian scalar reads over a byte[].
internal readonly struct TableReader
{
    private readonly byte[] _d;
    public TableReader(byte[] data) => _d = data;

    /// <summary>The underlying data.</summary>
    public byte[] Data => _d;

    public int U16(int offset) => _d[offset] << 8 | _d[offset + 1];
    /// <summary>
    /// The cast reinterprets the 16 bits as two's complement: bytes FF FE give 65534, then -2.
    /// </summary>
    public short S16(int offset) => (short)U16(offset);
    public uint U32(int offset) => (uint)_d[offset] << 24 | (uint)_d[offset + 1] << 16 | (uint)_d[offset + 2] << 8 | _d[offset + 3];
    public sbyte S8(int offset) => (sbyte)_d[offset];
}
