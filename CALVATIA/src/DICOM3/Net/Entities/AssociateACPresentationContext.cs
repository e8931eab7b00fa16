/*
 * Holds one presentation context of an associate acknowledge: a single transfer syntax UID and a
 * result, tagged as AssociateAcknowledge.
 */
namespace CALVATIA.DICOM3.Net.Entities
{
	public class AssociateACPresentationContext : PresentationContext
	{
		public UID TransferSyntaxUID { get; set; }
		public PresentationContextResult Result { get; set; }

		public override PresentationType PresentationType
		{
			get { return PresentationType.AssociateAcknowledge; }
		}
	}
}
