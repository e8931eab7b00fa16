using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CALVATIA.DICOM3.Imaging
{
	public abstract class ScaleFilter
	{
		protected abstract unsafe BitmapSource GetBitmapColor(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical);
		protected abstract unsafe BitmapSource GetBitmapRotateColor(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical);
		protected abstract unsafe BitmapSource GetBitmapMonochrome(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min);
		protected abstract unsafe BitmapSource GetBitmapRotateMonochrome(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min);
		protected abstract unsafe BitmapSource GetBitmapPseudoColor(System.Windows.Media.Color[] colors, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min);
		protected abstract unsafe BitmapSource GetBitmapRotatePseudoColor(System.Windows.Media.Color[] colors, int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min);

		protected ScaleFilter() : base()
		{
		}

		public ScaleFilter(Image image)
		{
			Image = image;
		}

		public Image Image { get; set; }

		public unsafe BitmapSource GetBitmap(PseudoColor color, int angle, int frameIndex, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc)
		{
			var size = 1;
			if (Image.BitsAllocated > 8)
				size = 2;
			else if (PhotoMatricInterpretation.IsColor(Image.PhotoMatricInterpretation))
				size = 3;

			var memSize = Image.Width * Image.Height * size;
			var handle = IntPtr.Zero;
			var scan0 = IntPtr.Zero;

			var max = 0;
			if (Image.MaxValues != null && Image.MaxValues.Length > frameIndex)
				max = Image.MaxValues[frameIndex];
			var min = 0;
			if (Image.MinValues != null && Image.MinValues.Length > frameIndex)
				min = Image.MinValues[frameIndex];

			try
			{
				using (var r = new FileStream(Path.Combine(Image.TempFolder, frameIndex.ToString()), FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					handle = Util.CreateFileMapping(r.SafeFileHandle.DangerousGetHandle(), IntPtr.Zero, 0x02u, 0u, (uint)memSize, Guid.NewGuid().ToString("N"));
					scan0 = Util.MapViewOfFile(handle, 0x04u, 0u, 0u, 0u);

					return GetBitmap(color, angle, (void*)scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
				}
			}
			finally
			{
				if (scan0 != IntPtr.Zero)
					Util.UnmapViewOfFile(scan0);
				if (handle != IntPtr.Zero)
					Util.CloseHandle(handle);
			}
		}

		private unsafe BitmapSource GetBitmap(PseudoColor color, int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
		{
			if (PhotoMatricInterpretation.IsColor(Image.PhotoMatricInterpretation))
			{
				if (angle == 0)
					return GetBitmapColor(scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical);
				return GetBitmapRotateColor(angle, scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical);
			}

			if (color == PseudoColor.Grayscale)
			{
				if (angle == 0)
					return GetBitmapMonochrome(scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
				return GetBitmapRotateMonochrome(angle, scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
			}

			if(angle == 0)
				return GetBitmapPseudoColor(GetColors(color), scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
			return GetBitmapRotatePseudoColor(GetColors(color), angle, scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
		}

		private System.Windows.Media.Color[] GetColors(PseudoColor mode)
		{
			switch (mode)
			{
				case PseudoColor.HotIron:
					return PseudoColorTable.HotIronColors;
				case PseudoColor.PET:
					return PseudoColorTable.PETColors;
				case PseudoColor.HotMetalBlue:
					return PseudoColorTable.HotMetalBlueColors;
				case PseudoColor.PET20Step:
					return PseudoColorTable.PET20StepColors;
			}
			return PseudoColorTable.GrayscaleColors;
		}

		public NonlinearTable NonlinearTable { get; set; }
		protected unsafe void WriteWindowLevelTable(bool is8bit, bool isUshort, int max, int min, int ww, int wc, byte* dst)
		{
			if (NonlinearTable == null)
			{
				if (isUshort | is8bit)
					WriteWindowLevelTableUnsigned(max, min, ww, wc, dst);
				else
					WriteWindowLevelTableSigned(max, min, ww, wc, dst);
			}
			else
			{
				if (isUshort | is8bit)
					WriteWindowLevelTableUnsignedNonlinear(max, min, ww, wc, dst);
				else
					WriteWindowLevelTableSignedNonlinear(max, min, ww, wc, dst);
			}
		}

		private unsafe void WriteWindowLevelTableUnsigned(int max, int min, int ww, int wc, byte* dst)
		{
			var sabun = ww / 2 - wc;
			var level = 255d / ww;

			var po = new ParallelOptions();
			po.MaxDegreeOfParallelism = Util.ProcessorCount;

			Parallel.For(min, max + 1, po, i =>
			{
				var v = i * Image.RescaleSlope + Image.RescaleIntercept + sabun;
				if (v <= 0)
				{
					dst[i] = 0;
				}
				else if (v <= ww)
				{
					dst[i] = (byte)(v * level);
				}
				else
				{
					dst[i] = 0xFF;
				}
			});
		}

		private unsafe void WriteWindowLevelTableSigned(int max, int min, int ww, int wc, byte* dst)
		{
			var sabun = ww / 2 - wc;
			var level = 255d / ww;
			var length = max - min;

			var po = new ParallelOptions();
			po.MaxDegreeOfParallelism = Util.ProcessorCount;

			Parallel.For(0, length + 1, po, i =>
			{
				var v = (i + min) * Image.RescaleSlope + Image.RescaleIntercept + sabun;
				if (v <= 0)
				{
					dst[i] = 0;
				}
				else if (v <= ww)
				{
					dst[i] = (byte)(v * level);
				}
				else
				{
					dst[i] = 0xFF;
				}
			});
		}

		protected int GetLUTLength(int max, int min)
		{
			if ((Image.Unsigned && Image.BitsStored == 16) || Image.BitsAllocated == 8)
				return (max + 1);

			return (max - min + 1);
		}

		private unsafe void WriteWindowLevelTableUnsignedNonlinear(int max, int min, int ww, int wc, byte* dst)
		{
			var sabun = ww / 2 - wc;
			var level = 255d / ww;

			var table = NonlinearTable.GetLuminanceTable();

			var po = new ParallelOptions();
			po.MaxDegreeOfParallelism = Util.ProcessorCount;

			Parallel.For(min, max + 1, po, i =>
			{
				var v = i * Image.RescaleSlope + Image.RescaleIntercept + sabun;
				if (v <= 0)
				{
					dst[i] = 0;
				}
				else if (v <= ww)
				{
					dst[i] = (byte)(0xFF - table[(int)(v * level)]);
				}
				else
				{
					dst[i] = 0xFF;
				}
			});
		}

		private unsafe void WriteWindowLevelTableSignedNonlinear(int max, int min, int ww, int wc, byte* dst)
		{
			var sabun = ww / 2 - wc;
			var level = 255d / ww;
			var length = max - min;

			var table = NonlinearTable.GetLuminanceTable();

			var po = new ParallelOptions();
			po.MaxDegreeOfParallelism = Util.ProcessorCount;

			Parallel.For(0, length + 1, po, i =>
			{
				var v = (i + min) * Image.RescaleSlope + Image.RescaleIntercept + sabun;
				if (v <= 0)
				{
					dst[i] = 0;
				}
				else if(v <= ww)
				{
					dst[i] = (byte)(0xFF - table[(int)(v * level)]);
				}
				else
				{
					dst[i] = 0xFF;
				}
			});
		}
	}
}
