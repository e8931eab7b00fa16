/*
 * Event data for one reassembled DIMSE message: the presentation context it arrived on, its parsed
 * command set, and its data set, which is null when no data set was collected. All three values
 * are fixed at construction.
 */
using System;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// P-DATA-TF PDU 메시지를 받았음을 알리는 이벤트 인수
    /// </summary>
    public class ReceiveDataTransferEventArgs : EventArgs
    {
        protected ReceiveDataTransferEventArgs()
        {
        }

        public ReceiveDataTransferEventArgs(byte presentationContextID, ElementSet messageCommandSet, ElementSet messageDataSet)
        {
            PresentationContextID = presentationContextID;
            MessageCommandSet = messageCommandSet;
            MessageDataSet = messageDataSet;
        }

        public ElementSet MessageDataSet { get; }

        public byte PresentationContextID { get; }

        public ElementSet MessageCommandSet { get; }
    }
}
