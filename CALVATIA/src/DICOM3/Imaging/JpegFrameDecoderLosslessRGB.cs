/*
 * Decodes a lossless three-component frame into an array of three bytes per pixel. It reads one
 * scan per component from where ColorFrameDecode stopped and decodes each one with the shared bit
 * reader and ReadDCData.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Imaging
{
	/// <summary>
	/// Jpeg baseline and lossless decoder.
	/// </summary>
    internal unsafe partial class JpegFrameDecoder
    {
		private unsafe byte[] ReadC3RGBData(SOF sof, Dictionary<int, int[]> dht, UInt16 dri)
		{
			var sc = new byte[sof.Width * sof.Height * 3];

			fixed (byte* p = &sc[0])
			{
				for (var i = 1; i <= 3; i++)
				{
					if (ReadByte() != 0xff)
						throw new Exception("Not supported anymore.");
					ReadLength();
					ReadByte();
					ReadByte();
					var dcTblNo = ReadByte();
					var dif = (ReadByte() & 0x0f);
					var tbl = new int[1 << 16];
					fixed (int* dhtbl = &tbl[0])
					{
						var pt = dhtbl;
						foreach (var itm in dht[dcTblNo])
						{
							*pt = itm;
							pt++;
						}

						var a = 0;
						var b = 0;
						var w = sof.Height;
						var h = sof.Width;
						var x = 0;
						var d0 = 0;
						var rdif = (int)Math.Pow(2, sof.Bit - dif - 1);
						var p0 = p;
						// The first sample of each line is predicted from the first sample of the
						// previous line and the rest from the left neighbour; the first line
						// starts from 2^(P - Pt - 1).
						for (a = 0; a < w; a++)
						{
							d0 = rdif;
							for (b = 0; b < h; b++)
							{
								x = ReadDCData(dhtbl) + d0;
								if (b == 0)
									rdif = x;
								d0 = x;
								// Component 1 goes to byte 2 of each pixel and component 3 to byte
								// 0, so bytes come out in reverse of scan order.
								switch (i)
								{
									case 1:
										p0[2] = (Byte)(((x << dif) & (sof.Bit == 8 ? ~dif : ~(2 * dif))));
										break;
									case 2:
										p0[1] = (Byte)(((x << dif) & (sof.Bit == 8 ? ~dif : ~(2 * dif))));
										break;
									case 3:
										p0[0] = (Byte)(((x << dif) & (sof.Bit == 8 ? ~dif : ~(2 * dif))));
										break;
								}
								p0 += 3;
							}
						}
					}
				}
			}
			return sc;
		}
    }
}
