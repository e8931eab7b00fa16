/*
 * Converts YBR_FULL and YBR_FULL_422 frames to RGB in place, three bytes a pixel, row by row in
 * parallel. Both use full-range conversion with Cb and Cr centered on 128, and results are rounded
 * and clamped to 0–255. Any other photometric interpretation is left untouched.
 */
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

                    // When Cb and Cr are both 128 the pixel is gray, so Y is copied to all three
                    // channels. Otherwise, Y 100 with Cr 178 (r = 50) and Cb 128 gives red 100 +
                    // 70.1, rounded to 170.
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

        /// <summary>
        /// Each pair of pixels is stored as Y1 Y2 Cb Cr, full range as in YBR_FULL. The packed
        /// samples are copied out first, because the three-byte pixels take more room.
        /// </summary>
        private unsafe void YBR422DecodeFrame(void* data)
        {
            var width = this.Image.Width;
            var roof = this.Image.Height;
            // The buffer starts with width × height × 2 packed bytes but is written at three bytes
            // a pixel. The packed bytes are therefore copied out before any pixel is written.
            var packed = new byte[width * roof * 2];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)data, packed, 0, packed.Length);
            Parallel.For(0, roof, Util.ParallelOptions, (y) =>
            {
                double y1 = 0;
                double b = 0;
                double r = 0;
                var ptr = (byte*)data + y * width * 3;
                for (var x = 0; x < width; x++)
                {
                    // Pixels 2k and 2k+1 share the four bytes starting at 4k: the even pixel's Y
                    // at offset 0, the odd pixel's Y at 1, then Cb and Cr. Pixel 5 uses Y at 9 and
                    // Cb, Cr at 10 and 11. Pixels are counted over the whole frame, so with an odd
                    // width a pair spans two rows.
                    var pair = (y * width + x) / 2 * 4;
                    y1 = packed[pair + (y * width + x) % 2];
                    b = packed[pair + 2] - 128;
                    r = packed[pair + 3] - 128;

                    *ptr = (byte)Math.Min(255, Math.Max(0, (int)Math.Round((y1 + 1.402 * r))));
                    *(ptr + 1) = (byte)Math.Min(255, Math.Max(0, (int)Math.Round((y1 - 0.34414 * b) - 0.71414 * r)));
                    *(ptr + 2) = (byte)Math.Min(255, Math.Max(0, (int)Math.Round((y1 + 1.772 * b))));
                    ptr += 3;
                }
            });
        }
        #endregion
    }

}
