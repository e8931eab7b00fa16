/*
 * Serializes a presentation data value item as a 4-byte big-endian length followed by its body
 * bytes, copied from the item's Data starting at Index.
 */
using System;
using System.Linq;
using System.Text;

using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net.Util
{
    public static class PresentationDataValueItemConverter
    {
        public static byte[] GetBytes(PresentationDataValueItem presentationDataValueItem)
        {
            byte[] writeBuffer = new byte[4 + (int)presentationDataValueItem.Length];
            
            // The bytes are reversed from host order, so a Length of 300 becomes 00 00 01 2C on a
            // little-endian host. With null Data the body stays zero.
            byte[] length = BitConverter.GetBytes(presentationDataValueItem.Length);
            writeBuffer[0] = length[3];
            writeBuffer[1] = length[2];
            writeBuffer[2] = length[1];
            writeBuffer[3] = length[0];

            if (presentationDataValueItem.Data != null) Buffer.BlockCopy(presentationDataValueItem.Data, presentationDataValueItem.Index, writeBuffer, 4, (int)presentationDataValueItem.Length);

            return writeBuffer;
        }
    }
}
