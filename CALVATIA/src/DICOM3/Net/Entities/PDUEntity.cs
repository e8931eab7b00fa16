/*
 * Base of every PDU model; each subclass reports its fixed PDU type.
 */
namespace CALVATIA.DICOM3.Net.Entities
{
	public abstract class PDUEntity
	{
		public abstract PDUType PDUType { get; }
	}
}
