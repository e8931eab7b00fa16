/*
 * Converts a color frame stored plane by plane (all red, then all green, then all blue) into
 * interleaved RGB in the same buffer. Only frames with PlanarConfiguration 1 are changed, and not
 * for YBR_FULL or one excluded transfer syntax UID. Every other frame is left as read.
 */
using System.Threading.Tasks;

namespace CALVATIA.DICOM3.Imaging
{
    internal class UncompressedRGBFrameDecoder
    {

        #region Constructor
        protected UncompressedRGBFrameDecoder()
        { }

        /// <summary>
        /// Create a new instance of UncompressedRGBFrameDecoder
        /// </summary>
        /// <param name="image">The source Image</param>
        public UncompressedRGBFrameDecoder(Image image)
        {
            this.Image = image;
        }
        #endregion

        #region Properties
        public Image Image { get; set; }
        #endregion

        #region Methods

        #region RGB
        public unsafe void DecodeFrame(void* data)
        {
            if (this.Image.PlanarConfiguration == 1
                    && this.Image.PhotometricInterpretation != "YBR_FULL"
                    && this.Image.TransferSyntaxUID != "1.2.840.10008.1.2.5")
            {
                this.DecodeRGBSeparated(data);
            }
        }

        /// <summary>
        /// Each plane is spread into every third byte of a temporary buffer, with planes and rows
        /// in parallel, and the result is then copied back over the input. Writing in place would
        /// overwrite plane bytes not yet read. For a 2-pixel image, R1 R2 G1 G2 B1 B2 becomes R1 G1
        /// B1 R2 G2 B2.
        /// </summary>
        private unsafe void DecodeRGBSeparated(void* data)
        {
            var width = this.Image.Width;
            var height = this.Image.Height;
            var roof = width * height;

            var buffer = new byte[roof * 3];
            fixed (void* pDst = &buffer[0])
            {
                var ptr2 = (byte*)pDst;
                Parallel.For(0, 3, Util.ParallelOptions, (i) =>
                {
                // Plane i starts i × width × height bytes into the input. Each plane's rows write
                // only byte i of each output triple, so parallel writers never touch the same
                // byte.
                var sep = (byte*)data + roof * i;
                Parallel.For(0, height, Util.ParallelOptions, (y) =>
                {
                    var pSep = sep + y * width;
                    var ptr = ptr2 + y * width * 3 + i;
                    for (var x = 0; x < width; x++)
                    {
                        *ptr = *pSep;
                        ptr += 3;
                        pSep++;
                    }
                });
            });

                // This runs only after the nested parallel loops above return, so the temporary
                // buffer is complete before it is copied back.
                Parallel.For(0, height, Util.ParallelOptions, (y) =>
                {
                    var ptr = (byte*)data + y * width * 3;
                    var pSrc = ptr2 + y * width * 3;
                    for (var i = 0; i < width; i++)
                    {
                        *ptr = *pSrc;
                        *(ptr + 1) = *(pSrc + 1);
                        *(ptr + 2) = *(pSrc + 2);
                        ptr += 3;
                        pSrc += 3;
                    }
                });
            }
        }
        #endregion
        #endregion
    }

}
