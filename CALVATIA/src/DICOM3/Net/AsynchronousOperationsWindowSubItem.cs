/*
 * Reads an asynchronous operations window sub-item as two big-endian 16-bit counts, with maximum
 * operations invoked at Index and maximum operations performed two bytes later.
 */
using System;
using System.Linq;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    public class AsynchronousOperationsWindowSubItem : AssociateItem
    {
        protected AsynchronousOperationsWindowSubItem() { }
        public AsynchronousOperationsWindowSubItem(Byte[] data) : base(data) { }
        public AsynchronousOperationsWindowSubItem(Byte[] data, Int32 index, UInt16 length) : base(data, index, length) { }

        public override AssociateItemType AssociateItemType { get { return AssociateItemType.AsynchronousOperationsWindow; } }
        public UInt16 MaximumNumberOperationsInvoked { get { return BigEndianBitConverter.ToUInt16(this.Data, this.Index); } }
        public UInt16 MaximumNumberOperationsPerformed { get { return BigEndianBitConverter.ToUInt16(this.Data, this.Index + sizeof(UInt16)); } }
    }
}
