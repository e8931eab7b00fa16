using System;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// <see cref="UpperLayerService"/> 서비스에서 PDU를 받았음을 알리는 이벤트 인수
    /// </summary>
    public class ReceivePDUEventArgs<T> : EventArgs where T : PDU
    {
        protected ReceivePDUEventArgs()
        {
        }

        /// <summary>
        /// Carries the received PDU typed by its kind, so handlers need no cast.
        /// </summary>
        public ReceivePDUEventArgs(T pdu)
        {
            PDU = pdu;
        }

        public T PDU { get; }
    }
}
