/*
 * Turns one image frame into a WPF BitmapSource and builds window-level tables that map stored
 * sample values to display bytes. The public GetBitmap overloads get a pointer to a frame's raw
 * samples, either by memory-mapping a per-frame file in the image's temp folder or by pinning a
 * byte array. The private overload then passes that pointer to one of six abstract renderers,
 * chosen by color model, pseudo-color and angle. WriteWindowLevelTable fills a lookup table sized
 * by GetLUTLength, either linearly or through NonlinearTable's Bezier luminance curve. GetVOILUT
 * unpacks raw VOI LUT bytes into integers.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;

namespace CALVATIA.DICOM3.Imaging
{
    public abstract class ScaleFilter
    {
        protected ScaleFilter() { }
        public ScaleFilter(Image image)
        {
            this.Image = image;
        }

        /// <summary>
        /// Supplies the size, sample layout, rescale values and temp folder for every method below;
        /// it has to be set before GetBitmap is called.
        /// </summary>
        public Image Image { get; set; }

        /// <summary>
        /// 현재 프레임에 대한 BitmapSource를 반환하는 메서드
        /// </summary>
        /// <param name="color"></param>
        /// <param name="angle"></param>
        /// <param name="frameIndex"></param>
        /// <param name="zoom"></param>
        /// <param name="srcX"></param>
        /// <param name="srcY"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="invertColor"></param>
        /// <param name="flipHorizontal"></param>
        /// <param name="flipVertical"></param>
        /// <param name="ww"></param>
        /// <param name="wc"></param>
        /// <returns></returns>
        public unsafe BitmapSource GetBitmap(PseudoColor color, int angle, int frameIndex, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc)
        {
            // Bytes per pixel in the frame file: 3 for any color interpretation, otherwise 4, 2 or
            // 1 by BitsAllocated, so 12-bit monochrome data held in 16-bit words counts as 2.
            int bytes = 1;
            if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
            {
                bytes = 3;
            }
            else if (this.Image.BitsAllocated == 32)
            {
                bytes = 4;
            }
            else if (this.Image.BitsAllocated > 8)
            {
                bytes = 2;
            }
            // Size of the file mapping; a 512x512 frame at 2 bytes per pixel gives 512*512*2 =
            // 524288 bytes.
            int length = this.Image.Width * this.Image.Height * bytes;
            IntPtr hMap = IntPtr.Zero, fm = IntPtr.Zero;
            int max = 0, min = 0;

            // The per-frame extremes default to 0 when the arrays are missing or shorter than
            // frameIndex + 1.
            if (this.Image.MaxValues != null && this.Image.MaxValues.Length > frameIndex)
            {
                max = this.Image.MaxValues[frameIndex];
            }

            if (this.Image.MinValues != null && this.Image.MinValues.Length > frameIndex)
            {
                min = this.Image.MinValues[frameIndex];
            }

            try
            {
                // Each frame is read from a file in TempFolder named by its index, such as "3"; a
                // missing file throws before any mapping is made.
                using (FileStream fStream = new FileStream(Path.Combine(this.Image.TempFolder, frameIndex.ToString()), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Each call names its mapping with a new GUID, so two calls do not open the
                    // same named mapping object.
                    hMap = Util.CreateFileMapping(fStream.SafeFileHandle.DangerousGetHandle(), IntPtr.Zero, 2u, 0u, (uint)length, Guid.NewGuid().ToString("N"));
                    fm = Util.MapViewOfFile(hMap, 4u, 0u, 0u, 0u);
                    // The bitmap is built while the view is mapped, and the finally block unmaps
                    // it right after, so a renderer must copy the samples and not keep scan0.
                    return this.GetBitmap(color, angle, (void*)fm, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
                }
            }
            finally
            {
                // The view is unmapped before the mapping handle is closed, and each step runs
                // only for a handle that was obtained, so a failure partway still releases
                // whatever exists.
                if (fm != IntPtr.Zero)
                {
                    Util.UnmapViewOfFile(fm);
                }
                if (hMap != IntPtr.Zero)
                {
                    Util.CloseHandle(hMap);
                }
            }
        }

        /// <summary>
        /// 현재 프레임에 대한 BitmapSource를 반환하는 메서드
        /// </summary>
        /// <param name="color"></param>
        /// <param name="angle"></param>
        /// <param name="data"></param>
        /// <param name="zoom"></param>
        /// <param name="srcX"></param>
        /// <param name="srcY"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="invertColor"></param>
        /// <param name="invertWidth"></param>
        /// <param name="invertHeight"></param>
        /// <param name="ww"></param>
        /// <param name="wc"></param>
        /// <param name="max"></param>
        /// <param name="min"></param>
        /// <returns></returns>
        public unsafe BitmapSource GetBitmap(PseudoColor color, int angle, byte[] data, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool invertWidth, bool invertHeight, int ww, int wc, int max, int min)
        {
            // scan0 stays pinned only inside this block, so the same rule about not keeping the
            // pointer holds; an empty array throws at data[0].
            fixed(void* scan0 = &data[0])
            {
                return this.GetBitmap(color, angle, scan0, zoom, srcX, srcY, width, height, invertColor, invertWidth, invertHeight, ww, wc, max, min);
            }
        }

        /// <summary>
        /// 현재 프레임에 대한 BitmapSource를 반환하는 메서드
        /// </summary>
        /// <param name="scan0"></param>
        /// <param name="zoom"></param>
        /// <param name="srcX"></param>
        /// <param name="srcY"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="invertColor">백그라운드와 출력되는 픽셀의 색상 반전</param>
        /// <param name="flipHorizontal">이미지 좌우 반전</param>
        /// <param name="flipVertical">이미지 상하 반전</param>
        /// <param name="ww"></param>
        /// <param name="wc"></param>
        /// <returns>현재 프레임에 대한 BitmapSource</returns>
        private unsafe BitmapSource GetBitmap(PseudoColor color, int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min)
        {
            // Color frames ignore the pseudo-color choice and the max and min values; monochrome
            // frames go to the monochrome renderers when color is Grayscale, otherwise to the
            // pseudo-color renderers with a table from GetColors.
            if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
            {
                if (angle == 0)
                {
                    return this.GetBitmapColor(scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc);
                }
                else
                {
                    return this.GetBitmapRotateColor(angle, scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc);
                }
            }
            else
            {
                if (color == PseudoColor.Grayscale)
                {
                    if (angle == 0)
                    {
                        return this.GetBitmapMonochrome(scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
                    }
                    else
                    {
                        return this.GetBitmapRotateMonochrome(angle, scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
                    }
                }
                else
                {
                    Color[] colors = this.GetColors(color);
                    if (angle == 0)
                    {
                        return this.GetBitmapPseudoColor(colors, scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
                    }
                    else
                    {
                        return this.GetBitmapRotatePseudoColor(colors, angle, scan0, zoom, srcX, srcY, width, height, invertColor, flipHorizontal, flipVertical, ww, wc, max, min);
                    }
                }
            }
        }

        private Color[] GetColors(PseudoColor mode)
        {
            // Maps a pseudo-color choice to its shared color table; Grayscale and any value not
            // listed fall back to the grayscale table.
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

                default:
                    return PseudoColorTable.GrayscaleColors;
            }
        }

        /// <summary>
        /// Each subclass renderer gets the arguments the caller passed to GetBitmap, with the
        /// sample pointer in place of the frame index; the rotating forms are used only when angle
        /// is not 0.
        /// </summary>
        protected abstract unsafe BitmapSource GetBitmapColor(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc);
        protected abstract unsafe BitmapSource GetBitmapRotateColor(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc);
        protected abstract unsafe BitmapSource GetBitmapMonochrome(void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min);
        protected abstract unsafe BitmapSource GetBitmapRotateMonochrome(int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min);
        protected abstract unsafe BitmapSource GetBitmapPseudoColor(Color[] colors, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min);
        protected abstract unsafe BitmapSource GetBitmapRotatePseudoColor(Color[] colors, int angle, void* scan0, double zoom, int srcX, int srcY, int width, int height, bool invertColor, bool flipHorizontal, bool flipVertical, int ww, int wc, int max, int min);

        #region 10-Bit to 8-Bit(LUT)

        /// <summary>
        /// When this is null the window-level tables are linear; when it is set they are shaped by
        /// its luminance table.
        /// </summary>
        public NonlinearTable NonlinearTable { get; set; }

        /// <summary>
        /// 비선형 LUT를 기반으로 픽셀 데이터(0~max)를 화이트 스케일드 루미넌스 값 0~255로 풀어준다. (WW/WC 적용)
        /// </summary>
        protected unsafe void WriteWindowLevelTable(bool is8bit, bool isUshort, int max, int min, int ww, int wc, byte* dst)
        {
            // Unsigned or 8-bit data gets a table indexed by the raw value, and anything else gets
            // one indexed by value minus min; the buffer the caller sizes with GetLUTLength has to
            // match the builder chosen here.
            if(this.NonlinearTable == null)
            {
                if (isUshort | is8bit)
                {
                    this.WriteWindowLevelTableUnsigned(max, min, ww, wc, dst);
                }
                else
                {
                    this.WriteWindowLevelTableSigned(max, min, ww, wc, dst);
                }
            }
            else
            {
                if (isUshort | is8bit)
                {
                    this.WriteWindowLevelTableUnsignedNonlinear(max, min, ww, wc, dst);
                }
                else
                {
                    this.WriteWindowLevelTableSignedNonlinear(max, min, ww, wc, dst);
                }
            }          
        }

        /// <summary>
        /// VOILUT을 반환
        /// </summary>
        /// <param name="data"></param>
        /// <param name="first"></param>
        /// <param name="stored"></param>
        /// <param name="count"></param>
        /// <param name="isBigEndian"></param>
        /// <param name="isSigned"></param>
        /// <returns>VOILUT Int Array</returns>
        public static int[] GetVOILUT(byte[] data, ushort first, ushort stored, ushort count, bool isBigEndian, bool isSigned)
        {
            // Returns null for missing or empty data, so callers must handle a null table.
            if (data == null || data.Length == 0)
                return null;           

            // A count of 0 stands for 65536 entries.
            int[] dat = new int[count == 0 ? 65536 : count];

            // With 8 stored bits each entry is one byte; otherwise each entry is two bytes, so
            // data must hold count bytes or twice as many.
            bool is8bit = stored == 8;

            byte[] sample = new byte[2];
            for (int i = 0; i < dat.Length; i++)
            {
                if (is8bit)
                {
                    dat[i] = data[i];
                }
                else
                {
                    if(isBigEndian)
                    {
                        // Big-endian pairs are swapped into sample before conversion; bytes 0x01,
                        // 0x02 become 0x0102 = 258 on a little-endian machine.
                        sample[0] = data[i * 2 + 1];
                        sample[1] = data[i * 2];
                        if (!isSigned)
                        {
                            dat[i] = BitConverter.ToUInt16(sample, 0);
                        }
                        else
                        {
                            // Signed entries keep their sign, so 0xFFFF gives -1 instead of 65535.
                            dat[i] = BitConverter.ToInt16(sample, 0);
                        }
                    }
                    else
                    {
                        if (!isSigned)
                        {
                            dat[i] = BitConverter.ToUInt16(data, i * 2);
                        }
                        else
                        {
                            dat[i] = BitConverter.ToInt16(data, i * 2);
                        }
                    }
                    
                }
            }

            return dat;
        }

        private unsafe void WriteWindowLevelTableUnsigned(int max, int min, int ww, int wc, byte* dst)
        {
            // sabun shifts a rescaled value so that the window's low edge, wc - ww/2, lands at 0
            // and its high edge lands at ww; with ww 400 and wc 40, sabun is 200 - 40 = 160.
            int sabun = ((ww / 2) - wc);
            // Scale from the 0..ww range to 0..255; with ww 0 it is infinite, but then no value
            // reaches the scaling branch, so every entry is 0 or 255.
            double level = ((double)255) / ww;
            // Entries below index 0 are never written, so the table is indexed directly by the raw
            // stored value from 0 to max and needs max + 1 bytes.
            int start = Math.Max(min, 0);

            if (this.Image.VOILUTData != null && this.Image.VOILUTData.Data != null)
            {
                int last = this.Image.VOILUTData.Data[this.Image.VOILUTData.Data.Length - 1];
                // Each index is written by exactly one iteration, so the parallel loop needs no
                // locking.
                Parallel.For(start, max + 1, Util.ParallelOptions, delegate (int i)
                {
                    int voi = (int)(i * this.Image.RescaleSlope + this.Image.RescaleIntercept);
                    // The rescaled value minus DescriptorFirstValue indexes the LUT; values below
                    // it use the first entry and values past the end use the last, and the LUT
                    // output plus sabun is then windowed as in the linear case.
                    int sub = voi - this.Image.VOILUTData.DescriptorFirstValue;

                    if (sub > -1)
                    {
                        if (sub < this.Image.VOILUTData.Data.Length)
                        {
                            voi = this.Image.VOILUTData.Data[sub] + sabun;
                        }
                        else
                        {
                            voi = last + sabun;
                        }
                    }
                    else
                    {
                        voi = this.Image.VOILUTData.Data[0] + sabun;
                    }

                    // Window clamp: values at or below 0 give 0, values above ww give 255, and
                    // anything in between scales linearly.
                    if (voi <= 0)
                    {
                        dst[i] = 0;
                    }
                    else if (voi <= ww)
                    {
                        dst[i] = (byte)(voi * level);
                    }
                    else
                    {
                        dst[i] = 255;
                    }
                });

                return;
            }

            Parallel.For(start, max + 1, Util.ParallelOptions, delegate (int i)
            {
                // Example: with slope 1, intercept -1024, ww 400 and wc 40, value 1064 rescales to
                // 40, shifts to 200 and maps to (byte)(200*0.6375) = 127; value 1264 shifts to 400
                // and gives 255; values at or below 864 give 0.
                double voi = (i * this.Image.RescaleSlope + this.Image.RescaleIntercept) + sabun;

                if (voi <= 0)
                {
                    dst[i] = 0;
                }
                else if (voi <= ww)
                {
                    dst[i] = (byte)(voi * level);
                }
                else
                {
                    dst[i] = 255;
                }
            });
        }

        private unsafe void WriteWindowLevelTableSigned(int max, int min, int ww, int wc, byte* dst)
        {
            int sabun = ((ww / 2) - wc);
            double level = ((double)255) / ww;
            // Signed tables are offset by min: entry i stands for stored value min + i, so the
            // table needs max - min + 1 bytes; with min -2000 and max 3000 that is 5001 entries,
            // and entry 0 stands for -2000.
            int len = max - min;

            Parallel.For(0, len + 1, Util.ParallelOptions, delegate (int i)
            {
                double voi = (i + min) * this.Image.RescaleSlope + this.Image.RescaleIntercept + sabun;

                if (voi <= 0)
                {
                    dst[i] = 0;
                }
                else if (voi <= ww)
                {
                    dst[i] = (byte)(voi * level);
                }
                else
                {
                    dst[i] = 255;
                }
            });
        }
        #endregion

        protected int GetLUTLength(int max, int min)
        {
            // The && terms bind before ||, so BitsAllocated 8 on its own selects max + 1, matching
            // the raw-value indexing of the unsigned builders; every other case uses the
            // min-offset size.
            if (this.Image.Unsigned && this.Image.BitsStored == 16 && this.Image.HighBit != 7 || this.Image.BitsAllocated == 8)
            {
                return max + 1;
            }
            else
            {
                return max - min + 1;
            }
        }

        private unsafe void WriteWindowLevelTableUnsignedNonlinear(int max, int min, int ww, int wc, byte* dst)
        {
            int sabun = ((ww / 2) - wc);
            double level = ((double)255) / ww;
            // The curve table is built once per call and shared by every iteration.
            byte[] table = this.NonlinearTable.GetLuminanceTable();

            Parallel.For(Math.Max(min, 0), max + 1, Util.ParallelOptions, delegate (int i)
            {
                double voi = (i * this.Image.RescaleSlope + this.Image.RescaleIntercept) + sabun;

                if (voi <= 0)
                {
                    dst[i] = 0;
                }
                else if (voi <= ww)
                {
                    // Here the linear 0..255 index is looked up in the curve table and inverted;
                    // voi <= ww keeps the index at most 255, inside the 256-entry table.
                    dst[i] = (byte)(255 - table[(int)(voi * level)]);
                }
                else
                {
                    dst[i] = 255;
                }
            });
        }

        private unsafe void WriteWindowLevelTableSignedNonlinear(int max, int min, int ww, int wc, byte* dst)
        {
            int sabun = ((ww / 2) - wc);
            double level = ((double)255) / ww;
            int len = max - min;
            byte[] table = this.NonlinearTable.GetLuminanceTable();

            Parallel.For(0, len + 1, Util.ParallelOptions, delegate (int i)
            {
                double voi = (i + min) * this.Image.RescaleSlope + this.Image.RescaleIntercept + sabun;

                if (voi <= 0)
                {
                    dst[i] = 0;
                }
                else if (voi <= ww)
                {
                    dst[i] = (byte)(255 - table[(int)(voi * level)]);
                }
                else
                {
                    dst[i] = 255;
                }
            });
        }
    }

    public class NonlinearTable
    {
        protected NonlinearTable() { }

        /// <summary>
        /// The parameters come as both X values and then both Y values: the first control point is
        /// (cx1, cy1) and the second is (cx2, cy2).
        /// </summary>
        public NonlinearTable(double cx1, double cx2, double cy1, double cy2)
        {
            this.FirstControlPoint = new Point(cx1, cy1);
            this.SecondControlPoint = new Point(cx2, cy2);
            // The curve runs from (0, 255) to (255, 0), so luminance index 0 maps to 255 and index
            // 255 maps to 0 unless the endpoints are changed.
            this.FirstPoint = new Point(0, 255);
            this.SecondPoint = new Point(255, 0);
        }

        public Point FirstPoint { get; set; }

        public Point FirstControlPoint { get; set; }

        public Point SecondPoint { get; set; }

        public Point SecondControlPoint { get; set; }

        /// <summary>
        /// 베지어 곡선으로 만들어진 테이블을 반환한다. 
        /// 이 테이블의 인덱스는 화이트 스케일드 루미넌스가 됨으로 픽셀 데이터의 최대 범위에 WW(윈도우 폭)를 나누고 255를 곱한 값이 들어온다.
        /// 이때 나온 인덱스에서의 이 함수에서 반환한 테이블의 값으로 픽셀데이터를 조정한다. 
        /// 즉 테이블의 0~255 인덱스값이 화이트 스케일드 루미넌스가 되는것. 
        /// </summary>
        /// <returns>1,000개의 점으로 계산한 256개 항목의 베지어 곡선 테이블</returns>
        public byte[] GetLuminanceTable()
        {
            byte[] arrByte = new byte[256];
            // Entry 0 is set directly because sampling starts at t greater than 0.
            arrByte[0] = 255;

            double percentage = 0;
            double upsideDownPercentage = 0;

            int x = 0;
            byte y = 0;

            int intCal = 0;

            for (var i = 1; i < 1000; i++)
            {
                // There are 999 steps of t, from 1/999 to 1; x and y are the cubic Bezier at t,
                // each rounded by adding 0.5 before truncation.
                percentage = (double)i / 999;
                upsideDownPercentage = 1 - percentage;

                intCal = (int)(this.FirstPoint.X * upsideDownPercentage * upsideDownPercentage * upsideDownPercentage + this.FirstControlPoint.X * 3 * percentage * upsideDownPercentage * upsideDownPercentage + this.SecondControlPoint.X * 3 * percentage * percentage * upsideDownPercentage + this.SecondPoint.X * percentage * percentage * percentage + 0.5);
                y = (byte)(this.FirstPoint.Y * upsideDownPercentage * upsideDownPercentage * upsideDownPercentage + this.FirstControlPoint.Y * 3 * percentage * upsideDownPercentage * upsideDownPercentage + this.SecondControlPoint.Y * 3 * percentage * percentage * upsideDownPercentage + this.SecondPoint.Y * percentage * percentage * percentage + 0.5);

                // Entries skipped between the previous x and this x take the current y, so a steep
                // part of the curve leaves no gap; when several samples land on the same x, the
                // last one wins.
                arrByte[intCal] = y;

                if (x + 1 != intCal)
                {
                    for (int n = x + 1; n < intCal; n++)
                    {
                        arrByte[n] = y;
                    }
                }
                       
                x = intCal;
            }

            // Control points (85, 170) and (170, 85) make the curve the straight line y = 255 - x,
            // so the nonlinear builders then give about the same output as the linear ones.
            return arrByte;
        }
    }
}
