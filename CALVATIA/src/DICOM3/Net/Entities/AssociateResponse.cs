/*
 * Common base for associate acknowledge and reject, which ResponseType tells apart.
 */
namespace CALVATIA.DICOM3.Net.Entities
{
	public abstract class AssociateResponse : PDUEntity
	{
		public abstract AssociateResponseType ResponseType { get; }
	}
}
