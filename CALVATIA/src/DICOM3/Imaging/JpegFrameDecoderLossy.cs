/*
 * Decodes lossy JPEG frames through System.Drawing and copies the pixels into tightly packed
 * arrays whose row width comes from Image.Width. The colour decoder forces a 24-bit bitmap and
 * reverses the byte order within each pixel. The monochrome decoder accepts only 8-bit indexed
 * bitmaps and also reports the smallest and largest byte. The row count comes from the decoded
 * bitmap, and columns beyond either width are not copied.
 */
using System;

namespace CALVATIA.DICOM3.Imaging
{
	/// <summary>
	/// Jpeg lossy frame converter.
	/// </summary>
	internal class JpegLossyColorFrameDecoder
    {
		protected JpegLossyColorFrameDecoder()
		{
		}

		/// <summary>
		/// Create new instance.
		/// </summary>
		/// <param name="image">Image information.</param>
		public JpegLossyColorFrameDecoder(Image image)
		{
			Image = image;
		}

		/// <summary>
		/// Gets image information.
		/// </summary>
		public Image Image { get; set; }

		/// <summary>
		/// Each row is copied on its own parallel task and writes a separate part of ret. Output
		/// columns past the bitmap's width stay zero, and bitmap columns past Image.Width are
		/// dropped.
		/// </summary>
		public unsafe byte[] DecodeFrame(System.IO.Stream input)
		{
			using (var b1 = GetRgb24Bitmap(input))
			{
				var sw = Image.Width;
				var originalStride = sw * 3;
				var copyStride = System.Math.Min(sw, b1.Width) * 3;

				var data = b1.LockBits(new System.Drawing.Rectangle(0, 0, b1.Width, b1.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, b1.PixelFormat);
				var stepHeight = data.Height;
				var ret = new Byte[originalStride * stepHeight];

				var original = (Byte*)data.Scan0;
				var stride = System.Math.Abs(data.Stride);
				fixed (Byte* p = &ret[0])
				{
					var byteData = p;
					System.Threading.Tasks.Parallel.For(0, stepHeight, Util.ParallelOptions, y =>
					{
						var readOriginal = original + (y * stride);
						var writeData = byteData + (y * originalStride);
						Byte tmp = 0;
						int i, kc;
						// Source bytes s0, s1, s2 are written as s2, s1, s0, so the first and
						// third byte of every pixel trade places.
						for (i = 0, kc = copyStride; i < kc; i += 3)
						{
							tmp = *readOriginal;
							readOriginal++;
							writeData[1] = *readOriginal;
							readOriginal++;
							*writeData = *readOriginal;
							writeData[2] = tmp;
							readOriginal++;
							writeData += 3;
						}
					});
				}
				b1.UnlockBits(data);

				return ret;
			}
		}

		/// <summary>
		/// Returns the decoded image itself when it is already 24-bit RGB. Otherwise it draws the
		/// image unscaled onto a new 24-bit bitmap and disposes the original, and the caller
		/// disposes whichever bitmap is returned.
		/// </summary>
		private System.Drawing.Bitmap GetRgb24Bitmap(System.IO.Stream input)
		{
			var bi = System.Drawing.Image.FromStream(input);
			if (bi.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb)
				return (System.Drawing.Bitmap)bi;
			var ret = new System.Drawing.Bitmap(bi.Width, bi.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			using (var gr = System.Drawing.Graphics.FromImage(ret))
			{
				gr.PageUnit = System.Drawing.GraphicsUnit.Pixel;
				gr.DrawImageUnscaled(bi, 0, 0);
			}
			bi.Dispose();
			return ret;
		}
	}


	internal class JpegLossyMonochrome8bitFrameDecoder
    {
		protected JpegLossyMonochrome8bitFrameDecoder()
		{
		}

		/// <summary>
		/// Create new instance.
		/// </summary>
		/// <param name="image">Image information.</param>
		public JpegLossyMonochrome8bitFrameDecoder(Image image)
		{
			Image = image;
		}

		/// <summary>
		/// Gets image information.
		/// </summary>
		public Image Image { get; set; }

		/// <summary>
		/// Copies palette indices as they are, without looking them up in the palette. max starts
		/// at 0 and min at 255, so if no pixel is copied they come back unchanged.
		/// </summary>
		unsafe public byte[] DecodeFrame(System.IO.Stream input, out int max, out int min)
		{
			using (var bitmap = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(input))
			{
				if (bitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
					throw new System.NotSupportedException(bitmap.PixelFormat.ToString());

				var columns = Image.Width;
				var copyColumns = System.Math.Min(columns, bitmap.Width);
				var lockedBitmap = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
				var stepHeight = lockedBitmap.Height;
				var srcData = new byte[columns * stepHeight];

				var original = (byte*)lockedBitmap.Scan0;
				var stride = System.Math.Abs(lockedBitmap.Stride);
				max = 0;
				min = 255;
				var pixelData = (byte)0;
				fixed (byte* p = &srcData[0])
				{
					var byteData = p;
					var read = p;
					var write = p;
					for (var j = 0; j < stepHeight; j++)
					{
						// Each source row starts at its own stride offset, so any padding at the
						// end of a bitmap row is never copied.
						read = original + (j * stride);
						write = byteData + (j * columns);
						for (int i = 0; i < copyColumns; i++)
						{
							pixelData = *read;
							*write = pixelData;
							if (pixelData < min)
								min = pixelData;
							if (pixelData > max)
								max = pixelData;
							write++;
							read++;
						}
					}
				}
				bitmap.UnlockBits(lockedBitmap);

				return srcData;
			}
		}
    }
}
