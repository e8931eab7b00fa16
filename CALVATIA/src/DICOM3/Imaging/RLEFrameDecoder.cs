/*
 * Decodes one run-length-compressed frame and passes the bytes on to the uncompressed decoders.
 * Decode reads a header made of a segment count and one start offset per segment. It expands every
 * segment's packets into one memory stream, noting where each segment's output begins, and then
 * rearranges those bytes into pixel order. DecodeFrame runs Decode and then chooses the palette
 * decoder or the plain decoder by photometric interpretation.
 */
using System;
using System.IO;

namespace CALVATIA.DICOM3.Imaging {
	class RLEFrameDecoder {
	#region Private Fields

		/// <summary>
		/// Scratch space shared by every GetInt32 call on this instance.
		/// </summary>
		byte[] _buffer = new byte[4];

	#endregion


	#region Protected Constructors

		protected RLEFrameDecoder() { }

	#endregion


	#region Public Constructors

		public RLEFrameDecoder(Image image) {
			this.Image = image;
		}

	#endregion


	#region Public Properties

		public Image Image { get; set; }

	#endregion


	#region Private Methods

		/// <summary>
		/// Reads four bytes as an int in the machine's byte order; the segment count and the
		/// offsets are read through here.
		/// </summary>
		int GetInt32(Stream stream) {
			stream.Read(_buffer, 0, 4);
			return BitConverter.ToInt32(_buffer, 0);
		}


		/// <summary>
		/// A palette image returns the palette decoder's output, built from the decoded indices and
		/// the image's red, green and blue tables; any other image returns the decoded bytes after
		/// they are passed with frameIndex to the plain decoder.
		/// </summary>
		public byte[] DecodeFrame(Stream input, int frameIndex) {
			byte[] pixelData = Decode(input);

			if (this.Image.PhotometricInterpretation == PhotometricInterpretation.PALETTE_COLOR) {
				UncompressedPaletteColorPixelDataDecoder decoder = new UncompressedPaletteColorPixelDataDecoder(this.Image);

				return decoder.DecodeFrame(pixelData, this.Image.PaletteColorTable.RedTable, this.Image.PaletteColorTable.GreenTable, this.Image.PaletteColorTable.BlueTable);
			} else {
				UncompressedPixelDataDecoder decoder = new UncompressedPixelDataDecoder(this.Image);

				decoder.DecodeFrame(pixelData, frameIndex);

				return pixelData;
			}
		}


		byte[] Decode(Stream input) {
			byte[] outBuffer = null;

			int width = this.Image.Width, height = this.Image.Height;

			using (MemoryStream output = new MemoryStream()) {
				int value = 0;
				sbyte code = 0;

				// The header must hold 1 to 15 segments; any other count stops decoding.
				int numberOfSegments = GetInt32(input);
				if (numberOfSegments < 1 || numberOfSegments > 15)
					throw new InvalidDataException("Invalid number of RLE segments.");

				int[] byteOffsets = new int[numberOfSegments];
				int[] rleOffsetTable = new int[numberOfSegments];

				for (int i = 0; i < numberOfSegments; i++) {
					// Offsets are later compared with input.Position, so they count from the
					// stream's start and input must begin at the header.
					rleOffsetTable[i] = GetInt32(input);

					if (rleOffsetTable[i] < 0 || rleOffsetTable[i] > input.Length)
						throw new InvalidDataException("Invalid RLE segment offset.");
				}

				while (input.Position < rleOffsetTable[0]) {
					input.ReadByte();
				}

				int bytesPerRow = 0;

				while (input.Position < input.Length) {
					value = input.ReadByte();
					if (value == -1)
						break;

					code = (sbyte)value;

					// A control byte n from 0 to 127 copies the next n+1 bytes, -1 to -127 repeats
					// the next byte -n+1 times, and -128 writes nothing; for example, 0xFD then
					// 0x7F gives four 0x7F bytes.
					if (code != -128) {
						if (code < 0) {
							value = input.ReadByte();
							for (int i = 0; i <= (code * -1); i++) {
								output.WriteByte((byte)value);
								bytesPerRow++;
							}
						} else {
							for (int i = 0; i <= code; i++) {
								output.WriteByte((byte)input.ReadByte());
								bytesPerRow++;
							}
						}
					}

					for (int i = 0; i < numberOfSegments; i++) {
						// A single byte just before a segment start is read, so the position lands
						// on that start.
						if (input.Position == rleOffsetTable[i] - 1) {
							value = input.ReadByte();
						}

						// At a segment start, the current row is padded with zeros to the image
						// width and the output position is kept as that segment's start; segment 0
						// keeps 0.
						if (input.Position == rleOffsetTable[i]) {
							if (bytesPerRow != width) {
								for (int j = bytesPerRow; j < width; j++) {
									output.WriteByte(0);
								}

								bytesPerRow = width;
							}

							byteOffsets[i] = (int)output.Position;
						}
					}

					if (bytesPerRow == width)
						bytesPerRow = 0;
				}

				output.Flush();
				output.Position = 0;
				// A segment's even-length padding decodes to one more byte, which is no pixel.
				outBuffer = new byte[Math.Min(output.Length, width * height * numberOfSegments)];
				int frameSize = width * height;

				if ((this.Image.PhotometricInterpretation == "MONOCHROME2" || this.Image.PhotometricInterpretation == "MONOCHROME1") && numberOfSegments == 2) {
					#region :::: Monochrome 16 Bit :::: 

					// Two-segment monochrome puts the first segment's bytes at odd indices and the
					// second segment's at even ones, so a pixel 0x1234 is stored as 0x34, 0x12.
					for (int i = 0; i < frameSize && (i * 2) + 1 < outBuffer.Length; i++) {
						outBuffer[(i * 2) + 1] = (byte)output.ReadByte();
					}

					for (int i = 0; i < frameSize && (i * 2) < outBuffer.Length; i++) {
						outBuffer[(i * 2)] = (byte)output.ReadByte();
					}

					#endregion
				} else if (this.Image.PlanarConfiguration == 1 && this.Image.PhotometricInterpretation != "YBR_FULL") {
					#region :::: BGR :::: 

					for (int i = 0; i < numberOfSegments; i++) {
						output.Position = byteOffsets[i];

						for (int j = 0; j < frameSize && byteOffsets[i] + j < outBuffer.Length; j++) {
							outBuffer[byteOffsets[i] + j] = (byte)output.ReadByte();
						}
					}

					#endregion
				} else {
					#region :::: RGB :::: 

					// Byte j of segment i goes to index j*segments+i; with three segments the
					// order is s0, s1, s2 for pixel 0, then the same for pixel 1.
					for (int i = 0; i < numberOfSegments; i++) {
						output.Position = byteOffsets[i];

						for (int j = 0; j < frameSize && (j * numberOfSegments) + i < outBuffer.Length; j++) {
							outBuffer[(j * numberOfSegments) + i] = (byte)output.ReadByte();
						}
					}

					#endregion
				}
			}

			return outBuffer;
		}

	#endregion
	};
}
