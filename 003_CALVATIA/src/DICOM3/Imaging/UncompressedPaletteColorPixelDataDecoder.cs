using CALVATIA.DICOM3.IO;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
namespace CALVATIA.DICOM3.Imaging
{
    internal partial class UncompressedPaletteColorPixelDataDecoder
    {
        protected UncompressedPaletteColorPixelDataDecoder() { }
        public UncompressedPaletteColorPixelDataDecoder(Image image)
        {
            Image = image;
        }

        public Image Image { get; set; }

        public IEnumerable<byte[]> DecodeFrames()
        {
            Image.LoadPaletteColorTable();
            int entries = Image.BitsAllocated > 8 ? 0x10000 : 0x100;
            byte[] red = ExpandTable(Image.PaletteColorTable.RedTable, entries);
            byte[] green = ExpandTable(Image.PaletteColorTable.GreenTable, entries);
            byte[] blue = ExpandTable(Image.PaletteColorTable.BlueTable, entries);
            using (FileStream stream = new FileStream(Image.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Position = Image.PixelData;
                for (int i = 0; i < Image.NumberOfFrames; i++)
                {
                    int sampleSize = 1;
                    if (Image.BitsAllocated > 8)
                        sampleSize = 2;
                    byte[] buffer = new byte[Image.Width * Image.Height * sampleSize];
                    stream.Position = Image.PixelData + (long)buffer.Length * i;
                    if (stream.Position % 2 == 1)
                        stream.Position += 1;
                    stream.Read(buffer, 0, buffer.Length);
                    yield return DecodeFrame(buffer, red, green, blue);
                }
            }
        }

        public byte[] DecodeFirstFrame()
        {
            Image.LoadPaletteColorTable();
            using (FileStream stream = new FileStream(Image.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Position = Image.PixelData;
                int sampleSize = 1;
                if (Image.BitsAllocated > 8)
                    sampleSize = 2;
                byte[] buffer = new byte[Image.Width * Image.Height * sampleSize];
                if (stream.Position % 2 == 1)
                    stream.Position += 1;
                stream.Read(buffer, 0, buffer.Length);
                int entries = Image.BitsAllocated > 8 ? 0x10000 : 0x100;
                return DecodeFrame(buffer,
                    ExpandTable(Image.PaletteColorTable.RedTable, entries),
                    ExpandTable(Image.PaletteColorTable.GreenTable, entries),
                    ExpandTable(Image.PaletteColorTable.BlueTable, entries));
            }
        }

        static byte[] ExpandTable(byte[] table, int entries)
        {
            if (table != null && table.Length >= entries)
                return table;
            byte[] result = new byte[entries];
            if (table != null)
                System.Buffer.BlockCopy(table, 0, result, 0, table.Length);
            return result;
        }

        unsafe void DecodeFrame(void* data, void* src, void* red, void* green, void* blue)
        {
            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = Util.ProcessorCount;
            Parallel.For(0, Image.Height, options, y =>
            {
                GetDecodePaletteColorHandler().Invoke(y, data, src, red, green, blue);
            });

        }

        unsafe delegate void DecodePaletteColorHandler(int y, void* data, void* src, void* red, void* green, void* blue);

        unsafe DecodePaletteColorHandler GetDecodePaletteColorHandler()
        {
            if (Image.BitsAllocated > 8)
            {
                if (Image.TransferSyntaxUID == "1.2.840.10008.1.2.2")
                    return DecodePaletteColor16bitBigEndian;
                else
                    return DecodePaletteColor16bit;
            }

            return DecodePaletteColor8bit;
        }

        unsafe void DecodePaletteColor8bit(int y, void* data, void* src, void* red, void* green, void* blue)
        {
            byte* ptrRed = (byte*)red;
            byte* ptrGreen = (byte*)green;
            byte* ptrBlue = (byte*)blue;
            byte* ptrColor = (byte*)data + y * Image.Width * 3;
            byte* ptrPixel = (byte*)src + y * Image.Width;
            byte index = 0;

            for (int x = 0; x < Image.Width; x++)
            {
                index = *ptrPixel;
                *ptrColor = ptrRed[index];
                ptrColor[1] = ptrGreen[index];
                ptrColor[2] = ptrBlue[index];
                ptrColor += 3;
                ptrPixel++;
            }
        }

        unsafe void DecodePaletteColor16bit(int y, void* data, void* src, void* red, void* green, void* blue)
        {
            byte* ptrRed = (byte*)red;
            byte* ptrGreen = (byte*)green;
            byte* ptrBlue = (byte*)blue;
            byte* ptrColor = (byte*)data + y * Image.Width * 3;
            ushort* ptrPixel = (ushort*)((short*)src + y * Image.Width);
            ushort index = 0;

            for (int x = 0; x < Image.Width; x++)
            {
                index = *ptrPixel;
                *ptrColor = ptrRed[index];
                ptrColor[1] = ptrGreen[index];
                ptrColor[2] = ptrBlue[index];
                ptrColor += 3;
                ptrPixel++;
            }
        }

        unsafe void DecodePaletteColor16bitBigEndian(int y, void* data, void* src, void* red, void* green, void* blue)
        {
            byte* ptrRed = (byte*)red;
            byte* ptrGreen = (byte*)green;
            byte* ptrBlue = (byte*)blue;
            byte* ptrColor = (byte*)data + y * Image.Width * 3;
            byte* ptrPixel = (byte*)src + y * Image.Width * 2;
            ushort index = 0;

            for (int x = 0; x < Image.Width; x++)
            {
                index = (ushort)((*ptrPixel << 8) | *(++ptrPixel));
                *ptrColor = ptrRed[index];
                ptrColor[1] = ptrGreen[index];
                ptrColor[2] = ptrBlue[index];
                ptrColor += 3;
                ptrPixel++;
            }
        }
    }
}
