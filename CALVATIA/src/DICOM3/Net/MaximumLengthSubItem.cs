/*
 * A sub-item view whose MaximumLength reads four bytes at Index as a big-endian unsigned integer.
 * For example, bytes 00 00 40 00 give 16384. Index plus four must lie within Data.
 */
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    public class MaximumLengthSubItem : AssociateItem
    {
        protected MaximumLengthSubItem()
        {
        }

        public MaximumLengthSubItem(byte[] data) : base(data)
        {
        }

        public MaximumLengthSubItem(byte[] data, int index, ushort length) : base(data, index, length)
        {
        }

        public override AssociateItemType AssociateItemType => AssociateItemType.MaximumLength;

        public uint MaximumLength => BigEndianBitConverter.ToUInt32(Data, Index);
    }
}
