using System;
using System.IO;

namespace CALVATIA.DICOM3.Imaging
{
    internal class RLEFrameDecoder
    {
        private const int MaxSegments = 15;

        private byte[] _buffer = new byte[4];

        protected RLEFrameDecoder() : base()
        {
        }

        public RLEFrameDecoder(Image image)
        {
            Image = image;
        }

        public Image Image { get; set; }

        private int GetInt32(Stream stream)
        {
            stream.Read(_buffer, 0, 4);
            return BitConverter.ToInt32(_buffer, 0);
        }

        public byte[] DecodeFrame(Stream input, int frameIndex)
        {
            var dst = Decode(input);

            if (Image.PhotoMatricInterpretation == PhotoMatricInterpretation.PALETTE_COLOR)
                return new UncompressedPaletteColorPixelDataDecoder(Image).DecodeFrame(dst, Image.PaletteColorTable.RedTable, Image.PaletteColorTable.GreenTable, Image.PaletteColorTable.BlueTable);
            else
                new UncompressedPixelDataDecoder(Image).DecodeFrame(dst, frameIndex);

            return dst;
        }

        private byte[] Decode(Stream input)
        {
            var width = Image.Width;
            var height = Image.Height;

            var numberOfSegment = GetInt32(input);
            if (numberOfSegment < 1 || numberOfSegment > MaxSegments)
                throw new InvalidDataException("Invalid number of RLE segments: " + numberOfSegment);

            var segmentPositions = new int[numberOfSegment];
            var tmpPositions = new int[numberOfSegment];
            for (var i = 0; i < numberOfSegment; i++)
            {
                tmpPositions[i] = GetInt32(input);
                if (tmpPositions[i] < 0 || tmpPositions[i] > input.Length)
                    throw new InvalidDataException("Invalid RLE segment offset: " + tmpPositions[i]);
            }
            while (input.Position < tmpPositions[0])
            {
                if (input.ReadByte() == -1)
                    break;
            }

            byte[] dst;
            using (var output = new MemoryStream())
            {
                var n = 0;
                sbyte s = 0;
                var count = 0;

                while (input.Position < input.Length)
                {
                    n = input.ReadByte();
                    if (n == -1)
                        break;

                    s = (sbyte)n;
                    if (s != -128)
                    {
                        if (s < 0)
                        {
                            n = input.ReadByte();
                            for (var i = 0; i <= s * -1; i++)
                            {
                                output.WriteByte((byte)n);
                                count++;
                            }
                        }
                        else
                        {
                            for (var i = 0; i <= s; i++)
                            {
                                output.WriteByte((byte)input.ReadByte());
                                count++;
                            }
                        }
                    }

                    for (var i = 0; i < numberOfSegment; i++)
                    {
                        if (input.Position == (tmpPositions[i] - 1))
                            n = input.ReadByte();
                        if (input.Position == tmpPositions[i])
                        {
                            if (count != width)
                            {
                                for (var j = count; j < width; j++)
                                    output.WriteByte(0);
                                count = width;
                            }
                            segmentPositions[i] = (int)output.Position;
                        }
                    }

                    if (count == width)
                        count = 0;
                }

                output.Flush();

                output.Position = 0;
                dst = new byte[output.Length];

                var pixelCount = (long)width * height;
                for (var i = 0; i < numberOfSegment; i++)
                {
                    output.Position = segmentPositions[i];
                    for (long j = 0; j < pixelCount; j++)
                    {
                        var index = j * numberOfSegment + i;
                        if (index >= dst.Length)
                            break;
                        dst[index] = (byte)output.ReadByte();
                    }
                }
            }

            return dst;
        }
    }
}
