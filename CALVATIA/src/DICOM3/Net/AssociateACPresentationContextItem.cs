/*
 * Reads an accepted presentation context: the result byte sits at Index + 2, and the transfer
 * syntax sub-item is looked up from Index + 4, after the fixed fields.
 */
using System;

namespace CALVATIA.DICOM3.Net
{
    public class AssociateACPresentationContextItem : PresentationContextItem
    {
        protected AssociateACPresentationContextItem() { }
        public AssociateACPresentationContextItem(Byte[] data) : base(data) { }
        public AssociateACPresentationContextItem(Byte[] data, Int32 index, UInt16 length) : base(data, index, length) { }

        public override AssociateItemType AssociateItemType { get { return AssociateItemType.AssociateACPresentationContext; } }
        public Byte Result { get { return this.Data[this.Index + 2]; } }
        public TransferSyntaxSubItem TransferSyntaxItem { get { return Util.AssociateItemReader.Read<TransferSyntaxSubItem>(this.Data, this.Index + 4); } }
    }
}
