/*
 * Presents the version-name sub-item as a window into a shared buffer. ImplementationVersionName
 * reads Length ASCII bytes from Index and trims NUL characters at either end, so a name padded to
 * even length with a zero byte loses that byte.
 */
using System.Text;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// ImplementationVersionName의 item
    /// </summary>
    public class ImplementationVersionNameSubItem : AssociateItem
    {
        protected ImplementationVersionNameSubItem()
        {
        }

        public ImplementationVersionNameSubItem(byte[] data) : base(data)
        {
        }

        public ImplementationVersionNameSubItem(byte[] data, int index, ushort length) : base(data, index, length)
        {
        }

        public override AssociateItemType AssociateItemType => AssociateItemType.ImplementationVersionName;

        public string ImplementationVersionName => Encoding.ASCII.GetString(Data, Index, Length).Trim('\0');
    }
}
