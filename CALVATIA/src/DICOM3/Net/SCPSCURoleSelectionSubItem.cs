/*
 * Reads an SCP/SCU role selection sub-item in place from a shared byte buffer. At Index there is a
 * 2-byte big-endian UID length, then the SOP class UID text, then one SCU role byte and one SCP
 * role byte.
 */
using System;
using System.Linq;
using System.Text;

using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    public class SCPSCURoleSelectionSubItem : AssociateItem
    {
        protected SCPSCURoleSelectionSubItem()
            : base()
        {
        }

        public SCPSCURoleSelectionSubItem(byte[] data)
            : base(data)
        {
        }

        public SCPSCURoleSelectionSubItem(byte[] data, int index, ushort length)
            : base(data, index, length)
        {
        }


        public override AssociateItemType AssociateItemType
        {
            get
            {
                return AssociateItemType.SCPSCURoleSelection;
            }
        }

        public ushort UIDLength
        {
            get
            {
                return BigEndianBitConverter.ToUInt16(this.Data, this.Index);
            }
        }

        public string SOPClassUID
        {
            get
            {
                // The UID text starts after the 2-byte length, and NUL padding is trimmed.
                return Encoding.ASCII.GetString(this.Data, this.Index + 2, this.UIDLength).Trim('\0');
            }
        }

        public bool SCURole
        {
            get
            {
                // The role bytes sit right after the UID: with UIDLength 10, SCU is at Index+12
                // and SCP at Index+13. Any nonzero value counts as true.
                if (this.Data[this.Index + this.UIDLength + 2] != 0) return true;
                else return false;
            }
        }

        public bool SCPRole
        {
            get
            {
                if (this.Data[this.Index + this.UIDLength + 3] != 0) return true;
                else return false;
            }
        }
    }
}
