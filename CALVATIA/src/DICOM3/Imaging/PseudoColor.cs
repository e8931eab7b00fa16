namespace CALVATIA.DICOM3.Imaging
{
    public enum PseudoColor
    {
        Grayscale,
        HotIron,
        PET,
        HotMetalBlue,
        PET20Step
    }

    public enum ImageInterpolation
    {
        NearestNeighbor,
        Bilinear,
        Bicubic
    }
}

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// The 256-entry colour tables of the pseudo colours, indexed by the windowed 8-bit value.
    /// </summary>
    internal static class PseudoColorTable
    {
        /// <summary>
        /// Builds 256 entries from per-channel formulas. Each channel is clamped to 0..255, so a
        /// formula may overshoot.
        /// </summary>
        private static System.Windows.Media.Color[] Create(System.Func<int, int> red, System.Func<int, int> green, System.Func<int, int> blue)
        {
            var colors = new System.Windows.Media.Color[256];
            for (int i = 0; i < colors.Length; i++)
                colors[i] = System.Windows.Media.Color.FromRgb(Clamp(red(i)), Clamp(green(i)), Clamp(blue(i)));
            return colors;
        }

        private static byte Clamp(int value) => (byte)System.Math.Max(0, System.Math.Min(255, value));

        public static readonly System.Windows.Media.Color[] GrayscaleColors = Create(i => i, i => i, i => i);

        /// <summary>
        /// Red saturates from 128 on (2*128 = 256, clamped to 255). Green starts at 128 and blue at
        /// 192.
        /// </summary>
        public static readonly System.Windows.Media.Color[] HotIronColors = Create(i => 2 * i, i => i < 128 ? 0 : 2 * (i - 128), i => i < 192 ? 0 : 4 * (i - 192));

        /// <summary>
        /// For 128 to 191, blue goes negative (4*(130-192) = -248) and clamps to 0. PET20StepColors
        /// reads this table, and static fields initialise in textual order, so this field must stay
        /// above it. Each 13-entry step there takes this table's middle entry: 26 to 38 use 32, and
        /// the last step, 247 to 255, uses 253.
        /// </summary>
        public static readonly System.Windows.Media.Color[] PETColors = Create(i => i < 64 ? 0 : 2 * (i - 64) + 1, i => i < 128 ? 2 * i : 255 - 2 * (i - 128), i => i < 64 ? 4 * i : i < 128 ? 255 - 4 * (i - 64) : 4 * (i - 192));

        public static readonly System.Windows.Media.Color[] HotMetalBlueColors = Create(i => i < 86 ? 0 : 3 * (i - 86), i => i < 128 ? 0 : 2 * (i - 128), i => i < 86 ? 3 * i : i < 171 ? 255 - 3 * (i - 86) : 0);

        /// <summary>
        /// Twenty flat colours, each over about thirteen entries, from black through blue, green
        /// and yellow to white.
        /// </summary>
        public static readonly System.Windows.Media.Color[] PET20StepColors = Create(i => PETColors[i / 13 * 13 + 6].R, i => PETColors[i / 13 * 13 + 6].G, i => PETColors[i / 13 * 13 + 6].B);
    }
}
