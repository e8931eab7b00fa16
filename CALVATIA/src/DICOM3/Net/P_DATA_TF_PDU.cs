/*
 * Wraps the bytes of a P-DATA-TF PDU. PresentationDataValueItems calls the item reader from offset
 * 0 on every access rather than storing the parsed items.
 */
using System.Collections.Generic;
using CALVATIA.DICOM3.Net.Util;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// P-DATA-TF PDU
    /// </summary>
    public class P_DATA_TF_PDU : PDU
    {
        protected P_DATA_TF_PDU()
        {
        }

        public P_DATA_TF_PDU(byte[] data) : base(data)
        {
        }

        public override PDUType PDUType => PDUType.P_DATA_TF;

        public IEnumerable<PresentationDataValueItem> PresentationDataValueItems => DataTFItemReader.ReadPresentationDataValueItems(Data, 0);
    }
}
