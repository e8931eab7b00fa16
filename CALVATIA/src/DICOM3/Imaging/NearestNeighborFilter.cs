/*
 * Renders a DICOM image region into a new WPF WriteableBitmap by nearest-neighbour sampling. Each
 * output pixel is mapped back through the pan offset (srcX, srcY), the inverse zoom and, where
 * asked, a rotation, to exactly one source pixel. That pixel's value then goes through a
 * window/level lookup table filled by WriteWindowLevelTable. There are three pixel paths (RGB
 * color, monochrome to Gray8, and monochrome mapped through a palette to Rgb24), each with an
 * axis-aligned and a rotated form. Every method pins its table, locks the bitmap, fills one output
 * row per parallel iteration, marks the whole area dirty and unlocks.
 */
using System;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System.Threading.Tasks;

namespace CALVATIA.DICOM3.Imaging {
#region Public Classes

	/// <summary>
	/// Nearest-neighbour implementation of the ScaleFilter rendering overrides; each call returns a
	/// freshly allocated bitmap of the requested width and height.
	/// </summary>
	public class NearestNeighborFilter : ScaleFilter {
	#region Protected Constructors

		protected NearestNeighborFilter() { }

	#endregion


	#region Public Constructors

		/// <summary>
		/// The image given here is read through this.Image for its size, photometric interpretation
		/// and pixel layout.
		/// </summary>
		public NearestNeighborFilter(Imaging.Image image) : base(image) { }

	#endregion


	#region Protected Methods

		/// <summary>
		/// Color input is read as three bytes per pixel, and each channel goes separately through
		/// the same 8-bit window/level table, so ww and wc act on R, G and B alike. Output pixels
		/// left of or above the pan offset, or past the image's right or bottom edge, are not
		/// written.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapColor(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc) {
			// Scale turns an output step into a source step: zoom 2 gives 0.5, so the tenth column
			// right of the offset samples source column 5.
			float scale = zoom == 1 ? 1 : (float)(1.0f / zoom);
			byte* source = (byte*) scan0;
			WriteableBitmap wmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
			wmap.Lock();

			try {
			#region ::: LUT :::

				// The table range is fixed to 0..255 because every color channel is one byte.
				byte[] i8bitTrans = new byte[GetLUTLength(255, 0)];

				// Pinning keeps the table pointer valid inside the parallel lambda; Parallel.For
				// returns only after every row finishes, so no row runs after the fixed block
				// ends.
				fixed (void* p8bitTrans = &i8bitTrans[0]) {
					byte* i8bit = (byte*)p8bitTrans;

					WriteWindowLevelTable(true, false, 255, 0, ww, wc, i8bit);

			#endregion


					byte* data = (byte*)wmap.BackBuffer;
					int stride = wmap.BackBufferStride;

					// Source rows are read as width times three bytes, with no padding between
					// rows.
					int srcStride = this.Image.Width * 3;

					// Each iteration writes only its own output row, so threads never touch the
					// same bytes.
					Parallel.For(0, height, Util.ParallelOptions, y => {
						// srcY is where image row 0 lands in the output; output rows above it stay
						// unwritten.
						int srcLocationY = y - srcY;

						if (srcLocationY < 0)
							return;

						// Adding 0.5 before truncating rounds to the nearest row: with scale 0.5,
						// output offset 3 gives 1.5 + 0.5 = 2. The value is never negative here,
						// so truncation acts as floor.
						int dstLocationY = (int)(srcLocationY * scale + 0.5f);

						if (dstLocationY >= this.Image.Height)
							return;

						// The flip comes after the bounds check, so it mirrors within the image:
						// row 0 of a 512-row image reads row 511.
						if (flipVertical)
							dstLocationY = this.Image.Height - 1 - dstLocationY;

						int positionY = y * stride;
						int sourceY = dstLocationY * srcStride;

						byte* buffer = data + positionY;
						byte* pSource = source + sourceY;

						int srcLocationX = 0;
						int srcIdx = 0;
						for (int x = 0; x < width; x++) {
							srcLocationX = x - srcX;

							if (srcLocationX >= 0) {
								// srcIdx is a byte offset within the row, three bytes per pixel,
								// which is why it is compared with srcStride rather than with the
								// width.
								srcIdx = (int)(srcLocationX * scale + 0.5f) * 3;

								if (srcIdx < srcStride) {
									// Mirroring in byte units: with width 4, srcStride is 12, and
									// pixel 0 (byte 0) becomes byte 9, the start of pixel 3.
									if (flipHorizontal)
										srcIdx = srcStride - 3 - srcIdx;

									*buffer = i8bit[pSource[srcIdx]];
									buffer[1] = i8bit[pSource[srcIdx + 1]];
									buffer[2] = i8bit[pSource[srcIdx + 2]];

									// XOR with 255 equals 255 minus the value, applied after the
									// table lookup.
									if (invertColor) {
										*buffer = (byte)(*buffer ^ 255);
										buffer[1] = (byte)(buffer[1] ^ 255);
										buffer[2] = (byte)(buffer[2] ^ 255);
									}
								}
							}

							// The output pointer advances for skipped pixels too, which keeps it
							// aligned with column x.
							buffer += 3;
						}
					});

					// The whole requested area is marked changed, including pixels that were never
					// written.
					wmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
				}
			} catch (Exception ex) {
				// On failure the bitmap is still unlocked and, when possible, frozen before the
				// exception is rethrown, so it is not left locked.
				wmap.Unlock();

				if (wmap.CanFreeze)
					wmap.Freeze();

				throw ex;
			}

