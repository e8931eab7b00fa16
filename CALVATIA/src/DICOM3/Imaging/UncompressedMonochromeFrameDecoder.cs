/*
 * Decodes one uncompressed monochrome frame in place inside an unmanaged buffer and reports the
 * frame's smallest and largest sample values. DecodeFrame either expands 1-bit packed pixels to
 * one byte per pixel, or picks a per-row handler from the Image's bit depth, signedness and
 * transfer syntax UID and runs it over every row in parallel. Each row handler rewrites its row's
 * samples where needed and returns that row's min and max, which DecodeFrame folds into frame-wide
 * values. Image must be set before decoding, since every method reads its dimensions and pixel
 * format from it.
 */
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;

namespace CALVATIA.DICOM3.Imaging
{
    internal class UncompressedMonochromeFrameDecoder
    {
        /// <summary>
        /// Leaves Image null, so a derived class must assign it before DecodeFrame is called.
        /// </summary>
        protected UncompressedMonochromeFrameDecoder()
        {
        }

        public UncompressedMonochromeFrameDecoder(Image image)
        {
            Image = image;
        }

        public Image Image { get; set; }

        public unsafe void DecodeFrame(void* data, out int max, out int min)
        {
            // One slot per row lets parallel iterations report results without sharing a variable.
            var maxArray = new int[Image.Height];
            var minArray = new int[Image.Height];

            // After expansion every pixel is 0x00 or 0xFF, so the range is fixed at 0..255 instead
            // of being scanned.
            if (Image.BitsAllocated == 1 && Image.BitsStored == 1)
            {
                DecodeMonochrome1bit(data);
                max = 255;
                min = 0;
            }
            else
            {
                var decodeHandler = GetDecodeMonochromeHandler();
                Parallel.For(0, Image.Height, Util.ParallelOptions, y =>
                {
                    decodeHandler(y, data, out maxArray[y], out minArray[y]);
                });

                // Max and Min on an empty array throw, so this path needs Height of at least 1.
                max = maxArray.Max();
                min = minArray.Min();
            }
        }

        unsafe private delegate void DecodeMonochromeHandler(int y, void* data, out int max, out int min);
        unsafe private DecodeMonochromeHandler GetDecodeMonochromeHandler()
        {
            // 8-bit samples are chosen before the transfer syntax is checked, since a single byte
            // has no byte order.
            if (Image.BitsAllocated == 8)
                return DecodeMonochrome8bit;

            switch (Image.TransferSyntaxUID)
            {
                // These three UIDs map to handlers that read samples in native memory order;
                // 16-bit unsigned samples need no rewrite there, so they get the scan-only
                // handler.
                case "1.2.840.10008.1.2":
                case "1.2.840.10008.1.2.1":
                case "1.2.840.10008.1.2.5":
                    if (Image.BitsStored == 16 && Image.Unsigned)
                        return DecodeMonochrome16bitUnsigned;
                    else if (Image.BitsStored == 32)
                        return DecodeMonochrome32bitSigned;
                    else if (Image.Unsigned)
                        return DecodeMonochromeUnsigned;
                    else
                        return DecodeMonochromeSigned;
                // This UID maps to handlers that build each 16-bit sample high byte first and
                // store it back in native order.
                case "1.2.840.10008.1.2.2":
                    if (Image.BitsStored == 16 && Image.Unsigned)
                        return DecodeMonochrome16bitUnsignedBigEndian;
                    else if (Image.Unsigned)
                        return DecodeMonochromeUnsignedBigEndian;
                    else
                        return DecodeMonochromeSignedBigEndian;
                // Any other UID yields no handler.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Packed bits are copied to a managed array first because the expanded bytes are written
        /// over the same buffer from its start, which would otherwise overwrite packed bytes not
        /// yet read.
        /// </summary>
        unsafe private void DecodeMonochrome1bit(void* data)
        {
            var byteData = (byte*)data;
            // Rounds up to whole bytes: a 3x3 frame has 9 pixels, and Ceiling(1.125) gives 2
            // bytes.
            var allocated = (int)Math.Ceiling(Image.Height * Image.Width * 0.125);
            var sourceData = new byte[allocated];
            for (int i = 0; i < allocated; i++)
                sourceData[i] = byteData[i];

            // BitArray takes each byte's lowest bit first, so a packed 0x05 expands to FF, 00, FF,
            // 00, 00, 00, 00, 00.
            var bitArray = new BitArray(sourceData);
            foreach (var bit in bitArray)
            {
                *(byteData++) = (bool)bit ? (byte)0xFF : (byte)0x00;
            }
        }

        unsafe private void DecodeMonochrome8bit(int y, void* data, out int max, out int min)
        {
            // Row y begins y * Width bytes in; starting min at 255 and max at 0 lets the first
            // sample set both bounds.
            var byteData = (byte*)data + y * Image.Width;
            max = 0;
            min = 255;

            for (int x = 0; x < Image.Width; x++)
            {
                if (*byteData < min)
                    min = *byteData;
                if (*byteData > max)
                    max = *byteData;

                byteData++;
            }
        }

        unsafe private void DecodeMonochromeUnsigned(int y, void* data, out int max, out int min)
        {
            // Samples are 16 bits, so the row offset counts in shorts; each sample is replaced in
            // place by Util's result for BitsStored before it enters the range.
            var ushortData = (short*)data + y * Image.Width;
            max = short.MinValue;
            min = short.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ushortData = (short)Util.SignedToUnsigned(*ushortData, Image.BitsStored);

                if (*ushortData < min)
                    min = *ushortData;
                if (*ushortData > max)
                    max = *ushortData;

                ushortData++;
            }
        }

        unsafe private void DecodeMonochromeSigned(int y, void* data, out int max, out int min)
        {
            // Same walk as the unsigned handler, but the conversion width is HighBit + 1 rather
            // than BitsStored.
            var ushortData = (short*)data + y * Image.Width;
            max = short.MinValue;
            min = short.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ushortData = (short)Util.UnsignedToSigned(*ushortData, Image.HighBit + 1);

                if (*ushortData < min)
                    min = *ushortData;
                if (*ushortData > max)
                    max = *ushortData;

                ushortData++;
            }
        }

