namespace CALVATIA.DICOM3.Imaging
{
    internal partial class UncompressedRGBFrameDecoder
    {
        protected UncompressedRGBFrameDecoder() { }
        public UncompressedRGBFrameDecoder(Image image)
        {
            Image = image;
        }

        public Image Image { get; set; }

        public unsafe void DecodeFrame(void* data)
        {
            if (Image.PlanarConfiguration == 1)
                DecodeRGBSeparated(data);
        }

    }
}
