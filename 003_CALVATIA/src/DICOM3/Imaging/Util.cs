using System;
using System.Runtime.InteropServices;

namespace CALVATIA.DICOM3.Imaging
{
    public static class Util
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateFileMapping", SetLastError = true)]
        public static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);
        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);
        [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile")]
        public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Index n holds 2^(n-1), half of the n-bit range; index 16 holds 32768.
        /// </summary>
        private static Int32[] SignedMaxValue = new Int32[]
        {
            0,0,2,(Int32)Math.Pow(2,2),(Int32)Math.Pow(2,3),(Int32)Math.Pow(2,4),(Int32)Math.Pow(2,5),(Int32)Math.Pow(2,6),(Int32)Math.Pow(2,7),(Int32)Math.Pow(2,8),(Int32)Math.Pow(2,9),(Int32)Math.Pow(2,10),(Int32)Math.Pow(2,11),(Int32)Math.Pow(2,12),(Int32)Math.Pow(2,13),(Int32)Math.Pow(2,14),(Int32)Math.Pow(2,15)
        };
        /// <summary>
        /// Index n holds 2^n, the full n-bit range; index 16 holds 65536.
        /// </summary>
        private static Int32[] UnsignedMaxValue = new Int32[]
        {
            0,2,(Int32)Math.Pow(2,2),(Int32)Math.Pow(2,3),(Int32)Math.Pow(2,4),(Int32)Math.Pow(2,5),(Int32)Math.Pow(2,6),(Int32)Math.Pow(2,7),(Int32)Math.Pow(2,8),(Int32)Math.Pow(2,9),(Int32)Math.Pow(2,10),(Int32)Math.Pow(2,11),(Int32)Math.Pow(2,12),(Int32)Math.Pow(2,13),(Int32)Math.Pow(2,14),(Int32)Math.Pow(2,15),(Int32)Math.Pow(2,16)
        };

        /// <summary>
        /// bit is the stored bit count and must be 0 to 16, since both tables have 17 entries and a
        /// larger or negative value throws IndexOutOfRangeException.
        /// </summary>
        public static Int32 SignedToUnsigned(Int32 val, Int32 bit)
        {
            var max = UnsignedMaxValue[bit];
            if (val > max)
                return max - (max - val);
            else
                return val;
        }
        /// <summary>
        /// Values at or above half the range are treated as negative by subtracting the full range.
        /// For example, with bit 8, max is 128, so 200 becomes -128 - (128 - 200) = -56.
        /// </summary>
        public static Int32 UnsignedToSigned(Int32 val, Int32 bit)
        {
            // SignedMaxValue[n] is 2^(n-1) for n of 2 or more, so index 8 gives 128.
            var max = SignedMaxValue[bit];
            if (val >= max)
                return (-(max)) - (max - val);
            else
                return val;
        }

        /// <summary>
        /// -1 is kept until something assigns a real count.
        /// </summary>
        public static Int32 ProcessorCount = -1;
    }
}
