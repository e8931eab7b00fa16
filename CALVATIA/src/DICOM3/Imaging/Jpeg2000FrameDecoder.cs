using System;
using System.IO;
using OpenJpeg;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Decodes one JPEG 2000 frame (1.2.840.10008.1.2.4.90/.91) with the OpenJPEG port of the
    /// PdfPig.Filters.Jpx.OpenJpeg package.
    /// </summary>
    internal class Jpeg2000FrameDecoder
    {
        private static JPXImage Decode(Stream input)
        {
            var info = new CompressionInfo(true, CodecFormat.Jpeg2K);
            info.SetupDecoder(info.OpenCIO(input, true), new DecompressionParameters());
            JPXImage image;
            // Decode runs only after the header was read; either failure throws rather than
            // returning a half-filled image.
            if (!info.ReadHeader(out image) || !info.Decode(image))
                throw new InvalidDataException("JPEG 2000 frame can not be decoded.");
            info.EndDecompress();
            return image;
        }

        /// <summary>
        /// Limits a sample to 0..255 before the byte cast, so 300 gives 255 and -4 gives 0 instead
        /// of wrapping to 44 and 252.
        /// </summary>
        private static int Clamp(int value) => Math.Max(0, Math.Min(255, value));

        /// <summary>
        /// Interleaved RGB, one byte a sample.
        /// </summary>
        public byte[] ColorFrameDecode(Stream input)
        {
            var components = Decode(input).Components;
            var length = components[0].Data.Length;
            var data = new byte[length * 3];
            for (int i = 0; i < length; i++)
                for (int c = 0; c < 3; c++)
                    data[i * 3 + c] = (byte)Clamp(components[Math.Min(c, components.Length - 1)].Data[i]);
            return data;
        }

        /// <summary>
        /// One byte a sample, or two little-endian bytes when more than 8 bits are stored.
        /// </summary>
        public byte[] MonochromeFrameDecode(Stream input, int bitsStored, bool unsigned, out int max, out int min)
        {
            var samples = Decode(input).Components[0].Data;
            var wide = bitsStored > 8;
            var data = new byte[samples.Length * (wide ? 2 : 1)];
            max = int.MinValue;
            min = int.MaxValue;
            for (int i = 0; i < samples.Length; i++)
            {
                var value = samples[i];
                max = Math.Max(max, value);
                min = Math.Min(min, value);
                if (wide)
                {
                    // Low byte first; bits above the sixteenth are dropped.
                    data[i * 2] = (byte)value;
                    data[i * 2 + 1] = (byte)(value >> 8);
                }
                else
                {
                    data[i] = (byte)value;
                }
            }
            return data;
        }
    }
}
