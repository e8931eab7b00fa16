namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Item
    /// </summary>
    public abstract class Item
    {
        /// <summary>
        /// 생성
        /// </summary>
        protected Item()
        {
        }

        /// <summary>
        /// 생성
        /// </summary>
        protected Item(byte[] data) : this(data, 0, (ushort)data.Length)
        {
        }

        /// <summary>
        /// 생성
        /// </summary>
        protected Item(byte[] data, int index, ushort length)
        {
            // The caller's array is held by reference, and Index and Length mark this item's bytes
            // within it, so the buffer must stay unchanged while the item is read.
            Data = data;
            Index = index;
            Length = length;
        }

        /// <summary>
        /// 항목 길이
        /// </summary>
        public ushort Length { get; }

        public int Index { get; }

        public byte[] Data { get; }
    }
}
