/*
 * Parses a run of associate items from a byte array, walking item by item from a start index. Each
 * item header holds a one-byte type and a two-byte big-endian length at offset 2, and the reader
 * builds the item class matching that type, falling back to UnknownAssociateItem. Read returns the
 * first item of the requested class, and ReadItems lazily yields every such item. Both are driven
 * by one enumerator that moves the index past each item it reads.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net.Util
{
	public static class AssociateItemReader
	{
		public static T Read<T>(byte[] data, int index) where T : AssociateItem
		{
			// Parsing stops at the first match, so bytes after that item are never examined.
			foreach (var v in InternalReadItems(data, index))
			{
				if (v is T)
				{
					return v as T;
				}
			}

			return null;
		}

		/// <summary>
		/// Enumeration is deferred: errors in later items surface only when iteration reaches them.
		/// </summary>
		public static IEnumerable<T> ReadItems<T>(byte[] data, int index) where T : AssociateItem
		{
			foreach (var v in InternalReadItems(data, index))
			{
				if (v is T)
				{
					yield return v as T;
				}
			}
		}

		private static IEnumerable<AssociateItem> InternalReadItems(byte[] data, int index)
		{
			// The loop ends once index reaches the array end; InternalRead moves index forward by
			// the header plus the item length.
			while (index < data.Length)
			{
				yield return InternalRead(data, ref index);
			}
		}

		private static AssociateItem InternalRead(byte[] data, ref int index)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			// At least five bytes must remain from index; with a 10-byte array, index 5 is the
			// last one accepted.
			if (index < 0 || index >= (data.Length - 4))
			{
				throw new ArgumentOutOfRangeException("index");
			}

			var itemType = (AssociateItemType)data[index];
			// The byte at index+1 is skipped; the length is read from index+2 and index+3.
			var itemLength = CALVATIA.IO.BigEndianBitConverter.ToUInt16(data, index + 2);
			index += 4;
			// The length is checked against the bytes left after the header, so an item never runs
			// past the array. For example, in a 20-byte array with the header at 0, the length may
			// be at most 16.
			if (itemLength > data.Length - index)
			{
				throw new ArgumentOutOfRangeException("data");
			}
			// The item is given the whole array plus its offset and length, while index now points
			// to the next header.
			var itemOffset = index;
			index += itemLength;

			switch (itemType)
			{
				case AssociateItemType.ApplicationContext:
					return new ApplicationContextItem(data, itemOffset, itemLength);

				case AssociateItemType.AssociateRQPresentationContext:
					return new AssociateRQPresentationContextItem(data, itemOffset, itemLength);

				case AssociateItemType.AssociateACPresentationContext:
					return new AssociateACPresentationContextItem(data, itemOffset, itemLength);

				case AssociateItemType.AbstractSyntax:
					return new AbstractSyntaxSubItem(data, itemOffset, itemLength);

				case AssociateItemType.TransferSyntax:
					return new TransferSyntaxSubItem(data, itemOffset, itemLength);

				case AssociateItemType.UserInformation:
					return new UserInformationItem(data, itemOffset, itemLength);

				case AssociateItemType.MaximumLength:
					return new MaximumLengthSubItem(data, itemOffset, itemLength);

				case AssociateItemType.ImplementationClassUID:
					return new ImplementationClassUIDSubItem(data, itemOffset, itemLength);

				case AssociateItemType.AsynchronousOperationsWindow:
					return new AsynchronousOperationsWindowSubItem(data, itemOffset, itemLength);

				case AssociateItemType.SCPSCURoleSelection:
					return new SCPSCURoleSelectionSubItem(data, itemOffset, itemLength);

				case AssociateItemType.ImplementationVersionName:
					return new ImplementationVersionNameSubItem(data, itemOffset, itemLength);

				// Unrecognized types are still consumed and returned, so an unknown item does not
				// stop the parse.
				default:
					return new UnknownAssociateItem(data, itemOffset, itemLength);
			}
		}
	}
}
