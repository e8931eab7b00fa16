/*
 * Reads pixel values and region statistics from raw frame files. Each frame file sits in
 * Image.TempFolder, named by the frame index, with rows of Image.Width pixels at 1, 2 or 3 bytes
 * each. GetPixelValue seeks to one pixel and returns it rescaled. Each public measure method
 * validates its shape, maps the frame file into memory through Util, and hands the pointer to a
 * private overload. That overload builds a row-by-row coverage of the shape, accumulates per-row
 * counts, sums, squares and extremes in parallel, and folds the rows into a MeasureValue. The
 * mapping is released in finally whether or not measuring throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CALVATIA.DICOM3.Imaging
{
    public unsafe class PixelReader
    {
        protected PixelReader() { }
        public PixelReader(Image image)
        {
            this.Image = image;
        }

        public Image Image { get; set; }

        /// <summary>
        /// Returns the rescaled value at (x, y) in frame frameIndex. Colour data comes back as a
        /// packed 24-bit value with no rescale, and any coordinate outside the image returns
        /// int.MaxValue. Each call opens the frame file anew and reads only the bytes of that one
        /// pixel.
        /// </summary>
        public double GetPixelValue(int frameIndex, int x, int y)
        {
            if (x < 0 || y < 0 || x >= this.Image.Width || y >= this.Image.Height)
            {
                return int.MaxValue;
            }

            // Pixel size: more than 8 bits allocated means 2 bytes, an 8-bit colour image 3 bytes,
            // and anything else 1 byte.
            int bytesPerPixel = 1;
            if (this.Image.BitsAllocated > 8)
            {
                bytesPerPixel = 2;
            }
            else if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
            {
                bytesPerPixel = 3;
            }


            // Frame files are named by the index alone; frame 3 is the file "3" in TempFolder.
            using (var fs = new System.IO.FileStream(System.IO.Path.Combine(this.Image.TempFolder, frameIndex.ToString()), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                // Row-major offset: width 512, x = 10, y = 2 and 2 bytes per pixel give (2 × 512 +
                // 10) × 2 = 2068.
                fs.Position = (y * this.Image.Width * bytesPerPixel) + (x * bytesPerPixel);
                bool single8Bit = (this.Image.BitsAllocated == 8);
                bool unsigned16bit = (this.Image.Unsigned && this.Image.BitsStored == 16);

                if (bytesPerPixel == 1 && single8Bit)
                {
                    return fs.ReadByte() * this.Image.RescaleSlope + this.Image.RescaleIntercept;
                }

                if (unsigned16bit)
                {
                    // C# evaluates operands left to right, so the first byte read is the low byte,
                    // which makes the layout little-endian.
                    return ((ushort)(fs.ReadByte() | fs.ReadByte() << 8)) * this.Image.RescaleSlope + this.Image.RescaleIntercept;
                }

                if (bytesPerPixel == 3)
                {
                    // The first byte lands in bits 0–7, the second in bits 8–15 and the third in
                    // bits 16–23.
                    return (fs.ReadByte() | fs.ReadByte() << 8 | fs.ReadByte() << 16);
                }

                // The short cast sign-extends, so the bytes 0xFF, 0xFF read as -1 before slope and
                // intercept apply.
                return ((short)(fs.ReadByte() | fs.ReadByte() << 8)) * this.Image.RescaleSlope + this.Image.RescaleIntercept;
            }
        }

        /// <summary>
        /// Measures the axis-aligned rectangle from first (top-left) to second (bottom-right), with
        /// both corners included, over the raw frame at scan0. Parts of the rectangle off the image
        /// count toward Area but not toward the pixel statistics.
        /// </summary>
        private MeasureValue GetRectangleMeasureValue(void* scan0, Point first, Point second)
        {
            bool is8bit = (this.Image.BitsAllocated == 8);
            bool isUshort = (this.Image.Unsigned && this.Image.BitsStored == 16);
            double slope = this.Image.RescaleSlope;
            // The intercept is held as an int; each pixel is rescaled and then truncated to int
            // before it is accumulated.
            int intercept = this.Image.RescaleIntercept;

            ushort* unsignedSource = (ushort*)scan0;
            short* signedSource = (short*)scan0;
            byte* byteSource = (byte*)scan0;

            var options = new ParallelOptions();
            options.MaxDegreeOfParallelism = Util.ProcessorCount;

            // Both bounds are inclusive, so X from 2 to 5 gives a width of 4.
            int height = (int)second.Y - (int)first.Y + 1;
            int width = (int)second.X - (int)first.X + 1;
            // One slot per rectangle row means parallel iterations never share an accumulator; the
            // slots are combined after the loop.
            long[] sum = new long[height];
            long[] product = new long[height];
            int[] max = new int[height];
            int[] min = new int[height];
            long[] area = new long[height];
            long[] count = new long[height];
            bool[] contains = new bool[height];


            Parallel.For((int)first.Y, (int)second.Y + 1, options, y =>
            {
                // Both branches give y - (int)first.Y, the row's slot: with first.Y = -3, row -3
                // maps to slot 0 and row 0 to slot 3.
                int yy = y;
                if (first.Y < 0)
                {
                    yy = y + ((int)first.Y * -1);
                }
                else
                {
                    yy = y - (int)first.Y;
                }


                int offset = 0;
                // Area counts the whole rectangle row, even where it lies off the image.
                area[yy] = width;
                // A row outside the image leaves contains false, so the merge ignores its
                // statistics but still adds its area.
                if (y > -1 && y < this.Image.Height)
                {
                    max[yy] = int.MinValue;
                    min[yy] = int.MaxValue;

                    // Row start in pixels; each typed pointer reaches the same pixel using its own
                    // element size.
                    offset = this.Image.Width * y;
                    ushort* pUnSrc = unsignedSource + offset;
                    short* pSrc = signedSource + offset;
                    byte* bSrc = byteSource + offset;
                    int value = 0;

                    for (int x = (int)first.X; x <= second.X; x++)
                    {
                        if (x > -1 && x < this.Image.Width)
                        {
                            contains[yy] = true;
                            count[yy]++;

                            if (is8bit)
                            {
                                value = (int)(bSrc[x] * slope + intercept);
                            }
                            else if (isUshort)
                            {
                                value = (int)(pUnSrc[x] * slope + intercept);
                            }
                            else
                            {
                                value = (int)(pSrc[x] * slope + intercept);
                            }

                            sum[yy] += value;
                            // Sum of squares, computed in long so that squaring a large int value
                            // cannot overflow.
                            product[yy] += (long)value * value;
                            max[yy] = max[yy] < value ? value : max[yy];
                            min[yy] = min[yy] > value ? value : min[yy];
                        }
                    }
                }
            });

            long totalArea = 0;
            long totalRangeOfArea = 0;
            int max2 = int.MinValue;
            int min2 = int.MaxValue;
            long sum2 = 0;
            long product2 = 0;

            // Only rows holding at least one in-image pixel contribute to the statistics. If no
            // row does, max stays int.MinValue, min stays int.MaxValue, and RangeOfArea is 0.
            for (int i = 0; i < height; i++)
            {
                totalArea += area[i];
                if (contains[i])
                {
                    totalRangeOfArea += count[i];
                    max2 = max2 < max[i] ? max[i] : max2;
                    min2 = min2 > min[i] ? min[i] : min2;
                    sum2 += sum[i];
                    product2 += product[i];
                }
            }

            return new MeasureValue(totalArea, totalRangeOfArea, max2, min2, sum2, product2);
        }

        /// <summary>
        /// Measures the ellipse centred at center with the given radii. The ellipse is drawn into a
        /// bitmap the size of its bounding box, and every nonzero pixel of that bitmap counts as
        /// part of the shape.
        /// </summary>
        private MeasureValue GetCircleMeasureValue(void* scan0, Point center, double radiusX, double radiusY)
        {
            bool is8bit = (this.Image.BitsAllocated == 8);
            bool isUshort = (this.Image.Unsigned && this.Image.BitsStored == 16);
            double slope = this.Image.RescaleSlope;
            int intercept = this.Image.RescaleIntercept;

            ushort* unsignedSource = (ushort*)scan0;
            short* signedSource = (short*)scan0;
            byte* byteSource = (byte*)scan0;

            var options = new ParallelOptions();
            options.MaxDegreeOfParallelism = Util.ProcessorCount;

            #region 원을 그림

            // Bounding box in image pixels: center.X = 50 and radiusX = 10.3 give left = (int)40.2
            // = 40 and width = (int)21.1 = 21. top is truncated without the 0.5 offset.
            int left = (int)(center.X - radiusX + 0.5);
            int top = (int)(center.Y - radiusY);
            int width = (int)((radiusX * 2) + 0.5);
            int height = (int)((radiusY * 2) + 0.5);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Centring at (radiusX, radiusY) puts the ellipse's box at the bitmap origin. At
                // 96 DPI, one drawing unit is one bitmap pixel.
                dc.DrawEllipse(Brushes.White, null, new Point(radiusX, radiusY), radiusX, radiusY);
                dc.Close();
            }

            RenderTargetBitmap b = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            b.Render(visual);
            int[] circlePixels = new int[width * height];
            // Pbgra32 has 4 bytes per pixel, so the stride is width × 4 and each int holds one
            // whole pixel; Int32Rect.Empty copies the full bitmap.
            b.CopyPixels(System.Windows.Int32Rect.Empty, circlePixels, width * 4, 0);

            #endregion

            long[] sum = new long[height];
            long[] product = new long[height];
            int[] max = new int[height];
            int[] min = new int[height];
            long[] area = new long[height];
            long[] count = new long[height];
            bool[] contains = new bool[height];

            Parallel.For(0, height, options, y =>
            {
                int index = y * width;
                // Mask row y lies on image row top + y, and mask column x on image column left +
                // x.
                int yy = y + top;

                if (yy > -1 && yy < this.Image.Height)
                {
                    max[y] = int.MinValue;
                    min[y] = int.MaxValue;

                    ushort* pUnSrc = unsignedSource + yy * this.Image.Width;
                    short* pSrc = signedSource + yy * this.Image.Width;
                    byte* bSrc = byteSource + yy * this.Image.Width;

                    int value = 0;
                    int xx = 0;

                    for (int x = 0; x < width; x++)
                    {
                        if (circlePixels[index + x] != 0)
                        {
                            xx = x + left;
                            // Every mask pixel adds to area wherever it falls, but count and the
                            // statistics take only those whose column lies on the image.
                            area[y]++;

                            if (xx > -1 && xx < this.Image.Width)
                            {
                                contains[y] = true;
                                count[y]++;

                                if (is8bit)
                                {
                                    value = (int)(bSrc[xx] * slope + intercept);
                                }
                                else if (isUshort)
                                {
                                    value = (int)(pUnSrc[xx] * slope + intercept);
                                }
                                else
                                {
                                    value = (int)(pSrc[xx] * slope + intercept);
                                }

                                sum[y] += value;
                                product[y] += (long)value * value;
                                max[y] = max[y] < value ? value : max[y];
                                min[y] = min[y] > value ? value : min[y];
                            }
                        }
                    }
                }
                else
                {
                    // Rows above or below the image add only their mask pixels to area and leave
                    // contains false.
                    for (int x = 0; x < width; x++)
                    {
                        if (circlePixels[index + x] != 0)
                        {
                            area[y]++;
                        }
                    }
                }
            });

            long totalArea = 0;
            long totalRangeOfArea = 0;
            int max2 = int.MinValue;
            int min2 = int.MaxValue;
            long sum2 = 0;
            long product2 = 0;

            // Same merge as the rectangle: off-image rows add area only, and the statistics come
            // from rows marked in contains.
            for (int i = 0; i < height; i++)
            {
                totalArea += area[i];
                if (contains[i])
                {
                    totalRangeOfArea += count[i];
                    max2 = max2 < max[i] ? max[i] : max2;
                    min2 = min2 > min[i] ? min[i] : min2;
                    sum2 += sum[i];
                    product2 += product[i];
                }
            }

            return new MeasureValue(totalArea, totalRangeOfArea, max2, min2, sum2, product2);
        }

        /// <summary>
        /// Measures the polygon through points with the same bitmap-mask approach as the ellipse,
        /// drawn over the points' bounding box.
        /// </summary>
        private MeasureValue GetPolygonMeasureValue(void* scan0, Point[] points)
        {
            bool is8bit = (this.Image.BitsAllocated == 8);
            bool isUshort = (this.Image.Unsigned && this.Image.BitsStored == 16);
            double slope = this.Image.RescaleSlope;
            int intercept = this.Image.RescaleIntercept;

            ushort* unsignedSource = (ushort*)scan0;
            short* signedSource = (short*)scan0;
            byte* byteSource = (byte*)scan0;

            var options = new ParallelOptions();
            options.MaxDegreeOfParallelism = Util.ProcessorCount;

            #region 다각형을 그림

            // Bounding box: X from 10 to 30 and Y from 5 to 25 give left 10, top 5 and a 20 × 20
            // mask.
            int left = (int)points.Min(p => p.X);
            int top = (int)points.Min(p => p.Y);
            int width = (int)(points.Max(p => p.X) - left + 0.5);
            int height = (int)(points.Max(p => p.Y) - top + 0.5);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // EvenOdd fill counts a point as inside when a ray from it crosses an odd number
                // of edges, so doubly enclosed areas, such as the centre of a star, stay outside
                // the mask.
                StreamGeometry g = new StreamGeometry { FillRule = FillRule.EvenOdd };
                using (StreamGeometryContext context = g.Open())
                {
                    // Points are shifted by the box's top-left so the shape starts at the bitmap
                    // origin. The figure is filled and closed back to the first point.
                    var p0 = new Point(points[0].X - left, points[0].Y - top);
                    context.BeginFigure(p0, true, true);
                    context.PolyLineTo(points.Skip(1).Select(p => new Point(p.X - left, p.Y - top)).ToArray(), true, true);
                }
                g.Freeze();

                dc.DrawGeometry(Brushes.White, null, g);
                dc.Close();
            }

            RenderTargetBitmap b = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            b.Render(visual);
            int[] circlePixels = new int[width * height];
            b.CopyPixels(System.Windows.Int32Rect.Empty, circlePixels, width * 4, 0);
            #endregion

            long[] sum = new long[height];
            long[] product = new long[height];
            int[] max = new int[height];
            int[] min = new int[height];
            long[] area = new long[height];
            long[] count = new long[height];
            bool[] contains = new bool[height];

            Parallel.For(0, height, options, r =>
            {
                // Mask row r starts at r × width and lies on image row top + r; columns map to
                // left + c.
                int index = r * width;
                int yy = r + top;

                if (yy > -1 && yy < this.Image.Height)
                {
                    max[r] = int.MinValue;
                    min[r] = int.MaxValue;

                    ushort* pUnSrc = unsignedSource + (yy * this.Image.Width);
                    short* pSrc = signedSource + (yy * this.Image.Width);
                    byte* bSrc = byteSource + (yy * this.Image.Width);

                    int value = 0;
                    int xx = 0;

                    for (int c = 0; c < width; c++)
                    {
                        if (circlePixels[index + c] != 0)
                        {
                            xx = c + left;
                            area[r]++;

                            if (xx > -1 && xx < this.Image.Width)
                            {
                                contains[r] = true;
                                count[r]++;

                                if (is8bit)
                                {
                                    value = (int)(bSrc[xx] * slope + intercept);
                                }
                                else if (isUshort)
                                {
                                    value = (int)(pUnSrc[xx] * slope + intercept);
                                }
                                else
                                {
                                    value = (int)(pSrc[xx] * slope + intercept);
                                }

                                sum[r] += value;
                                product[r] += (long)value * value;
                                max[r] = max[r] < value ? value : max[r];
                                min[r] = min[r] > value ? value : min[r];
                            }
                        }
                    }
                }
                else
                {
                    for (int c = 0; c < width; c++)
                    {
                        if (circlePixels[index + c] != 0)
                        {
                            area[r]++;
                        }
                    }
                }
            });

            long totalArea = 0;
            long totalRangeOfArea = 0;
            int max2 = int.MinValue;
            int min2 = int.MaxValue;
            long sum2 = 0;
            long product2 = 0;

            for (int i = 0; i < height; i++)
            {
                totalArea += area[i];
                if (contains[i])
                {
                    totalRangeOfArea += count[i];
                    max2 = max2 < max[i] ? max[i] : max2;
                    min2 = min2 > min[i] ? min[i] : min2;
                    sum2 += sum[i];
                    product2 += product[i];
                }
            }
            return new MeasureValue(totalArea, totalRangeOfArea, max2, min2, sum2, product2);
        }

        /// <summary>
        /// Returns null for fewer than three points or for an 8-bit colour frame. Otherwise it maps
        /// the frame file and measures the polygon on the mapped pixels.
        /// </summary>
        public MeasureValue GetPolygonMeasureValue(int frameIndex, Point[] points)
        {
            if (points == null || points.Length < 3)
            {
                return null;
            }

            int byteOfPixel = 1;
            if (this.Image.BitsAllocated > 8)
            {
                byteOfPixel = 2;
            }
            else if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
            {
                return null;
            }

            // The mapping covers the whole frame; a 512 × 512 frame at 2 bytes per pixel needs
            // 524,288 bytes.
            var length = (this.Image.Width * this.Image.Height * byteOfPixel);
            var hMap = IntPtr.Zero;
            var pointer = IntPtr.Zero;

            try
            {
                using (var fs = new System.IO.FileStream(System.IO.Path.Combine(this.Image.TempFolder, frameIndex.ToString()), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    // Each mapping gets a fresh GUID name, so concurrent calls never open the same
                    // named mapping.
                    hMap = Util.CreateFileMapping(fs.SafeFileHandle.DangerousGetHandle(), IntPtr.Zero, 0x0002, 0, (uint)length, Guid.NewGuid().ToString("N"));
                    pointer = Util.MapViewOfFile(hMap, 0x0004, 0, 0, 0);

                    // The measurement finishes before the using block closes the file. The finally
                    // block then unmaps the view and closes the mapping handle, in that order, on
                    // both the normal and the exception path.
                    return this.GetPolygonMeasureValue(pointer.ToPointer(), points);
                }
            }
            finally
            {
                if (pointer != IntPtr.Zero) Util.UnmapViewOfFile(pointer);
                if (hMap != IntPtr.Zero) Util.CloseHandle(hMap);
            }
        }

        /// <summary>
        /// Returns null for a non-positive radius or an 8-bit colour frame; the mapping steps match
        /// GetPolygonMeasureValue.
        /// </summary>
        public MeasureValue GetCircleMeasureValue(int frameIndex, Point center, double radiusX, double radiusY)
        {
            if (radiusX <= 0 || radiusY <= 0)
            {
                return null;
            }

            int byteOfPixel = 1;
            if (this.Image.BitsAllocated > 8)
            {
                byteOfPixel = 2;
            }
            else if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
            {
                return null;
            }

            var length = (this.Image.Width * this.Image.Height * byteOfPixel);
            var hMap = IntPtr.Zero;
            var pointer = IntPtr.Zero;

            try
            {
                using (var fs = new System.IO.FileStream(System.IO.Path.Combine(this.Image.TempFolder, frameIndex.ToString()), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    hMap = Util.CreateFileMapping(fs.SafeFileHandle.DangerousGetHandle(), IntPtr.Zero, 0x0002, 0, (uint)length, Guid.NewGuid().ToString("N"));
                    pointer = Util.MapViewOfFile(hMap, 0x0004, 0, 0, 0);

                    return this.GetCircleMeasureValue(pointer.ToPointer(), center, radiusX, radiusY);
                }
            }
            finally
            {
                if (pointer != IntPtr.Zero) Util.UnmapViewOfFile(pointer);
                if (hMap != IntPtr.Zero) Util.CloseHandle(hMap);
            }
        }

        /// <summary>
        /// Returns null when the corners share an X or a Y, or for an 8-bit colour frame. The
        /// corners are passed on unchanged, so first must be the top-left one.
        /// </summary>
        public MeasureValue GetRectangleMeasureValue(int frameIndex, Point first, Point second)
        {
            if (first.X == second.X || first.Y == second.Y)
            {
                return null;
            }

            int byteOfPixel = 1;
            if (this.Image.BitsAllocated > 8)
            {
                byteOfPixel = 2;
            }
            else if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
            {
                return null;
            }

            var length = (this.Image.Width * this.Image.Height * byteOfPixel);
            var hMap = IntPtr.Zero;
            var pointer = IntPtr.Zero;

            try
            {
                using (var fs = new System.IO.FileStream(System.IO.Path.Combine(this.Image.TempFolder, frameIndex.ToString()), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    hMap = Util.CreateFileMapping(fs.SafeFileHandle.DangerousGetHandle(), IntPtr.Zero, 0x0002, 0, (uint)length, Guid.NewGuid().ToString("N"));
                    pointer = Util.MapViewOfFile(hMap, 0x0004, 0, 0, 0);

                    return this.GetRectangleMeasureValue(pointer.ToPointer(), first, second);
                }
            }
            finally
            {
                if (pointer != IntPtr.Zero) Util.UnmapViewOfFile(pointer);
                if (hMap != IntPtr.Zero) Util.CloseHandle(hMap);
            }
        }
    }

    /// <summary>
    /// Immutable measurement result. Area counts every pixel of the shape and RangeOfArea those
    /// inside the image. The remaining values are the minimum, maximum, sum, and sum of squares of
    /// the rescaled in-image values.
    /// </summary>
    public class MeasureValue
    {
        protected MeasureValue() { }
        public MeasureValue(long area, long range, int max, int min, long sum, long product)
        {
            this.Area = area;
            this.RangeOfArea = range;
            this.MaxValue = max;
            this.MinValue = min;
            this.SumValue = sum;
            this.ProductValue = product;
        }

        public long Area { get; }

        public long RangeOfArea { get; }

        public int MinValue { get; }

        public int MaxValue { get; }

        public long SumValue { get; }

        public long ProductValue { get; }
    }
}
