/*
 * Exposes an application context item, whose name is decoded as Length ASCII bytes from Index in
 * the shared buffer, with NUL characters trimmed from both ends.
 */
using System;
using System.Linq;
using System.Text;

namespace CALVATIA.DICOM3.Net
{
    public class ApplicationContextItem : AssociateItem
    {
        protected ApplicationContextItem() { }
        public ApplicationContextItem(Byte[] data) : base(data) { }
        public ApplicationContextItem(Byte[] data, Int32 index, UInt16 length) : base(data, index, length) { }

        public override AssociateItemType AssociateItemType { get { return AssociateItemType.ApplicationContext; } }
        public string ApplicationContextName { get { return Encoding.ASCII.GetString(this.Data, this.Index, (Int32)this.Length).Trim('\0'); } }
    }
}
