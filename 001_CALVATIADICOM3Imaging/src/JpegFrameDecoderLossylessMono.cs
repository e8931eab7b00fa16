using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Imaging
{
	/// <summary>
	/// Jpeg baseline and lossless decoder.
	/// </summary>
    internal unsafe partial class JpegFrameDecoder
    {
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
				var minV = 0;
				var rdif = (int)Math.Pow(2.0, sof.Bit - dif - 1);
				var y = 0;
				var d0l = 0;

				var data = new Byte[sof.Bit <= 8 ? w * h : w * h * 2];
				fixed(Byte* pt = &data[0])
				{
					var p0 = (Byte*)pt;
					if (sof.Bit <= 8)
					{
						for (a = 0; a < w; a++)
						{
							d0 = rdif; d0l = rdif;
							for (b = 0; b < h; b++)
							{
								x = ReadDCData(dhtbl) + d0;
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
    }
}