			// Unlocking after the dirty rect lets WPF present the back buffer changes.
			wmap.Unlock();
			return wmap;
		}


		/// <summary>
		/// Monochrome samples become one Gray8 byte each. The table spans min..max, and the stored
		/// pixel type decides both how scan0 is read and whether min is subtracted before the
		/// lookup.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapMonochrome(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min) {
			// MONOCHROME1 stores low values as bright, so its output is inverted after the lookup;
			// if invertColor is also set, the two XORs cancel.
			bool mono1 = (this.Image.PhotometricInterpretation == PhotometricInterpretation.MONOCHROME1);

			#region ::: Init :::

			double scale = zoom == 1 ? 1 : 1.0 / zoom;

			#endregion


			#region ::: LUT :::

			byte[] i = new byte[GetLUTLength(max, min)];

			fixed (void* p = &i[0]) {
				byte* trans = (byte*)p;

				// The flags are tested in the order 8-bit, 32-bit, unsigned 16-bit; any other case
				// is read as signed 16-bit.
				bool is8bit = (this.Image.BitsAllocated == 8);
				bool isUshort = (this.Image.Unsigned && this.Image.BitsStored == 16);
				// Unsigned 16-bit data whose HighBit is 7 goes to the signed path, which indexes
				// the table by value minus min.
				if (isUshort && this.Image.HighBit == 7)
					isUshort = false;
				bool isInt = (this.Image.BitsAllocated == 32);

				WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, trans);

			#endregion


			#region ::: Source :::

				// These are four typed views over the same buffer. Only the view chosen by the
				// flags is read, and pointer arithmetic on each steps by its own element size.
				ushort* unsignedSource = (ushort*) scan0;
				short* signedSource = (short*) scan0;

				byte* byteSource = (byte*) scan0;
				int* intSource = (int*) scan0;

			#endregion


