using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CALVATIA.DICOM3.Imaging
{
	public partial class NearestNeighborFilter : ScaleFilter
	{
		protected NearestNeighborFilter() : base()
		{
		}
		public NearestNeighborFilter(Image image) : base(image)
		{
		}

		protected override unsafe BitmapSource GetBitmapColor(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical)
		{
			var inv = zoom == 1d ? 1f : (float)(1d / zoom);

			var byteSource = (byte*)scan0;

			var bitmap = new WriteableBitmap(width, height, 96d, 96d, PixelFormats.Rgb24, null);
			bitmap.Lock();

			var po = new ParallelOptions();
			po.MaxDegreeOfParallelism = Util.ProcessorCount;

			var data = (byte*)bitmap.BackBuffer;
			var stride = bitmap.BackBufferStride;
			var srcStride = Image.Width * 3;

			Parallel.For(0, height, po, y =>
			{
				var sy = y - srcY;
				if (sy < 0)
					return;

				var iy = (int)(sy * inv + 0.5f);
				if (iy >= Image.Height)
					return;

				if (flipVertical)
					iy = Image.Height - 1 - iy;

				var dstIndex = y * stride;
				var srcIndex = iy * srcStride;

				var p = data + dstIndex;
				var pSrc = byteSource + srcIndex;

				var sx = 0;
				var ix = 0;
				for (var x = 0; x < width; x++)
				{
					sx = x - srcX;
					if (sx >= 0)
					{
						ix = (int)(sx * inv + 0.5f) * 3;
						if (ix < srcStride)
						{
							if (flipHorizontal)
								ix = srcStride - 3 - ix;

							*p = pSrc[ix];
							p[1] = pSrc[ix + 1];
							p[2] = pSrc[ix + 2];

							if (invertColor)
							{
								*p = (byte)(*p ^ 0xFF);
								p[1] = (byte)(p[1] ^ 0xFF);
								p[2] = (byte)(p[2] ^ 0xFF);
							}
						}
					}
					p += 3;
				}
			});

			bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
			bitmap.Unlock();

			return bitmap;
		}

		protected override unsafe BitmapSource GetBitmapRotateColor(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical)
		{
			var inv = zoom == 1d ? 1d : 1d / zoom;

			var byteSource = (byte*)scan0;

			var bitmap = new WriteableBitmap(width, height, 96d, 96d, PixelFormats.Rgb24, null);
			bitmap.Lock();

			var po = new ParallelOptions();
			po.MaxDegreeOfParallelism = Util.ProcessorCount;

			var data = (byte*)bitmap.BackBuffer;
			var stride = bitmap.BackBufferStride;
			var srcStride = Image.Width * 3;

			var center = new Point(Image.Width / 2d, Image.Height / 2d);

			var d = Math.PI * (360 - angle) / 180d;
			var cos = Math.Cos(d);
			var sin = Math.Sin(d);

			Parallel.For(0, height, po, y =>
			{
				var tmpY = (y - srcY) * inv;

				var dstIndex = y * stride;

				var yy = tmpY - center.Y;

				var p = data + dstIndex;
				var pSrc = byteSource;

				var ix = 0;
				var iy = 0;
				var index = 0;
				for (var x = 0; x < width; x++)
				{
					var tmpX = (x - srcX) * inv - center.X;

					ix = (int)(tmpX * cos - yy * sin + center.X + 0.5);
					iy = (int)(tmpX * sin + yy * cos + center.Y + 0.5);

					if (ix >= 0 && iy >= 0 && ix < Image.Width && iy < Image.Height)
					{
						if (flipVertical)
							iy = Image.Height - 1 - iy;

						if (flipHorizontal)
							ix = Image.Width - 1 - ix;

						index = iy * srcStride + ix * 3;

						*p = pSrc[index];
						p[1] = pSrc[index + 1];
						p[2] = pSrc[index + 2];

						if (invertColor)
						{
							*p = (byte)(*p ^ 0xFF);
							p[1] = (byte)(p[1] ^ 0xFF);
							p[2] = (byte)(p[2] ^ 0xFF);
						}
					}
					p += 3;
				}
			});

			bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
			bitmap.Unlock();

			return bitmap;
		}
	}
}
