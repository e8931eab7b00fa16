/*
 * Resizes, rotates and flips decoded pixel data into WPF bitmaps using a cubic convolution kernel
 * with a = -1, for RGB color, grayscale and pseudo-color output. The unrotated paths run two
 * parallel passes. A horizontal pass filters the needed source rows into a double buffer sized
 * source height by output width, then a vertical pass filters that buffer into the bitmap's back
 * buffer. The rotated paths map each output pixel back into source space and sample a 4x4
 * neighborhood in one pass. Each path builds a window/level byte table through the base class
 * first, and locks the bitmap while writing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CALVATIA.DICOM3.Imaging
{
	/// <summary>
	/// Bicublic interpolation을 이용해 이미지 크기 조정
	/// </summary>
	public class BicubicFilter : ScaleFilter
	{
		/// <summary>
		/// Free parameter of the cubic kernel; the constants below are its derived coefficients, so
		/// Weight does not recompute them. With a = -1 they are a2 = 1, a3 = 2, a4 = -4, a5 = -5
		/// and a8 = -8.
		/// </summary>
		private const double a = -1.0;
		private const double a2 = a + 2.0;
		private const double a3 = a + 3.0;
		private const double a4 = a - 3.0;
		private const double a5 = a - 4.0;
		private const double a8 = a * 8.0;

		protected BicubicFilter() { }

		public BicubicFilter(Image image) : base(image) { }

		/// <summary>
		/// Clamps to 0..255 and rounds halves up, because the kernel's negative lobes can push
		/// weighted sums outside the byte range; for example 254.6 becomes 255 and -3.2 becomes 0.
		/// </summary>
		private byte TrimByte(double value)
		{
			if (value < 0d)
				return 0;
			else if (value > 255d)
				return 255;
			else
				return (byte)(value + 0.5d);
		}

		/// <summary>
		/// Clamps a sample value to a valid table index, so raw values outside the range the table
		/// was built for map to its first or last entry instead of reading past the array.
		/// </summary>
		private static int LutIndex(int value, int length)
		{
			if (value < 0)
				return 0;
			else if (value >= length)
				return length - 1;
			else
				return value;
		}

		/// <summary>
		/// Cubic convolution weight for the distance between a sample position and a tap, symmetric
		/// in sign and zero beyond 2. With a = -1 the pieces are d^3 - 2d^2 + 1 and -d^3 + 5d^2 -
		/// 8d + 4. At d = 0 it gives 1, at d = 1 and 2 it gives 0, and for a point halfway between
		/// taps the four weights are -0.125, 0.625, 0.625 and -0.125, summing to 1.
		/// </summary>
		private double Weight(double d)
		{
			if (d < 0d) d = -d;

			if (d <= 1d)
			{
				return (a2 * d * d * d) - (a3 * d * d) + 1d;
			}
			else if (d <= 2d)
			{
				return (a * d * d * d) - (a5 * d * d) + (a8 * d) - a4;
			}
			else
				return 0d;
		}

		/// <summary>
		/// Scales interleaved 8-bit RGB source data (3 bytes per pixel, rows Image.Width * 3 bytes
		/// apart) into an Rgb24 bitmap of width by height; srcX and srcY place the image's top-left
		/// corner in output pixels. Interpolation runs on raw channel values, and the window/level
		/// table is applied to the result afterwards.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapColor(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc)
		{
			byte* source = (byte*)scan0;

			// z is the source step per output pixel; zoom 2 gives 0.5, so each source pixel spans
			// two output pixels.
			double z = ((zoom == 1d) ? 1d : (1d / zoom));
			// Holds horizontally filtered rows as doubles, indexed by source row and output
			// column, three values per column; only rows the vertical pass can reach are filled.
			double[] xBuf = new double[Image.Height * width * 3];

			// Bounds the source rows the vertical pass will read, with a margin of one row above
			// and extra rows below for the taps at +1 and +2 and for rounding. Example: z = 0.5,
			// srcY = -100 and height = 400 give minY = 49 and maxY = 253, while pass two samples y
			// from 50 to 249.5 and taps rows 49 to 251.
			int minY = (int)(z * -srcY) - 1;
			int maxY = (int)(minY + (height * z) + 0.5) + 4;

			int startY = System.Math.Max(0, minY);
			int endY = System.Math.Min(Image.Height, maxY);
			
			// Pass one handles one source row per iteration; each iteration writes only its own
			// xBuf row, so iterations do not overlap.
			Parallel.For(startY, endY, Util.ParallelOptions, iy =>
			{
				int srcod = 0;
				double x = 0d;
				int ix = 0;
				double ir = 0d;
				double ig = 0d;
				double ib = 0d;
				double w = 0d;
				int isrco = 0;
				int isrcod = 0;

				// With flipVertical, both indices use the mirrored row, so this pass fills the
				// mirror of the startY..endY range, which is exactly what pass two reads once it
				// mirrors y.
				int dstStride = width * 3 * (flipVertical ? (Image.Height - 1 - iy) : iy);
				int srcop = Image.Width * 3 * (flipVertical ? (Image.Height - 1 - iy) : iy);

				for (int ix2 = 0; ix2 < width; ix2++)
				{
					srcod = ix2 - srcX;

					// Output columns left of the image or beyond its last source column are
					// skipped here and in pass two, so their xBuf entries are never read.
					if (srcod < 0)
						continue;

					// Source column for this output column; for example z = 0.5, srcX = 10 and ix2
					// = 15 give x = 2.5.
					x = z * srcod;
					if (x > Image.Width - 1)
						continue;

					// Mirroring the sample position rather than the output column keeps the same
					// set of output columns covered.
					if (flipHorizontal)
						x = Image.Width - 1 - x;

					ix = (int)x;
					ir = 0d;
					ig = 0d;
					ib = 0d;

					// Four taps around floor(x). A tap outside the row is replaced by column ix,
					// which stays inside because x was bounded to 0..Image.Width-1 above.
					for (int ix3 = ix - 1; ix3 <= ix + 2; ix3++)
					{
						w = Weight(x - ix3);

						// At an integer x the taps at distance 1 and 2 weigh exactly 0, so only
						// the centre tap contributes and the pixel is copied unchanged.
						if (w == 0d)
							continue;

						isrco = ((ix3 < 0 || ix3 >= Image.Width) ? ix : ix3) * 3;
						isrcod = isrco + srcop;

						ir += source[isrcod] * w;
						ig += source[isrcod + 1] * w;
						ib += source[isrcod + 2] * w;
					}

					xBuf[dstStride + (ix2 * 3)] = ir;
					xBuf[dstStride + (ix2 * 3) + 1] = ig;
					xBuf[dstStride + (ix2 * 3) + 2] = ib;
				}
			});

			// Table built by the base class from ww and wc over the 0..255 range. It is applied to
			// each channel after interpolation, once TrimByte has rounded and clamped the sum.
			fixed (byte* lut = new byte[GetLUTLength(255, 0)]) {
				byte* lutp = lut;
				WriteWindowLevelTable(true, false, 255, 0, ww, wc, lutp);

				// Rgb24 matches the three bytes per pixel written below; rows are addressed
				// through BackBufferStride because it may exceed width * 3.
				WriteableBitmap bmp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null);

				bmp.Lock();
				try
				{
					int stride = bmp.BackBufferStride;
					byte* data = (byte*)bmp.BackBuffer.ToPointer();

					// Pass two handles one output row per iteration. Rows above srcY or below the
					// image's last source row return early and keep whatever the back buffer
					// holds.
					Parallel.For(0, height, Util.ParallelOptions, iy =>
					{
						int srcod = iy - srcY;
						if (srcod < 0)
							return;

						double y = z * srcod;
						if (y > Image.Height - 1)
							return;
						else if (flipVertical)
							y = Image.Height - 1 - y;

						int iy2 = (int)y;
						
						double w = 0d;
						double r = 0d;
						double g = 0d;
						double b = 0d;

						int srcy = 0;
						int srcx = 0;
						byte* dest = data + (stride * iy);

						for (int ix = 0; ix < width; ix++)
						{
							srcx = ix - srcX;

							if (srcx < 0)
								continue;

							if (z * srcx > Image.Width - 1)
								continue;

							r = 0;
							g = 0;
							b = 0;

							for (int iy3 = iy2 - 1; iy3 <= iy2 + 2; iy3++)
							{
								w = Weight(y - iy3);

								if (w == 0d)
									continue;

								// Taps outside the image fall back to row iy2, which lies inside
								// because y was bounded to 0..Image.Height-1.
								srcy = ((iy3 < 0 || iy3 >= Image.Height) ? iy2 : iy3);

								r += xBuf[(srcy * width * 3) + (ix * 3)] * w;
								g += xBuf[(srcy * width * 3) + (ix * 3) + 1] * w;
								b += xBuf[(srcy * width * 3) + (ix * 3) + 2] * w;
							}

							srcx = ix * 3;
							dest[srcx] = lutp[TrimByte(r)];
							dest[srcx + 1] = lutp[TrimByte(g)];
							dest[srcx + 2] = lutp[TrimByte(b)];

							// Inversion comes after the table lookup, so it flips the displayed
							// value.
							if (invertColor)
							{
								dest[srcx] = (byte)(dest[srcx] ^ 255);
								dest[srcx + 1] = (byte)(dest[srcx + 1] ^ 255);
								dest[srcx + 2] = (byte)(dest[srcx + 2] ^ 255);
							}
						}
					});

					bmp.AddDirtyRect(new Int32Rect(0, 0, width, height));
				}
				catch (Exception ex) {
					bmp.Unlock();
					if (bmp.CanFreeze)
						bmp.Freeze();
					throw ex;
				}

				bmp.Unlock();
				return bmp;
			}
		}
		
		/// <summary>
		/// Rotated variant of the color path. Each output pixel is mapped back into source space in
		/// a single pass and sampled from a 4x4 neighborhood, with the window/level table applied
		/// after interpolation.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapRotateColor(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc)
		{
			Point center = new Point(Image.Width / 2d, Image.Height / 2d);
			// A rotation of (360 - angle) degrees maps output positions back to the source about
			// the image centre. For angle 90, cos is about 0 and sin about -1, so px = py +
			// center.X and sy = center.Y - rpx.
			double theta = Math.PI * (360 - angle) / 180d;
			double cos = Math.Cos(theta);
			double sin = Math.Sin(theta);

			byte* source = (byte*)scan0;

			double z = ((zoom == 1d) ? 1d : (1d / zoom));
			
			fixed (byte* lut = new byte[GetLUTLength(255, 0)])
			{
				byte* lutp = lut;
				WriteWindowLevelTable(true, false, 255, 0, ww, wc, lutp);

				WriteableBitmap bmp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null);

				bmp.Lock();
				try
				{
					int stride = bmp.BackBufferStride;
					byte* data = (byte*)bmp.BackBuffer.ToPointer();
					int srcStride = Image.Width * 3;

					Parallel.For(0, height, Util.ParallelOptions, iy =>
					{
						// Scaled, unrotated vertical offset of this output row. The loop below
						// overwrites sy with the rotated value for each column, while py keeps the
						// row's offset from the centre.
						double sy = (iy - srcY) * z;
						double py = sy - center.Y;

						double px = 0;
						double r = 0;
						double g = 0;
						double b = 0;
						int srcx = 0;
						double w = 0;
						int iy2 = 0;
						int ix2 = 0;
						int srcy = 0;

						byte* dest = data + (stride * iy);

						int dsti = 0;

						for (int ix = 0; ix < width; ix++)
						{
							// The output position is scaled and offset into source space first,
							// then rotated about the image centre.
							px = (ix - srcX) * z;
							double rpx = px - center.X;

							px = (rpx * cos) - (py * sin) + center.X;
							sy = (rpx * sin) + (py * cos) + center.Y;

							// Positions outside the source leave the output pixel untouched; here
							// the upper bounds are exclusive, unlike the unrotated paths.
							if (px < 0 || sy < 0 || px >= Image.Width || sy >= Image.Height)
								continue;

							iy2 = (int)sy;
							srcx = (int)px;

							r = 0;
							g = 0;
							b = 0;

							// Separable 4x4 kernel: each of the 16 taps is weighted by the product
							// of its horizontal and vertical weights.
							for (int iy3 = iy2 - 1; iy3 <= iy2 + 2; iy3++)
							{
								for (int ix3 = srcx - 1; ix3 <= srcx + 2; ix3++)
								{
									w = Weight(px - ix3) * Weight(sy - iy3);

									if (w == 0)
										continue;

									// Out-of-range taps clamp to the floor coordinate, and then
									// the flips mirror the tap index, so the result samples the
									// mirrored source at the rotated position.
									ix2 = ((ix3 < 0 || ix3 > Image.Width - 1) ? srcx : ix3);
									srcy = ((iy3 < 0 || iy3 > Image.Height - 1) ? iy2 : iy3);

									if (flipVertical)
										srcy = Image.Height - 1 - srcy;

									if (flipHorizontal)
										ix2 = Image.Width - 1 - ix2;

									// Byte offset of the tap in the interleaved RGB source.
									int srco = (srcy * srcStride) + (ix2 * 3);
									r += source[srco] * w;
									g += source[srco + 1] * w;
									b += source[srco + 2] * w;
								}
							}

							dsti = ix * 3;
							dest[dsti] = lutp[TrimByte(r)];
							dest[dsti + 1] = lutp[TrimByte(g)];
							dest[dsti + 2] = lutp[TrimByte(b)];

							if (invertColor)
							{
								dest[dsti] = (byte)(dest[dsti] ^ 255);
								dest[dsti + 1] = (byte)(dest[dsti + 1] ^ 255);
								dest[dsti + 2] = (byte)(dest[dsti + 2] ^ 255);
							}
						}
					});

					bmp.AddDirtyRect(new Int32Rect(0, 0, width, height));
				}
				catch (Exception ex) {
					bmp.Unlock();
					if (bmp.CanFreeze)
						bmp.Freeze();
					throw ex;
				}

				bmp.Unlock();
				return bmp;
			}
		}

		/// <summary>
		/// Scales grayscale samples into a Gray8 bitmap with the same two passes as the color path.
		/// Here the window/level table is applied to each source tap before interpolation, so pass
		/// one already holds filtered display values.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapMonochrome(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
		{
			// MONOCHROME1 stores low values as bright, so its output gets one extra inversion
			// below.
			bool mono1 = Image.PhotometricInterpretation == "MONOCHROME1";
			int lutLength = GetLUTLength(max, min);

			bool is8bit = Image.BitsAllocated == 8;
			// The sample type is chosen by testing is8bit, then isInt, then isUshort; anything
			// else is read as signed 16-bit. Unsigned data with 16 bits stored is read as ushort
			// except when HighBit is 7.
			bool isUshort = Image.Unsigned && Image.BitsStored == 16; if (isUshort && Image.HighBit == 7) isUshort = false;
			bool isInt = Image.BitsAllocated == 32;
			
			// 8-bit and ushort samples index the table directly, while 32-bit and signed 16-bit
			// samples are offset by min first; LutIndex clamps every index into the table's
			// length.
			fixed (byte* lut = new byte[GetLUTLength(max, min)])
			{
				byte* lutp = lut;
				WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, lutp);

				// All four views alias the same buffer; only the one matching the sample type is
				// read.
				ushort* usource = (ushort*)scan0;
				short* ssource = (short*)scan0;
				byte* bsource = (byte*)scan0;
				int* isource = (int*)scan0;
				
				double z = ((zoom == 1d) ? 1d : (1d / zoom));
				// One double per output column per source row, holding table values already
				// filtered horizontally.
				double[] xBuf = new double[Image.Height * width];
				
				int minY = (int)(z * -srcY) - 1;
				int maxY = (int)(minY + (height * z) + 0.5) + 4;

				int startY = System.Math.Max(0, minY);
				int endY = System.Math.Min(Image.Height, maxY);

				Parallel.For(startY, endY, Util.ParallelOptions, iy =>
				{
					int srcod = 0;
					double x = 0d;
					int ix = 0;
					double ip = 0d;
					double w = 0d;
					int isrco = 0;

					// This stride counts samples, not bytes, because the typed pointers index
					// whole elements.
					int stride = Image.Width * (flipVertical ? (Image.Height - 1 - iy) : iy);
					int dstStride = width * (flipVertical ? (Image.Height - 1 - iy) : iy);

					for (int ix2 = 0; ix2 < width; ix2++)
					{
						srcod = ix2 - srcX;

						if (srcod < 0)
							continue;

						x = z * srcod;
						if (x > Image.Width - 1)
							continue;

						if (flipHorizontal)
							x = Image.Width - 1 - x;

						ix = (int)x;
						ip = 0d;

						for (int ix3 = ix - 1; ix3 <= ix + 2; ix3++)
						{
							w = Weight(x - ix3);

							if (w == 0d)
								continue;

							// Out-of-range taps reuse column ix, as in the color path, and stride
							// adds the row offset.
							isrco = (ix3 < 0 || ix3 >= Image.Width) ? ix : ix3;
							isrco += stride;

							if (is8bit)
								ip += lutp[LutIndex(bsource[isrco], lutLength)] * w;
							else if (isInt)
								ip += lutp[LutIndex(isource[isrco] - min, lutLength)] * w;
							else if (isUshort)
								ip += lutp[LutIndex(usource[isrco], lutLength)] * w;
							else
								ip += lutp[LutIndex(ssource[isrco] - min, lutLength)] * w;
						}

						xBuf[(dstStride) + ix2] = ip;
					}
				});
				
				WriteableBitmap bmp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray8, null);

				bmp.Lock();
				try
				{
					int stride = bmp.BackBufferStride;
					byte* data = (byte*)bmp.BackBuffer.ToPointer();

					Parallel.For(0, height, Util.ParallelOptions, iy =>
					{
						int srcod = iy - srcY;
						if (srcod < 0)
							return;

						double y = z * srcod;
						if (y > Image.Height - 1)
							return;
						else if (flipVertical)
							y = Image.Height - 1 - y;
						
						int iy2 = (int)y;

						double w = 0d;
						double ip = 0d;

						int srcy = 0;
						int srcx = 0;
						byte* dest = data + (stride * iy);

						for (int ix = 0; ix < width; ix++)
						{
							srcx = ix - srcX;

							if (srcx < 0)
								continue;

							if (z * srcx > Image.Width - 1)
								continue;

							ip = 0d;

							for (int iy3 = iy2 - 1; iy3 <= iy2 + 2; iy3++)
							{
								w = Weight(y - iy3);

								if (w == 0d)
									continue;

								srcy = ((iy3 < 0 || iy3 >= Image.Height) ? iy2 : iy3);

								ip += xBuf[(srcy * width) + ix] * w;
							}

							// Interpolated sums can overshoot 0..255 through the negative kernel
							// lobes, so TrimByte clamps them.
							dest[ix] = TrimByte(ip);
							
							// MONOCHROME1 and invertColor each XOR the byte with 255, so when both
							// apply they cancel.
							if (mono1)
							{
								//반전이면 한번 더 반전
								dest[ix] = (byte)(dest[ix] ^ 255);
							}

							if (invertColor)
							{
								//반전이면 한번 더 반전
								dest[ix] = (byte)(dest[ix] ^ 255);
							}
						}
					});

					bmp.AddDirtyRect(new Int32Rect(0, 0, width, height));
				}
				catch (Exception ex) {
					bmp.Unlock();
					if (bmp.CanFreeze)
						bmp.Freeze();
					throw ex;
				}

				bmp.Unlock();
				return bmp;
			}
		}

		/// <summary>
		/// Same two-pass grayscale pipeline as GetBitmapMonochrome, but the final gray byte indexes
		/// colors to produce an Rgb24 pixel. Because colors is indexed by a byte, it needs 256
		/// entries.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapPseudoColor(System.Windows.Media.Color[] colors, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
		{
			bool mono1 = Image.PhotometricInterpretation == "MONOCHROME1";
			int lutLength = GetLUTLength(max, min);

			bool is8bit = Image.BitsAllocated == 8;
			bool isUshort = Image.Unsigned && Image.BitsStored == 16; if (isUshort && Image.HighBit == 7) isUshort = false;
			bool isInt = Image.BitsAllocated == 32;

			fixed (byte* lut = new byte[GetLUTLength(max, min)])
			{
				byte* lutp = lut;
				WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, lutp);

				ushort* usource = (ushort*)scan0;
				short* ssource = (short*)scan0;
				byte* bsource = (byte*)scan0;
				int* isource = (int*)scan0;

				double z = ((zoom == 1d) ? 1d : (1d / zoom));
				double[] xBuf = new double[Image.Height * width];

				int minY = (int)(z * -srcY) - 1;
				int maxY = (int)(minY + (height * z) + 0.5) + 4;

				int startY = System.Math.Max(0, minY);
				int endY = System.Math.Min(Image.Height, maxY);

				Parallel.For(startY, endY, Util.ParallelOptions, iy =>
				{
					int srcod = 0;
					double x = 0d;
					int ix = 0;
					double ip = 0d;
					double w = 0d;
					int isrco = 0;

					int stride = Image.Width * (flipVertical ? (Image.Height - 1 - iy) : iy);
					int dstStride = width * (flipVertical ? (Image.Height - 1 - iy) : iy);

					for (int ix2 = 0; ix2 < width; ix2++)
					{
						srcod = ix2 - srcX;

						if (srcod < 0)
							continue;

						x = z * srcod;
						if (x > Image.Width - 1)
							continue;

						if (flipHorizontal)
							x = Image.Width - 1 - x;

						ix = (int)x;
						ip = 0d;

						for (int ix3 = ix - 1; ix3 <= ix + 2; ix3++)
						{
							w = Weight(x - ix3);

							if (w == 0d)
								continue;

							isrco = (ix3 < 0 || ix3 >= Image.Width) ? ix : ix3;
							isrco += stride;

							if (is8bit)
								ip += lutp[LutIndex(bsource[isrco], lutLength)] * w;
							else if (isInt)
								ip += lutp[LutIndex(isource[isrco] - min, lutLength)] * w;
							else if (isUshort)
								ip += lutp[LutIndex(usource[isrco], lutLength)] * w;
							else
								ip += lutp[LutIndex(ssource[isrco] - min, lutLength)] * w;
						}

						xBuf[(dstStride) + ix2] = ip;
					}
				});

				WriteableBitmap bmp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null);

				bmp.Lock();
				try
				{
					int stride = bmp.BackBufferStride;
					byte* data = (byte*)bmp.BackBuffer.ToPointer();

					Parallel.For(0, height, Util.ParallelOptions, iy =>
					{
						int srcod = iy - srcY;
						if (srcod < 0)
							return;

						double y = z * srcod;
						if (y > Image.Height - 1)
							return;
						else if (flipVertical)
							y = Image.Height - 1 - y;

						int iy2 = (int)y;

						double w = 0d;
						double ip = 0d;

						int srcy = 0;
						int srcx = 0;
						byte* dest = data + (stride * iy);
						System.Windows.Media.Color color = System.Windows.Media.Color.FromRgb(0, 0, 0);

						// dest advances by three in the loop header, so skipped columns still move
						// it on to the next pixel.
						for (int ix = 0; ix < width; ix++, dest += 3)
						{
							srcx = ix - srcX;

							if (srcx < 0)
								continue;

							// The same bound as pass one, so only columns written to xBuf are read.
							if (z * srcx > Image.Width - 1)
								continue;

							ip = 0d;

							for (int iy3 = iy2 - 1; iy3 <= iy2 + 2; iy3++)
							{
								w = Weight(y - iy3);

								if (w == 0d)
									continue;

								srcy = ((iy3 < 0 || iy3 >= Image.Height) ? iy2 : iy3);

								ip += xBuf[(srcy * width) + ix] * w;
							}
							
							*dest = TrimByte(ip);

							if (mono1)
							{
								//반전이면 한번 더 반전
								*dest = (byte)(*dest ^ 255);
							}

							if (invertColor)
							{
								//반전이면 한번 더 반전
								*dest = (byte)(*dest ^ 255);
							}

							// The gray byte, already inverted as needed, sits in the red slot only
							// long enough to select the palette entry whose channels then
							// overwrite the pixel.
							color = colors[*dest];
							*dest = color.R;
							dest[1] = color.G;
							dest[2] = color.B;
						}
					});

					bmp.AddDirtyRect(new Int32Rect(0, 0, width, height));
				}
				catch (Exception ex)
				{
					bmp.Unlock();
					if (bmp.CanFreeze)
						bmp.Freeze();
					throw ex;
				}

				bmp.Unlock();
				return bmp;
			}
		}

		/// <summary>
		/// Rotated grayscale path. As in GetBitmapRotateColor, each output pixel is mapped back
		/// about the image centre and sampled from 16 taps. Here, though, each tap goes through the
		/// window/level table before weighting, and the result goes to a Gray8 bitmap.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapRotateMonochrome(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
		{
			bool mono1 = Image.PhotometricInterpretation == "MONOCHROME1";
			int lutLength = GetLUTLength(max, min);

			fixed (byte* lut = new byte[GetLUTLength(max, min)])
			{
				byte* lutp = lut;
				bool is8bit = Image.BitsAllocated == 8;
				bool isUshort = Image.Unsigned && Image.BitsStored == 16; if (isUshort && Image.HighBit == 7) isUshort = false;
				bool isInt = Image.BitsAllocated == 32;

				WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, lutp);
				
				Point center = new Point(Image.Width / 2d, Image.Height / 2d);
				double theta = Math.PI * (360 - angle) / 180d;
				double cos = Math.Cos(theta);
				double sin = Math.Sin(theta);

				ushort* usource = (ushort*)scan0;
				short* ssource = (short*)scan0;
				byte* bsource = (byte*)scan0;
				int* isource = (int*)scan0;

				double z = ((zoom == 1d) ? 1d : (1d / zoom));
				
				WriteableBitmap bmp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray8, null);

				bmp.Lock();
				try
				{
					int stride = bmp.BackBufferStride;
					byte* data = (byte*)bmp.BackBuffer.ToPointer();

					Parallel.For(0, height, Util.ParallelOptions, iy =>
					{
						double sy = (iy - srcY) * z;
						double py = sy - center.Y;

						double px = 0;
						double ip = 0;
						int srcx = 0;
						double w = 0;
						int iy2 = 0;
						int ix2 = 0;
						int srcy = 0;

						byte* dest = data + (iy * stride);

						// dest advances one byte per column in the loop header, so skipped pixels
						// keep later pixels in place.
						for (int ix = 0; ix < width; ix++, dest++)
						{
							px = (ix - srcX) * z;
							double rpx = px - center.X;

							px = (rpx * cos) - (py * sin) + center.X;
							sy = (rpx * sin) + (py * cos) + center.Y;

							if (px < 0 || sy < 0 || px >= Image.Width || sy >= Image.Height)
								continue;

							iy2 = (int)sy;
							srcx = (int)px;
							ip = 0;

							for (int iy3 = iy2 - 1; iy3 <= iy2 + 2; iy3++)
							{
								for (int ix3 = srcx - 1; ix3 <= srcx + 2; ix3++)
								{
									w = Weight(px - ix3) * Weight(sy - iy3);

									if (w == 0)
										continue;

									// Clamping and flipping follow the rotated color path; the tap
									// index then counts samples, Image.Width per row.
									ix2 = ((ix3 < 0 || ix3 > Image.Width - 1) ? srcx : ix3);
									srcy = ((iy3 < 0 || iy3 > Image.Height - 1) ? iy2 : iy3);

									if (flipVertical)
										srcy = Image.Height - 1 - srcy;

									if (flipHorizontal)
										ix2 = Image.Width - 1 - ix2;

									// Same sample-type dispatch and table indexing as the
									// unrotated grayscale paths.
									if (is8bit)
										ip += lutp[LutIndex(bsource[srcy * Image.Width + ix2], lutLength)] * w;
									else if (isInt)
										ip += lutp[LutIndex(isource[srcy * Image.Width + ix2] - min, lutLength)] * w;
									else if (isUshort)
										ip += lutp[LutIndex(usource[srcy * Image.Width + ix2], lutLength)] * w;
									else
										ip += lutp[LutIndex(ssource[srcy * Image.Width + ix2] - min, lutLength)] * w;
								}
							}

							*dest = TrimByte(ip);

							// Both inversions apply after clamping, and together they cancel.
							if (mono1)
							{
								//반전이면 한번 더 반전
								*dest = (byte)(*dest ^ 255);
							}

							if (invertColor)
							{
								//반전이면 한번 더 반전
								*dest = (byte)(*dest ^ 255);
							}
						}
					});

					bmp.AddDirtyRect(new Int32Rect(0, 0, width, height));
				}
				catch (Exception ex) {
					bmp.Unlock();
					if (bmp.CanFreeze)
						bmp.Freeze();
					throw ex;
				}

				bmp.Unlock();
				return bmp;
			}
		}

		/// <summary>
		/// Rotated grayscale sampling as in GetBitmapRotateMonochrome, with the final gray byte
		/// mapped through colors into an Rgb24 pixel; dest advances three bytes per column.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapRotatePseudoColor(System.Windows.Media.Color[] colors, int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
		{
			bool mono1 = Image.PhotometricInterpretation == "MONOCHROME1";
			int lutLength = GetLUTLength(max, min);

			fixed (byte* lut = new byte[GetLUTLength(max, min)])
			{
				byte* lutp = lut;
				bool is8bit = Image.BitsAllocated == 8;
				bool isUshort = Image.Unsigned && Image.BitsStored == 16; if (isUshort && Image.HighBit == 7) isUshort = false;
				bool isInt = Image.BitsAllocated == 32;

				WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, lutp);

				Point center = new Point(Image.Width / 2d, Image.Height / 2d);
				double theta = Math.PI * (360 - angle) / 180d;
				double cos = Math.Cos(theta);
				double sin = Math.Sin(theta);

				ushort* usource = (ushort*)scan0;
				short* ssource = (short*)scan0;
				byte* bsource = (byte*)scan0;
				int* isource = (int*)scan0;

				double z = ((zoom == 1d) ? 1d : (1d / zoom));

				WriteableBitmap bmp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null);

				bmp.Lock();
				try
				{
					int stride = bmp.BackBufferStride;
					byte* data = (byte*)bmp.BackBuffer.ToPointer();

					Parallel.For(0, height, Util.ParallelOptions, iy =>
					{
						double sy = (iy - srcY) * z;
						double py = sy - center.Y;

						double px = 0;
						double ip = 0;
						int srcx = 0;
						double w = 0;
						int iy2 = 0;
						int ix2 = 0;
						int srcy = 0;

						byte* dest = data + (iy * stride);
						System.Windows.Media.Color c = System.Windows.Media.Color.FromRgb(0, 0, 0);

						for (int ix = 0; ix < width; ix++, dest += 3)
						{
							px = (ix - srcX) * z;
							double rpx = px - center.X;

							px = (rpx * cos) - (py * sin) + center.X;
							sy = (rpx * sin) + (py * cos) + center.Y;

							if (px < 0 || sy < 0 || px >= Image.Width || sy >= Image.Height)
								continue;

							iy2 = (int)sy;
							srcx = (int)px;
							ip = 0;

							for (int iy3 = iy2 - 1; iy3 <= iy2 + 2; iy3++)
							{
								for (int ix3 = srcx - 1; ix3 <= srcx + 2; ix3++)
								{
									w = Weight(px - ix3) * Weight(sy - iy3);

									if (w == 0)
										continue;

									ix2 = ((ix3 < 0 || ix3 > Image.Width - 1) ? srcx : ix3);
									srcy = ((iy3 < 0 || iy3 > Image.Height - 1) ? iy2 : iy3);

									if (flipVertical)
										srcy = Image.Height - 1 - srcy;

									if (flipHorizontal)
										ix2 = Image.Width - 1 - ix2;

									if (is8bit)
										ip += lutp[LutIndex(bsource[srcy * Image.Width + ix2], lutLength)] * w;
									else if (isInt)
										ip += lutp[LutIndex(isource[srcy * Image.Width + ix2] - min, lutLength)] * w;
									else if (isUshort)
										ip += lutp[LutIndex(usource[srcy * Image.Width + ix2], lutLength)] * w;
									else
										ip += lutp[LutIndex(ssource[srcy * Image.Width + ix2] - min, lutLength)] * w;
								}
							}

							*dest = TrimByte(ip);

							if (mono1)
							{
								//반전이면 한번 더 반전
								*dest = (byte)(*dest ^ 255);
							}

							if (invertColor)
							{
								//반전이면 한번 더 반전
								*dest = (byte)(*dest ^ 255);
							}

							// The gray byte written to the red slot selects the palette entry,
							// whose three channels then overwrite this pixel.
							c = colors[*dest];
							*dest = c.R;
							dest[1] = c.G;
							dest[2] = c.B;
						}
					});

					bmp.AddDirtyRect(new Int32Rect(0, 0, width, height));
				}
				catch (Exception ex)
				{
					bmp.Unlock();
					if (bmp.CanFreeze)
						bmp.Freeze();
					throw ex;
				}

				bmp.Unlock();
				return bmp;
			}
		}
	}
}
