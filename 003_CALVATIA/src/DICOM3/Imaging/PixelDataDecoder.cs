using System.Collections.Generic;
namespace CALVATIA.DICOM3.Imaging
{
    public class PixelDataDecoder
    {
        public PixelDataDecoder() { }
        public PixelDataDecoder(Image image)
        {
            Image = image;
        }
        public Image Image { get; set; }

        public IEnumerable<byte[]> DecodeFrames()
        {
            if (Image.Uncompressed)
                return new UncompressedPixelDataDecoder(Image).DecodeFrames();
            if (Image.UncompressedPaletteColor)
                return new UncompressedPaletteColorPixelDataDecoder(Image).DecodeFrames();
            return new CompressedPixelDataDecoder(Image).DecodeFrames();
        }

        public byte[] DecodeFirstFrame()
        {
            if (Image.Uncompressed)
                return new UncompressedPixelDataDecoder(Image).DecodeFirstFrame();
            if (Image.UncompressedPaletteColor)
                return new UncompressedPaletteColorPixelDataDecoder(Image).DecodeFirstFrame();
            return new CompressedPixelDataDecoder(Image).DecodeFirstFrame();
        }
    }
}