        unsafe private void DecodeMonochrome32bitSigned(int y, void* data, out int max, out int min)
        {
            // Row offset counts in ints and the bounds start at the ends of the int range.
            var uintData = (int*)data + y * Image.Width;
            max = int.MinValue;
            min = int.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *uintData = Util.SignedToUnsigned(*uintData, Image.BitsStored);

                if (*uintData < min)
                    min = *uintData;
                if (*uintData > max)
                    max = *uintData;

                uintData++;
            }
        }

        unsafe private void DecodeMonochrome16bitUnsigned(int y, void* data, out int max, out int min)
        {
            // Samples are only read, never rewritten, and compare as unsigned values in 0..65535.
            var ushortData = (ushort*)((short*)data + y * Image.Width);
            max = 0;
            min = ushort.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                if(*ushortData < min)
                    min = *ushortData;
                if(*ushortData > max)
                    max = *ushortData;

                ushortData++;
            }
        }

        unsafe private void DecodeMonochrome16bitUnsignedBigEndian(int y, void* data, out int max, out int min)
        {
            // Row y begins y * Width * 2 bytes in, the same address ushortData points to.
            var byteData = (byte*)data + y * Image.Width * 2;
            var ushortData = (ushort*)((short*)data + y * Image.Width);
            max = 0;
            min = ushort.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ushortData = (ushort)((*byteData << 8) | (*(++byteData)));

                if (*ushortData < min)
                    min = *ushortData;
                if (*ushortData > max)
                    max = *ushortData;

                ushortData++;
                // The pre-increment above moved one byte, and this moves the second, keeping
                // byteData on the pair that ushortData now points to.
                byteData++;
            }
        }

        unsafe private void DecodeMonochromeUnsignedBigEndian(int y, void* data, out int max, out int min)
        {
            // Same byte assembly as the 16-bit big-endian handler; the assembled short is then
            // passed to Util with BitsStored and stored in place.
            var byteData = (byte*)data + y * Image.Width * 2;
            var ushortData = (short*)data + y * Image.Width;
            max = short.MinValue;
            min = short.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ushortData = (short)Util.SignedToUnsigned((short)((*byteData << 8) | (*(++byteData))), Image.BitsStored);

                if (*ushortData < min)
                    min = *ushortData;
                if (*ushortData > max)
                    max = *ushortData;

                ushortData++;
                byteData++;
            }
        }

        unsafe private void DecodeMonochromeSignedBigEndian(int y, void* data, out int max, out int min)
        {
            // Like the unsigned big-endian handler, but converts with HighBit + 1.
            var byteData = (byte*)data + y * Image.Width * 2;
            var ushortData = (short*)data + y * Image.Width;
            max = short.MinValue;
            min = short.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ushortData = (short)Util.UnsignedToSigned((short)((*byteData << 8) | (*(++byteData))), Image.HighBit + 1);

                if (*ushortData < min)
                    min = *ushortData;
                if (*ushortData > max)
                    max = *ushortData;

                ushortData++;
                byteData++;
            }
        }
    }
}
