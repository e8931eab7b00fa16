/*
 * Renders part of a source image into a new WPF bitmap using bilinear interpolation. There are six
 * variants: RGB color, grayscale and palette-mapped pseudo color, each with and without rotation.
 * Every variant fills a byte lookup table through WriteWindowLevelTable, creates and locks a
 * WriteableBitmap, then processes target rows in parallel. For each target pixel it finds a
 * fractional source position from zoom, offset, optional rotation and flips, blends the four
 * surrounding source samples and writes the byte result. Rows never write to each other, so the
 * only shared state is the read-only table, the source buffer and the Image properties.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Scale filter whose overrides blend the four nearest source pixels instead of taking one.
    /// Every override reads its geometry from Image.Width and Image.Height, so scan0 must point to
    /// a buffer of exactly that size in the layout the variant expects.
    /// </summary>
    public class BilinearFilter : ScaleFilter
    {
        protected BilinearFilter() : base() { }

        public BilinearFilter(Image image) : base(image) { }

        /// <summary>
        /// Renders interleaved 3-byte-per-pixel data into a width by height Rgb24 bitmap. Unlike
        /// the grayscale variants, the four corner bytes are blended first and the table is then
        /// applied to the blended value, channel by channel. The table is built with the fixed
        /// 8-bit, 0..255 settings, so raw channel bytes index it directly.
        /// </summary>
        protected override unsafe BitmapSource GetBitmapColor(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc)
        {
            // Color channels are single bytes, so the table is sized for the value range 0..255
            // regardless of the image's own max and min.
            byte[] lut = new byte[GetLUTLength(255, 0)];

            fixed (void* lutStart = &lut[0])
            {
                byte* lstart = (byte*)lutStart;

                // The table is filled once before the parallel loop, and the row workers only read
                // it, so they can share it without locking.
                WriteWindowLevelTable(true, false, 255, 0, ww, wc, lstart);

                WriteableBitmap target = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
                // Writes to the back buffer are only valid between Lock and Unlock. Every exit
                // path must reach an Unlock, which is why the catch block unlocks before
                // rethrowing.
                target.Lock();

                try
                {
                    // Source rows are packed at Width*3 bytes with no padding, while target rows
                    // use the bitmap's own stride, which can be wider than width*3.
                    int targetStride = target.BackBufferStride, srcStride = Image.Width * 3;
                    byte* byteSource = (byte*)scan0;
                    byte* targetStart = (byte*)target.BackBuffer;

                    // Converts target distance into source distance. For example, zoom 2 gives z
                    // 0.5, so each source pixel spans two target pixels; zoom 1 skips the
                    // division.
                    double z = zoom == 1 ? 1 : (1 / zoom);

                    // Each iteration writes only its own target row, so rows need no
                    // synchronization among themselves, and Parallel.For returns only after every
                    // row has finished.
                    System.Threading.Tasks.Parallel.For(0, height, Util.ParallelOptions, (y) =>
                    {
                        // srcX and srcY are the target-space offsets where the image begins; rows
                        // above the image are left as the bitmap was created. Example: srcY 10,
                        // zoom 2 and y 15 give sourceY 2.5, then sy 2 and dy 0.5.
                        double sourceY = y - srcY; if (sourceY < 0) return;

                        sourceY *= z;

                        // Negative values already returned above, so the cast's truncation equals
                        // floor here. Target rows that land past the last source row are skipped.
                        int sy = (int)sourceY; if (sy > (Image.Height - 1)) return;

                        int sy2 = 0;
                        double dy = 0;

                        // A vertical flip mirrors both the integer row and the fractional
                        // position, and takes the second sample from the row above, so dy still
                        // lies in 0..1 toward sy2. Example: Height 10 and sourceY 2.3 give sy 7,
                        // sourceY 6.7, sy2 6 and dy 0.3, which blends 70% of row 7 with 30% of row
                        // 6.
                        if (flipVertical)
                        {
                            sy = Image.Height - 1 - sy;
                            sourceY = Image.Height - 1 - sourceY;
                            sy2 = sy - 1; if (sy2 < 0) sy2 = sy;
                            dy = sy - sourceY;
                        }
                        else
                        {
                            // On the last row the neighbour is clamped to the row itself, so the
                            // blend collapses to that row instead of reading past the end of the
                            // buffer.
                            sy2 = sy + 1; if (sy2 > (Image.Height - 1)) sy2 = sy;
                            dy = sourceY - sy;
                        }

                        // Start of this target row. The pointer advances 3 bytes per pixel even
                        // for skipped pixels, so later columns stay aligned.
                        byte* ptargetrow = targetStart + y * targetStride;

                        double sourceX;
                        int sx, sx2;
                        double dx;
                        byte c1, c2, c3, c4;
                        int tmp1, tmp2;
                        // Row byte offsets depend only on the row, so they are computed once per
                        // target row rather than once per pixel.
                        int sy1stride = sy * srcStride, sy2stride = sy2 * srcStride;

                        for (int x = 0; x < width; x++)
                        {
                            // Columns left of srcX are skipped without writing, in the same way as
                            // rows above srcY.
                            sourceX = x - srcX; if (sourceX < 0) { ptargetrow += 3; continue; }

                            sourceX *= z;

                            // Columns beyond the last source column are skipped, so only the image
                            // area of the target is written.
                            sx = (int)sourceX; if (sx > (Image.Width - 1)) { ptargetrow += 3; continue; }

                            // A horizontal flip mirrors the column exactly as the vertical flip
                            // mirrors the row, with sx2 taken from the column to the left and dx
                            // measured toward it.
                            if (flipHorizontal)
                            {
                                sx = Image.Width - 1 - sx;
                                sourceX = Image.Width - 1 - sourceX;
                                sx2 = sx - 1; if (sx2 < 0) sx2 = sx;
                                dx = sx - sourceX;
                            }
                            else
                            {
                                sx2 = sx + 1; if (sx2 > (Image.Width - 1)) sx2 = sx;
                                dx = sourceX - sx;
                            }

                            // Byte offsets of the two sample columns within a packed RGB row.
                            tmp1 = sx * 3; tmp2 = sx2 * 3;

                            // The three interleaved channel bytes of a pixel are blended
                            // independently of each other.
                            for (int i = 0; i < 3; i++)
                            {
                                c1 = byteSource[sy1stride + tmp1 + i];
                                c2 = byteSource[sy1stride + tmp2 + i];
                                c3 = byteSource[sy2stride + tmp1 + i];
                                c4 = byteSource[sy2stride + tmp2 + i];

                                // Bilinear blend c1 + dx(c2-c1) + dy(c3-c1) + dx·dy(c1-c2-c3+c4),
                                // where c1 is at (sx,sy), c2 at (sx2,sy), c3 at (sx,sy2) and c4 at
                                // (sx2,sy2). With dx and dy in 0..1 the result stays within the
                                // corner range, so the byte cast only drops the fraction. Example:
                                // corners 10, 20, 30 and 40 at dx = dy = 0.5 give 0 + 5 + 10 + 10
                                // = 25, their mean, which then indexes the table.
                                ptargetrow[i] = lstart[(byte)((dx * dy * (c1 - c2 - c3 + c4) + dx * (c2 - c1) + dy * (c3 - c1) + c1))];
                                // XOR with 255 equals 255 minus the value; for example, 200
                                // becomes 55.
                                if (invertColor) ptargetrow[i] ^= 255;
                            }

                            ptargetrow += 3;
                        }
                    });

                    // Marks the whole bitmap as changed while it is still locked, so the new back
                    // buffer content is presented after Unlock.
                    target.AddDirtyRect(new Int32Rect(0, 0, width, height));
                }
                catch (Exception ex)
                {
                    // On failure the bitmap is released and, where possible, frozen before the
                    // exception propagates, and the caller receives no bitmap.
                    target.Unlock();
                    if (target.CanFreeze) target.Freeze();
                    throw ex;
                }

                // Reached only after all rows are written, because Parallel.For blocks until every
                // iteration completes.
                target.Unlock();

                return target;
            }
        }

        /// <summary>
        /// Renders one-sample-per-pixel data into a Gray8 bitmap. Here each of the four corners is
        /// mapped through the table first and the mapped bytes are blended, the reverse of the
        /// color path. The sample type is taken from the Image header, and max and min give the
        /// value range the table covers.
        /// </summary>
        protected override unsafe BitmapSource GetBitmapMonochrome(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
        {
            // is8bit takes priority because it is tested first below. MONOCHROME1 is the DICOM
            // interpretation in which the lowest value displays brightest, so its output is
            // inverted later.
            bool is8bit = Image.BitsAllocated <= 8, isUshort = Image.Unsigned && Image.BitsStored == 16, mono1 = Image.PhotometricInterpretation == "MONOCHROME1";

            // A high bit of 7 clears the unsigned 16-bit flag, so such data reaches the signed
            // 16-bit branch unless is8bit or isInt applies.
            if (isUshort && Image.HighBit == 7)
                isUshort = false;

            // isInt is tested before isUshort, so 32-bit allocation takes the int branch even when
            // the unsigned flag is set.
            bool isInt = Image.BitsAllocated == 32;

            // The table length depends on max and min because signed and int samples index it
            // after subtracting min.
            byte[] lut = new byte[GetLUTLength(max, min)];

            fixed (void* lutStart = &lut[0])
            {
                byte* lstart = (byte*)lutStart;

                // The table must be filled with the same is8bit and isUshort choice used by the
                // lookups below. Those lookups index bytes and unsigned 16-bit values directly and
                // all other types minus min, so a mismatch would read the wrong entries.
                WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, lstart);

                // Four typed views of one buffer. Only the view matching the chosen branch is
                // read, and its element size sets the stride in bytes.
                ushort* unsignedSource = (ushort*)scan0;
                short* signedSource = (short*)scan0;
                byte* byteSource = (byte*)scan0;
                int* intSource = (int*)scan0;

                // Gray8 stores one byte per pixel, so the blended value is written without any
                // channel loop.
                WriteableBitmap target = new WriteableBitmap(width, height, 96, 96, PixelFormats.Gray8, null);
                target.Lock();

                try
                {
                    int targetStride = target.BackBufferStride;
                    byte* targetStart = (byte*)target.BackBuffer;

                    // Same target-to-source scale as the color path; for example, zoom 4 gives z
                    // 0.25.
                    double z = zoom == 1 ? 1 : (1 / zoom);

                    System.Threading.Tasks.Parallel.For(0, height, Util.ParallelOptions, (y) =>
                    {
                        // Rows above srcY are left unwritten; the early return only leaves this
                        // row's lambda.
                        double sourceY = y - srcY; if (sourceY < 0) return;

                        sourceY *= z;

                        int sy = (int)sourceY; if (sy > (Image.Height - 1)) return;

                        int sy2 = 0;
                        double dy = 0;

                        // The mirroring keeps dy in 0..1 toward the neighbour row, as in
                        // GetBitmapColor.
                        if (flipVertical)
                        {
                            sy = Image.Height - 1 - sy;
                            sourceY = Image.Height - 1 - sourceY;
                            sy2 = sy - 1; if (sy2 < 0) sy2 = sy;
                            dy = sy - sourceY;
                        }
                        else
                        {
                            sy2 = sy + 1; if (sy2 > (Image.Height - 1)) sy2 = sy;
                            dy = sourceY - sy;
                        }

                        byte* ptargetrow = targetStart + y * targetStride;

                        double sourceX;
                        int sx, sx2;
                        double dx;
                        byte c1, c2, c3, c4;
                        // Source rows are Image.Width samples long. These offsets count elements,
                        // not bytes, so the same numbers serve all four typed pointers.
                        int sy1w = sy * Image.Width, sy2w = sy2 * Image.Width;

                        for (int x = 0; x < width; x++)
                        {
                            // Skipped pixels advance by one byte, matching Gray8.
                            sourceX = x - srcX; if (sourceX < 0) { ptargetrow++; continue; }

                            sourceX *= z;

                            sx = (int)sourceX; if (sx > (Image.Width - 1)) { ptargetrow++; continue; }

                            if (flipHorizontal)
                            {
                                sx = Image.Width - 1 - sx;
                                sourceX = Image.Width - 1 - sourceX;
                                sx2 = sx - 1; if (sx2 < 0) sx2 = sx;
                                dx = sx - sourceX;
                            }
                            else
                            {
                                sx2 = sx + 1; if (sx2 > (Image.Width - 1)) sx2 = sx;
                                dx = sourceX - sx;
                            }

                            // Branch order matters: is8bit first, then isInt, then isUshort, and
                            // signed 16-bit for everything else.
                            if (is8bit)
                            {
                                c1 = lstart[byteSource[sy1w + sx]];
                                c2 = lstart[byteSource[sy1w + sx2]];
                                c3 = lstart[byteSource[sy2w + sx]];
                                c4 = lstart[byteSource[sy2w + sx2]];
                            }
                            else if (isInt)
                            {
                                // Int samples are shifted by min so the smallest value lands at
                                // index 0; for example, min -1024 maps -1000 to index 24.
                                c1 = lstart[intSource[sy1w + sx] - min];
                                c2 = lstart[intSource[sy1w + sx2] - min];
                                c3 = lstart[intSource[sy2w + sx] - min];
                                c4 = lstart[intSource[sy2w + sx2] - min];
                            }
                            else if (isUshort)
                            {
                                // Unsigned 16-bit samples index the table directly, without the
                                // min shift.
                                c1 = lstart[unsignedSource[sy1w + sx]];
                                c2 = lstart[unsignedSource[sy1w + sx2]];
                                c3 = lstart[unsignedSource[sy2w + sx]];
                                c4 = lstart[unsignedSource[sy2w + sx2]];
                            }
                            else
                            {
                                // Signed 16-bit samples are shifted by min just like ints.
                                c1 = lstart[signedSource[sy1w + sx] - min];
                                c2 = lstart[signedSource[sy1w + sx2] - min];
                                c3 = lstart[signedSource[sy2w + sx] - min];
                                c4 = lstart[signedSource[sy2w + sx2] - min];
                            }

                            *ptargetrow = (byte)(dx * dy * (c1 - c2 - c3 + c4) + dx * (c2 - c1) + dy * (c3 - c1) + c1);
                            // The line above blends the four mapped corners with the bilinear
                            // formula. The blended byte is inverted once for MONOCHROME1 and again
                            // for invertColor, so setting both cancels out.
                            if (mono1) *ptargetrow ^= 255;
                            if (invertColor) *ptargetrow ^= 255;
                            ptargetrow++;
                        }
                    });

                    // Marks the full area dirty before unlocking, as in the color variant.
                    target.AddDirtyRect(new Int32Rect(0, 0, width, height));
                }
                catch (Exception ex)
                {
                    // Same failure cleanup as the other variants: unlock, freeze if allowed, then
                    // rethrow.
                    target.Unlock();
                    if (target.CanFreeze) target.Freeze();
                    throw ex;
                }

                target.Unlock();

                return target;
            }
        }

        /// <summary>
        /// Uses the same sampling, table lookups and inversions as GetBitmapMonochrome. The final
        /// gray byte then selects an entry of colors, whose R, G and B are written as one Rgb24
        /// pixel. colors must hold at least 256 entries, one for each possible byte.
        /// </summary>
        protected override unsafe BitmapSource GetBitmapPseudoColor(Color[] colors, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
        {
            bool is8bit = Image.BitsAllocated <= 8, isUshort = Image.Unsigned && Image.BitsStored == 16, mono1 = Image.PhotometricInterpretation == "MONOCHROME1";

            // Same sample-type selection as GetBitmapMonochrome, so the table and lookups agree.
            if (isUshort && Image.HighBit == 7)
                isUshort = false;

            bool isInt = Image.BitsAllocated == 32;

            byte[] lut = new byte[GetLUTLength(max, min)];

            fixed (void* lutStart = &lut[0])
            {
                byte* lstart = (byte*)lutStart;

                // Filled before any row worker starts, because every pixel depends on it.
                WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, lstart);

                ushort* unsignedSource = (ushort*)scan0;
                short* signedSource = (short*)scan0;
                byte* byteSource = (byte*)scan0;
                int* intSource = (int*)scan0;

                // The output is three bytes per pixel, so skipped pixels advance by 3 even though
                // the source has one sample per pixel.
                WriteableBitmap target = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
                target.Lock();

                try
                {
                    int targetStride = target.BackBufferStride;
                    byte* targetStart = (byte*)target.BackBuffer;

                    double z = zoom == 1 ? 1 : (1 / zoom);

                    System.Threading.Tasks.Parallel.For(0, height, Util.ParallelOptions, (y) =>
                    {
                        double sourceY = y - srcY; if (sourceY < 0) return;

                        sourceY *= z;

                        int sy = (int)sourceY; if (sy > (Image.Height - 1)) return;

                        int sy2 = 0;
                        double dy = 0;

                        if (flipVertical)
                        {
                            sy = Image.Height - 1 - sy;
                            sourceY = Image.Height - 1 - sourceY;
                            sy2 = sy - 1; if (sy2 < 0) sy2 = sy;
                            dy = sy - sourceY;
                        }
                        else
                        {
                            sy2 = sy + 1; if (sy2 > (Image.Height - 1)) sy2 = sy;
                            dy = sourceY - sy;
                        }

                        byte* ptargetrow = targetStart + y * targetStride;

                        double sourceX;
                        int sx, sx2;
                        double dx;
                        byte c1, c2, c3, c4;
                        Color clr = Color.FromRgb(0, 0, 0);
                        // Element offsets of the two sample rows, fixed for the whole target row.
                        int sy1w = sy * Image.Width, sy2w = sy2 * Image.Width;

                        for (int x = 0; x < width; x++)
                        {
                            // Pixels left of the image are skipped with a 3-byte step to keep RGB
                            // alignment.
                            sourceX = x - srcX; if (sourceX < 0) { ptargetrow += 3; continue; }

                            sourceX *= z;

                            sx = (int)sourceX; if (sx > (Image.Width - 1)) { ptargetrow += 3; continue; }

                            if (flipHorizontal)
                            {
                                sx = Image.Width - 1 - sx;
                                sourceX = Image.Width - 1 - sourceX;
                                sx2 = sx - 1; if (sx2 < 0) sx2 = sx;
                                dx = sx - sourceX;
                            }
                            else
                            {
                                sx2 = sx + 1; if (sx2 > (Image.Width - 1)) sx2 = sx;
                                dx = sourceX - sx;
                            }

                            // Same branch order and min shifting as the grayscale path.
                            if (is8bit)
                            {
                                c1 = lstart[byteSource[sy1w + sx]];
                                c2 = lstart[byteSource[sy1w + sx2]];
                                c3 = lstart[byteSource[sy2w + sx]];
                                c4 = lstart[byteSource[sy2w + sx2]];
                            }
                            else if (isInt)
                            {
                                c1 = lstart[intSource[sy1w + sx] - min];
                                c2 = lstart[intSource[sy1w + sx2] - min];
                                c3 = lstart[intSource[sy2w + sx] - min];
                                c4 = lstart[intSource[sy2w + sx2] - min];
                            }
                            else if (isUshort)
                            {
                                c1 = lstart[unsignedSource[sy1w + sx]];
                                c2 = lstart[unsignedSource[sy1w + sx2]];
                                c3 = lstart[unsignedSource[sy2w + sx]];
                                c4 = lstart[unsignedSource[sy2w + sx2]];
                            }
                            else
                            {
                                c1 = lstart[signedSource[sy1w + sx] - min];
                                c2 = lstart[signedSource[sy1w + sx2] - min];
                                c3 = lstart[signedSource[sy2w + sx] - min];
                                c4 = lstart[signedSource[sy2w + sx2] - min];
                            }

                            *ptargetrow = (byte)(dx * dy * (c1 - c2 - c3 + c4) + dx * (c2 - c1) + dy * (c3 - c1) + c1
                                );
                            // Inversion happens before the palette lookup, so it reverses which
                            // palette entry is chosen rather than inverting the output colors.
                            if (mono1) *ptargetrow ^= 255;
                            if (invertColor) *ptargetrow ^= 255;
                            // The gray byte was stored in the R slot only as scratch; it is read
                            // back here as the palette index and then overwritten with R.
                            clr = colors[*ptargetrow];
                            *ptargetrow = clr.R;
                            ptargetrow[1] = clr.G;
                            ptargetrow[2] = clr.B;

                            ptargetrow += 3;
                        }
                    });

                    // Marks the whole bitmap dirty while locked, so the pseudo color result is
                    // shown.
                    target.AddDirtyRect(new Int32Rect(0, 0, width, height));
                }
                catch (Exception ex)
                {
                    // Same unlock-and-freeze cleanup on failure as the other variants.
                    target.Unlock();
                    if (target.CanFreeze) target.Freeze();
                    throw ex;
                }

                target.Unlock();

                return target;
            }
        }

        /// <summary>
        /// Color rendering with rotation about the source image center. The zoomed, offset target
        /// position is rotated by 360 minus angle degrees to find its source point, so each target
        /// pixel is pulled from the source. Points landing outside the image are skipped, and flips
        /// are then applied in source coordinates.
        /// </summary>
        protected override unsafe BitmapSource GetBitmapRotateColor(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc)
        {
            byte[] lut = new byte[GetLUTLength(255, 0)];

            fixed (void* lutStart = &lut[0])
            {
                byte* lstart = (byte*)lutStart;

                // Same fixed 0..255 table as the unrotated color path, since channels are bytes.
                WriteWindowLevelTable(true, false, 255, 0, ww, wc, lstart);

                WriteableBitmap target = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
                target.Lock();

                try
                {
                    // Packed source rows of Width*3 bytes, as in GetBitmapColor.
                    int targetStride = target.BackBufferStride, srcStride = Image.Width * 3;
                    byte* byteSource = (byte*)scan0;
                    byte* targetStart = (byte*)target.BackBuffer;

                    double z = zoom == 1 ? 1 : (1 / zoom);

                    // The rotation pivot in source pixels; for a 100 by 100 image it is (50, 50).
                    Point center = new Point(Image.Width / 2d, Image.Height / 2d);

                    // Converts degrees to radians for the inverse rotation, and computes sine and
                    // cosine once for all pixels. Example: angle 90 gives 270 degrees, so cos is
                    // about 0 and sin is -1.
                    double angle2 = Math.PI * (360 - angle) / 180d;
                    double cos = Math.Cos(angle2), sin = Math.Sin(angle2);

                    System.Threading.Tasks.Parallel.For(0, height, Util.ParallelOptions, (y) =>
                    {
                        // Unlike the unrotated path, rows above srcY are not culled, because
                        // rotation can bring them inside the image.
                        double sourceY = (y - srcY) * z;
                        // The row's offset from the pivot is captured here because sourceY is
                        // overwritten with each pixel's rotated value below.
                        double tmp = sourceY - center.Y;

                        byte* ptargetrow = targetStart + y * targetStride;

                        double sourceX;
                        int sx, sx2;
                        double dx;
                        byte c1, c2, c3, c4;
                        int tmp1, tmp2;

                        int sy, sy2;
                        double dy;

                        int sy1stride, sy2stride;

                        for (int x = 0; x < width; x++)
                        {
                            // Zoomed, offset position before rotation; it is not culled yet for
                            // the same reason as the rows.
                            sourceX = (x - srcX) * z;

                            double tmp2x = sourceX - center.X;

                            // Standard 2D rotation of the offset (tmp2x, tmp) about the center.
                            // Example: 100 by 100 image, angle 90, zoomed point (60, 50) gives
                            // tmp2x 10 and tmp 0, so the source point is (50, 40).
                            sourceX = tmp2x * cos - tmp * sin + center.X;
                            sourceY = tmp2x * sin + tmp * cos + center.Y;

                            // The bounds check comes before the casts, so truncation equals floor
                            // and both indices stay inside the image.
                            if (sourceX < 0 || sourceY < 0 || sourceX >= Image.Width || sourceY >= Image.Height) { ptargetrow += 3; continue; }

                            sy = (int)sourceY; if (sy > (Image.Height - 1)) { ptargetrow += 3; continue; }

                            // Flips mirror the rotated source point, keeping dy in 0..1 as in the
                            // unrotated path.
                            if (flipVertical)
                            {
                                sy = Image.Height - 1 - sy;
                                sourceY = Image.Height - 1 - sourceY;
                                sy2 = sy - 1; if (sy2 < 0) sy2 = sy;
                                dy = sy - sourceY;
                            }
                            else
                            {
                                sy2 = sy + 1; if (sy2 > (Image.Height - 1)) sy2 = sy;
                                dy = sourceY - sy;
                            }

                            // The column is resolved after the row because both come from the same
                            // rotated point.
                            sx = (int)sourceX; if (sx > (Image.Width - 1)) { ptargetrow += 3; continue; }

                            if (flipHorizontal)
                            {
                                sx = Image.Width - 1 - sx;
                                sourceX = Image.Width - 1 - sourceX;
                                sx2 = sx - 1; if (sx2 < 0) sx2 = sx;
                                dx = sx - sourceX;
                            }
                            else
                            {
                                sx2 = sx + 1; if (sx2 > (Image.Width - 1)) sx2 = sx;
                                dx = sourceX - sx;
                            }

                            tmp1 = sx * 3; tmp2 = sx2 * 3;
                            // Row offsets are computed per pixel here, because rotation gives each
                            // pixel along the target row its own source row.
                            sy1stride = sy * srcStride; sy2stride = sy2 * srcStride;

                            for (int i = 0; i < 3; i++)
                            {
                                c1 = byteSource[sy1stride + tmp1 + i];
                                c2 = byteSource[sy1stride + tmp2 + i];
                                c3 = byteSource[sy2stride + tmp1 + i];
                                c4 = byteSource[sy2stride + tmp2 + i];

                                // Same per-channel bilinear blend followed by the table lookup as
                                // in GetBitmapColor.
                                ptargetrow[i] = lstart[(byte)((dx * dy * (c1 - c2 - c3 + c4) + dx * (c2 - c1) + dy * (c3 - c1) + c1))];
                                if (invertColor) ptargetrow[i] ^= 255;
                            }

                            ptargetrow += 3;
                        }
                    });

                    // Marks the whole target dirty while still locked.
                    target.AddDirtyRect(new Int32Rect(0, 0, width, height));
                }
                catch (Exception ex)
                {
                    // Failure cleanup matches the unrotated variants.
                    target.Unlock();
                    if (target.CanFreeze) target.Freeze();
                    throw ex;
                }

                target.Unlock();

                return target;
            }
        }

        /// <summary>
        /// Combines the inverse rotation of GetBitmapRotateColor with the per-corner table lookup
        /// and MONOCHROME1 handling of GetBitmapMonochrome, writing Gray8 output.
        /// </summary>
        protected override unsafe BitmapSource GetBitmapRotateMonochrome(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
        {
            bool is8bit = Image.BitsAllocated <= 8, isUshort = Image.Unsigned && Image.BitsStored == 16, mono1 = Image.PhotometricInterpretation == "MONOCHROME1";

            // The high-bit-7 exception applies here too, so the table and the branches below stay
            // consistent with the unrotated grayscale path.
            if (isUshort && Image.HighBit == 7)
                isUshort = false;

            bool isInt = Image.BitsAllocated == 32;

            byte[] lut = new byte[GetLUTLength(max, min)];

            fixed (void* lutStart = &lut[0])
            {
                byte* lstart = (byte*)lutStart;

                // Built with the same flags the lookups use below, because those lookups decide
                // whether to subtract min.
                WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, lstart);

                ushort* unsignedSource = (ushort*)scan0;
                short* signedSource = (short*)scan0;
                byte* byteSource = (byte*)scan0;
                int* intSource = (int*)scan0;

                WriteableBitmap target = new WriteableBitmap(width, height, 96, 96, PixelFormats.Gray8, null);
                target.Lock();

                try
                {
                    int targetStride = target.BackBufferStride;
                    byte* targetStart = (byte*)target.BackBuffer;

                    // For example, zoom 0.5 gives z 2, so each target pixel steps two source
                    // pixels before rotation.
                    double z = zoom == 1 ? 1 : (1 / zoom);

                    Point center = new Point(Image.Width / 2d, Image.Height / 2d);

                    double angle2 = Math.PI * (360 - angle) / 180d;
                    double cos = Math.Cos(angle2), sin = Math.Sin(angle2);

                    System.Threading.Tasks.Parallel.For(0, height, Util.ParallelOptions, (y) =>
                    {
                        // Not culled by srcY, since a rotated row may still reach the image.
                        double sourceY = (y - srcY) * z;
                        double tmp = sourceY - center.Y;

                        byte* ptargetrow = targetStart + y * targetStride;

                        double sourceX;
                        int sx, sx2;
                        double dx;
                        byte c1, c2, c3, c4;

                        int sy, sy2;
                        double dy;

                        int sy1w, sy2w;

                        for (int x = 0; x < width; x++)
                        {
                            sourceX = (x - srcX) * z;

                            double tmp2x = sourceX - center.X;

                            // Rotates about the image center by the precomputed angle; tmp holds
                            // the row offset computed before the loop.
                            sourceX = tmp2x * cos - tmp * sin + center.X;
                            sourceY = tmp2x * sin + tmp * cos + center.Y;

                            // Pixels whose rotated point falls outside the source advance one
                            // byte, matching Gray8.
                            if (sourceX < 0 || sourceY < 0 || sourceX >= Image.Width || sourceY >= Image.Height) { ptargetrow++; continue; }

                            sy = (int)sourceY; if (sy > (Image.Height - 1)) { ptargetrow++; continue; }

                            if (flipVertical)
                            {
                                sy = Image.Height - 1 - sy;
                                sourceY = Image.Height - 1 - sourceY;
                                sy2 = sy - 1; if (sy2 < 0) sy2 = sy;
                                dy = sy - sourceY;
                            }
                            else
                            {
                                sy2 = sy + 1; if (sy2 > (Image.Height - 1)) sy2 = sy;
                                dy = sourceY - sy;
                            }

                            // Columns past the last source column are skipped, guarding the
                            // element index.
                            sx = (int)sourceX; if (sx > (Image.Width - 1)) { ptargetrow++; continue; }

                            if (flipHorizontal)
                            {
                                sx = Image.Width - 1 - sx;
                                sourceX = Image.Width - 1 - sourceX;
                                sx2 = sx - 1; if (sx2 < 0) sx2 = sx;
                                dx = sx - sourceX;
                            }
                            else
                            {
                                sx2 = sx + 1; if (sx2 > (Image.Width - 1)) sx2 = sx;
                                dx = sourceX - sx;
                            }

                            // Element offsets of both sample rows, recomputed per pixel because
                            // the rotated row varies along the target row.
                            sy1w = sy * Image.Width; sy2w = sy2 * Image.Width;

                            // Same branch order as the unrotated path: bytes, then ints, then
                            // unsigned 16-bit, then signed 16-bit.
                            if (is8bit)
                            {
                                c1 = lstart[byteSource[sy1w + sx]];
                                c2 = lstart[byteSource[sy1w + sx2]];
                                c3 = lstart[byteSource[sy2w + sx]];
                                c4 = lstart[byteSource[sy2w + sx2]];
                            }
                            else if (isInt)
                            {
                                // Int and signed samples subtract min so the lowest value maps to
                                // table index 0.
                                c1 = lstart[intSource[sy1w + sx] - min];
                                c2 = lstart[intSource[sy1w + sx2] - min];
                                c3 = lstart[intSource[sy2w + sx] - min];
                                c4 = lstart[intSource[sy2w + sx2] - min];
                            }
                            else if (isUshort)
                            {
                                c1 = lstart[unsignedSource[sy1w + sx]];
                                c2 = lstart[unsignedSource[sy1w + sx2]];
                                c3 = lstart[unsignedSource[sy2w + sx]];
                                c4 = lstart[unsignedSource[sy2w + sx2]];
                            }
                            else
                            {
                                c1 = lstart[signedSource[sy1w + sx] - min];
                                c2 = lstart[signedSource[sy1w + sx2] - min];
                                c3 = lstart[signedSource[sy2w + sx] - min];
                                c4 = lstart[signedSource[sy2w + sx2] - min];
                            }

                            *ptargetrow = (byte)(dx * dy * (c1 - c2 - c3 + c4) + dx * (c2 - c1) + dy * (c3 - c1) + c1);
                            // The blend above mixes table-mapped corners; MONOCHROME1 and
                            // invertColor each flip it, so both together cancel.
                            if (mono1) *ptargetrow ^= 255;
                            if (invertColor) *ptargetrow ^= 255;
                            ptargetrow++;
                        }
                    });

                    // Marks the full area changed so the rotated result is presented after Unlock.
                    target.AddDirtyRect(new Int32Rect(0, 0, width, height));
                }
                catch (Exception ex)
                {
                    // Failure cleanup matches the other variants.
                    target.Unlock();
                    if (target.CanFreeze) target.Freeze();
                    throw ex;
                }

                target.Unlock();

                return target;
            }
        }

        /// <summary>
        /// Rotated counterpart of GetBitmapPseudoColor. It uses the same inverse rotation and
        /// bilinear blend as GetBitmapRotateMonochrome, then the gray byte picks a palette entry
        /// for an Rgb24 pixel, so colors needs at least 256 entries.
        /// </summary>
        protected override unsafe BitmapSource GetBitmapRotatePseudoColor(Color[] colors, int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
        {
            bool is8bit = Image.BitsAllocated <= 8,
                isUshort = Image.Unsigned && Image.BitsStored == 16,
                mono1 = Image.PhotometricInterpretation == "MONOCHROME1";

            if (isUshort && Image.HighBit == 7)
                isUshort = false;

            bool isInt = Image.BitsAllocated == 32;

            byte[] lut = new byte[GetLUTLength(max, min)];

            fixed (void* lutStart = &lut[0])
            {
                byte* lstart = (byte*)lutStart;

                // The table indexes the blended corners before the palette step, so a window
                // change alters which palette entries are reached.
                WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, lstart);

                ushort* unsignedSource = (ushort*)scan0;
                short* signedSource = (short*)scan0;
                byte* byteSource = (byte*)scan0;
                int* intSource = (int*)scan0;

                // Three bytes per output pixel, so skipped pixels advance by 3.
                WriteableBitmap target = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
                target.Lock();

                try
                {
                    int targetStride = target.BackBufferStride;
                    byte* targetStart = (byte*)target.BackBuffer;

                    double z = zoom == 1 ? 1 : (1 / zoom);

                    Point center = new Point(Image.Width / 2d, Image.Height / 2d);

                    double angle2 = Math.PI * (360 - angle) / 180d;
                    double cos = Math.Cos(angle2), sin = Math.Sin(angle2);

                    System.Threading.Tasks.Parallel.For(0, height, Util.ParallelOptions, (y) =>
                    {
                        double sourceY = (y - srcY) * z;
                        // The row offset from the pivot is kept because sourceY is reassigned per
                        // pixel.
                        double tmp = sourceY - center.Y;

                        byte* ptargetrow = targetStart + y * targetStride;

                        double sourceX;
                        int sx, sx2;
                        double dx;
                        byte c1, c2, c3, c4;
                        Color clr = Color.FromRgb(0, 0, 0);

                        int sy, sy2;
                        double dy;

                        int sy1w, sy2w;

                        for (int x = 0; x < width; x++)
                        {
                            sourceX = (x - srcX) * z;

                            double tmp2x = sourceX - center.X;

                            sourceX = tmp2x * cos - tmp * sin + center.X;
                            sourceY = tmp2x * sin + tmp * cos + center.Y;

                            // The bounds check precedes the casts so both indices stay valid and
                            // truncation equals floor.
                            if (sourceX < 0 || sourceY < 0 || sourceX >= Image.Width || sourceY >= Image.Height) { ptargetrow += 3; continue; }

                            sy = (int)sourceY; if (sy > (Image.Height - 1)) { ptargetrow += 3; continue; }

                            if (flipVertical)
                            {
                                sy = Image.Height - 1 - sy;
                                sourceY = Image.Height - 1 - sourceY;
                                sy2 = sy - 1; if (sy2 < 0) sy2 = sy;
                                dy = sy - sourceY;
                            }
                            else
                            {
                                sy2 = sy + 1; if (sy2 > (Image.Height - 1)) sy2 = sy;
                                dy = sourceY - sy;
                            }

                            sx = (int)sourceX; if (sx > (Image.Width - 1)) { ptargetrow += 3; continue; }

                            if (flipHorizontal)
                            {
                                sx = Image.Width - 1 - sx;
                                sourceX = Image.Width - 1 - sourceX;
                                sx2 = sx - 1; if (sx2 < 0) sx2 = sx;
                                dx = sx - sourceX;
                            }
                            else
                            {
                                sx2 = sx + 1; if (sx2 > (Image.Width - 1)) sx2 = sx;
                                dx = sourceX - sx;
                            }

                            // Per-pixel row offsets, since the rotated source row changes along
                            // the target row.
                            sy1w = sy * Image.Width; sy2w = sy2 * Image.Width;

                            if (is8bit)
                            {
                                c1 = lstart[byteSource[sy1w + sx]];
                                c2 = lstart[byteSource[sy1w + sx2]];
                                c3 = lstart[byteSource[sy2w + sx]];
                                c4 = lstart[byteSource[sy2w + sx2]];
                            }
                            else if (isInt)
                            {
                                c1 = lstart[intSource[sy1w + sx] - min];
                                c2 = lstart[intSource[sy1w + sx2] - min];
                                c3 = lstart[intSource[sy2w + sx] - min];
                                c4 = lstart[intSource[sy2w + sx2] - min];
                            }
                            else if (isUshort)
                            {
                                c1 = lstart[unsignedSource[sy1w + sx]];
                                c2 = lstart[unsignedSource[sy1w + sx2]];
                                c3 = lstart[unsignedSource[sy2w + sx]];
                                c4 = lstart[unsignedSource[sy2w + sx2]];
                            }
                            else
                            {
                                c1 = lstart[signedSource[sy1w + sx] - min];
                                c2 = lstart[signedSource[sy1w + sx2] - min];
                                c3 = lstart[signedSource[sy2w + sx] - min];
                                c4 = lstart[signedSource[sy2w + sx2] - min];
                            }

                            *ptargetrow = (byte)(dx * dy * (c1 - c2 - c3 + c4) + dx * (c2 - c1) + dy * (c3 - c1) + c1
                                );
                            // Inversions happen before the palette lookup, so they reverse which
                            // entry is picked rather than the colors themselves.
                            if (mono1) *ptargetrow ^= 255;
                            if (invertColor) *ptargetrow ^= 255;
                            // The scratch gray byte becomes the palette index and is then
                            // overwritten by R, with G and B following in Rgb24 order.
                            clr = colors[*ptargetrow];
                            *ptargetrow = clr.R;
                            ptargetrow[1] = clr.G;
                            ptargetrow[2] = clr.B;

                            ptargetrow += 3;
                        }
                    });

                    // Marks the full bitmap dirty before it is unlocked.
                    target.AddDirtyRect(new Int32Rect(0, 0, width, height));
                }
                catch (Exception ex)
                {
                    // Failure cleanup matches the other variants; the exception still reaches the
                    // caller.
                    target.Unlock();
                    if (target.CanFreeze) target.Freeze();
                    throw ex;
                }

                target.Unlock();

                return target;
            }
        }
    }
}
