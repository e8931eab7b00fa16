/*
 * Holds the DICOM Photometric Interpretation code strings and two exact, case-sensitive checks
 * against them: membership in all eight listed codes, and membership in the six color codes.
 */
namespace CALVATIA.DICOM3.Imaging
{
    public class PhotoMatricInterpretation
    {
        public const string MONOCHROME1 = "MONOCHROME1";
        public const string MONOCHROME2 = "MONOCHROME2";
        public const string RGB = "RGB";
        /// <summary>
        /// The value uses a space, unlike the underscored YBR codes.
        /// </summary>
        public const string PALETTE_COLOR = "PALETTE COLOR";
        public const string YBR_FULL_422 = "YBR_FULL_422";
        public const string YBR_FULL = "YBR_FULL";
        public const string YBR_ICT = "YBR_ICT";
        public const string YBR_RCT = "YBR_RCT";

        public static bool IsPhotoMatricString(string value)
        {
            if (value == MONOCHROME1 || value == MONOCHROME2 || value == RGB || value == PALETTE_COLOR || value == YBR_FULL_422 || value == YBR_FULL || value == YBR_ICT || value == YBR_RCT)
                return true;
            else
                return false;
        }

        public static bool IsColor(string value)
        {
            // Returns false both for the two monochrome codes and for unrecognized strings, so
            // pair it with IsPhotoMatricString to tell those apart.
            return value == RGB || value == PALETTE_COLOR || value == YBR_FULL_422 || value == YBR_FULL || value == YBR_ICT || value == YBR_RCT;
        }
    }
}
