/*
 * Presents one sub-item as a view over a slice of a shared byte array. ImplementationClassUID
 * decodes Length bytes starting at Index as ASCII, then trims NUL characters from both ends, so a
 * UID padded with a trailing zero byte comes back without it.
 */
using System.Text;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Application Context Item, User Information Item에 대입되는 하위 함목 형태
    /// </summary>
    public class ImplementationClassUIDSubItem : AssociateItem
    {
        protected ImplementationClassUIDSubItem()
        {
        }

        public ImplementationClassUIDSubItem(byte[] data) : base(data)
        {
        }

        public ImplementationClassUIDSubItem(byte[] data, int index, ushort length) : base(data, index, length)
        {
        }

        public override AssociateItemType AssociateItemType => AssociateItemType.ImplementationClassUID;

        public string ImplementationClassUID => Encoding.ASCII.GetString(Data, Index, Length).Trim('\0');
    }
}
