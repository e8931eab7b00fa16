using System;
using System.Threading.Tasks;

namespace CALVATIA.DICOM3.Imaging
{
    internal class UncompressedYBRFrameDecoder
    {

        #region Constructor
        protected UncompressedYBRFrameDecoder()
        { }

        /// <summary>
        /// Create a new instance of UncompressedYBRFrameDecoder
        /// </summary>
        /// <param name="image">The source Image</param>
        public UncompressedYBRFrameDecoder(Image image)
        {
            this.Image = image;
        }
        #endregion

        #region Properties
        public Image Image { get; set; }
        #endregion

        #region YBR
        public unsafe void DecodeFrame(void* data)
        {
            if (this.Image.PhotometricInterpretation == "YBR_FULL")
                this.YBRFullDecodeFrame(data);
            else if (this.Image.PhotometricInterpretation == "YBR_FULL_422")
                this.YBR422DecodeFrame(data);
        }

        private unsafe void YBRFullDecodeFrame(void* data)
        {
            var width = this.Image.Width;
            var roof = this.Image.Height;
            Parallel.For(0, roof, Util.ParallelOptions, (y) =>
            {
                double y1 = 0;
                double b = 0;
                double r = 0;
                var ptr = (byte*)data + y * width * 3;
                for (var x = 0; x < width; x++)
                {
                    y1 = *ptr;
                    b = *(ptr + 1) - 128;
                    r = *(ptr + 2) - 128;

                    if (r == 0 && b == 0)
                    {
                        *ptr = (byte)y1;
                        *(ptr + 1) = (byte)y1;
                        *(ptr + 2) = (byte)y1;
                    }
                    else
                    {
                        *ptr = (byte)Math.Min(255, Math.Max(0, (int)Math.Round((y1 + 1.402 * r))));
                        *(ptr + 1) = (byte)Math.Min(255, Math.Max(0, (int)Math.Round((y1 - 0.34414 * b) - 0.71414 * r)));
                        *(ptr + 2) = (byte)Math.Min(255, Math.Max(0, (int)Math.Round((y1 + 1.772 * b))));
                    }
                    ptr += 3;
                }
            });
        }

        private unsafe void YBR422DecodeFrame(void* data)
        {
            var width = this.Image.Width;
            var roof = this.Image.Height;
            Parallel.For(0, roof, Util.ParallelOptions, (y) =>
            {
                double y1 = 0;
                double b = 0;
                double r = 0;
                var ptr = (byte*)data + y * width * 3;
                for (var x = 0; x < width; x++)
                {
                    y1 = *ptr - 16;
                    b = *(ptr + 1) - 128;
                    r = *(ptr + 2) - 128;

                    *ptr = (byte)Math.Min(255, Math.Max(0, (int)(298 * y1 + 409 * r + 128) >> 8));
                    *(ptr + 1) = (byte)Math.Min(255, Math.Max(0, (int)(298 * y1 - 100 * b - 208 * r + 128) >> 8));
                    *(ptr + 2) = (byte)Math.Min(255, Math.Max(0, (int)(298 * y1 + 516 * b + 128) >> 8));
                    ptr += 3;
                }
            });
        }
        #endregion
    }

}
