/*
 * Models an A-ABORT PDU as a source and reason pair, and reports its PDU type as A_ABORT.
 */
namespace CALVATIA.DICOM3.Net.Entities
{
	public class Abort : PDUEntity
	{
		public AbortSource Source { get; set; }
		public AbortReason Reason { get; set; }

		public override PDUType PDUType
		{
			get { return PDUType.A_ABORT; }
		}
	}
}
