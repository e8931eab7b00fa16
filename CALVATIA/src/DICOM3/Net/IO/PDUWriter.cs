/*
 * Writes a PDU as a 6-byte header followed by the PDU's body bytes; the header holds the type
 * byte, a zero byte and a big-endian 32-bit length.
 */
using System;
using System.Text;

using System.IO;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net.IO
{
    // Represents a serializer that can write PDU.
    public class PDUWriter : CALVATIA.IO.StreamWriter
    {
        protected PDUWriter()
        {
        }

        public PDUWriter(Stream output) : this(output, false) { }

        public PDUWriter(Stream output, bool leaveOpen) : base(output, leaveOpen) { }


        // Writes a PDU.
        public void Write(PDU pdu)
        {
            byte[] header = new byte[6];

            header[0] = (byte)pdu.PDUType;

            // BitConverter yields bytes in host order, so taking them in reverse gives big-endian
            // on a little-endian host.
            byte[] ui = BitConverter.GetBytes(pdu.Length);
            header[2] = ui[3];
            header[3] = ui[2];
            header[4] = ui[1];
            header[5] = ui[0];

            this.Write(header);
            this.Write(pdu.Data);
        }
    }
}
