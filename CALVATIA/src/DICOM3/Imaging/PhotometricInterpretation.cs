/*
 * Holds the recognized Photometric Interpretation strings as constants and classifies a given
 * string against them.
 */
namespace CALVATIA.DICOM3.Imaging {
	public class PhotometricInterpretation {
	#region Public Constants

		public const string MONOCHROME1	 = "MONOCHROME1";
		public const string MONOCHROME2	 = "MONOCHROME2";
		public const string RGB			 = "RGB";
		public const string PALETTE_COLOR = "PALETTE COLOR";
		public const string YBR_FULL_422	 = "YBR_FULL_422";
		public const string YBR_FULL		 = "YBR_FULL";
		public const string YBR_ICT		 = "YBR_ICT";
		public const string YBR_RCT		 = "YBR_RCT";

	#endregion

	#region Public Specifications

		/// <summary>
		/// Comparison is exact and case-sensitive, so null, other casing or trailing spaces all
		/// return false.
		/// </summary>
		public static bool IsPhotoMetricString(string value) {	  
			if (value == MONOCHROME1
				|| value == MONOCHROME2
				|| value == RGB
				|| value == PALETTE_COLOR
				|| value == YBR_FULL_422
				|| value == YBR_FULL
				|| value == YBR_ICT
				|| value == YBR_RCT
			) {
				return true;
			}

			return false;
		}


		/// <summary>
		/// Every known value except the two MONOCHROME ones counts as color, including PALETTE
		/// COLOR; unknown strings return false.
		/// </summary>
		public static bool IsColor(string value) {
			return (value == RGB || value == PALETTE_COLOR || value == YBR_FULL_422 || value == YBR_FULL || value == YBR_ICT || value == YBR_RCT);
		}

	#endregion
	};
}
