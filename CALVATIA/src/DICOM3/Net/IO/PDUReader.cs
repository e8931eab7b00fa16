/*
 * Reads one upper-layer PDU from the stream. It reads a 6-byte header, whose first byte picks the
 * PDU type and whose bytes 2 to 5 give the body length. It then reads the whole body and passes it
 * to the matching PDU class.
 */
using System;

using System.IO;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net.IO
{
    // Represents a deserializer that can read PDU.
    public class PDUReader : CALVATIA.IO.StreamReader
    {
        protected PDUReader()
        {
        }

        public PDUReader(Stream input) : this(input, false) { }
        
        public PDUReader(Stream input, bool leaveOpen) : base(input, leaveOpen) { }


        // Reads a PDU.
        public PDU Read()
        {
            byte[] header = this.ReadBytes(6);
            // The length is big-endian at offset 2, so header bytes 00 00 01 00 at positions 2 to
            // 5 give 256 body bytes.
            uint length = BigEndianBitConverter.ToUInt32(header, 2);
            // ReadBytes takes an int, so larger values are rejected here instead of turning
            // negative in the cast.
            if (length > int.MaxValue) throw new InvalidDataException("PDU length");
            byte[] data = this.ReadBytes((int)length);

            switch ((PDUType)header[0])
            {
                case PDUType.A_ASSOCIATE_RQ:
                    return new A_ASSOCIATE_RQ_PDU(data);
                case PDUType.A_ASSOCIATE_AC:
                    return new A_ASSOCIATE_AC_PDU(data);
                case PDUType.A_ASSOCIATE_RJ:
                    return new A_ASSOCIATE_RJ_PDU(data);
                case PDUType.A_RELEASE_RQ:
                    // Release PDUs ignore the body, but the body was still consumed, so the next
                    // Read starts on a header.
                    return new A_RELEASE_RQ_PDU();
                case PDUType.A_RELEASE_RP:
                    return new A_RELEASE_RP_PDU();
                case PDUType.A_ABORT:
                    return new A_ABORT_PDU(data);
                case PDUType.P_DATA_TF:
                    return new P_DATA_TF_PDU(data);
                default:
                    throw new InvalidOperationException("PDUType");
            }
        }
    }
}
