/*
 * Base for request and acknowledge presentation contexts; both share the one-byte context ID.
 */
namespace CALVATIA.DICOM3.Net.Entities
{
	public abstract class PresentationContext
	{
		public byte PresentationContextID { get; set; }

		public abstract PresentationType PresentationType { get; }
	}
}
