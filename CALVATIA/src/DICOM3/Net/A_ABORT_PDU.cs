/*
 * Reads an abort PDU's fields from its body: the source is at offset 2 and the reason at offset 3,
 * but the reason is reported as zero whenever the source is zero.
 */
using System;

namespace CALVATIA.DICOM3.Net
{
    public class A_ABORT_PDU : PDU
    {
        protected A_ABORT_PDU() { }
        public A_ABORT_PDU(Byte[] data) : base(data) { }

        public override PDUType PDUType { get { return PDUType.A_ABORT; } }
        public Byte Source { get { return this.Data[2]; } }
        public Byte Reason { get { return ((Source == 0x00) ? (Byte)0x00 : this.Data[3]); } }
        public override UInt32 Length { get { return 4; } }
    }
}
