/*
 * Reads uncompressed pixel frames and passes each one, in place, to the frame decoder for its
 * photometric interpretation: monochrome, YBR, or otherwise the RGB decoder. DecodeFrames reads
 * consecutive frames from a supplied stream and yields each decoded buffer. DecodeFirstFrame reads
 * one frame straight from the source file, first loading a VOI LUT from the offset recorded on the
 * image when none is loaded yet. For monochrome images, both paths reset the per-frame MaxValues
 * and MinValues arrays that the monochrome decoder fills.
 */
using System;
using System.Collections.Generic;
using CALVATIA.DICOM3.IO;

namespace CALVATIA.DICOM3.Imaging
{
    internal class UncompressedPixelDataDecoder
    {
        #region Constructor
        protected UncompressedPixelDataDecoder()
        { }

        /// <summary>
        /// Create a new instance of UncompressedPixelDataDecoder
        /// </summary>
        /// <param name="image">The source Image</param>
        public UncompressedPixelDataDecoder(Image image)
        {
            this.Image = image;
        }

        /// <summary>
        /// Create a new instance of UncompressedPixelDataDecoder
        /// </summary>
        /// <param name="image">The source Image</param>
        /// <param name="pixelData">The Pixel Data stream</param>
        public UncompressedPixelDataDecoder(Image image, System.IO.Stream pixelData)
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
            if (this.Image.PhotometricInterpretation == "MONOCHROME2" || this.Image.PhotometricInterpretation == "MONOCHROME1")
            {
                this.Image.MaxValues = new int[this.Image.NumberOfFrames];
                this.Image.MinValues = new int[this.Image.NumberOfFrames];
            }

            // size is bytes a pixel, checked in this order: 3 for color of any depth, 4 for
            // 32-bit, 2 above 8 bits, 1/8 for single-bit images, and otherwise 1.
            var size = 1.0;
            if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
                size = 3.0;
            else if (this.Image.BitsAllocated == 32)
                size = 4.0;
            else if (this.Image.BitsAllocated > 8)
                size = 2.0;
            else if (this.Image.BitsAllocated == 1 && this.Image.BitsStored == 1)
                size = 0.125;

            if (this.PixelData != null)
            {
                for (var i = 0; i < this.Image.NumberOfFrames; i++)
                {
                    // YBR_FULL_422 stores two bytes a pixel and is decoded to three in the same array.
                    var length = (int)Math.Ceiling(this.Image.Width * this.Image.Height * (this.Image.PhotometricInterpretation == "YBR_FULL_422" ? 2.0 : size));
                    // The buffer holds at least one byte a pixel even when fewer bytes are read. A
                    // 10×10 single-bit frame reads 13 bytes into a 100-byte buffer, and
                    // YBR_FULL_422 reads 2 bytes a pixel into a buffer of 3.
                    var raw = new byte[(int)(this.Image.Width * this.Image.Height * Math.Max(1.0, size))];
                    // Reading continues from the stream's current position, so frames are taken
                    // one after another from wherever the stream was left.
                    this.PixelData.Read(raw, 0, length);
                    this.DecodeFrame(raw, i);
                    // Each frame is a new array, so callers may keep earlier frames while later
                    // ones are decoded.
                    yield return raw;
                }
            }
        }


        /// <summary>
        /// For monochrome images, the frame's maximum and minimum go into MaxValues and MinValues
        /// at frameIndex, so DecodeFrames or DecodeFirstFrame must have created those arrays first.
        /// </summary>
        public unsafe void DecodeFrame(byte[] src, int frameIndex)
        {
            fixed (void* pBuffer = &src[0])
            {
                if (this.Image.PhotometricInterpretation == "MONOCHROME1" || this.Image.PhotometricInterpretation == "MONOCHROME2")
                    new UncompressedMonochromeFrameDecoder(this.Image).DecodeFrame(pBuffer, out this.Image.MaxValues[frameIndex], out this.Image.MinValues[frameIndex]);
                else if (this.Image.PhotometricInterpretation == "YBR_FULL" || this.Image.PhotometricInterpretation == "YBR_FULL_422")
                    new UncompressedYBRFrameDecoder(this.Image).DecodeFrame(pBuffer);
                else
                    new UncompressedRGBFrameDecoder(this.Image).DecodeFrame(pBuffer);
            }
        }

