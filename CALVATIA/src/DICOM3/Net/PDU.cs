/*
 * The base for protocol data units. It holds the raw bytes passed to the constructor, Length
 * reports their count or 0 when none were given, and subclasses supply the PDU type.
 */
namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// PDU
    /// </summary>
    public abstract class PDU
    {
        protected PDU()
        {
        }

        protected PDU(byte[] data)
        {
            Data = data;
        }

        public abstract PDUType PDUType { get; }

        public virtual uint Length
        {
            get
            {
                if (Data == null)
                {
                    return 0;
                }

                return (uint)Data.Length;
            }
        }

        public byte[] Data { get; }
    }
}
