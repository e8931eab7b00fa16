namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// P-DATA-TF의 항목 형태
    /// </summary>
    public class PresentationDataValueItem
    {
        protected PresentationDataValueItem()
        {
        }

        public PresentationDataValueItem(byte[] data) : this(data, 0, (uint)data.Length)
        {
        }

        public PresentationDataValueItem(byte[] data, int index, uint length)
        {
            Data = data;
            Index = index;
            Length = length;
        }

        /// <summary>
        /// Presentation Context Item에서 결정되어 전송 중 모든 P-DATA-TF PDU에 사용되는 Presentation Context의 ID
        /// </summary>
        public byte PresentationContextID => Data[Index];

        public uint Length { get; }

        public int Index { get; }

        public byte[] Data { get; }

        /// <summary>
        /// 비트	Value	Description
        /// 0	0	Data (command) : Data shall contain Command information for the DIMSE service.
        /// 1	Command (data set) : Data shall contain Data Set information (e.g., image pixel data). Shall always be 1 for non-command based applications.
        /// 1	0	(Non-last fragment) : Data shall not contain the last fragment of a Message Data Set or of a Message Command.
        /// 1	Last fragment: Data shall contain the last fragment of a Message Data Set or of a Message Command
        /// </summary>
        public byte MessageControlHeader => Data[Index + 1];

        /// <summary>
        /// Bit 0 set means a command fragment and clear means a data set fragment. A header of 0x03
        /// is the last fragment of a command.
        /// </summary>
        public bool HasCommand => (MessageControlHeader & 0x01) == 0x01;

        /// <summary>
        /// Bit 1 set marks the last fragment of the current command or data set.
        /// </summary>
        public bool IsLast => (MessageControlHeader & 0x02) == 0x02;

        public int MessageFragmentIndex => Index + 2;

        /// <summary>
        /// Length counts the context ID and header bytes, so the fragment is 2 bytes shorter.
        /// Length 10 gives 8 bytes starting at Index + 2.
        /// </summary>
        public int MessageFragmentLength => (int)Length - 2;
    }
}
