namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Presentation Context Item, Proposed Presentation Context Item, Presentation Context Item의 ACSE Related 항목 형태
    /// </summary>
    public abstract class PresentationContextItem : AssociateItem
    {
        protected PresentationContextItem()
        {
        }

        public PresentationContextItem(byte[] data) : base(data)
        {
        }

        public PresentationContextItem(byte[] data, int index, ushort length) : base(data, index, length)
        {
        }

        /// <summary>
        /// The ID is the first byte of the item. Subclasses may override this where their layout
        /// differs.
        /// </summary>
        public virtual byte PresentationContextID => Data[Index];
    }
}
