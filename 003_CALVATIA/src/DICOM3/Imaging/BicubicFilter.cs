using System;
using System.Linq;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CALVATIA.DICOM3.Imaging
{
	public class BicubicFilter : ScaleFilter
	{
		private const double a = -1d;
		private const double a2 = 1d;
		private const double a3 = 2d;
		private const double a4 = -4d;
		private const double a5 = -5d;
		private const double a8 = -8d;

		protected BicubicFilter()
		{
		}

		public BicubicFilter(Image image)
			: base(image)
		{
		}

		/// <summary>
		/// Negative kernel lobes can push sums below 0 or above 255, so clamp first and then round
		/// half up.
		/// </summary>
		private byte TrimByte(double value)
		{
			if (value < 0)
				return 0;
			if (value > 255)
				return 255;

			return (byte)(value + 0.5);
		}

		private double Weight(double d)
		{
			if (d < 0)
				d = -d;

			// Cubic convolution kernel with a = -1: Weight(0) = 1, Weight(1) = Weight(2) = 0, and
			// Weight(0.5) = 0.625, Weight(1.5) = -0.125, so the four taps at an offset of 0.5 sum
			// to 1.
			if (d <= 1)
				return ((a2 * d * d * d) - (a3 * d * d) + 1);
			else if (d <= 2)
				return ((a * d * d * d) - (a5 * d * d) + (a8 * d) - a4);

			return 0;
		}

		protected override unsafe BitmapSource GetBitmapColor(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical)
		{
			ParallelOptions po = new ParallelOptions
			{
				MaxDegreeOfParallelism = Util.ProcessorCount,
			};

			byte* byteSource = (byte*)scan0;
			// z is source pixels per output pixel, for example zoom 2 gives 0.5.
			double z = zoom == 1 ? 1d : 1d / zoom;
			// Separable filter: this pass filters along x into one row per source row, and the
			// second pass filters those rows along y.
			double[] xBuf = new double[Image.Height * width * 3];

			#region Preprocessing

			// Source rows the output can reach, with one row of margin before and extra rows after
			// for the four-tap window; the range is clamped to the image below.
			int iyBegin = (int)(z * -srcY) - 1;
			int iyEnd = (int)(iyBegin + height * z + 0.5) + 4;
			int iyProcessBegin = Math.Max(0, iyBegin);
			int iyProcessEnd = Math.Min(Image.Height, iyEnd);

			System.Threading.Tasks.Parallel.For(iyProcessBegin, iyProcessEnd, po, (int iy) =>
			{
				int ix = 0;
				double tx = 0;
				int index = 0;
				double buf = 0;
				double bufr = 0;
				double bufg = 0;
				double w = 0;
				int lenThis = 0;
				int bufThis = 0;

				if (flipVertical)
				{
					// With a vertical flip, the row is stored in its mirrored slot of xBuf.
					bufThis = (Image.Height - 1 - iy) * width * 3;
					lenThis = Image.Width * (Image.Height - 1 - iy) * 3;
				}
				else
				{
					bufThis = iy * width * 3;
					lenThis = Image.Width * iy * 3;
				}

				for (int iox = 0; iox < width; iox++)
				{
					ix = iox - srcX;
					if (ix < 0)
						continue;

					tx = z * ix;
					if (tx > Image.Width - 1)
						break;

					if (flipHorizontal)
						tx = Image.Width - 1 - tx;

					index = (int)tx;
					bufr = bufg = buf = 0;
					for (int i = index - 1; i <= index + 2; i++)
					{
						w = Weight(tx - i);
						// At an integer position, only the centre tap has a non-zero weight, so
						// the other taps are skipped.
						if (w == 0)
							continue;

						// A tap outside the image reuses the centre column, which clamps at the
						// edge.
						int t = (i < 0 || i >= Image.Width ? index : i) * 3 + lenThis;
						bufr += byteSource[t] * w;
						bufg += byteSource[t + 1] * w;
						buf += byteSource[t + 2] * w;
					}
					xBuf[bufThis + iox * 3] = bufr;
					xBuf[bufThis + iox * 3 + 1] = bufg;
					xBuf[bufThis + iox * 3 + 2] = buf;
				}
			});

			#endregion

			WriteableBitmap bitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null);
			// The back buffer may be written only between Lock and Unlock, and rows are written in
			// parallel, each to its own stride offset.
			bitmap.Lock();
			int stride = bitmap.BackBufferStride;
			byte* data = (byte*)bitmap.BackBuffer;

			System.Threading.Tasks.Parallel.For(0, height, po, (int iy) =>
			{
				int iiy = iy - srcY;

				if (iiy < 0)
					return;

				double ty = z * iiy;
				if (ty > Image.Height - 1)
					return;

				if (flipVertical)
					ty = Image.Height - 1 - ty;

				int indexy = (int)ty;
				double bufr = 0;
				double bufg = 0;
				double buf = 0;
				double w = 0;
				int p = 0;
				int iix = 0;

				byte* pt = data + stride * iy;

				for (int iox = 0; iox < width; iox++)
				{
					iix = iox - srcX;
					// Output pixels that map outside the source are not written.
					if (iix < 0 || z * iix > Image.Width - 1)
						continue;

					bufr = bufg = buf = 0;
					for (int i = indexy - 1; i <= indexy + 2; i++)
					{
						w = Weight(ty - i);
						if (w == 0)
							continue;

						p = i < 0 || i >= Image.Height ? indexy : i;

						bufr += xBuf[p * width * 3 + iox * 3] * w;
						bufg += xBuf[p * width * 3 + iox * 3 + 1] * w;
						buf += xBuf[p * width * 3 + iox * 3 + 2] * w;
					}

					int pos = iox * 3;
					pt[pos] = TrimByte(bufr);
					pt[pos + 1] = TrimByte(bufg);
					pt[pos + 2] = TrimByte(buf);
					if (invertColor)
					{
						// XOR with 255 equals 255 - v, and it is applied after clamping.
						pt[pos] = (byte)(pt[pos] ^ 255);
						pt[pos + 1] = (byte)(pt[pos + 1] ^ 255);
						pt[pos + 2] = (byte)(pt[pos + 2] ^ 255);
					}
				}
			});

			// The dirty rect must be added before Unlock so that WPF redraws the whole bitmap.
			bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
			bitmap.Unlock();
			return bitmap;
		}

		protected override unsafe BitmapSource GetBitmapRotateColor(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical)
		{
			ParallelOptions po = new ParallelOptions
			{
				MaxDegreeOfParallelism = Util.ProcessorCount,
			};

			Point center = new Point(Image.Width / 2d, Image.Height / 2d);
			// Uses 360 - angle so each output pixel is mapped back into source space; for example,
			// 90 gives 270 degrees.
			double theta = System.Math.PI * (360 - angle) / 180d;
			double cos = System.Math.Cos(theta);
			double sin = System.Math.Sin(theta);

			byte* byteSource = (byte*)scan0;
			double z = zoom == 1 ? 1d : 1d / zoom;
			int srcStride = Image.Width * 3;

			WriteableBitmap bitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null);
			bitmap.Lock();

			int stride = bitmap.BackBufferStride;
			byte* data = (byte*)bitmap.BackBuffer;

			System.Threading.Tasks.Parallel.For(0, height, po, (int iy) =>
			{
				// Output to source mapping: undo the pan, scale by z, then rotate about the image
				// centre.
				double y = (iy - srcY) * z;
				double yy = y - center.Y;
				double ix = 0;
				double buf = 0;
				double bufr = 0;
				double bufg = 0;
				double w = 0;
				int tx = 0;
				int ty = 0;
				int pos = 0;

				byte* t = data + stride * iy;
				int p = 0;
				for (int ox = 0; ox < width; ox++)
				{
					ix = (ox - srcX) * z;

					double xx = ix - center.X;
					ix = xx * cos - yy * sin + center.X;
					y = xx * sin + yy * cos + center.Y;

					if (ix >= 0 && y >= 0 && ix < Image.Width && y < Image.Height)
					{
						ty = (int)y;
						tx = (int)ix;
						bufr = bufg = buf = 0;
						for (int i = ty - 1; i <= ty + 2; i++)
						{
							for (int j = tx - 1; j <= tx + 2; j++)
							{
								// Full 4x4 two-dimensional kernel, since rotation prevents the
								// separable two-pass split.
								w = Weight(ix - j) * Weight(y - i);
								if (w == 0)
									continue;

								// Out-of-range taps clamp to the nearest in-range sample index
								// before any flip is applied.
								int indexX = j < 0 || j > Image.Width - 1 ? tx : j;
								int indexY = i < 0 || i > Image.Height - 1 ? ty : i;

								// Flips mirror the source index that is read, not the output
								// position.
								if (flipVertical)
									indexY = Image.Height - 1 - indexY;
								if (flipHorizontal)
									indexX = Image.Width - 1 - indexX;

								p = indexY * srcStride + indexX * 3;
								bufr += byteSource[p] * w;
								bufg += byteSource[p + 1] * w;
								buf += byteSource[p + 2] * w;
							}
						}

						pos = ox * 3;
						t[pos] = TrimByte(bufr);
						t[pos + 1] = TrimByte(bufg);
						t[pos + 2] = TrimByte(buf);
						if (invertColor)
						{
							t[pos] = (byte)(t[pos] ^ 255);
							t[pos + 1] = (byte)(t[pos + 1] ^ 255);
							t[pos + 2] = (byte)(t[pos + 2] ^ 255);
						}
					}
				}
			});

			bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
			bitmap.Unlock();

			return bitmap;
		}
	}
}
