/*
 * Splits a P-DATA-TF variable field into presentation data value items. Each item is led by a
 * four-byte big-endian length, and the items are yielded lazily from a start index to the end of
 * the array.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net.Util
{
	public static class DataTFItemReader
	{
		public static IEnumerable<PresentationDataValueItem> ReadPresentationDataValueItems(byte[] data, int index)
		{
			while (index < data.Length)
			{
				yield return InternalRead(data, ref index);
			}
		}

		private static PresentationDataValueItem InternalRead(byte[] data, ref int index)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			if (index < 0 || index >= (data.Length - 4))
			{
				throw new ArgumentOutOfRangeException("index");
			}

			Int32 itemLength = CALVATIA.IO.BigEndianBitConverter.ToInt32(data, index);
			index += 4;
			// The length is read as signed, so values of 2^31 or more come out negative and are
			// rejected, as are lengths that would run past the array.
			if (itemLength < 0 || itemLength > data.Length - index)
			{
				throw new ArgumentOutOfRangeException("data");
			}
			var itemOffset = index;
			index += itemLength;

			return new PresentationDataValueItem(data, itemOffset, (UInt32)itemLength);
		}
	}
}
