/*
 * Lazily encodes command and data element sets into presentation data value items for one
 * presentation context. Each item starts with the context ID and a control byte. The command set
 * goes out as one item, and the data set is split into fragments when it exceeds the size allowed
 * by maximumLength. Nothing is encoded until the sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CALVATIA.DICOM3.IO;

namespace CALVATIA.DICOM3.Net.Util
{
    public static class PresentationDataValueItemCreator
    {
        // internal use only
        public static IEnumerable<PresentationDataValueItem> Create(byte presentationContextID, IEnumerable<Element> commandElementSet, IEnumerable<Element> dataElementSet, uint maximumLength)
        {
            if (commandElementSet != null)
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                using (ElementWriter writer = new ElementWriter(ms))
                {
                    writer.BaseStream.WriteByte(presentationContextID);
                    // Control byte 0x03 marks a command that is the last fragment.
                    writer.BaseStream.WriteByte(0x03);

                    writer.Write(commandElementSet);
                    
                    yield return new PresentationDataValueItem(ms.ToArray());
                }
            }

            if (dataElementSet != null)
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                using (ElementWriter writer = new ElementWriter(ms))
                {
                    writer.BaseStream.WriteByte(presentationContextID);
                    writer.BaseStream.WriteByte(0x02);

                    writer.Write(dataElementSet);

                    // This is the payload budget; the check below also counts the 2 header bytes
                    // in ms.Length.
                    int size = (int)maximumLength - 12;

                    if (ms.Length <= size)
                    {
                        yield return new PresentationDataValueItem(ms.ToArray());
                    }
                    else
                    {
                        // Skips the original ID and control bytes, because each fragment gets its
                        // own.
                        ms.Position = 2;
                        int idx = 2, temp = 0;
                        bool last = false;

                        while (!last)
                        {
                            // A maximumLength of 16384 gives size 16372. A 40000-byte stream has
                            // 39998 bytes after the header and yields fragments of 16372, 16372
                            // and 7254 bytes, with only the last marked 0x02.
                            temp = Math.Min(size, (int)ms.Length - idx);
                            last = (idx + temp == (int)ms.Length);

                            byte[] buffer = new byte[temp + 2];
                            buffer[0] = presentationContextID;
                            buffer[1] = (last ? (byte)0x02 : (byte)0x00);

                            ms.Read(buffer, 2, temp);

                            yield return new PresentationDataValueItem(buffer);

                            idx += temp;
                        }
                    }
                }
            }
        }
    }
}
