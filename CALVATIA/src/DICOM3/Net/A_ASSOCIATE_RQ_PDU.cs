/*
 * Gives typed views over an association-request PDU body: the protocol version is read big-endian
 * at offset 0, the two AE titles are read from fixed 16-byte fields, and the items are looked up
 * by type from offset 0x44. Each property decodes again on every access.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    public class A_ASSOCIATE_RQ_PDU : PDU
    {
        protected A_ASSOCIATE_RQ_PDU() { }
        public A_ASSOCIATE_RQ_PDU(Byte[] data) : base(data) { }

        public override PDUType PDUType { get { return PDUType.A_ASSOCIATE_RQ; } }
        public UInt16 ProtocolVersion { get { return BigEndianBitConverter.ToUInt16(this.Data, 0); } }
        /// <summary>
        /// The called title takes bytes 4 to 19 and the calling title takes bytes 20 to 35, both as
        /// ASCII with NULs trimmed from both ends and then trailing spaces removed.
        /// </summary>
        public String CalledAETitle { get { return Encoding.ASCII.GetString(this.Data, 4, 16).Trim('\0').TrimEnd(' '); } }
        public String CallingAETitle { get { return Encoding.ASCII.GetString(this.Data, 20, 16).Trim('\0').TrimEnd(' '); } }
        public ApplicationContextItem ApplicationContextItem { get { return Util.AssociateItemReader.Read<ApplicationContextItem>(this.Data, 0x44); } }
        public IEnumerable<AssociateRQPresentationContextItem> AssociateRQPresentationContextItems { get { return Util.AssociateItemReader.ReadItems<AssociateRQPresentationContextItem>(this.Data, 0x44); } }
        public UserInformationItem UserInformationItem { get { return Util.AssociateItemReader.Read<UserInformationItem>(this.Data, 0x44); } }
        public IEnumerable<UnknownAssociateItem> UnknownAssociateItems { get { return Util.AssociateItemReader.ReadItems<UnknownAssociateItem>(this.Data, 0x44); } }
    }
}
