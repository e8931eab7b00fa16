/*
 * Turns palette color pixel data into interleaved 8-bit RGB, three bytes a pixel, by looking each
 * stored index up in the image's red, green and blue tables. Frames come either from a supplied
 * stream of back-to-back frames or, for the first frame alone, straight from the source file at
 * the image's pixel data offset. Indices take one byte when BitsAllocated is 8 or less and two
 * bytes otherwise. Rows are decoded in parallel by a handler chosen from index size and byte
 * order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALVATIA.DICOM3.IO;

namespace CALVATIA.DICOM3.Imaging
{
    internal class UncompressedPaletteColorPixelDataDecoder
    {
        #region Constructor
        protected UncompressedPaletteColorPixelDataDecoder()
        { }

        /// <summary>
        /// Create a new instance of UncompressedPaletteColorPixelDataDecoder
        /// </summary>
        /// <param name="image">The source Image</param>
        public UncompressedPaletteColorPixelDataDecoder(Image image)
        {
            this.Image = image;
        }

        /// <summary>
        /// Create a new instance of UncompressedPaletteColorPixelDataDecoder
        /// </summary>
        /// <param name="image">The source Image</param>
        /// <param name="pixelData">The Pixel Data stream</param>
        public UncompressedPaletteColorPixelDataDecoder(Image image, System.IO.Stream pixelData)
        {
            this.Image = image;
            this.PixelData = pixelData;
        }
        #endregion

        #region Properties
        public Image Image { get; set; }

        public System.IO.Stream PixelData { get; set; }
        #endregion

        #region Methods
        public IEnumerable<byte[]> DecodeFrames()
        {
            // The tables are loaded onto the image before any frame is read, and every frame then
            // looks up Image.PaletteColorTable.
            this.Image.LoadPaletteColorTable();

            var fs = this.PixelData;
            fs.Position = 0;
            var size = 1;
            if (this.Image.BitsAllocated > 8)
                size = 2;

            for (var i = 0; i < this.Image.NumberOfFrames; i++)
            {
                // For example, a 512×512 image with 16-bit indices has 524288-byte frames, so
                // frame 2 is read from offset 1048576.
                var raw = new byte[this.Image.Width * this.Image.Height * size];
                // Frames follow each other with no padding between them.
                fs.Position = raw.Length * i;

                fs.Read(raw, 0, raw.Length);
                yield return this.DecodeFrame(raw, this.Image.PaletteColorTable.RedTable, this.Image.PaletteColorTable.GreenTable, this.Image.PaletteColorTable.BlueTable);
            }
        }

        public byte[] DecodeFirstFrame()
        {
            this.Image.LoadPaletteColorTable();

            using (var fs = new System.IO.FileStream(this.Image.SourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                // Here Image.PixelData is a file offset. An odd offset other than zero is moved up
                // one byte before reading.
                fs.Position = this.Image.PixelData;
                var size = 1;
                if (this.Image.BitsAllocated > 8)
                    size = 2;

                var raw = new byte[this.Image.Width * this.Image.Height * size];
                if (fs.Position != 0 && fs.Position % 2 == 1)
                    fs.Position++;

                fs.Read(raw, 0, raw.Length);
                return this.DecodeFrame(raw, this.Image.PaletteColorTable.RedTable, this.Image.PaletteColorTable.GreenTable, this.Image.PaletteColorTable.BlueTable);
            }
        }

        public unsafe byte[] DecodeFrame(byte[] src, byte[] reds, byte[] greens, byte[] blues)
        {
            var data = new byte[this.Image.Width * this.Image.Height * 3];

            // Each table shorter than the index range is padded, so any index up to 255 or 65535
            // stays inside the array.
            var entries = this.Image.BitsAllocated > 8 ? 65536 : 256;
            reds = ExpandTable(reds, entries);
            greens = ExpandTable(greens, entries);
            blues = ExpandTable(blues, entries);

            fixed (void* pData = &data[0], pSrc = &src[0], pRed = &reds[0], pGreen = &greens[0], pBlue = &blues[0])
            {
                this.DecodeFrame(pData, pSrc, pRed, pGreen, pBlue);
            }
            return data;
        }

        /// <summary>
        /// Returns the table itself when it is null, empty or already long enough. Otherwise it
        /// copies the table and repeats the last entry to the end. For example, a 4096-entry table
        /// grown to 65536 maps every index from 4096 upward to entry 4095's value.
        /// </summary>
        private static byte[] ExpandTable(byte[] table, int entries)
        {
            if (table == null || table.Length == 0 || table.Length >= entries)
                return table;

            var expanded = new byte[entries];
            Array.Copy(table, expanded, table.Length);
            var last = table[table.Length - 1];
            for (var i = table.Length; i < entries; i++)
                expanded[i] = last;
            return expanded;
        }


        /// <summary>
        /// Each row writes only its own width × 3 output bytes and reads only its own source row,
        /// so rows can run in parallel without sharing output.
        /// </summary>
        private unsafe void DecodeFrame(void* data, void* src, void* red, void* green, void* blue)
        {
            Parallel.For(0, this.Image.Height, Util.ParallelOptions, (y) =>
            {
                this.GetDecodePaletteColorHandler().Invoke(y, data, src, red, green, blue);
            });
        }

        /// <summary>
        /// The handler is picked again for every row inside the parallel loop. Only the big-endian
        /// transfer syntax UID gets the high-byte-first reader.
        /// </summary>
        private unsafe DecodePaletteColorHandler GetDecodePaletteColorHandler()
        {
            if (this.Image.BitsAllocated > 8)
            {
                if (this.Image.TransferSyntaxUID == "1.2.840.10008.1.2.2")
                    return this.DecodePaletteColor16bitBigEndian;
                else
                    return this.DecodePaletteColor16bit;
            }
            else
                return this.DecodePaletteColor8bit;
        }

        private unsafe void DecodePaletteColor8bit(int y, void* data, void* src, void* red, void* green, void* blue)
        {
            var pr = (byte*)red;
            var pb = (byte*)blue;
            var pg = (byte*)green;

            var dst = (byte*)data + y * this.Image.Width * 3;
            var pSrc = (byte*)src + y * this.Image.Width;
            byte val = 0;
            for (var x = 0; x < this.Image.Width; x++)
            {
                val = *pSrc;
                *dst = pr[val];
                *(dst + 1) = pg[val];
                *(dst + 2) = pb[val];

                dst += 3;
                pSrc++;
            }
        }

        private unsafe void DecodePaletteColor16bit(int y, void* data, void* src, void* red, void* green, void* blue)
        {
            var pr = (byte*)red;
            var pb = (byte*)blue;
            var pg = (byte*)green;

            var dst = (byte*)data + y * this.Image.Width * 3;
            // Two-byte indices are read in the machine's native byte order, starting width indices
            // into the source for each row.
            var pSrc = (ushort*)((short*)src + y * this.Image.Width);
            ushort val = 0;
            for (var x = 0; x < this.Image.Width; x++)
            {
                val = *pSrc;
                *dst = pr[val];
                *(dst + 1) = pg[val];
                *(dst + 2) = pb[val];

                dst += 3;
                pSrc++;
            }
        }

        private unsafe void DecodePaletteColor16bitBigEndian(int y, void* data, void* src, void* red, void* green, void* blue)
        {
            var pr = (byte*)red;
            var pb = (byte*)blue;
            var pg = (byte*)green;

            var dst = (byte*)data + y * this.Image.Width * 3;
            var pSrc = (byte*)src + y * this.Image.Width * 2;
            ushort val = 0;
            for (var x = 0; x < this.Image.Width; x++)
            {
                // The high byte is read first, then pSrc advances to the low byte; with the
                // increment below, each pixel moves two bytes. For example, bytes 0x01 0x02 give
                // index 258.
                val = (ushort)(*pSrc << 8 | *(++pSrc));
                *dst = pr[val];
                *(dst + 1) = pg[val];
                *(dst + 2) = pb[val];

                dst += 3;
                pSrc++;
            }
        }
        #endregion

        #region Delegates
        private unsafe delegate void DecodePaletteColorHandler(int y, void* data, void* src, void* red, void* green, void* blue);
        #endregion
    }
}
