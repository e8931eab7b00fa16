using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CALVATIA.DICOM3.Imaging
{
    public class BilinearFilter : ScaleFilter
    {
        protected BilinearFilter() { }

        public BilinearFilter(Image image) : base(image) { }

        protected override unsafe BitmapSource GetBitmapColor(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical)
        {
            // z converts a destination pixel distance into source pixels. Example: zoom 2 gives z
            // 0.5, so each source pixel covers two output pixels.
            double z = zoom == 1 ? 1 : 1 / zoom;

            byte* byteSource = (byte*)scan0;

            WriteableBitmap bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);

            bitmap.Lock();

            ParallelOptions po = new ParallelOptions();
            po.MaxDegreeOfParallelism = Util.ProcessorCount;

            int stride = bitmap.BackBufferStride;
            byte* data = (byte*)bitmap.BackBuffer;

            // Source rows are assumed tightly packed at 3 bytes per pixel with no padding, unlike
            // the destination stride.
            int srcStride = Image.Width * 3;

            Parallel.For(0, height, po, y =>
            {
                // Rows above the pan offset are left untouched and keep the bitmap's initial
                // contents.
                double srcYTemp = y - srcY;
                if (srcYTemp < 0)
                    return;

                srcYTemp *= z;

                int srcYOrigin = (int)srcYTemp;

                // Rows mapping past the image bottom are skipped before flipping, so the mirrored
                // index always stays within 0..Height-1.
                if (srcYOrigin > Image.Height - 1)
                    return;

                int srcYNext = 0;
                double weightY = 0;

                if (flipVertical)
                {
                    srcYOrigin = Image.Height - 1 - srcYOrigin;
                    srcYTemp = Image.Height - 1 - srcYTemp;

                    srcYNext = srcYOrigin - 1;

                    // At the first row there is no row above, so the origin row is reused and the
                    // weight then has no effect.
                    if (srcYNext < 0)
                        srcYNext = srcYOrigin;

                    // After mirroring, the neighbour sits one row up, so the weight is measured
                    // downward from the mirrored origin. Example: Height 10, srcYTemp 2.3 mirrors
                    // to 6.7 with origin 7, giving weight 0.3, the same fraction as unflipped.
                    weightY = srcYOrigin - srcYTemp;
                }
                else
                {
                    srcYNext = srcYOrigin + 1;

                    // Clamping to the last row keeps reads inside the source buffer at the bottom
                    // edge.
                    if (srcYNext > Image.Height - 1)
                        srcYNext = srcYOrigin;

                    weightY = srcYTemp - srcYOrigin;
                }

                // Each parallel row writes only its own stride-aligned span of the back buffer, so
                // rows never overlap.
                byte* imageData = data + (y * stride);

                double dY = 0;
                int srcXOrigin = 0;
                int srcXNext = 0;
                double weightX = 0;

                int offsetYOrigin = srcYOrigin * srcStride;
                int offsetYNext = srcYNext * srcStride;

                int offsetXOrigin = 0;
                int offsetXNext = 0;

                for (int x = 0; x < width; x++)
                {
                    dY = x - srcX;

                    // Pixels left of the offset are skipped, but the write pointer must still
                    // advance so later pixels land in the right column.
                    if (dY < 0)
                    {
                        imageData += 3;
                        continue;
                    }

                    dY *= z;

                    srcXOrigin = (int)dY;

                    // The bound is checked on the unflipped index, which keeps the mirrored index
                    // inside the image.
                    if (srcXOrigin >= Image.Width)
                    {
                        imageData += 3;
                        continue;
                    }

                    if (flipHorizontal)
                    {
                        srcXOrigin = Image.Width - 1 - srcXOrigin;
                        dY = Image.Width - 1 - dY;

                        srcXNext = srcXOrigin - 1;

                        if (srcXNext < 0)
                            srcXNext = srcXOrigin;

                        // Mirrors the vertical weight rule: the neighbour lies to the left after
                        // flipping.
                        weightX = srcXOrigin - dY;
                    }
                    else
                    {
                        srcXNext = srcXOrigin + 1;

                        if (srcXNext > Image.Width - 1)
                            srcXNext = srcXOrigin;

                        weightX = dY - srcXOrigin;
                    }

                    offsetXOrigin = srcXOrigin * 3;
                    offsetXNext = srcXNext * 3;

                    for (int i = 0; i < 3; i++)
                    {
                        byte csXnYn = byteSource[offsetYOrigin + offsetXOrigin + i];
                        byte csXnYp = byteSource[offsetYOrigin + offsetXNext + i];
                        byte csXpYn = byteSource[offsetYNext + offsetXOrigin + i];
                        byte csXpYp = byteSource[offsetYNext + offsetXNext + i];

                        // Expanded bilinear blend: base + wx*dx + wy*dy + wx*wy*cross term, where
                        // weights lie in [0,1). Example: wx=0.5, wy=0, neighbours 100 and 200 give
                        // 150. The cast truncates toward zero rather than rounding.
                        imageData[i] = (byte)(weightX * weightY * (csXnYn - csXnYp - csXpYn + csXpYp) + weightX * (csXnYp - csXnYn) + weightY * (csXpYn - csXnYn) + csXnYn);

                        if (invertColor)
                            imageData[i] ^= 0xFF;
                    }

                    imageData += 3;
                }
            });

            // The whole area is marked dirty because the back buffer was written directly while
            // locked.
            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            bitmap.Unlock();

            return bitmap;
        }

        protected override unsafe BitmapSource GetBitmapRotateColor(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical)
        {
            double z = zoom == 1 ? 1 : 1 / zoom;

            byte* byteSource = (byte*)scan0;

            WriteableBitmap bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);

            bitmap.Lock();

            ParallelOptions po = new ParallelOptions();
            po.MaxDegreeOfParallelism = Util.ProcessorCount;

            int stride = bitmap.BackBufferStride;
            byte* data = (byte*)bitmap.BackBuffer;

            int srcStride = Image.Width * 3;

            // Rotation is about the image centre in source coordinates, after zoom and panning
            // have been applied.
            Point center = new Point(Image.Width / 2d, Image.Height / 2d);

            // Rotating by 360 - angle applies the inverse rotation, mapping each output pixel back
            // into the source.
            double degreesToRadius = Math.PI * (360 - angle) / 180;
            double cos = Math.Cos(degreesToRadius);
            double sin = Math.Sin(degreesToRadius);

            Parallel.For(0, height, po, y =>
            {
                // dY is recomputed per pixel by the rotation below, so dYYTemp keeps the unrotated
                // row offset from the centre.
                double dY = (y - srcY) * z;

                double dYYTemp = dY - center.Y;

                byte* imageData = data + (y * stride);

                double dX = 0;

                int srcXOrigin = 0;
                int srcXNext = 0;
                double weightX = 0;

                int srcYOrigin = 0;
                int srcYNext = 0;
                double weightY = 0;

                int offsetYOrigin = 0;
                int offsetYNext = 0;

                int offsetXOrigin = 0;
                int offsetXNext = 0;

                for (int x = 0; x < width; x++)
                {
                    dX = (x - srcX) * z;

                    double dXXTemp = dX - center.X;

                    dX = dXXTemp * cos - dYYTemp * sin + center.X;
                    dY = dXXTemp * sin + dYYTemp * cos + center.Y;

                    // Sample points that rotate outside the source are skipped, leaving those
                    // output pixels unwritten.
                    if (dX < 0 || dY < 0 || dX >= Image.Width || dY >= Image.Height)
                    {
                        imageData += 3;
                        continue;
                    }

                    // Truncation is a floor here because negative coordinates were already
                    // rejected above.
                    srcYOrigin = (int)dY;

                    if (flipVertical)
                    {
                        srcYOrigin = Image.Height - 1 - srcYOrigin;
                        dY = Image.Height - 1 - dY;

                        srcYNext = srcYOrigin - 1;

                        if (srcYNext < 0)
                            srcYNext = srcYOrigin;

                        weightY = srcYOrigin - dY;
                    }
                    else
                    {
                        srcYNext = srcYOrigin + 1;

                        if (srcYNext > Image.Height - 1)
                            srcYNext = srcYOrigin;

                        weightY = dY - srcYOrigin;
                    }

                    srcXOrigin = (int)dX;

                    if (flipHorizontal)
                    {
                        srcXOrigin = Image.Width - 1 - srcXOrigin;
                        dX = Image.Width - 1 - dX;

                        srcXNext = srcXOrigin - 1;

                        if (srcXNext < 0)
                            srcXNext = srcXOrigin;

                        weightX = srcXOrigin - dX;
                    }
                    else
                    {
                        srcXNext = srcXOrigin + 1;

                        if (srcXNext > Image.Width - 1)
                            srcXNext = srcXOrigin;

                        weightX = dX - srcXOrigin;
                    }

                    offsetXOrigin = srcXOrigin * 3;
                    offsetXNext = srcXNext * 3;

                    offsetYOrigin = srcYOrigin * srcStride;
                    offsetYNext = srcYNext * srcStride;

                    for (int i = 0; i < 3; i++)
                    {
                        byte csXnYn = byteSource[offsetYOrigin + offsetXOrigin + i];
                        byte csXnYp = byteSource[offsetYOrigin + offsetXNext + i];
                        byte csXpYn = byteSource[offsetYNext + offsetXOrigin + i];
                        byte csXpYp = byteSource[offsetYNext + offsetXNext + i];

                        imageData[i] = (byte)(weightX * weightY * (csXnYn - csXnYp - csXpYn + csXpYp) + weightX * (csXnYp - csXnYn) + weightY * (csXpYn - csXnYn) + csXnYn);

                        if (invertColor)
                            imageData[i] ^= 0xFF;
                    }

                    imageData += 3;
                }
            });

            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            bitmap.Unlock();

            return bitmap;
        }
    }
}
