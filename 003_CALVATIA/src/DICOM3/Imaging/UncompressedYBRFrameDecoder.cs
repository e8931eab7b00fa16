using System.Threading.Tasks;
namespace CALVATIA.DICOM3.Imaging
{
    internal class UncompressedYBRFrameDecoder
    {
        protected UncompressedYBRFrameDecoder() { }
        public UncompressedYBRFrameDecoder(Image image)
        {
            Image = image;
        }

        public Image Image { get; set; }

        public unsafe void DecodeFrame(void* data)
        {
            if (Image.PhotoMatricInterpretation == "YBR_FULL")
                YBRFullDecodeFrame(data);
            if (Image.PhotoMatricInterpretation == "YBR_FULL_422")
                YBR422DecodeFrame(data);
        }

        unsafe void YBRFullDecodeFrame(void* data)
        {
            int width = Image.Width;
            int height = Image.Height;
            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = Util.ProcessorCount;

            Parallel.For(0, height, options, y =>
            {
                int R = 0;
                int B = 0;
                int G = 0;
                byte* ptr = (byte*)data + y * width * 3;

                for (int x = 0; x < width; x++)
                {
                    R = *ptr;
                    G = *(ptr + 1) - 128;
                    B = *(ptr + 2) - 128;
                    *ptr = (byte)(R + 1.402 * B);
                    *(ptr + 1) = (byte)(R - 0.34414 * G - 0.71414 * B);
                    *(ptr + 2) = (byte)(R + 1.772 * G);
                    ptr += 3;
                }
            });
        }

        unsafe void YBR422DecodeFrame(void* data)
        {
            int width = Image.Width;
            int height = Image.Height;
            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = Util.ProcessorCount;

            Parallel.For(0, height, options, y =>
            {
                int R = 0;
                int B = 0;
                int G = 0;
                byte* ptr = (byte*)data + y * width * 3;

                for (int x = 0; x < width; x++)
                {
                    R = *ptr - 16;
                    G = *(ptr + 1) - 128;
                    B = *(ptr + 2) - 128;
                    *ptr = (byte)((298 * R + 409 * B + 128) / 256);
                    *(ptr + 1) = (byte)((298 * R - 100 * G - 208 * B + 128) / 256);
                    *(ptr + 2) = (byte)((298 * R + 516 * G + 128) / 256);
                    ptr += 3;
                }
            });
        }
    }
}
