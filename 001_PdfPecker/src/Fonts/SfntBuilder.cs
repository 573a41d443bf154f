/*
 * Builds an SFNT font image: it sorts the tables by tag, writes the offset table and one directory
 * record per table, and copies each table to a 4-byte-aligned offset with its checksum. A head
 * table of at least 12 bytes has its checkSumAdjustment field zeroed before it is checksummed.
 * After every table is placed, that field is set to the magic constant minus the checksum of the
 * whole image.
 */
using System.Buffers.Binary;

namespace PdfPecker.Fonts;

/// <summary>
/// Assembles a complete SFNT font image and fixes the
/// <c>head.checkSumAdjustment</c> over the whole file.
/// </summary>
internal static class SfntBuilder
{
	private const int OffsetTableLength = 12;
	private const int NumTablesField = 4;
	private const int SearchRangeField = 6;
	private const int EntrySelectorField = 8;
	private const int RangeShiftField = 10;

	private const int TableRecordLength = 16;
	private const int RecordChecksumField = 4;
	private const int RecordOffsetField = 8;
	private const int RecordLengthField = 12;

	private const uint HeadTag = 0x68656164;        // 'head'
	private const int CheckSumAdjustmentField = 8;
	private const uint CheckSumMagic = 0xB1B0AFBAu;

	/// <param name="version">Scaler type: <c>0x00010000</c> (TrueType) or <c>"OTTO"</c> (CFF).</param>
	/// <param name="tables">4-byte tag and padding-free contents, in any order; sorted here.</param>
	public static byte[] Build(uint version, List<(uint Tag, byte[] Data)> tables)
	{
		// Directory records are written in list order, so this sort keeps them in ascending tag
		// order; the caller's list is reordered in place.
		tables.Sort((a, b) => a.Tag.CompareTo(b.Tag));

		int count = tables.Count;
		// Example: three tables of 5, 8 and 1 bytes give 12 + 48 + 8 + 8 + 4 = 80 bytes.
		int size = OffsetTableLength + TableRecordLength * count;
		foreach (var (_, data) in tables)
			size += Padded(data.Length);

		byte[] image = new byte[size];
		var span = image.AsSpan();
		WriteOffsetTable(span, version, count);

		int dataOffset = OffsetTableLength + TableRecordLength * count;
		int headOffset = -1;

		for (int i = 0; i < count; i++)
		{
			var (tag, data) = tables[i];
			// The field is cleared in the caller's array, so both the record checksum and the
			// whole-image sum see zero there; a shorter head is copied without adjustment.
			if (tag == HeadTag && data.Length >= 12)
			{
				Array.Clear(data, CheckSumAdjustmentField, 4);
				headOffset = dataOffset;
			}
			data.CopyTo(image, dataOffset);

			int record = OffsetTableLength + i * TableRecordLength;
			BinaryPrimitives.WriteUInt32BigEndian(span.Slice(record), tag);
			// The checksum covers the padded slice, whose padding bytes are still zero from
			// allocation.
			BinaryPrimitives.WriteUInt32BigEndian(span.Slice(record + RecordChecksumField), Checksum(image.AsSpan(dataOffset, Padded(data.Length))));
			BinaryPrimitives.WriteUInt32BigEndian(span.Slice(record + RecordOffsetField), (uint)dataOffset);
			BinaryPrimitives.WriteUInt32BigEndian(span.Slice(record + RecordLengthField), (uint)data.Length);

			dataOffset += Padded(data.Length);
		}

		if (headOffset >= 0)
			BinaryPrimitives.WriteUInt32BigEndian(span.Slice(headOffset + CheckSumAdjustmentField), CheckSumMagic - Checksum(image));

		return image;
	}

	/// <summary>
	/// Rounds up to a multiple of four: 5 becomes 8, 8 stays 8, 0 stays 0.
	/// </summary>
	private static int Padded(int length) => (length + 3) & ~3;

	private static void WriteOffsetTable(Span<byte> span, uint version, int count)
	{
		BinaryPrimitives.WriteUInt32BigEndian(span, version);
		BinaryPrimitives.WriteUInt16BigEndian(span.Slice(NumTablesField), (ushort)count);

		// The loop finds the largest power of two not above count; for 10 tables: searchRange 8,
		// entrySelector 3, fields 128 and 160 − 128 = 32.
		int entrySelector = 0, searchRange = 1;
		while (searchRange * 2 <= count)
		{
			searchRange *= 2;
			entrySelector++;
		}

		BinaryPrimitives.WriteUInt16BigEndian(span.Slice(SearchRangeField), (ushort)(searchRange * TableRecordLength));
		BinaryPrimitives.WriteUInt16BigEndian(span.Slice(EntrySelectorField), (ushort)entrySelector);
		BinaryPrimitives.WriteUInt16BigEndian(span.Slice(RangeShiftField), (ushort)(count * TableRecordLength - searchRange * TableRecordLength));
	}

	/// <summary>
	/// The OpenType checksum: the sum of the data as big-endian UInt32s, the last word zero-padded.
	/// </summary>
	private static uint Checksum(ReadOnlySpan<byte> data)
	{
		uint sum = 0;
		int i = 0;
		for (; i + 4 <= data.Length; i += 4)
			sum += BinaryPrimitives.ReadUInt32BigEndian(data.Slice(i));

		// A short tail is zero-padded on the right: bytes AA BB add 0xAABB0000.
		if (i < data.Length)
		{
			uint tail = 0;
			for (int j = 0; j < 4; j++)
				tail = (tail << 8) | (i + j < data.Length ? data[i + j] : 0u);
			sum += tail;
		}
		return sum;
	}
}
