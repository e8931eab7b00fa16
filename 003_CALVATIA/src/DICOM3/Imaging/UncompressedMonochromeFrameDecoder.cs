using System.Linq;
using System.Threading.Tasks;
namespace CALVATIA.DICOM3.Imaging
{
    internal class UncompressedMonochromeFrameDecoder
    {
        protected UncompressedMonochromeFrameDecoder() { }
        public UncompressedMonochromeFrameDecoder(Image image)
        {
            Image = image;
        }

        public Image Image { get; set; }

        public unsafe void DecodeFrame(void* data, out int max, out int min)
        {
            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = Util.ProcessorCount;
            int[] arrayMax = new int[Image.Height];
            int[] arrayMin = new int[Image.Height];
            Parallel.For(0, Image.Height, options, y =>
            {
                GetDecodeMonochromeHandler().Invoke(y, data, out arrayMax[y], out arrayMin[y]);
            });
            max = arrayMax.Max();
            min = arrayMin.Min();

        }

        unsafe delegate void DecodeMonochromeHandler(int y, void* data, out int max, out int min);

        unsafe DecodeMonochromeHandler GetDecodeMonochromeHandler()
        {
            if (Image.BitsAllocated == 8)
                return DecodeMonochrome8bit;
            switch (Image.TransferSyntaxUID)
            {
                case "1.2.840.10008.1.2.5":
                case "1.2.840.10008.1.2":
                case "1.2.840.10008.1.2.1":
                    if (Image.BitsStored == 16 && Image.Unsigned == true)
                        return DecodeMonochrome16bitUnsigned;
                    if (Image.Unsigned == true)
                        return DecodeMonochromeUnsigned;
                    else
                        return DecodeMonochromeSigned;
                case "1.2.840.10008.1.2.2":
                    if (Image.BitsStored == 16 && Image.Unsigned == true)
                        return DecodeMonochrome16bitUnsignedBigEndian;
                    if (Image.Unsigned == true)
                        return DecodeMonochromeUnsignedBigEndian;
                    else
                        return DecodeMonochromeSignedBigEndian;
                default:
                    return null;
            }
        }

        unsafe void DecodeMonochrome8bit(int y, void* data, out int max, out int min)
        {
            byte* ptr = (byte*)data + y * Image.Width;
            max = byte.MinValue;
            min = byte.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                if (*ptr < min)
                    min = *ptr;
                if (*ptr > max)
                    max = *ptr;
                ptr++;
            }
        }

        unsafe void DecodeMonochromeUnsigned(int y, void* data, out int max, out int min)
        {
            short* ptr = (short*)data + y * Image.Width;
            max = short.MinValue;
            min = short.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ptr = (short)Util.SignedToUnsigned(*ptr, Image.BitsStored);
                if (*ptr < min)
                    min = *ptr;
                if (*ptr > max)
                    max = *ptr;
                ptr++;
            }
        }

        unsafe void DecodeMonochromeSigned(int y, void* data, out int max, out int min)
        {
            short* ptr = (short*)data + y * Image.Width;
            max = short.MinValue;
            min = short.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ptr = (short)Util.UnsignedToSigned(*ptr, Image.HighBit+1);
                if (*ptr < min)
                    min = *ptr;
                if (*ptr > max)
                    max = *ptr;
                ptr++;
            }
        }

        unsafe void DecodeMonochrome16bitUnsigned(int y, void* data, out int max, out int min)
        {
            ushort* ptr = (ushort*)((short*)data + y * Image.Width);
            max = ushort.MinValue;
            min = ushort.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                if (*ptr < min)
                    min = *ptr;
                if (*ptr > max)
                    max = *ptr;
                ptr++;
            }
        }

        unsafe void DecodeMonochrome16bitUnsignedBigEndian(int y, void* data, out int max, out int min)
        {
            byte* ptrSrc = (byte*)data + y * Image.Width * 2;
            ushort* ptrDst = (ushort*)((short*)data + y * Image.Width);
            max = ushort.MinValue;
            min = ushort.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ptrDst = (ushort)((*ptrSrc << 8) | *(++ptrSrc));
                if (*ptrDst < min)
                    min = *ptrDst;
                if (*ptrDst > max)
                    max = *ptrDst;
                ptrDst++;
                ptrSrc++;
            }
        }

        unsafe void DecodeMonochromeUnsignedBigEndian(int y, void* data, out int max, out int min)
        {
            byte* ptrSrc = (byte*)data + y * Image.Width * 2;
            short* ptrDst = (short*)data + y * Image.Width;
            max = short.MinValue;
            min = short.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ptrDst = (short)Util.SignedToUnsigned((short)((*ptrSrc << 8) | *(++ptrSrc)), Image.BitsStored);
                if (*ptrDst < min)
                    min = *ptrDst;
                if (*ptrDst > max)
                    max = *ptrDst;
                ptrDst++;
                ptrSrc++;
            }
        }

        unsafe void DecodeMonochromeSignedBigEndian(int y, void* data, out int max, out int min)
        {
            byte* ptrSrc = (byte*)data + y * Image.Width * 2;
            short* ptrDst = (short*)data + y * Image.Width;
            max = short.MinValue;
            min = short.MaxValue;

            for (int x = 0; x < Image.Width; x++)
            {
                *ptrDst = (short)Util.UnsignedToSigned((short)((*ptrSrc << 8) | *(++ptrSrc)), Image.HighBit + 1);
                if (*ptrDst < min)
                    min = *ptrDst;
                if (*ptrDst > max)
                    max = *ptrDst;
                ptrDst++;
                ptrSrc++;
            }
        }
    }
}
