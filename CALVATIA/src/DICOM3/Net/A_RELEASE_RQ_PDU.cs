namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// A-RELEASE-RQ PDU
    /// </summary>
    public class A_RELEASE_RQ_PDU : PDU
    {
        /// <summary>
        /// 생성
        /// </summary>
        public A_RELEASE_RQ_PDU() : base(new byte[4])
        {
        }

        /// <summary>
        /// The body is always four bytes, so Length reports 4.
        /// </summary>
        public override PDUType PDUType => PDUType.A_RELEASE_RQ;
    }
}
