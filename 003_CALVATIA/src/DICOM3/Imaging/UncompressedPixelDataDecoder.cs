using CALVATIA.DICOM3.IO;
using System.Collections.Generic;
using System.IO;

namespace CALVATIA.DICOM3.Imaging
{
    internal partial class UncompressedPixelDataDecoder
    {
        protected UncompressedPixelDataDecoder() { }
        public UncompressedPixelDataDecoder(Image image)
        {
            Image = image;
        }

        public Image Image { get; set; }

        public IEnumerable<byte[]> DecodeFrames()
        {
            if (Image.PhotoMatricInterpretation == "MONOCHROME2"
                || Image.PhotoMatricInterpretation == "MONOCHROME1")
            {
                Image.MaxValues = new int[Image.NumberOfFrames];
                Image.MinValues = new int[Image.NumberOfFrames];
            }
            int sampleSize = 1;
            if (Image.BitsAllocated > 8)
                sampleSize = 2;
            if (PhotoMatricInterpretation.IsColor(Image.PhotoMatricInterpretation))
            {
                sampleSize = 3;
            }
            for (int i = 0; i < Image.NumberOfFrames; i++)
            {
                byte[] buffer = new byte[Image.Width * Image.Height * sampleSize];
                using (FileStream stream = new FileStream(Image.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    stream.Position = Image.PixelData + (i * buffer.Length);
                    if (stream.Position % 2 == 1)
                        stream.Position += 1;
                    stream.Read(buffer, 0, buffer.Length);
                }
                DecodeFrame(buffer, i);
                yield return buffer;
            }
        }

        public byte[] DecodeFirstFrame()
        {
            if (Image.PhotoMatricInterpretation == "MONOCHROME2"
                || Image.PhotoMatricInterpretation == "MONOCHROME1")
            {
                Image.MaxValues = new int[Image.NumberOfFrames];
                Image.MinValues = new int[Image.NumberOfFrames];
            }
            int sampleSize = 1;
            if (Image.BitsAllocated > 8)
                sampleSize = 2;
            if (PhotoMatricInterpretation.IsColor(Image.PhotoMatricInterpretation))
            {
                sampleSize = 3;
            }
            byte[] buffer = new byte[Image.Width * Image.Height * sampleSize];
            using (FileStream stream = new FileStream(Image.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Position = Image.PixelData;
                if (stream.Position % 2 == 1)
                    stream.Position += 1;
                stream.Read(buffer, 0, buffer.Length);
            }
            DecodeFrame(buffer, 0);
            return buffer;
        }
    }
}
