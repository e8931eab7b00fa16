/*
 * Exposes a transfer syntax sub-item whose whole body, Length bytes from Index, is the ASCII
 * transfer syntax UID.
 */
using System;
using System.Linq;
using System.Text;

using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    public class TransferSyntaxSubItem : AssociateItem
    {
        protected TransferSyntaxSubItem()
            : base()
        {
        }

        public TransferSyntaxSubItem(byte[] data)
            : base(data)
        {
        }

        public TransferSyntaxSubItem(byte[] data, int index, ushort length)
            : base(data, index, length)
        {
        }


        public override AssociateItemType AssociateItemType
        {
            get
            {
                return AssociateItemType.TransferSyntax;
            }
        }

        public string TransferSyntaxName
        {
            get
            {
                // NUL characters at either end of the decoded text, such as padding to an even
                // length, are trimmed.
                return ASCIIEncoding.ASCII.GetString(this.Data, this.Index, this.Length).Trim('\0');
            }
        }
    }
}