        public byte[] DecodeFirstFrame()
        {
            if (this.Image.PhotometricInterpretation == "MONOCHROME2" || this.Image.PhotometricInterpretation == "MONOCHROME1")
            {
                this.Image.MaxValues = new int[this.Image.NumberOfFrames];
                this.Image.MinValues = new int[this.Image.NumberOfFrames];
            }

            // Sizes here are whole bytes only, so a single-bit image gets one byte a pixel and
            // YBR_FULL_422 is read at three.
            var size = 1;
            if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
                size = 3;
            else if (this.Image.BitsAllocated == 32)
                size = 4;
            else if (this.Image.BitsAllocated > 8)
                size = 2;

            var raw = new byte[this.Image.Width * this.Image.Height * size];
            using (var fs = new System.IO.FileStream(this.Image.SourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                // A VOI LUT is read only when the image records a positive offset for it and none
                // is loaded yet. Only a VOI LUT sequence found at that offset is used, and it is
                // read with the image's transfer syntax.
                if (this.Image.VOILUT != null && this.Image.VOILUT > 0 && this.Image.VOILUTData == null)
                {
                    fs.Position = (long)this.Image.VOILUT;
                    using (var er = new ElementReader(fs, this.Image.TransferSyntaxUID, true))
                    {
                        var e = er.Read();
                        if (e.Tag == Tag.VOI_LUT_SEQUENCE)
                        {
                            this.Image.VOILUTData = new VOILUT();
                            foreach (var item in er.Read(e))
                            {
                                if (item.HasItems)
                                {
                                    // The rule matches Load. Within an item, the first descriptor
                                    // whose three values all parse as unsigned 16-bit numbers, in
                                    // the order count, first mapped value, bits, enables that
                                    // item's LUT data, and Data is kept from the first item that
                                    // supplies it.
                                    var isValid = false;
                                    foreach (var sq in er.Read(item))
                                    {
                                        switch (sq.Tag)
                                        {
                                            case Tag.LUT_DESCRIPTOR:
                                                if (!isValid)
                                                {
                                                    var arr = CALVATIA.DICOM3.Util.DataReader.ReadStringArray(sq);
                                                    if (arr != null && arr.Length == 3)
                                                    {
                                                        isValid = true;
                                                        var val = new ushort[3];
                                                        for (var i = 0; i < val.Length; i++)
                                                        {
                                                            if (ushort.TryParse(arr[i], out ushort s))
                                                            {
                                                                val[i] = s;
                                                            }
                                                            else
                                                                isValid = false;
                                                        }

                                                        if (isValid)
                                                        {
                                                            this.Image.VOILUTData.DescriptorCount = val[0];
                                                            this.Image.VOILUTData.DescriptorFirstValue = val[1];
                                                            this.Image.VOILUTData.DescriptorBitsStored = val[2];
                                                        }
                                                    }
                                                }
                                                break;
                                            case Tag.LUT_EXPLANATION:
                                                this.Image.VOILUTData.Explanation = CALVATIA.DICOM3.Util.DataReader.ReadString(sq);
                                                break;
                                            case Tag.LUT_DATA:
                                                if (isValid && this.Image.VOILUTData.Data == null)
                                                {
                                                    var raw2 = new byte[(int)sq.Data.Length];
                                                    using (var lutStream = sq.Data.GetStream())
                                                        lutStream.Read(raw2, 0, (int)sq.Data.Length);
                                                    this.Image.VOILUTData.Data = ScaleFilter.GetVOILUT(raw2, this.Image.VOILUTData.DescriptorFirstValue, this.Image.VOILUTData.DescriptorBitsStored, this.Image.VOILUTData.DescriptorCount, this.Image.TransferSyntaxUID == "1.2.840.10008.1.2.2", this.Image.PixelRepresentation != 0);
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Image.PixelData is the file offset of the pixel data. An odd offset is moved up
                // to the next even byte, so 1001 becomes 1002.
                fs.Position = this.Image.PixelData;
                if (fs.Position % 2 == 1)
                    fs.Position++;

                fs.Read(raw, 0, raw.Length);
            }

            this.DecodeFrame(raw, 0);
            return raw;
        }
        #endregion
    }
}
