/*
 * Describes an A-ASSOCIATE-RQ. Protocol version 1, maximum length 16384 and the DICOM application
 * context name are preset. The called and calling AE titles and the implementation identifiers are
 * left to the caller. Proposed presentation contexts go into a list that is created on first read.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net.Entities
{
	public class AssociateRequest : PDUEntity
	{
		public UInt16 ProtocolVersion { get; set; } = 1;
		public UInt32 MaximumLength { get; set; } = 16384;
		public UID ApplicationContextName { get; set; } = new UID("1.2.840.10008.3.1.1.1");
		public ApplicationEntity CalledAETitle { get; set; }
		public ApplicationEntity CallingAETitle { get; set; }
		public UID ImplementationClassUID { get; set; }
		public string ImplementationVersionName { get; set; }

		private List<AssociateRQPresentationContext> _contexts;
		public IList<AssociateRQPresentationContext> AssociateRQPresentationContexts
		{
			get { return this._contexts ?? (this._contexts = new List<AssociateRQPresentationContext>()); }
		}

		public override PDUType PDUType
		{
			get { return PDUType.A_ASSOCIATE_RQ; }
		}
	}
}
