/*
 * Turns raw pixel buffers into 12-bit display values, and also holds a window width and center
 * type, helpers that convert between signed and unsigned values of a given bit width, Win32
 * file-mapping imports and one shared parallelism setting. Get12BitMonochrome2 first fills a
 * lookup table through WriteWindowLevelTable, using the unsigned or the signed variant. It then
 * walks the image rows in parallel, sends each source sample through the table, applies flips and
 * inversion, and tracks the minimum and maximum of each row. For 8-bit and plain unsigned 16-bit
 * data the table is indexed by the raw value, and otherwise by value minus min, so GetLUTLength,
 * the table writers and the pixel loop must agree on which case applies.
 */
using CALVATIA.DICOM3.IO;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.IO;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// The Width setter rejects values below 1, but the constructor assigns the fields directly, so
    /// a value built with width 0 or less reports IsEmpty.
    /// </summary>
    public struct WindowLevel
    {
        private int _width;
        public int Width
        {
            get { return _width; }
            set
            {
                if (value < 1)
                    throw new ArgumentOutOfRangeException(nameof(value));
                _width = value;
            }
        }

        private int _center;
        public int Center
        {
            get { return _center; }
            set { _center = value; }
        }

        public WindowLevel(int width, int center)
        {
            _width = width;
            _center = center;
        }

        /// <summary>
        /// IsEmpty is derived from the width, so it is left out of data-contract serialization.
        /// </summary>
        [IgnoreDataMember]
        public bool IsEmpty
        {
            get
            {
                return _width < 1;
            }
        }
    }

    public static class Util
    {
        #region Native File Mapping
        /// <summary>
        /// These are kernel32 memory-mapping calls; with SetLastError, the reason for a failed call
        /// can be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, uint flProtect,
           uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);


        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess,
           uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);


        [DllImport("kernel32.dll")]
        public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);


        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);
        #endregion

        /// <summary>
        /// Wraps a value into the range 0 to 2^bit-1: a value at or above 2^bit keeps only its low
        /// bits, and a negative value has 2^bit added. For bit 12, -1 gives 4095 and 5000 gives
        /// 904.
        /// </summary>
        public static int SignedToUnsigned(int val, int bit)
        {
            var maxval = UnsignedMaxValue[bit];
            if(val >= maxval)
                return (int)(val & (maxval - 1));
            else if (val < 0)
                return (int)(maxval + val);
            else
                return val;
        }

        /// <summary>
        /// Reads a value as two's complement of the given bit width, where anything at or above
        /// 2^(bit-1) becomes negative. For bit 12, 4095 gives -2048 - (2048 - 4095) = -1, and 2048
        /// gives -2048.
        /// </summary>
        public static int UnsignedToSigned(int val, int bit)
        {
            var maxval = SignedMaxValue[bit];
            if (val >= maxval)
                return (int)((0 - maxval) - (maxval - val));
            return val;
        }

        /// <summary>
        /// Entry n holds 2^(n-1) for n of 2 or more, and entries 0 and 1 are 0. The unsigned table
        /// holds 2^n, and long is used so that 2^32 fits.
        /// </summary>
        private static long[] SignedMaxValue = new long[33] { 0, 0, 2, (long)Math.Pow(2, 2), (long)Math.Pow(2, 3), (long)Math.Pow(2, 4), (long)Math.Pow(2, 5), (long)Math.Pow(2, 6), (long)Math.Pow(2, 7), (long)Math.Pow(2, 8), (long)Math.Pow(2, 9), (long)Math.Pow(2, 10), (long)Math.Pow(2, 11), (long)Math.Pow(2, 12), (long)Math.Pow(2, 13), (long)Math.Pow(2, 14), (long)Math.Pow(2, 15), (long)Math.Pow(2, 16), (long)Math.Pow(2, 17), (long)Math.Pow(2, 18), (long)Math.Pow(2, 19), (long)Math.Pow(2, 20), (long)Math.Pow(2, 21), (long)Math.Pow(2, 22), (long)Math.Pow(2, 23), (long)Math.Pow(2, 24), (long)Math.Pow(2, 25), (long)Math.Pow(2, 26), (long)Math.Pow(2, 27), (long)Math.Pow(2, 28), (long)Math.Pow(2, 29), (long)Math.Pow(2, 30), (long)Math.Pow(2, 31) };
        private static long[] UnsignedMaxValue = new long[33] { 0, (long)Math.Pow(2, 1), (long)Math.Pow(2, 2), (long)Math.Pow(2, 3), (long)Math.Pow(2, 4), (long)Math.Pow(2, 5), (long)Math.Pow(2, 6), (long)Math.Pow(2, 7), (long)Math.Pow(2, 8), (long)Math.Pow(2, 9), (long)Math.Pow(2, 10), (long)Math.Pow(2, 11), (long)Math.Pow(2, 12), (long)Math.Pow(2, 13), (long)Math.Pow(2, 14), (long)Math.Pow(2, 15), (long)Math.Pow(2, 16), (long)Math.Pow(2, 17), (long)Math.Pow(2, 18), (long)Math.Pow(2, 19), (long)Math.Pow(2, 20), (long)Math.Pow(2, 21), (long)Math.Pow(2, 22), (long)Math.Pow(2, 23), (long)Math.Pow(2, 24), (long)Math.Pow(2, 25), (long)Math.Pow(2, 26), (long)Math.Pow(2, 27), (long)Math.Pow(2, 28), (long)Math.Pow(2, 29), (long)Math.Pow(2, 30), (long)Math.Pow(2, 31), (long)Math.Pow(2, 32) };


        #region ProcessorCount
        /// <summary>
        /// This value limits the concurrency of every Parallel.For in this file through the shared
        /// ParallelOptions.
        /// </summary>
        public static readonly int ProcessorCount = 200;
        public static readonly ParallelOptions ParallelOptions = new ParallelOptions { MaxDegreeOfParallelism = ProcessorCount };
        #endregion
    }

    public class PrintFilter
    {
        #region Constructor
        protected PrintFilter()
        { }

        /// <summary>
        /// Create a new instance of PrintFilter
        /// </summary>
        /// <param name="image">The source Image</param>
        public PrintFilter(Image image)
        {
            this.Image = image;
        }
        #endregion

        #region Properties
        public Image Image { get; set; }
        #endregion

        #region Methods

        public unsafe ushort[] Get12BitMonochrome2(byte[] data, int ww, int wc, int max, int min, bool invertColor, bool flipHorizontal, bool flipVertical, out int newMin, out int newMax)
        {
            // The array is pinned so the pointer overload can read it, and taking &data[0] throws
            // when the array is empty.
            fixed (void* pData = &data[0])
            {
                return this.Get12BitMonochrome2(pData, ww, wc, max, min, invertColor, flipHorizontal, flipVertical, out newMin, out newMax);
            }
        }

        protected unsafe ushort[] Get12BitMonochrome2(void* scan0, int ww, int wc, int max, int min, bool invertColor, bool flipHorizontal, bool flipVertical, out int newMin, out int newMax)
        {
            // MONOCHROME1 shows low values as bright, so its output is flipped later in the pixel
            // loop.
            var mono1 = this.Image.PhotometricInterpretation == "MONOCHROME1";
            var lut = new ushort[this.GetLUTLength(max, min)];
            var mins = new int[this.Image.Height];
            var maxs = new int[this.Image.Height];

            fixed (void* dst = &lut[0])
            {
                var d = (ushort*)dst;
                var is8bit = this.Image.BitsAllocated == 8;
                // Unsigned 16-bit data whose HighBit is 7 is sent to the signed, min-offset path,
                // and GetLUTLength tests the same condition so the table size matches.
                var isUshort = this.Image.Unsigned && this.Image.BitsStored == 16;
                if (isUshort)
                {
                    if (this.Image.HighBit == 7)
                        isUshort = false;
                }
                var isInt = this.Image.BitsAllocated == 32;

                // The whole table has to be filled before the pixel loop reads it.
                this.WriteWindowLevelTable(is8bit, isUshort, max, min, ww, wc, d);
                // The same buffer is viewed as four element types, and the row offset pofy counts
                // elements, so each view steps by its own element size. This assumes the rows are
                // packed at Width elements each.
                var unsignedSource = (ushort*)scan0;
                var signedSource = (short*)scan0;
                var byteSource = (byte*)scan0;
                var intSource = (int*)scan0;

                var data = new ushort[this.Image.Width * this.Image.Height];
                fixed (void* pData = &data[0])
                {
                    var dstS = (ushort*)pData;
                    Parallel.For(0, this.Image.Height, Util.ParallelOptions, (y) =>
                    {
                        // Each row's minimum starts at 4095, the largest 12-bit output, and its
                        // maximum starts at the array default of 0.
                        mins[y] = 4095;
                        var Y = y;
                        // A vertical flip reads the mirrored source row but always writes output
                        // row y.
                        if (flipVertical)
                            Y = this.Image.Height - 1 - Y;

                        var dstpofy = y * this.Image.Width;
                        var pofy = Y * this.Image.Width;
                        var dst2 = dstS + dstpofy;
                        var src = unsignedSource + pofy;
                        var ssrc = signedSource + pofy;
                        var bsrc = byteSource + pofy;
                        var isrc = intSource + pofy;
                        var px = 0;

                        for (var x = 0; x < this.Image.Width; x++)
                        {
                            px = x;
                            if (flipHorizontal)
                                px = this.Image.Width - 1 - x;

                            // 8-bit and unsigned 16-bit samples index the table directly, while
                            // 32-bit and signed samples are shifted by min to match the signed
                            // table layout.
                            if (is8bit)
                            {
                                *dst2 = d[bsrc[px]];
                            }
                            else if (isInt)
                            {
                                *dst2 = d[isrc[px] - min];
                            }
                            else if (isUshort)
                            {
                                *dst2 = d[src[px]];
                            }
                            else
                            {
                                *dst2 = d[ssrc[px] - min];
                            }

                            // XOR with 0x0fff gives 4095 - v, so 100 becomes 3995, and when both
                            // MONOCHROME1 and invertColor apply, the two flips cancel.
                            if (mono1)
                                *dst2 = (ushort)(*dst2 ^ 0x0fff);

                            if (invertColor)
                                *dst2 = (ushort)(*dst2 ^ 0x0fff);

                            if (mins[y] > *dst2)
                                mins[y] = *dst2;
                            if (maxs[y] < *dst2)
                                maxs[y] = *dst2;
                            dst2++;
                        }
                    });
                    // The row results are combined only after Parallel.For returns, so every row
                    // has been written.
                    newMin = System.Linq.Enumerable.Min(mins);
                    newMax = System.Linq.Enumerable.Max(maxs);
                }
                return data;
            }
        }

        /// <summary>
        /// Direct-index formats need entries from 0 to max, and offset formats need only the span.
        /// For example, min -1024 and max 3071 give 4096 entries.
        /// </summary>
        protected int GetLUTLength(int max, int min)
        {
            if ((this.Image.Unsigned && this.Image.BitsStored == 16 && this.Image.HighBit != 7) || this.Image.BitsAllocated == 8)
                return max + 1;
            else
                return max - min + 1;
        }

        protected unsafe void WriteWindowLevelTable(bool is8bit, bool isUshort, int max, int min, int ww, int wc, ushort* dst)
        {
            if (isUshort || is8bit)
                this.WriteWindowLevelTableUnsigned(max, min, ww, wc, dst);
            else
                this.WriteWindowLevelTableSigned(max, min, ww, wc, dst);
        }

        /// <summary>
        /// Each raw value is rescaled and shifted by half the width minus the center, so the window
        /// runs from 0 to ww, and the result is stretched linearly to 0..4095.
        /// </summary>
        private unsafe void WriteWindowLevelTableUnsigned(int max, int min, int ww, int wc, ushort* dst)
        {
            int halfWW = ww / 2;
            var sabun = halfWW - wc;
            double level = (double)4095 / ww;

            // Only indices min to max are written, so in a table of max+1 entries the slots below
            // min stay zero.
            Parallel.For(min, max + 1, Util.ParallelOptions, (i) =>
            {
                // i: modality lut
                var val = i * this.Image.RescaleSlope + this.Image.RescaleIntercept + sabun;
                // With slope 1, intercept -1024, ww 400 and wc 40, i = 1064 gives 40 + 160 = 200,
                // and 200 * 4095 / 400 = 2047.5 becomes 2047, while values at or below 0 give 0
                // and values above ww give 4095.
                if (val <= 0)
                {
                    dst[i] = 0;
                    return;
                }
                if (val <= ww)
                {
                    dst[i] = (ushort)(val * level);
                    return;
                }
                dst[i] = 4095;
            });
        }

        private unsafe void WriteWindowLevelTableSigned(int max, int min, int ww, int wc, ushort* dst)
        {
            int halfWW = ww / 2;
            var sabun = halfWW - wc;
            double level = (double)4095 / ww;
            // Here index i stands for raw value i + min, which matches the d[sample - min] lookup
            // in the pixel loop.
            var scale = max - min;
            Parallel.For(0, scale + 1, Util.ParallelOptions, (i) =>
            {
                // i: modality lut
                var val = (i + min) * this.Image.RescaleSlope + this.Image.RescaleIntercept + sabun;
                if (val <= 0)
                {
                    dst[i] = 0;
                    return;
                }
                if (val <= ww)
                {
                    dst[i] = (ushort)(val * level);
                    return;
                }
                dst[i] = 4095;
            });
        }
        #endregion
    }
}
