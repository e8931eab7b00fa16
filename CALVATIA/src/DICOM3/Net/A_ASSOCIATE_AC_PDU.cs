/*
 * Gives typed views over an association-accept PDU body: the protocol version is the big-endian 16
 * bits at offset 0, and every item is looked up by type from offset 0x44, where the fixed header
 * fields end. Each property calls the item reader again on every access.
 */
using System;
using System.Collections.Generic;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    public class A_ASSOCIATE_AC_PDU : PDU
    {
        protected A_ASSOCIATE_AC_PDU() { }
        public A_ASSOCIATE_AC_PDU(Byte[] data) : base(data) { }

        public override PDUType PDUType { get { return PDUType.A_ASSOCIATE_AC; } }
        public UInt16 ProtocolVersion { get { return BigEndianBitConverter.ToUInt16(this.Data, 0); } }
        public ApplicationContextItem ApplicationContextItem { get { return Util.AssociateItemReader.Read<ApplicationContextItem>(this.Data, 0x44); } }
        public IEnumerable<AssociateACPresentationContextItem> AssociateACPresentationContextItems { get { return Util.AssociateItemReader.ReadItems<AssociateACPresentationContextItem>(this.Data, 0x44); } }
        public UserInformationItem UserInformationItem { get { return Util.AssociateItemReader.Read<UserInformationItem>(this.Data, 0x44); } }
        public IEnumerable<UnknownAssociateItem> UnknownAssociateItems { get { return Util.AssociateItemReader.ReadItems<UnknownAssociateItem>(this.Data, 0x44); } }
    }
}
