/*
 * Exposes an abstract syntax sub-item, whose name is the Length ASCII bytes starting at Index,
 * with NUL characters trimmed from both ends.
 */
using System;
using System.Linq;
using System.Text;

namespace CALVATIA.DICOM3.Net
{
    public class AbstractSyntaxSubItem : AssociateItem
    {
        protected AbstractSyntaxSubItem() { }
        public AbstractSyntaxSubItem(Byte[] data) : base(data) { }
        public AbstractSyntaxSubItem(Byte[] data, Int32 index, UInt16 length) : base(data, index, length) { }

        public override AssociateItemType AssociateItemType { get { return AssociateItemType.AbstractSyntax; } }
        public String AbstractSyntaxName { get { return Encoding.ASCII.GetString(this.Data, this.Index, (Int32)this.Length).Trim('\0'); } }
    }
}
