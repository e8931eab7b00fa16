/*
 * Models an A-ASSOCIATE-RJ response with a typed result and source; the reason is kept as a raw
 * byte rather than an enum.
 */
using System;

namespace CALVATIA.DICOM3.Net.Entities
{
	public class AssociateReject : AssociateResponse
	{
		public AssociateRejectResult Result { get; set; }
		public AssociateRejectSource Source { get; set; }
		public Byte Reason { get; set; }

		public override AssociateResponseType ResponseType
		{
			get { return AssociateResponseType.Reject; }
		}
		public override PDUType PDUType
		{
			get { return PDUType.A_ASSOCIATE_RJ; }
		}
	}
}
