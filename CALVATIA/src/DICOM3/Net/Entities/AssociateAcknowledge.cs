/*
 * Describes an A-ASSOCIATE-AC response. Protocol version, maximum length and application context
 * name are preset to 1, 16384 and the DICOM application context UID, next to the implementation
 * identifiers and the list of presentation contexts being answered.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net.Entities
{
	public class AssociateAcknowledge : AssociateResponse
	{
		public UInt16 ProtocolVersion { get; set; } = 1;
		public UInt32 MaximumLength { get; set; } = 16384;
		public UID ApplicationContextName { get; set; } = new UID("1.2.840.10008.3.1.1.1");
		public UID ImplementationClassUID { get; set; }
		public string ImplementationVersionName { get; set; }

		private List<AssociateACPresentationContext> _contexts;
		public IList<AssociateACPresentationContext> AssociateACPresentationContexts
		{
			// The list is created on first read, so this getter never returns null and callers add
			// contexts straight to it.
			get { return this._contexts ?? (this._contexts = new List<AssociateACPresentationContext>()); }
		}

		public override AssociateResponseType ResponseType
		{
			get { return AssociateResponseType.Acknowledge; }
		}
		public override PDUType PDUType
		{
			get { return PDUType.A_ASSOCIATE_AC; }
		}
	}
}
