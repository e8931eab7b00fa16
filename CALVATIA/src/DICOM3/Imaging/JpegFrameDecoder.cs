/*
 * Decodes JPEG frames read from a stream. Each public decode method checks the start-of-image
 * bytes and walks the marker segments up to start of scan, collecting the frame header, Huffman
 * tables, quantization tables and restart interval. It then passes the scan to a routine chosen by
 * the frame marker. Entropy-coded data goes through one bit reader whose state (current byte, bit
 * mask, last-byte-was-0xFF flag) lives in fields, so once the scan starts every read must go
 * through ReadBit, ReadBits or ReadRestart in stream order. Huffman tables become flat arrays
 * indexed by code value, and each entry packs the code length and the symbol.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CALVATIA.DICOM3.Imaging
{
	/// <summary>
	/// Jpeg baseline and lossless decoder.
	/// </summary>
    internal partial class JpegFrameDecoder
    {
		private Stream m_stream;
		/// <summary>
		/// Mask of the next bit to take from m_val, moving down from 0x80; zero means the next
		/// ReadBit must fetch a new byte.
		/// </summary>
		byte m_offset = 0;
		int m_val = 0;
		/// <summary>
		/// Set when the byte in m_val is 0xFF, so the next fetch discards one byte, the stuffed
		/// zero that follows 0xFF in entropy-coded data.
		/// </summary>
		bool m_isFF = false;

		private const double C8_1R = 0.4903926402016152;
		private const double C8_1I = 0.09754516100806414;
		private const double C8_2R = 0.46193976625564337;
		private const double C8_2I = 0.1913417161825449;
		private const double C8_3R = 0.4157348061512726;
		private const double C8_3I = 0.2777851165098011;
		private const double C8_4R = 0.3535533905932738;
		private const double W8_4R = 0.7071067811865476;

		public JpegFrameDecoder()
		{
		}
		public JpegFrameDecoder(Stream stream)
			: this()
		{
			m_stream = stream;
		}

		private Stream BaseStream
		{
			get
			{
				return m_stream;
			}
		}

		/// <summary>
		/// Loops because Stream.Read may return fewer bytes than asked; a zero return before count
		/// bytes arrive means the stream ended, and that throws rather than returning a short
		/// array.
		/// </summary>
		private byte[] Read(int count)
		{
			var data = new byte[count];
			int offset = 0, bytes = 0;
			while (count > offset)
			{
				bytes = m_stream.Read(data, offset, count - offset);
				if (bytes == 0)
					break;
				offset += bytes;
			}
			if (offset == count)
				return data;

			throw new Exception("Can not read stream");
		}
		private int ReadByte()
		{
			var data = m_stream.ReadByte();
			if (data < 0)
				throw new Exception("End stream.");

			return data;
		}
		/// <summary>
		/// Consumes a restart marker between intervals: an optional leading zero byte (still
		/// pending when the last data byte was 0xFF), then two more bytes. It clears the bit state
		/// so the next ReadBit starts on a fresh byte without skipping one.
		/// </summary>
		private void ReadRestart()
		{
			if (ReadByte() == 0)
				ReadByte();

			ReadByte();
			m_offset = 0;
			m_isFF = false;
		}

		/// <summary>
		/// Returns bits most significant first: with m_val 0xA0 successive calls give 1, 0, 1 and
		/// then five zeros, and the ninth call fetches a new byte.
		/// </summary>
		private int ReadBit()
		{
			if (m_offset == 0)
			{
				m_val = ReadByte();
				// The previous byte was 0xFF, so this byte is stuffing and the one after it holds
				// the data.
				if (m_isFF)
					m_val = ReadByte();

				m_isFF = (m_val == 0xff) ? true : false;
				m_offset = 0x80;
			}
			var ret = 0;
			if ((m_val & m_offset) == m_offset)
				ret = 1;
			m_offset >>= 1;
			return ret;
		}
		/// <summary>
		/// Packs count bits with the first bit read as the highest, so bits 1, 0, 1 give 5; a count
		/// of zero reads nothing and returns 0.
		/// </summary>
		private int ReadBits(int count)
		{
			if (count == 0)
				return 0;

			var ret = 0;
			for (var i = 0; i < count; i++)
			{
				ret <<= 1;
				ret += ReadBit();
			}
			return ret;
		}
		private int ReadLength()
		{
			// C# evaluates operands left to right, so the first byte read is the high byte: 0x01
			// then 0x2C gives 300.
			return (ReadByte() << 8) + ReadByte();
		}
		private unsafe UInt16 ToUint16BigEndian(Byte[] bytes, int index)
		{
			fixed (byte* p = &bytes[index])
			{
				return ((UInt16)((*p) << 8 | *(p + 1)));
			}
		}

		/// <summary>
		/// The segment length counts its own two bytes, so the loop consumes left - 2 bytes of
		/// tables. In each table's first byte, a high nibble of 1 selects 16-bit entries (128
		/// bytes) and anything else 8-bit entries (64 bytes). The low nibble is the dictionary key,
		/// and a repeated key makes Dictionary.Add throw.
		/// </summary>
		private Dictionary<int, UInt16[]> ReadDQT()
		{
			var left = ReadLength();
			var ret = new Dictionary<int, UInt16[]>();
			var i = 0;
			while (i < left - 2)
			{
				var t = (Byte)ReadByte(); i++;
				var buff = new UInt16[64];
				if ((t >> 4) == 1)
				{
					for (var j = 0; j < 64; j++)
						buff[j] = ToUint16BigEndian(Read(2), 0);
					i += 64 * 2;
				}
				else
				{
					for (var j = 0; j < 64; j++)
						buff[j] = (Byte)ReadByte();
					i += 64;
				}
				ret.Add(t & 0x0f, buff);
			}
			return ret;
		}

		/// <summary>
		/// Reads precision, line count, column count and component count, then packs each
		/// component's three bytes as identifier &lt;&lt; 16 | sampling byte &lt;&lt; 8 | table
		/// byte; bytes 1, 0x11, 0 give 0x011100. The length is read but not used to skip, so the
		/// fields must follow exactly this layout.
		/// </summary>
		private SOF ReadSOF(Byte maker)
		{
			var left = ReadLength();
			var ret = new SOF();
			ret.Number = maker;
			ret.Bit = (Byte)ReadByte();
			ret.Height = ReadLength();
			ret.Width = ReadLength();
			ret.FrameCount = (Byte)ReadByte();
			ret.Frame = new int[ret.FrameCount];
			for (var i = 0; i < ret.FrameCount; i++)
			{
				var tec = ReadByte();
				tec <<= 8;
				tec += (Byte)ReadByte();
				// Only sampling byte 0x11 (one by one) is accepted, so any subsampled component
				// throws.
				if ((tec & 0xff) != 0x11)
					throw new Exception("Not supported sample faqter.");
				tec <<= 8;
				tec += (Byte)ReadByte();
				ret.Frame[i] = tec;
			}
			return ret;
		}

		/// <summary>
		/// Accepts only lossless frames with marker 0xC3 and decodes them as three bytes per pixel;
		/// 0xC0 and 0xC1 throw with their own messages, and any other frame type throws after the
		/// loop. The loop stops right after the 0xFF 0xDA marker bytes, so the decode routine reads
		/// the scan header itself.
		/// </summary>
		public Byte[] ColorFrameDecode()
		{
			if (ReadByte() != 0xff || ReadByte() != 0xd8)
				throw new Exception("Not jpeg.");

			SOF sof = null;
			Dictionary<int, int[]> huffman = null;
			UInt16 restart = 0;
			Byte g1;
			var findSosMarker = true;
			while (findSosMarker)
			{
				var t = (Byte)ReadByte();
				if (t != 0xff)
					throw new Exception("Not jpeg." + t.ToString("X2"));

				g1 = (Byte)ReadByte();
				switch (g1)
				{
					case 0xC0:
						throw new Exception("It is jpeg baseline.");
					case 0xC1:
					case 0xC2:
					case 0xC3:
						sof = ReadSOF(g1);
						break;
					// Tables from several DHT segments are merged into one dictionary; a key seen
					// twice throws from Dictionary.Add.
					case 0xC4:
						// DHT
						if (huffman != null)
						{
							var tmp = ReadDHT();
							foreach (var itm in tmp)
								huffman.Add(itm.Key, itm.Value);
						}
						else
							huffman = ReadDHT();
						break;
					case 0xda:
						// StartofScan
						findSosMarker = false;
						break;
					case 0xdb:
						ReadDQT();
						break;
					case 0xDD:
						// DRI
						ReadLength();
						restart = (UInt16)ReadLength();
						break;
					default:
						// Unhandled segments are skipped; their length includes the two length
						// bytes already read.
						Read(ReadLength() - 2);
						break;
				}
			}
			if (sof == null || huffman == null)
				throw new Exception("Not found jpeg maker.");
			if (sof.Number == 0xC1)
				throw new Exception("It is monochrome.");
			if (sof.Number == 0xC3)
				return ReadC3RGBData(sof, huffman, restart);

			throw new Exception("Can not decode this jpeg.");
		}

		/// <summary>
		/// Walks the markers as ColorFrameDecode does, but also accepts 0xC0 and keeps quantization
		/// tables. Markers 0xC0 and 0xC1 need those tables and go to ReadC1Data, 0xC3 goes to
		/// ReadC3Data with unsigned and stored passed through, and any other marker, such as 0xC2,
		/// throws and names it.
		/// </summary>
		public Byte[] MonochromeFrameDecode(Boolean unsigned, int stored, out int max, out int min)
		{
			if (ReadByte() != 0xff || ReadByte() != 0xd8)
				throw new Exception("Not jpeg.");

            SOF sof = null;
            Dictionary<int, int[]> huffman = null;
            Dictionary<int, UInt16[]> qt = null;
            UInt16 restart = 0;
            Byte g1;
			var findSosMarker = true;
			while (findSosMarker)
			{
				var t = (Byte)ReadByte();
				if (t != 0xff)
					throw new Exception("Not jpeg." + t.ToString("X2"));

				g1 = (Byte)ReadByte();
				switch (g1)
				{
					case 0xC0:
					case 0xC1:
					case 0xC2:
					case 0xC3:
						sof = ReadSOF(g1);
						break;
					case 0xC4:
						// DHT
						if (huffman != null)
						{
							var tmp = ReadDHT();
							foreach (var itm in tmp)
								huffman.Add(itm.Key, itm.Value);
						}
						else
							huffman = ReadDHT();
						break;
					case 0xda:
						// StartofScan
						findSosMarker = false;
						break;
					case 0xdb:
						// Each call returns a new dictionary, so only the tables of the last DQT
						// segment are kept.
						qt = ReadDQT();
						break;
					case 0xDD:
						// DRI
						ReadLength();
						restart = (UInt16)ReadLength();
						break;
					default:
						Read(ReadLength() - 2);
						break;
				}
			}
			if (sof == null || huffman == null)
				throw new Exception("Not found jpeg maker.");
			switch (sof.Number)
			{
				case 0xc0:
				case 0xc1:
					if (qt == null)
						throw new Exception("Not found jpeg maker.");
					return ReadC1Data(sof, huffman, qt, out max, out min);
				case 0xC3:
					return ReadC3Data(unsigned, stored, sof, huffman, restart, out max, out min);
			}
			throw new Exception("Can not decode this jpeg. SOF=" + sof.Number.ToString("X2"));
		}

		/// <summary>
		/// Decodes one single-component lossless scan that must use predictor 1 into every third
		/// byte of data. Each sample is shifted left by the point transform taken from the low
		/// nibble of the last header byte.
		/// </summary>
		private unsafe void ReadC3RGBDataSet(SOF sof, Dictionary<int, int[]> dht, Byte* data, UInt16 dri)
		{
			ReadLength();										// Length of Scan
			ReadByte();											// Number of Components
			ReadByte();											// Scan Compiont Number
			var dcTblNo = ReadByte();						// DC and AC counts
			if (ReadByte() != 1)								// Predict Type.
				throw new Exception("Can not decode predict scan.");
			ReadByte();											// AL
			var dif = (ReadByte() & 0x0f);

			// The Huffman table is copied into a pinned 65536-entry array so ReadDCData can index
			// it through a pointer; codes are at most 16 bits, so every index fits.
			var tbl = new int[1 << 16];
			fixed (int* dhtbl = &tbl[0])
			{
				var p = dhtbl;
				foreach (var itm in dht[dcTblNo])
				{
					*p = itm;
					p++;
				}

				int a = 0, b = 0, w = sof.Height, h = sof.Width, x = 0;
				// The starting prediction is 2^(P - Pt - 1): for 12-bit samples with point
				// transform 0 it is 2048.
				var rdif = (int)Math.Pow(2, sof.Bit - dif - 1);
				var d0 = 0;
				// w holds sof.Height and h holds sof.Width, so the outer loop counts lines and the
				// inner one columns. A restart interval is accepted only when it equals one line.
				if (dri != 0 && dri != h)
					throw new Exception("Can not decode restart interval.");

				for (a = 0; a < w; a++)
				{
					// Each line is one restart interval: its marker is read and the prediction
					// starts again from the initial value.
					if (dri != 0 && a > 0)
					{
						ReadRestart();
						rdif = (int)Math.Pow(2, sof.Bit - dif - 1);
					}
					d0 = rdif;
					for (b = 0; b < h; b++)
					{
						x = ReadDCData(dhtbl) + d0;
						// The first sample of each line becomes the prediction for the first
						// sample of the next line, and every other sample is predicted from its
						// left neighbour: from 2048, differences +3 and -1 give 2051, then 2050.
						if (b == 0)
							rdif = x;
						d0 = x;
						*data = (Byte)(x << dif);
						data += 3;
					}
				}
			}
		}
		/// <summary>
		/// Reads the scan header of a single-component lossless scan: the table selector byte, the
		/// predictor number, one skipped byte, and the point transform from the low nibble of the
		/// next byte. Precision up to 8 bits gets one byte per sample and higher precision two
		/// bytes. The routine for the predictor fills the buffer, and predictors 0, 3 and above 7
		/// throw.
		/// </summary>
		private unsafe Byte[] ReadC3Data(Boolean unsigned, int stored, SOF sof, Dictionary<int, int[]> dht, UInt16 dri, out int max, out int min)
		{
			ReadLength();										// Length of Scan
			ReadByte();											// Number of Components
			ReadByte();											// Scan Compiont Number
			var no = ReadByte();									// DC and AC counts
			var pdt = ReadByte();									// Predict Type.
			ReadByte();
			var dif = (ReadByte() & 0x0f);					// AL

			var tbl = new int[1 << 16];
			fixed (int* dhtbl = &tbl[0])
			{
				var p = dhtbl;
				// The selector byte is used as the key exactly as read, matching the raw
				// class-and-identifier byte that ReadDHT stored; with both nibbles zero the key is
				// 0.
				foreach (var itm in dht[no])
				{
					*p = itm;
					p++;
				}

				var w = sof.Height;
				var h = sof.Width;
				var rdif = (int)Math.Pow(2, sof.Bit - dif - 1);

				if (sof.Bit <= 8)
				{
					var data = new Byte[w * h];

					if (pdt == 1)
						return ReadC38bitDataPDT1(data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 2)
						return ReadC38bitDataPDT2(data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 4)
						return ReadC38bitDataPDT4(data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 5)
						return ReadC38bitDataPDT5(data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 6)
						return ReadC38bitDataPDT6(data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 7)
						return ReadC38bitDataPDT7(data, rdif, h, w, dhtbl, dri, dif, out max, out min);
				}
				else
				{
					var data = new Byte[w * h * 2];

					if (pdt == 1)
						return ReadC3DataPDT1(unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 2)
						return ReadC3DataPDT2(unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 4)
						return ReadC3DataPDT4(unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 5)
						return ReadC3DataPDT5(unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 6)
						return ReadC3DataPDT6(unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
					if (pdt == 7)
						return ReadC3DataPDT7(unsigned, stored, data, rdif, h, w, dhtbl, dri, dif, out max, out min);
				}
				throw new Exception("Predicate not supported. PDT=" + pdt);
			}
		}

		/// <summary>
		/// Transforms an 8x8 block of doubles in place. The first loop runs an eight-point
		/// butterfly down each column, using stride 8, and the second runs the same butterfly
		/// across each row.
		/// </summary>
		unsafe void IDCT64(double* p)
		{
			for (var j = 0; j < 8; j++)
			{
				var r1 = C8_1R * p[1 * 8 + j] + C8_1I * p[7 * 8 + j];
				var i1 = C8_1R * p[7 * 8 + j] - C8_1I * p[1 * 8 + j];
				var r3 = C8_3R * p[3 * 8 + j] + C8_3I * p[5 * 8 + j];
				var i3 = C8_3R * p[5 * 8 + j] - C8_3I * p[3 * 8 + j];

				var t1 = r1 - r3;
				var t2 = i1 + i3;
				r1 += r3;
				i3 -= i1;
				i1 = W8_4R * (t1 + t2);
				r3 = W8_4R * (t1 - t2);

				t1 = C8_2R * p[2 * 8 + j] + C8_2I * p[6 * 8 + j];
				t2 = C8_2R * p[6 * 8 + j] - C8_2I * p[2 * 8 + j];
				double a1 = C8_4R * (p[0 * 8 + j] + p[4 * 8 + j]);
				double s1 = C8_4R * (p[0 * 8 + j] - p[4 * 8 + j]);
				double m1 = a1 - t1;
				double m2 = s1 - t2;
				a1 += t1;
				s1 += t2;

				p[0 * 8 + j] = a1 + r1;
				p[7 * 8 + j] = a1 - r1;
				p[2 * 8 + j] = s1 + i1;
				p[5 * 8 + j] = s1 - i1;
				p[4 * 8 + j] = m1 - i3;
				p[3 * 8 + j] = m1 + i3;
				p[6 * 8 + j] = m2 - r3;
				p[1 * 8 + j] = m2 + r3;
			}

			for (var j = 0; j < 8; j++)
			{
				var r1 = C8_1R * p[j * 8 + 1] + C8_1I * p[j * 8 + 7];
				var i1 = C8_1R * p[j * 8 + 7] - C8_1I * p[j * 8 + 1];
				var r3 = C8_3R * p[j * 8 + 3] + C8_3I * p[j * 8 + 5];
				var i3 = C8_3R * p[j * 8 + 5] - C8_3I * p[j * 8 + 3];

				var t1 = r1 - r3;
				var t2 = i1 + i3;
				r1 += r3;
				i3 -= i1;
				i1 = W8_4R * (t1 + t2);
				r3 = W8_4R * (t1 - t2);

				t1 = C8_2R * p[j * 8 + 2] + C8_2I * p[j * 8 + 6];
				t2 = C8_2R * p[j * 8 + 6] - C8_2I * p[j * 8 + 2];
				double a1 = C8_4R * (p[j * 8 + 0] + p[j * 8 + 4]);
				double s1 = C8_4R * (p[j * 8 + 0] - p[j * 8 + 4]);
				double m1 = a1 - t1;
				double m2 = s1 - t2;
				a1 += t1;
				s1 += t2;

				p[j * 8 + 0] = a1 + r1;
				p[j * 8 + 7] = a1 - r1;
				p[j * 8 + 2] = s1 + i1;
				p[j * 8 + 5] = s1 - i1;
				p[j * 8 + 4] = m1 - i3;
				p[j * 8 + 3] = m1 + i3;
				p[j * 8 + 6] = m2 - r3;
				p[j * 8 + 1] = m2 + r3;
			}
		}

		/// <summary>
		/// Needs a stream that reports Position. The position is taken before the length, which
		/// counts its own two bytes, so pos + left is the first byte after the segment, and every
		/// table in the segment is read up to there. Each table is a class-and-identifier byte,
		/// then 16 counts of codes for lengths 1 to 16, then as many symbols as those counts add up
		/// to.
		/// </summary>
		private Dictionary<int, int[]> ReadDHT()
		{
			var pos = m_stream.Position;
			var left = ReadLength();
			var ret = new Dictionary<int, int[]>();
			while (m_stream.Position < pos + left)
			{
				var index = ReadByte();
				var sizeT = Read(16);
				var address = 0;
				foreach (var s in sizeT)
					address += s;
				var dataT = Read(address);
				ret.Add(index, CreateCodeT(sizeT, dataT));
			}
			return ret;
		}

		/// <summary>
		/// Assigns canonical Huffman codes into an array indexed by code value, each entry holding
		/// code length &lt;&lt; 8 | symbol, and unused entries stay zero. Codes of one length are
		/// consecutive, and moving to the next length doubles the code. Example: counts 0, 2, 1
		/// with symbols 5, 6, 7 store (2&lt;&lt;8)|5 at 0, (2&lt;&lt;8)|6 at 1 and (3&lt;&lt;8)|7
		/// at 4.
		/// </summary>
		private int[] CreateCodeT(Byte[] sizeT, Byte[] dataT)
		{
			var data = new int[65535];
			var si = 0;
			var j = 0;
			var code = 0;
			var p = 0;
			while (si < sizeT.Length)
			{
				while (sizeT[si] <= j)
				{
					si++;
					j = 0;
					code <<= 1;
					if (si >= sizeT.Length)
						break;
				}
				if (si < sizeT.Length)
				{
					var x = (si + 1);
					x <<= 8;
					x += dataT[p];

					data[code] = x;
					code++;
					j++;
					p++;
				}
			}

			return data;
		}

		private bool HasError { get; set; }

		/// <summary>
		/// Reads one bit at a time, so after s bits c holds the s-bit prefix. A match also needs
		/// the entry's stored length to equal s, because a short prefix can have the same value as
		/// a longer code: one bit 0 and the two bits 00 are both 0. The matched symbol is the count
		/// of extra bits to read.
		/// </summary>
		private unsafe int ReadDCData(int* huffman)
		{
			var code = 0;
			var c = 0;
			var v = 0;
			for (var s = 1; s <= 16; s++)
			{
				c = c + ReadBit();
				code = huffman[c];
				if (code != 0 && ((code >> 8) == s))
				{
					v = (code & 0xff);
					// Symbol 16 stands for a difference of 32768 and is followed by no extra bits.
					if (v == 16)
					{
						return 0x8000;
					}
					code = ReadBits(v);
					// A leading zero bit marks a negative value: bits 010 give 2 - 7 = -5, while
					// 110 gives 6. With zero extra bits the result stays 0, because the shift
					// count -1 is masked to 31.
					if ((code >> (v - 1)) == 0)
						code -= (1 << v) - 1;
					return code;
				}
				c <<= 1;
			}
			// No code matched within 16 bits, so the error flag is set and the difference is taken
			// as 0.
			HasError = true;
			return 0;
		}
		/// <summary>
		/// Fills coefficients 1 to 63 of a 64-int block and leaves data[0] to the caller. Each
		/// symbol holds a zero run in its high nibble and a bit count in its low nibble. Symbol 0
		/// ends the block, 0xF0 skips sixteen positions, and any other symbol skips its run and
		/// stores one value sign-extended as in ReadDCData. Skipped positions are not written, and
		/// a run past the end of the block or no match in 16 bits throws.
		/// </summary>
		private unsafe void ReadACData(int* huffman, int* data)
		{
			int code = 0, c = 0, v = 0, r = 0;
			var p = data + 1;
			var end = data + 64;

			while (p < end)
			{
				c = 0;
				code = 0;
				for (var s = 1; s <= 16; s++)
				{
					c = c + ReadBit();
					code = huffman[c];
					if (code != 0 && ((code >> 8) == s))
					{
						code = (code & 0xff);
						r = (code >> 4);
						v = (code & 0x0f);

						if (code == 0)
							return;
						p += r;
						if (r == 15 && v == 0)
						{
							p++;
							break;
						}
						if (p >= end)
							throw new Exception();
						code = ReadBits(v);
						if ((code >> (v - 1)) == 0)
							code -= (1 << v) - 1;
						*p = code;
						p++;
						break;
					}
					c <<= 1;
					if (s == 16)
						throw new Exception();
				}
			}
		}
	}

	/// <summary>
	/// Frame header values: Number is the frame marker byte, Bit the sample precision, and each
	/// Frame entry a component packed by ReadSOF.
	/// </summary>
	internal class SOF
	{
		public Byte Number;
		public int Bit;
		public int Height;
		public int Width;
		public int FrameCount;
		public int[] Frame;

		public SOF()
		{
		}
	}
}
