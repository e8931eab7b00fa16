/*
 * Wraps an associate item of a type with no dedicated class. It keeps its Data, Index and Length
 * through the base constructors and reports the Unknown item type.
 */
namespace CALVATIA.DICOM3.Net
{
    public class UnknownAssociateItem : AssociateItem
    {
        protected UnknownAssociateItem()
            : base()
        {
        }

        public UnknownAssociateItem(byte[] data)
            : base(data)
        {
        }

        public UnknownAssociateItem(byte[] data, int index, ushort length)
            : base(data, index, length)
        {
        }


        public override AssociateItemType AssociateItemType
        {
            get
            {
                return AssociateItemType.Unknown;
            }
        }
    }
}