				WriteableBitmap wmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Gray8, null);
				wmap.Lock();

				try {
					byte* data = (byte*)wmap.BackBuffer;
					int stride = wmap.BackBufferStride;

					Parallel.For(0, height, Util.ParallelOptions, y => {
						int srcLocationY = y - srcY;

						if (srcLocationY < 0)
							return;

						int dstLocationY = (int)(srcLocationY * scale + 0.5);

						if (dstLocationY >= this.Image.Height)
							return;

						if (flipVertical)
							dstLocationY = this.Image.Height - 1 - dstLocationY;


						int positionY = y * stride;
						// sourceY counts pixels, not bytes, because it is added to the typed
						// pointers below.
						int sourceY = dstLocationY * this.Image.Width;

						byte* buffer = data + positionY;

						ushort* pUnsignedSource = unsignedSource + sourceY;
						short* pSignedSource = signedSource + sourceY;

						byte* pByteSource = byteSource + sourceY;
						int* pIntSource = intSource + sourceY;


						int srcLocationX = 0, dstLocationX = 0;

						for (int x = 0; x < width; x++) {
							srcLocationX = x - srcX;

							if (srcLocationX >= 0) {
								dstLocationX = (int)(srcLocationX * scale + 0.5);

								if (dstLocationX < this.Image.Width) {
									if (flipHorizontal)
										dstLocationX = this.Image.Width - 1 - dstLocationX;

									// The 8-bit and unsigned paths index the table by the raw
									// value, while the 32-bit and signed paths use value minus
									// min, so a signed sample equal to min reads entry 0.
									if (is8bit) {
										*buffer = trans[pByteSource[dstLocationX]];
									} else if (isInt) {
										*buffer = trans[pIntSource[dstLocationX] - min];
									} else if (isUshort) {
										*buffer = trans[pUnsignedSource[dstLocationX]];
									} else {
										*buffer = trans[pSignedSource[dstLocationX] - min];
									}

									if (mono1)
										*buffer = (byte)(*buffer ^ 255);

									if (invertColor)
										*buffer = (byte)(*buffer ^ 255);
								}
							}

							buffer++;
						}
					});

					wmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
				} catch (Exception ex) {
					wmap.Unlock();

					if (wmap.CanFreeze)
						wmap.Freeze();

					throw ex;
				}

				wmap.Unlock();
				return wmap;
			}
		}


		/// <summary>
		/// Same sampling and lookup as the monochrome path; the resulting grey byte then picks an
		/// entry from colors, written as R, G, B into Rgb24 output. Any byte from 0 to 255 can be
		/// an index, so colors needs 256 entries to cover every value.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapPseudoColor(Color[] colors, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min) {
			bool mono1 = (this.Image.PhotometricInterpretation == PhotometricInterpretation.MONOCHROME1);

			#region ::: Init :::

			double scale = zoom == 1 ? 1 : 1.0 / zoom;

			#endregion


			#region ::: LUT :::

			byte[] ti = new byte[GetLUTLength(max, min)];
			
			fixed (void* pTrans = &ti[0]) {
				byte* trans = (byte*)pTrans;

				bool is8bit = (this.Image.BitsAllocated == 8);
				bool isUshort = (this.Image.Unsigned && this.Image.BitsStored == 16);
				if (isUshort && this.Image.HighBit == 7)
					isUshort = false;
				bool isInt = (this.Image.BitsAllocated == 32);

				WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, trans);

			#endregion


			#region ::: Source :::

				ushort* unsignedSource = (ushort*) scan0;
				short* signedSource = (short*) scan0;

				byte* byteSource = (byte*) scan0;
				int* intSource = (int*) scan0;

			#endregion


				WriteableBitmap wmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
				wmap.Lock();

				try {
					byte* data = (byte*)wmap.BackBuffer;
					int stride = wmap.BackBufferStride;

					Parallel.For(0, height, Util.ParallelOptions, y => {
						int srcLocationY = y - srcY;

						if (srcLocationY < 0)
							return;

						int dstLocationY = (int)(srcLocationY * scale + 0.5);

						if (dstLocationY >= this.Image.Height)
							return;

						if (flipVertical)
							dstLocationY = this.Image.Height - 1 - dstLocationY;


						int positionY = y * stride;
						int sourceY = dstLocationY * this.Image.Width;

						byte* buffer = data + positionY;

						ushort* pUnsignedSource = unsignedSource + sourceY;
						short* pSignedSource = signedSource + sourceY;

						byte* pByteSource = byteSource + sourceY;
						int* pIntSource = intSource + sourceY;


						int srcLocationX = 0, dstLocationX = 0;
						Color clr = Color.FromRgb(0, 0, 0);

						for (int x = 0; x < width; x++) {
							srcLocationX = x - srcX;

							if (srcLocationX >= 0) {
								dstLocationX = (int)(srcLocationX * scale + 0.5);

								if (dstLocationX < this.Image.Width) {
									if (flipHorizontal)
										dstLocationX = this.Image.Width - 1 - dstLocationX;


									if (is8bit) {
										*buffer = trans[pByteSource[dstLocationX]];
									} else if (isInt) {
										*buffer = trans[pIntSource[dstLocationX] - min];
									} else if (isUshort) {
										*buffer = trans[pUnsignedSource[dstLocationX]];
									} else {
										*buffer = trans[pSignedSource[dstLocationX] - min];
									}


									if (mono1)
										*buffer = (byte)(*buffer ^ 255);

									if (invertColor)
										*buffer = (byte)(*buffer ^ 255);


									// The first byte briefly holds the grey index before the red
									// component overwrites it.
									clr = colors[*buffer];
									*buffer = clr.R;
									buffer[1] = clr.G;
									buffer[2] = clr.B;
								}
							}

							buffer += 3;
						}
					});

					wmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
				} catch (Exception ex) {
					wmap.Unlock();

					if (wmap.CanFreeze)
						wmap.Freeze();

					throw ex;
				}

				wmap.Unlock();
				return wmap;
			}
		}


		/// <summary>
		/// In rotated rendering no whole row is skipped. Every output pixel is mapped back to a
		/// source position and bounds-checked on its own, because a rotated row can enter and leave
		/// the image at any column.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapRotateColor(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc) {
			#region ::: Init :::

			double scale = zoom == 1 ? 1 : 1.0 / zoom;

			#endregion


			byte* source = (byte*) scan0;


			#region ::: LUT :::

			byte[] i8bitTrans = new byte[GetLUTLength(255, 0)];

			fixed (void* pTrans = &i8bitTrans[0]) {
				byte* i8bit = (byte*)pTrans;

				WriteWindowLevelTable(true, false, 255, 0, ww, wc, i8bit);
			#endregion


				WriteableBitmap wmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
				wmap.Lock();

				try {
					byte* data = (byte*)wmap.BackBuffer;
					int stride = wmap.BackBufferStride;
					int srcStride = this.Image.Width * 3;

					// Rotation is about the image centre in scaled source coordinates, not about
					// the centre of the output.
					Point center = new Point(this.Image.Width / 2.0, this.Image.Height / 2.0);

					// The source is sampled with the inverse turn, 360 minus angle. For angle 90
					// this is 270 degrees, so cos is 0 and sin is -1, giving source x = tmpY +
					// centre.X and source y = centre.Y - tmpX.
					double radians = Math.PI * (360 - angle) / 180.0;
					double cos = Math.Cos(radians);
					double sin = Math.Sin(radians);


					Parallel.For(0, height, Util.ParallelOptions, y => {
						// Rows above srcY are not rejected here, since rotation can still bring
						// their negative offsets inside the image.
						double dstLocationY = (y - srcY) * scale;
						int positionY = y * stride;

						double tmpY = dstLocationY - center.Y;

						byte* pBuffer = data + positionY;

						byte* pSource = source;

						int srcLocationX = 0, srcLocationY = 0, colBlock = 0;


						for (int x = 0; x < width; x++) {
							double tmpX = (x - srcX) * scale - center.X;

							// The nearest source pixel of the rotated, centred coordinates,
							// rounded by adding 0.5 before truncation.
							srcLocationX = (int)(tmpX * cos - tmpY * sin + center.X + 0.5);
							srcLocationY = (int)(tmpY * cos + tmpX * sin + center.Y + 0.5);


							// Flips come after rotation and the bounds check, mirroring the chosen
							// source pixel within the image.
							if (srcLocationX >= 0 && srcLocationY >= 0 && srcLocationX < this.Image.Width && srcLocationY < this.Image.Height) {
								if (flipVertical)
									srcLocationY = this.Image.Height - 1 - srcLocationY;

								if (flipHorizontal)
									srcLocationX = this.Image.Width - 1 - srcLocationX;

								// Byte offset of the source pixel: row times the packed row
								// length, plus three bytes per column.
								colBlock = srcLocationY * srcStride + srcLocationX * 3;

								*pBuffer = i8bit[pSource[colBlock]];
								pBuffer[1] = i8bit[pSource[colBlock + 1]];
								pBuffer[2] = i8bit[pSource[colBlock + 2]];

								if (invertColor) {
									*pBuffer = (byte)(*pBuffer ^ 255);
									pBuffer[1] = (byte)(pBuffer[1] ^ 255);
									pBuffer[2] = (byte)(pBuffer[2] ^ 255);
								}
							}
							
							pBuffer += 3;
						}
					});

					wmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
				} catch (Exception ex) {
					wmap.Unlock();

					if (wmap.CanFreeze)
						wmap.Freeze();

					throw ex;
				}

				wmap.Unlock();
				return wmap;
			}
		}


		/// <summary>
		/// Rotated monochrome to Gray8: the inverse rotation of the color rotate path combined with
		/// the typed reads, min offsets and MONOCHROME1 inversion of the monochrome path.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapRotateMonochrome(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min) {
			bool mono1 = (this.Image.PhotometricInterpretation == PhotometricInterpretation.MONOCHROME1);

			#region ::: Init :::

			float scale = zoom == 1 ? 1 : (float)(1.0f / zoom);

			#endregion


			#region ::: LUT :::

			byte[] i = new byte[GetLUTLength(max, min)];
			fixed (void* p = &i[0]) {
				byte* trans = (byte*) p;

				bool is8bit = (this.Image.BitsAllocated == 8);
				bool isUshort = (this.Image.Unsigned && this.Image.BitsStored == 16);
				if (isUshort && this.Image.HighBit == 7)
					isUshort = false;
				bool isInt = (this.Image.BitsAllocated == 32);

				WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, trans);

			#endregion


			#region ::: Source :::

				ushort* unsignedSource = (ushort*) scan0;
				short* signedSource = (short*) scan0;

				byte* byteSource = (byte*) scan0;
				int* intSource = (int*) scan0;

			#endregion


				WriteableBitmap wmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Gray8, null);
				wmap.Lock();

				try {
					byte* data = (byte*)wmap.BackBuffer;
					int stride = wmap.BackBufferStride;

					Point center = new Point(this.Image.Width / 2.0, this.Image.Height / 2.0);

					double radians = Math.PI * (360 - angle) / 180.0;
					double cos = Math.Cos(radians);
					double sin = Math.Sin(radians);


					Parallel.For(0, height, Util.ParallelOptions, y => {
						float dstLocationY = (y - srcY) * scale;
						int positionY = y * stride;

						double tmpY = dstLocationY - center.Y;

						byte* buffer = data + positionY;

						// Each pointer stays at the buffer start, since a rotated row reads from
						// many source rows; the full pixel index is computed for each sample.
						ushort* pUnsignedSource = unsignedSource;
						short* pSignedSource = signedSource;
						byte* pByteSource = byteSource;
						int* pIntSource = intSource;

						int srcLocationX = 0, srcLocationY = 0;


						for (int x = 0; x < width; x++) {
							double tmpX = (x - srcX) * scale - center.X;

							srcLocationX = (int)(tmpX * cos - tmpY * sin + center.X + 0.5);
							srcLocationY = (int)(tmpX * sin + tmpY * cos + center.Y + 0.5);


							if (srcLocationX >= 0 && srcLocationY >= 0 && srcLocationX < this.Image.Width && srcLocationY < this.Image.Height) {
								if (flipVertical)
									srcLocationY = this.Image.Height - 1 - srcLocationY;

								if (flipHorizontal)
									srcLocationX = this.Image.Width - 1 - srcLocationX;


								// The index covers the whole image as row times width plus column,
								// counted in pixels of the chosen type.
								if (is8bit) {
									*buffer = trans[pByteSource[srcLocationY * this.Image.Width + srcLocationX]];
								} else if (isInt) {
									*buffer = trans[pIntSource[srcLocationY * this.Image.Width + srcLocationX] - min];
								} else if (isUshort) {
									*buffer = trans[pUnsignedSource[srcLocationY * this.Image.Width + srcLocationX]];
								} else {
									*buffer = trans[pSignedSource[srcLocationY * this.Image.Width + srcLocationX] - min];
								}


								if (mono1)
									*buffer = (byte)(*buffer ^ 255);

								if (invertColor)
									*buffer = (byte)(*buffer ^ 255);
							}

							buffer++;
						}
					});

					wmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
				} catch (Exception ex) {
					wmap.Unlock();

					if (wmap.CanFreeze)
						wmap.Freeze();

					throw ex;
				}

				wmap.Unlock();
				return wmap;
			}
		}


		/// <summary>
		/// Rotated pseudo-color: the rotated monochrome lookup followed by the palette step,
		/// writing three bytes per output pixel.
		/// </summary>
		protected override unsafe BitmapSource GetBitmapRotatePseudoColor(Color[] colors, int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min) {
			bool mono1 = (this.Image.PhotometricInterpretation == PhotometricInterpretation.MONOCHROME1);

			#region ::: Init :::

			float scale = zoom == 1 ? 1 : (float)(1.0f / zoom);

			#endregion


			#region ::: LUT :::

			byte[] i = new byte[GetLUTLength(max, min)];

			fixed (void* p = &i[0]) {
				byte* trans = (byte*)p;

				bool is8bit = (this.Image.BitsAllocated == 8);
				bool isUshort = (this.Image.Unsigned && this.Image.BitsStored == 16);
				if (isUshort && this.Image.HighBit == 7)
					isUshort = false;
				bool isInt = (this.Image.BitsAllocated == 32);

				WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, trans);

			#endregion


			#region ::: Source :::

				ushort* unsignedSource = (ushort*) scan0;
				short* signedSource = (short*) scan0;

				byte* byteSource = (byte*) scan0;
				int* intSource = (int*) scan0;

			#endregion


				WriteableBitmap wmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
				wmap.Lock();

				try {
					byte* data = (byte*)wmap.BackBuffer;
					int stride = wmap.BackBufferStride;

					Point center = new Point(this.Image.Width / 2.0, this.Image.Height / 2.0);

					double radians = Math.PI * (360 - angle) / 180.0;
					double cos = Math.Cos(radians);
					double sin = Math.Sin(radians);


					Parallel.For(0, height, Util.ParallelOptions, y => {
						float dstLocationY = (y - srcY) * scale;
						int positionY = y * stride;

						double tmpY = dstLocationY - center.Y;

						byte* buffer = data + positionY;

						ushort* pUnsignedSource = unsignedSource;
						short* pSignedSource = signedSource;
						byte* pByteSource = byteSource;
						int* pIntSource = intSource;

						int srcLocationX = 0, srcLocationY = 0;
						Color clr = Color.FromRgb(0, 0, 0);


						for (int x = 0; x < width; x++) {
							double tmpX = (x - srcX) * scale - center.X;

							srcLocationX = (int)(tmpX * cos - tmpY * sin + center.X + 0.5);
							srcLocationY = (int)(tmpX * sin + tmpY * cos + center.Y + 0.5);


							if (srcLocationX >= 0 && srcLocationY >= 0 && srcLocationX < this.Image.Width && srcLocationY < this.Image.Height) {
								if (flipVertical)
									srcLocationY = this.Image.Height - 1 - srcLocationY;

								if (flipHorizontal)
									srcLocationX = this.Image.Width - 1 - srcLocationX;


								if (is8bit) {
									*buffer = trans[pByteSource[srcLocationY * this.Image.Width + srcLocationX]];
								} else if (isInt) {
									*buffer = trans[pIntSource[srcLocationY * this.Image.Width + srcLocationX] - min];
								} else if (isUshort) {
									*buffer = trans[pUnsignedSource[srcLocationY * this.Image.Width + srcLocationX]];
								} else {
									*buffer = trans[pSignedSource[srcLocationY * this.Image.Width + srcLocationX] - min];
								}


								if (mono1)
									*buffer = (byte)(*buffer ^ 255);

								if (invertColor)
									*buffer = (byte)(*buffer ^ 255);


								// colors is indexed by the grey byte, so it needs 256 entries to
								// cover every possible value.
								clr = colors[*buffer];
								*buffer = clr.R;
								buffer[1] = clr.G;
								buffer[2] = clr.B;
							}

							buffer += 3;
						}
					});

					wmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
				} catch (Exception ex) {
					wmap.Unlock();

					if (wmap.CanFreeze)
						wmap.Freeze();

					throw ex;
				}

				wmap.Unlock();
				return wmap;
			}
		}

	#endregion
	};
#endregion
}
