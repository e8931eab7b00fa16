/*
 * Exposes the sub-items inside a user information item. It holds no parsed state: each property
 * passes the shared Data buffer and this item's Index to AssociateItemReader and returns what it
 * finds. As a result, every access parses the bytes again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CALVATIA.DICOM3.Net.Util;

namespace CALVATIA.DICOM3.Net
{
    public class UserInformationItem : AssociateItem
    {
        protected UserInformationItem()
            : base()
        {
        }

        public UserInformationItem(byte[] data)
            : base(data)
        {
        }

        public UserInformationItem(byte[] data, int index, ushort length)
            : base(data, index, length)
        {
        }


        public override AssociateItemType AssociateItemType
        {
            get
            {
                return AssociateItemType.UserInformation;
            }
        }

        public MaximumLengthSubItem MaximumLengthSubItem
        {
            get
            {
                // These are single sub-item lookups. PDUConverter checks each result for null
                // before use, and since nothing is cached, a check followed by a read parses
                // twice.
                return AssociateItemReader.Read<MaximumLengthSubItem>(this.Data, this.Index);
            }
        }

        public ImplementationClassUIDSubItem ImplementationClassUIDSubItem
        {
            get
            {
                return AssociateItemReader.Read<ImplementationClassUIDSubItem>(this.Data, this.Index);
            }
        }

        public ImplementationVersionNameSubItem ImplementationVersionNameSubItem
        {
            get
            {
                return AssociateItemReader.Read<ImplementationVersionNameSubItem>(this.Data, this.Index);
            }
        }

        public AsynchronousOperationsWindowSubItem AsynchronousOperationsWindowSubItem
        {
            get
            {
                return AssociateItemReader.Read<AsynchronousOperationsWindowSubItem>(this.Data, this.Index);
            }
        }

        public IEnumerable<SCPSCURoleSelectionSubItem> SCPSCURoleSelectionSubItems
        {
            get
            {
                // Sub-items that can repeat, such as one role selection per SOP class, come back
                // as a sequence from ReadItems.
                return AssociateItemReader.ReadItems<SCPSCURoleSelectionSubItem>(this.Data, this.Index);
            }
        }

        public IEnumerable<UnknownAssociateItem> UnknownAssociateSubItems
        {
            get
            {
                return AssociateItemReader.ReadItems<UnknownAssociateItem>(this.Data, this.Index);
            }
        }
    }
}
