/*
 * Serves as the base for association items: each subclass must report its item type, and the
 * constructors pass the buffer, offset and length on to Item.
 */
using System;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    public abstract class AssociateItem : Item
    {
        public abstract AssociateItemType AssociateItemType { get; }

        protected AssociateItem() { }
        protected AssociateItem(Byte[] data) : base(data) { }
        protected AssociateItem(Byte[] data, Int32 index, UInt16 length) : base(data, index, length) { }
    }

}
