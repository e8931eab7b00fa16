/*
 * Reads the result, source and reason of an association-reject PDU as single bytes at body offsets
 * 1, 2 and 3.
 */
using System;

namespace CALVATIA.DICOM3.Net
{
    public class A_ASSOCIATE_RJ_PDU : PDU
    {
        protected A_ASSOCIATE_RJ_PDU() { }
        public A_ASSOCIATE_RJ_PDU(Byte[] data) : base(data) { }

        public override PDUType PDUType { get { return PDUType.A_ASSOCIATE_RJ; } }
        public Byte Result { get { return this.Data[1]; } }
        public Byte Source { get { return this.Data[2]; } }
        public Byte Reason { get { return this.Data[3]; } }
    }
}
