/*
 * Holds one proposed presentation context of an associate request: one abstract syntax UID and a
 * list of candidate transfer syntax UIDs, which is created on first read and so is never null.
 */
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net.Entities
{
	public class AssociateRQPresentationContext : PresentationContext
	{
		public UID AbstractSyntaxUID { get; set; }

		private List<UID> _transferSyntaxUIDs;
		public IList<UID> TransferSyntaxUIDs
		{
			get { return this._transferSyntaxUIDs ?? (this._transferSyntaxUIDs = new List<UID>()); }
		}

		public override PresentationType PresentationType
		{
			get { return PresentationType.AssociateRequest; }
		}
	}
}
