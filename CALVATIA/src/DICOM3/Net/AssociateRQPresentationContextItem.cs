/*
 * Reads a requested presentation context, where the abstract syntax sub-item and the transfer
 * syntax sub-items are both looked up by type from the same start offset, Index + 4, past the
 * fixed fields.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net
{
    public class AssociateRQPresentationContextItem : PresentationContextItem
    {
        protected AssociateRQPresentationContextItem() { }
        public AssociateRQPresentationContextItem(Byte[] data) : base(data) { }
        public AssociateRQPresentationContextItem(Byte[] data, Int32 index, UInt16 length) : base(data, index, length) { }

        public override AssociateItemType AssociateItemType { get { return AssociateItemType.AssociateRQPresentationContext; } }
        public AbstractSyntaxSubItem AbstractSyntaxSubItem { get { return Util.AssociateItemReader.Read<AbstractSyntaxSubItem>(this.Data, this.Index + 4); } }
        public IEnumerable<TransferSyntaxSubItem> TransferSyntaxSubItems { get { return Util.AssociateItemReader.ReadItems<TransferSyntaxSubItem>(this.Data, this.Index + 4); } }
    }
}
