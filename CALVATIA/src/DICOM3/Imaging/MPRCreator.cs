/*
 * Builds the description of a sagittal or coronal image from a stack of axial slices, and
 * resamples pixel rows vertically. Each Create method replaces the shared Image property with a
 * new Image. Its tags are copied from Images[0], and its height is stretched by slice thickness
 * over in-plane pixel spacing. ScaleHeight and DecodeRow8bit read pixel format and width from that
 * Image, so a Create method must run before them. Dispose releases the streams held in _streams
 * once.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CALVATIA.DICOM3.Imaging
{
    public unsafe class MPRCreator : IDisposable
    {
        /// <summary>
        /// Streams owned by this instance. Dispose disposes each non-null entry and clears the
        /// field.
        /// </summary>
        private Stream[] _streams;

        /// <summary>
        /// Coefficients of the cubic kernel in Weight: a is the kernel parameter, and a2 and a3
        /// hold a + 2 and a + 3 for the kernel's inner piece.
        /// </summary>
        private const double a = -1.0;
        private const double a2 = 1.0;
        private const double a3 = 2.0;
        private const double a4 = -4.0;
        private const double a5 = -5.0;
        private const double a8 = -8.0;

        protected MPRCreator() { }
        /// <summary>
        /// Stores the slice array as given. Each Create method reads its tags from Images[0] and
        /// uses Images.Length as the slice count, so the array must hold at least one image.
        /// </summary>
        public MPRCreator(Image[] images)
        {
            this.Images = images;
        }

        public Image[] Images { get; set; }

        /// <summary>
        /// The image built by the most recent Create call. Each call replaces it with a new object
        /// rather than updating it, and the scaling and decoding helpers take their format and
        /// width from it.
        /// </summary>
        public Image Image { get; set; }

        /// <summary>
        /// Width is the axial image's height. Height is the slice count times the number of pixel
        /// rows one slice thickness spans at the row spacing PixelSpacing.Y. Orientation, position,
        /// rescale and window settings are copied unchanged from the first slice.
        /// </summary>
        private void CreateSagittalImage(int index)
        {
            this.Image = new Image();

            this.Image.TransferSyntaxUID = this.Images[0].TransferSyntaxUID;
            this.Image.BitsAllocated = this.Images[0].BitsAllocated;
            this.Image.BitsStored = this.Images[0].BitsStored;
            this.Image.HighBit = this.Images[0].HighBit;

            this.Image.ImageOrientationPatient = this.Images[0].ImageOrientationPatient;
            this.Image.ImagePositionPatient = this.Images[0].ImagePositionPatient;

            this.Image.ImageType = this.Images[0].ImageType;
            if (!string.IsNullOrEmpty(this.Image.ImageType))
            {
                // Marks the type as derived and sagittal by plain text replacement; a type string
                // without these tokens passes through unchanged.
                this.Image.ImageType = this.Image.ImageType.Replace("ORIGINAL", "DIRIVED");
                this.Image.ImageType = this.Image.ImageType.Replace("AXIAL", "SAGITTAL");
            }
            // Instance numbers are 1-based, so index 0 becomes instance 1.
            this.Image.InstanceNumber = index + 1;
            this.Image.LossyImageCompression = this.Images[0].LossyImageCompression;
            this.Image.NumberOfFrames = 1;
            this.Image.PatientOrientation = this.Images[0].PatientOrientation;
            this.Image.PhotometricInterpretation = this.Images[0].PhotometricInterpretation;
            this.Image.PixelAspectRatio = this.Images[0].PixelAspectRatio;
            this.Image.PixelData = 1;
            this.Image.PixelRepresentation = this.Images[0].PixelRepresentation;
            this.Image.PixelSpacing = this.Images[0].PixelSpacing;
            this.Image.PlanarConfiguration = this.Images[0].PlanarConfiguration;
            this.Image.RescaleIntercept = this.Images[0].RescaleIntercept;
            this.Image.RescaleSlope = this.Images[0].RescaleSlope;
            this.Image.RescaleType = this.Images[0].RescaleType;
            this.Image.SamplesPerPixel = this.Images[0].SamplesPerPixel;
            this.Image.SliceLocation = this.Images[0].SliceLocation;
            this.Image.SliceThickness = this.Images[0].SliceThickness;

            // Stretch factor: 100 slices of thickness 2.5 with row spacing 0.5 give z = 5 and a
            // height of 500. Without a thickness or a positive spacing, z stays 1 and the height
            // equals the slice count.
            double z = 1;
            if (this.Image.PixelSpacing.Y > 0)
            {
                if (this.Image.SliceThickness != null)
                {
                    z = this.Image.SliceThickness.Value / this.Image.PixelSpacing.Y;
                }
            }
            // The cast truncates, so 3 slices with z = 2.4 give 7.2 and a height of 7.
            this.Image.Height = (int)(this.Images.Length * z);

            this.Image.SpacingBetweenSlices = this.Images[0].SpacingBetweenSlices;
            this.Image.Width = this.Images[0].Height;
            this.Image.WindowLevels = this.Images[0].WindowLevels;
            this.Image.SourceFile = "";
        }

        /// <summary>
        /// Same construction as CreateSagittalImage, except that the stretch uses the column
        /// spacing PixelSpacing.X and the width is the axial image's width.
        /// </summary>
        private void CreateCoronalImage(int index)
        {
            this.Image = new Image();

            this.Image.TransferSyntaxUID = this.Images[0].TransferSyntaxUID;
            this.Image.BitsAllocated = this.Images[0].BitsAllocated;
            this.Image.BitsStored = this.Images[0].BitsStored;
            this.Image.HighBit = this.Images[0].HighBit;

            this.Image.ImageOrientationPatient = this.Images[0].ImageOrientationPatient;
            this.Image.ImagePositionPatient = this.Images[0].ImagePositionPatient;

            this.Image.ImageType = this.Images[0].ImageType;
            if (!string.IsNullOrEmpty(this.Image.ImageType))
            {
                this.Image.ImageType = this.Image.ImageType.Replace("ORIGINAL", "DIRIVED");
                // Marks the type as derived and coronal; other tokens are kept.
                this.Image.ImageType = this.Image.ImageType.Replace("AXIAL", "CORONAL");
            }
            this.Image.InstanceNumber = index + 1;
            this.Image.LossyImageCompression = this.Images[0].LossyImageCompression;
            this.Image.NumberOfFrames = 1;
            this.Image.PatientOrientation = this.Images[0].PatientOrientation;
            this.Image.PhotometricInterpretation = this.Images[0].PhotometricInterpretation;
            this.Image.PixelAspectRatio = this.Images[0].PixelAspectRatio;
            this.Image.PixelData = 1;
            this.Image.PixelRepresentation = this.Images[0].PixelRepresentation;
            this.Image.PixelSpacing = this.Images[0].PixelSpacing;
            this.Image.PlanarConfiguration = this.Images[0].PlanarConfiguration;
            this.Image.RescaleIntercept = this.Images[0].RescaleIntercept;
            this.Image.RescaleSlope = this.Images[0].RescaleSlope;
            this.Image.RescaleType = this.Images[0].RescaleType;
            this.Image.SamplesPerPixel = this.Images[0].SamplesPerPixel;
            this.Image.SliceLocation = this.Images[0].SliceLocation;
            this.Image.SliceThickness = this.Images[0].SliceThickness;

            double z = 1;
            if (this.Image.PixelSpacing.X > 0)
            {
                if (this.Image.SliceThickness != null)
                {
                    z = this.Image.SliceThickness.Value / this.Image.PixelSpacing.X;
                }
            }
            // Example: 40 slices, thickness 1.25, column spacing 0.625 give z = 2 and a height of
            // 80.
            this.Image.Height = (int)(this.Images.Length * z);

            this.Image.SpacingBetweenSlices = this.Images[0].SpacingBetweenSlices;
            this.Image.Width = this.Images[0].Width;
            this.Image.WindowLevels = this.Images[0].WindowLevels;
            this.Image.SourceFile = "";
        }

        /// <summary>
        /// Cubic convolution kernel with a = -1, symmetric in d. The inner piece is d³ - 2d² + 1
        /// for |d| ≤ 1, the outer piece is -d³ + 5d² - 8d + 4 for 1 &lt; |d| ≤ 2, and it is zero
        /// beyond that. Worked values: Weight(0) = 1, Weight(±1) = 0, Weight(1.5) = -0.125,
        /// Weight(2) = 0. A sample therefore gets full weight at its own position, and the weight
        /// turns negative between distances 1 and 2.
        /// </summary>
        private double Weight(double d)
        {
            if (d < 0)
            {
                d = -d;
            }

            if (d <= 1)
            {
                return a2 * d * d * d - a3 * d * d + 1;
            }
            else if (d <= 2)
            {
                return a * d * d * d - (5 * a) * d * d + (8 * a) * d - 4 * a;
            }
            return 0;
        }

        /// <summary>
        /// Clamps to 0..255, then rounds by adding 0.5 before the truncating cast: 12.5 gives 13,
        /// 12.49 gives 12, 300 gives 255 and -3 gives 0.
        /// </summary>
        private byte TrimByte(double value)
        {
            if (value < 0)
            {
                return 0;
            }
            else if (value > 255)
            {
                return 255;
            }

            return (byte)(value + 0.5);
        }

        /// <summary>
        /// Clamps to 0..65535 and rounds the same way: 1000.5 gives 1001.
        /// </summary>
        private ushort TrimUShort(double value)
        {
            if (value < 0)
            {
                return 0;
            }
            else if (value > 65535)
            {
                return 65535;
            }

            return (ushort)(value + 0.5);
        }

        /// <summary>
        /// Clamps to the short range before the 0.5 shift, so 32767 stays representable. Positive
        /// values round half up, for example 10.6 gives 11.
        /// </summary>
        private short TrimShort(double value)
        {
            if (value > 32767)
            {
                return 32767;
            }
            else if (value < -32768)
            {
                return -32768;
            }

            return (short)(value + 0.5);
        }

        /// <summary>
        /// Stretches a width × height image vertically by zoom, blending linearly between the two
        /// nearest source rows. It writes (int)(height × zoom) rows of width pixels into data,
        /// which must have room for that many pixels of the source's size. Pixel type follows
        /// this.Image: 8 bits allocated means bytes; otherwise 16-bit unsigned when BitsStored is
        /// 16 and Unsigned, else signed 16-bit.
        /// </summary>
        private void ScaleHeight(void* src, void* data, int width, int height, double zoom)
        {
            bool unsigned16bit = (this.Image.BitsStored == 16 && this.Image.Unsigned);
            bool singleByte = false;
            if (this.Image.BitsAllocated == 8)
            {
                singleByte = true;
            }

            var options = new ParallelOptions();
            options.MaxDegreeOfParallelism = Util.ProcessorCount;
            var targetHeight = (int)(height * zoom);
            // Source rows per output row: height 4 with zoom 2.5 gives 10 output rows and sh =
            // 0.4.
            double sh = (double)height / (double)targetHeight;

            // Each iteration writes only its own output row, so the rows run in parallel without
            // locking.
            Parallel.For(0, targetHeight, options, iy =>
            {
                ushort* pUnSrc = (ushort*)src;
                short* pSrc = (short*)src;
                byte* bSrc = (byte*)src;

                int mul = width * iy;
                // All three destination pointers start at the same pixel index; the 16-bit ones
                // step in 2-byte units and the byte one in single bytes.
                ushort* pusData = (ushort*)((short*)data + mul);
                short* psData = (short*)data + mul;
                byte* pbData = (byte*)data + mul;
                // Trace with sh = 0.4 and iy = 3: dy = 1.2, so source row 1 gets weight 0.8 and
                // row 2 gets 0.2. Because iy < targetHeight, iiy never exceeds height - 1.
                double dy = (sh * iy);
                int iiy = (int)dy;
                double dyy = dy - iiy;
                double dyt = 1.0 - dyy;
                double value = 0;
                for (int ix = 0; ix < width; ix++)
                {
                    value = 0;
                    // Rows that fall exactly on a source row, or on the last source row, are copied;
                    // the last row has no row below it to blend with.
                    if (dyy == 0.0 || iiy == height - 1)
                    {
                        if (singleByte)
                        {
                            *pbData++ = bSrc[ix + (width * iiy)];
                        }
                        else
                        {
                            if (unsigned16bit)
                            {
                                *pusData++ = pUnSrc[ix + (width * iiy)];
                            }
                            else
                            {
                                *psData++ = pSrc[ix + (width * iiy)];
                            }
                        }
                        continue;
                    }

                    // Weighted blend of the rows above and below, rounded and clamped to the pixel
                    // type's range.
                    if (singleByte)
                    {
                        value = bSrc[ix + (width * iiy)] * dyt;
                        value += (bSrc[ix + (width * (iiy + 1))] * dyy);
                        *pbData++ = TrimByte(value);
                    }
                    else
                    {
                        if (unsigned16bit)
                        {
                            value = pUnSrc[ix + (width * iiy)] * dyt;
                            value += (pUnSrc[ix + (width * (iiy + 1))] * dyy);
                            *pusData++ = TrimUShort(value);
                        }
                        else
                        {
                            value = pSrc[ix + (width * iiy)] * dyt;
                            value += (pSrc[ix + (width * (iiy + 1))] * dyy);
                            *psData++ = TrimShort(value);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Copies Image.Width bytes from src into row y of data, at offset y × Image.Width, and
        /// reports their minimum and maximum. src must already point at the start of the source
        /// row. With a width of 0, the outputs keep their start values of max 0 and min 255.
        /// </summary>
        private void DecodeRow8bit(int y, void* src, void* data, out int max, out int min)
        {
            byte* bSrc = (byte*)src;
            byte* pbData = (byte*)data;
            pbData += (y * this.Image.Width);
            max = 0;
            min = 0xFF;

            for (int x = 0; x < this.Image.Width; x++)
            {
                if (*bSrc < min)
                {
                    min = *bSrc;
                }
                if (*bSrc > max)
                {
                    max = *bSrc;
                }

                *pbData++ = *bSrc++;
            }
        }

        bool disposedValue;

        /// <summary>
        /// Clears the field before disposing the entries, so it never refers to disposed streams;
        /// null entries are skipped. disposedValue turns every later call into a no-op, and the
        /// disposing flag does not change what is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (_streams != null)
                {
                    var streams = _streams;
                    _streams = null;

                    if (streams != null && streams.Length > 0)
                    {
                        foreach (var s in streams)
                        {
                            s?.Dispose();
                        }
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Releases the owned streams; calling it again does nothing.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
