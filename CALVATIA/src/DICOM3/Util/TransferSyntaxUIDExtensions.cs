/*
 * Derives byte order and VR encoding from a transfer syntax UID by exact string match. Any other
 * value, including null, falls back to little-endian and explicit VR.
 */
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Util
{
    public static class TransferSyntaxUIDExtensions
    {
        public static Endian GetEndian(this string transferSyntaxUID)
        {
            switch (transferSyntaxUID)
            {
                // This is the only UID that gives big-endian.
                case "1.2.840.10008.1.2.2":
                    return Endian.Big;
                default:
                    return Endian.Little;
            }
        }

        public static VREncoding GetVREncoding(this string transferSyntaxUID)
        {
            switch (transferSyntaxUID)
            {
                // This is the only UID that gives implicit VR.
                case "1.2.840.10008.1.2":
                    return VREncoding.Implicit;
                default:
                    return VREncoding.Explicit;
            }
        }
    }
}
