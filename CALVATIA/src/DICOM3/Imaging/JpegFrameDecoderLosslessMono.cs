using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Imaging
{
	/// <summary>
	/// Jpeg baseline and lossless decoder.
	/// </summary>
    internal unsafe partial class JpegFrameDecoder
    {
		/// <summary>
		/// Needs a scan header that begins with 0xFF. Output is one byte a sample up to 8 bits,
		/// otherwise two bytes in host order. Each line starts from the first sample of the line
		/// before it.
		/// </summary>
		unsafe byte[] ReadC1Data(SOF sof, Dictionary<int, int[]> dht, Dictionary<int, UInt16[]> qt, out int max, out int min)
		{
			if (ReadByte() != 0xff)
				throw new Exception("Not supported anymore.");

			ReadLength();										// Length of Scan
			ReadByte();											// Number of Components
			ReadByte();											// Scan Compiont Number
			var dcTblNo = ReadByte();
			var dif = (ReadByte() & 0x0f);

			var tbl = new int[1 << 16];
			fixed (int* dhtbl = &tbl[0])
			{
				var p = dhtbl;
				foreach (var itm in dht[dcTblNo])
				{
					*p = itm;
					p++;
				}

				var a = 0;
				var b = 0;
				var w = sof.Height;
				var h = sof.Width;
				var x = 0;
				var d0 = 0;
				var maxV = 0;
				var minV = int.MaxValue;
				var rdif = (int)Math.Pow(2.0, sof.Bit - dif - 1);
				var y = 0;
				var d0l = 0;

				var data = new Byte[sof.Bit <= 8 ? w * h : w * h * 2];
				fixed(Byte* pt = &data[0])
				{
					var p0 = pt;
					if (sof.Bit <= 8)
					{
						for (a = 0; a < w; a++)
						{
							d0 = rdif; d0l = rdif;
							for (b = 0; b < h; b++)
							{
								x = ReadDCData(dhtbl) + d0;
								if (b == 0)
									rdif = x;
								d0 = x;
								y = (d0l + x) << dif;
								d0l = x;
								y &= (sof.Bit == 8) ? ~dif : ~(2 * dif);
								minV = System.Math.Min(minV, y);
								maxV = System.Math.Max(maxV, y);
								*p0 = (Byte)y;
								p0++;
							}
						}
					}
					else
					{
						var pual = (UInt16*)pt;
						for (a = 0; a < w; a++)
						{
							d0 = rdif; d0l = rdif;
							for (b = 0; b < h; b++)
							{
								x = ReadDCData(dhtbl) + d0;
								if (b == 0)
									rdif = x;
								d0 = x;
								y = (d0l + x) << dif;
								d0l = x;
								y &= (sof.Bit == 8) ? ~dif : ~(2 * dif);
								minV = System.Math.Min(minV, y);
								maxV = System.Math.Max(maxV, y);
								*pual = (UInt16)y;
								pual++;
							}
						}
					}
				}

				min = minV;
				max = maxV;
				return data;
			}
		}
		/// <summary>
		/// The 8-bit wrappers pass wide = false, so unsigned and stored are never read.
		/// </summary>
		unsafe byte[] ReadC38bitDataPDT1(byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(1, false, true, 8, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC38bitDataPDT2(byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(2, false, true, 8, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC38bitDataPDT4(byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(4, false, true, 8, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC38bitDataPDT5(byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(5, false, true, 8, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC38bitDataPDT6(byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(6, false, true, 8, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC38bitDataPDT7(byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(7, false, true, 8, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC3DataPDT1(bool unsigned, int stored, byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(1, true, unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC3DataPDT2(bool unsigned, int stored, byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(2, true, unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC3DataPDT4(bool unsigned, int stored, byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(4, true, unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC3DataPDT5(bool unsigned, int stored, byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(5, true, unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC3DataPDT6(bool unsigned, int stored, byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(6, true, unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
		unsafe byte[] ReadC3DataPDT7(bool unsigned, int stored, byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min) => ReadC3DataPDT(7, true, unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);

		/// <summary>
		/// Lossless decoding with predictor pdt (ITU-T T.81 H.1.2.1) of w rows of h samples: the
		/// first line of the image and of each restart interval predicts from the left (the first
		/// sample from rdif), the first column from above, the rest by pdt. Samples are 8 bits, or
		/// 16 bits little endian when wide.
		/// </summary>
		unsafe byte[] ReadC3DataPDT(int pdt, bool wide, bool unsigned, int stored, byte[] data, int rdif, int h, int w, int* dhtbl, UInt16 dri, int dif, out int max, out int min)
		{
			// The restart interval must cover whole lines: with 512 samples a line, 512 or 1024
			// pass and 256 throws.
			if (dri != 0 && dri % h != 0)
				throw new Exception("Can not decode restart interval.");

			// The two line buffers are swapped after each line, so above always holds the previous
			// line without copying.
			var line = new int[h];
			var above = new int[h];
			var maxV = int.MinValue;
			var minV = int.MaxValue;
			var firstLine = true;
			fixed (Byte* pt = &data[0])
			{
				for (var a = 0; a < w; a++)
				{
					if (dri != 0 && a > 0 && (a * h) % dri == 0)
					{
						ReadRestart();
						firstLine = true;
					}
					for (var b = 0; b < h; b++)
					{
						int px;
						if (firstLine)
							px = b == 0 ? rdif : line[b - 1];
						else if (b == 0)
							px = above[0];
						else
						{
							int ra = line[b - 1], rb = above[b], rc = above[b - 1];
							switch (pdt)
							{
								case 1: px = ra; break;
								case 2: px = rb; break;
								case 4: px = ra + rb - rc; break;
								// >> floors negative values, so (-3) >> 1 gives -2.
								case 5: px = ra + ((rb - rc) >> 1); break;
								case 6: px = rb + ((ra - rc) >> 1); break;
								// Callers pass only 1, 2, 4, 5, 6 or 7, so this branch is
								// predictor 7.
								default: px = (ra + rb) >> 1; break;
							}
						}
						// Wraps modulo 2^16 as lossless JPEG requires, so a sum of -1 becomes
						// 65535.
						var x = (ReadDCData(dhtbl) + px) & 0xffff;
						// The unshifted value is kept, so prediction works on values before the
						// point transform.
						line[b] = x;
						var y = x << dif;
						if (!wide)
						{
							pt[a * h + b] = (Byte)y;
						}
						else
						{
							if (!unsigned)
								y = Util.UnsignedToSigned((short)y, stored);
							((UInt16*)pt)[a * h + b] = (UInt16)y;
						}
						// Max and min are taken after the signed conversion, not from the stored
						// UInt16.
						maxV = Math.Max(maxV, y);
						minV = Math.Min(minV, y);
					}
					firstLine = false;
					var swap = above; above = line; line = swap;
				}
			}
			max = maxV;
			min = minV;
			return data;
		}
    }
}
