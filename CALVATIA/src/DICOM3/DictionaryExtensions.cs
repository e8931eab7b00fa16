using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// Looks up the VR and VM of the tags in Tag, and answers what each VR means for encoding.
    /// Tags outside the list: (gggg,0000) is UL, odd groups' elements 0010-00FF are LO, group
    /// FFFE has no VR and the rest are UN.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Keyed by the raw tag number so that lookups from a uint or a TagNumber need no Tag
        /// conversion. Filled once from Table by the static constructor.
        /// </summary>
        private static readonly Dictionary<uint, string> Entries = new Dictionary<uint, string>();

        /// <summary>
        /// Each value is "VR VM": two VR letters, one space, then the multiplicity. GetVR takes
        /// characters 0-1 and GetVM everything from index 3, so the layout must hold: "CS 1-8"
        /// gives VR CS and VM "1-8".
        /// </summary>
        private static readonly Dictionary<Tag, string> Table = new Dictionary<Tag, string>
        {
            { Tag.GROUP_LENGTH, "UL 1" },
            { Tag.FILE_META_INFORMATION_VERSION, "OB 1" },
            { Tag.MEDIA_STORAGE_SOP_CLASS_UID, "UI 1" },
            { Tag.MEDIA_STORAGE_SOP_INSTANCE_UID, "UI 1" },
            { Tag.TRANSFER_SYNTAX_UID, "UI 1" },
            { Tag.IMPLEMENTATION_CLASS_UID, "UI 1" },
            { Tag.IMPLEMENTATION_VERSION_NAME, "SH 1" },
            { Tag.FILE_SET_ID, "CS 1" },
            { Tag.OFFSET_FIRST_ROOT_DIRECTORY, "UL 1" },
            { Tag.OFFSET_LAST_ROOT_DIRECTORY, "UL 1" },
            { Tag.FILE_SET_CONSISTENCY_FLAG, "US 1" },
            { Tag.DIRECTORY_RECORD_SEQUENCE, "SQ 1" },
            { Tag.OFFSET_NEXT_DIRECTORY, "UL 1" },
            { Tag.RECORD_IN_USE_FLAG, "US 1" },
            { Tag.OFFSET_CHILD_DIRECTORY, "UL 1" },
            { Tag.DIRECTORY_RECORD_TYPE, "CS 1" },
            { Tag.REFERENCED_FILE_ID, "CS 1-8" },
            { Tag.REFERENCED_SOP_CLASS_UID_IN_FILE, "UI 1" },
            { Tag.REFERENCED_SOP_INSTANCE_UID_IN_FILE, "UI 1" },
            { Tag.REFERENCED_TRANSFER_SYNTAX_UID_IN_FILE, "UI 1" },
            { Tag.SPECIFIC_CHARACTER_SET, "CS 1-n" },
            { Tag.IMAGE_TYPE, "CS 2-n" },
            { Tag.SOP_CLASS_UID, "UI 1" },
            { Tag.SOP_INSTANCE_UID, "UI 1" },
            { Tag.STUDY_DATE, "DA 1" },
            { Tag.SERIES_DATE, "DA 1" },
            { Tag.STUDY_TIME, "TM 1" },
            { Tag.SERIES_TIME, "TM 1" },
            { Tag.ACCESSION_NUMBER, "SH 1" },
            { Tag.MODALITY, "CS 1" },
            { Tag.MODALITIES_IN_STUDY, "CS 1-n" },
            { Tag.STUDY_DESCRIPTION, "LO 1" },
            { Tag.SERIES_DESCRIPTION, "LO 1" },
            { Tag.PATIENT_NAME, "PN 1" },
            { Tag.PATIENT_ID, "LO 1" },
            { Tag.PATIENT_BIRTH_DATE, "DA 1" },
            { Tag.PATIENT_SEX, "CS 1" },
            { Tag.PATIENT_AGE, "AS 1" },
            { Tag.PATIENT_COMMENTS, "LT 1" },
            { Tag.BODY_PART_EXAMINED, "CS 1" },
            { Tag.SLICE_THICKNESS, "DS 1" },
            { Tag.SPACING_BETWEEN_SLICES, "DS 1" },
            { Tag.IMAGER_PIXEL_SPACING, "DS 2" },
            { Tag.SEQUENCE_OF_ULTRASOUND_REGIONS, "SQ 1" },
            { Tag.REGION_SPATIAL_FORMAT, "US 1" },
            { Tag.REGION_DATA_TYPE, "US 1" },
            { Tag.REGION_FLAGS, "UL 1" },
            { Tag.REGION_LOCATION_MIN_X0, "UL 1" },
            { Tag.REGION_LOCATION_MIN_Y0, "UL 1" },
            { Tag.REGION_LOCATION_MAX_X1, "UL 1" },
            { Tag.REGION_LOCATION_MAX_Y1, "UL 1" },
            { Tag.REFERENCE_PIXEL_X0, "SL 1" },
            { Tag.REFERENCE_PIXEL_Y0, "SL 1" },
            { Tag.PHYSICAL_UNITS_X_DIRECTION, "US 1" },
            { Tag.PHYSICAL_UNITS_Y_DIRECTION, "US 1" },
            { Tag.REFERENCE_PIXEL_PHYSICAL_VALUE_X, "FD 1" },
            { Tag.REFERENCE_PIXEL_PHYSICAL_VALUE_Y, "FD 1" },
            { Tag.PHYSICAL_DELTA_X, "FD 1" },
            { Tag.PHYSICAL_DELTA_Y, "FD 1" },
            { Tag.TRANSDUCER_FREQUENCY, "UL 1" },
            { Tag.STEERING_ANGLE, "FD 1" },
            { Tag.STUDY_INSTANCE_UID, "UI 1" },
            { Tag.SERIES_INSTANCE_UID, "UI 1" },
            { Tag.STUDY_ID, "SH 1" },
            { Tag.SERIES_NUMBER, "IS 1" },
            { Tag.INSTANCE_NUMBER, "IS 1" },
            { Tag.PATIENT_ORIENTATION, "CS 2" },
            { Tag.IMAGE_POSITION_PATIENT, "DS 3" },
            { Tag.IMAGE_ORIENTATION_PATIENT, "DS 6" },
            { Tag.SLICE_LOCATION, "DS 1" },
            { Tag.SAMPLES_PER_PIXEL, "US 1" },
            { Tag.PHOTOMETRIC_INTERPRETATION, "CS 1" },
            { Tag.PLANAR_CONFIGURATION, "US 1" },
            { Tag.NUMBER_OF_FRAMES, "IS 1" },
            { Tag.ROWS, "US 1" },
            { Tag.COLUMNS, "US 1" },
            { Tag.PIXEL_SPACING, "DS 2" },
            { Tag.PIXEL_ASPECT_RATIO, "IS 2" },
            { Tag.BITS_ALLOCATED, "US 1" },
            { Tag.BITS_STORED, "US 1" },
            { Tag.HIGH_BIT, "US 1" },
            { Tag.PIXEL_REPRESENTATION, "US 1" },
            { Tag.PIXEL_INTENSITY_RELATIONSHIP, "CS 1" },
            { Tag.WINDOW_CENTER, "DS 1-n" },
            { Tag.WINDOW_WIDTH, "DS 1-n" },
            { Tag.RESCALE_INTERCEPT, "DS 1" },
            { Tag.RESCALE_SLOPE, "DS 1" },
            { Tag.RESCALE_TYPE, "LO 1" },
            { Tag.RED_PALETTE_COLOR_LOOKUP_TABLE_DESCRIPTOR, "US 3" },
            { Tag.GREEN_PALETTE_COLOR_LOOKUP_TABLE_DESCRIPTOR, "US 3" },
            { Tag.BLUE_PALETTE_COLOR_LOOKUP_TABLE_DESCRIPTOR, "US 3" },
            { Tag.RED_PALETTE_COLOR_LOOKUP_TABLE_DATA, "OW 1" },
            { Tag.GREEN_PALETTE_COLOR_LOOKUP_TABLE_DATA, "OW 1" },
            { Tag.BLUE_PALETTE_COLOR_LOOKUP_TABLE_DATA, "OW 1" },
            { Tag.SEGMENTED_RED_PALETTE_COLOR_LOOKUP_TABLE_DATA, "OW 1" },
            { Tag.SEGMENTED_GREEN_PALETTE_COLOR_LOOKUP_TABLE_DATA, "OW 1" },
            { Tag.SEGMENTED_BLUE_PALETTE_COLOR_LOOKUP_TABLE_DATA, "OW 1" },
            { Tag.LOSSY_IMAGE_COMPRESSION, "CS 1" },
            { Tag.LUT_DESCRIPTOR, "US 3" },
            { Tag.LUT_EXPLANATION, "LO 1" },
            { Tag.LUT_DATA, "OW 1-n" },
            { Tag.VOI_LUT_SEQUENCE, "SQ 1" },
            { Tag.PIXEL_DATA, "OW 1" },
        };

        static DictionaryExtensions()
        {
            // If a tag is added twice, initialization throws, and every member of this class then
            // fails with TypeInitializationException.
            foreach (var entry in Table) Entries.Add((uint)entry.Key, entry.Value);
        }

        /// <summary>
        /// Table entries win over all fallbacks. The element-0 test runs before the group FFFE
        /// test, so (FFFE,0000) gives UL. Null comes back only for other unlisted group FFFE
        /// elements.
        /// </summary>
        private static string Lookup(uint tagNumber)
        {
            string entry;
            if (Entries.TryGetValue(tagNumber, out entry)) return entry;
            // For example, 0x00091010 splits into group 0x0009 and element 0x1010. The group is
            // odd, but the element is above 0x00FF, so the result is UN.
            var group = tagNumber >> 16;
            var element = tagNumber & 0xFFFF;
            if (element == 0) return "UL 1";
            if (group == 0xFFFE) return null;
            if (group % 2 == 1 && element >= 0x0010 && element <= 0x00FF) return "LO 1";
            return "UN 1-n";
        }

        /// <summary>
        /// These three never carry a VR field, even in explicit syntaxes. The reader reads a 4-byte
        /// length straight after their tag.
        /// </summary>
        public static bool HasImplicitVR(this Tag tag)
        {
            return tag == Tag.ITEM || tag == Tag.ITEM_DELIMITATION_ITEM || tag == Tag.SEQUENCE_DELIMITATION_ITEM;
        }

        public static VR GetVR(this TagNumber tagNumber)
        {
            return ((uint)tagNumber).GetVR();
        }

        public static VR GetVR(this uint tagNumber)
        {
            var entry = Lookup(tagNumber);
            // An unknown-VR tag gives 0, which IsVR rejects. Enum.Parse throws if the two letters
            // are not a VR member name.
            return entry == null ? 0 : (VR)Enum.Parse(typeof(VR), entry.Substring(0, 2));
        }

        public static ValueMultiplicity GetVM(this uint tagNumber)
        {
            var entry = Lookup(tagNumber);
            // Tags with no VR get "1-n", the widest multiplicity.
            return ValueMultiplicity.Parse(entry == null ? "1-n" : entry.Substring(3));
        }

        public static bool IsVR(this VR vr)
        {
            return ((ushort)vr).IsVR();
        }

        public static bool IsVR(this ushort code)
        {
            // Code 0 is refused even if VR defines it. Enum.IsDefined throws unless the value's
            // type matches VR's underlying type, so this ushort must stay in step with it.
            return code != 0 && Enum.IsDefined(typeof(VR), code);
        }

        public static bool HasReserved(this VR vr)
        {
            // In explicit encoding these VRs have two reserved bytes and a 4-byte length, a
            // 12-byte header. All others have a 2-byte length, an 8-byte header.
            switch (vr)
            {
                case VR.OB: case VR.OD: case VR.OF: case VR.OL: case VR.OV: case VR.OW: case VR.SQ:
                case VR.SV: case VR.UC: case VR.UN: case VR.UR: case VR.UT: case VR.UV:
                    return true;
                default:
                    return false;
            }
        }

        public static byte[] ToBinary(this VR vr)
        {
            // Low byte first, whatever the element's endian. This matches ElementReader, which
            // builds the code with BitConverter.ToUInt16, on a little-endian machine.
            return new[] { (byte)((ushort)vr & 0xFF), (byte)((ushort)vr >> 8) };
        }

        public static bool NeedTextEncoder(this VR vr)
        {
            // Only these VRs are decoded with the character-set text encoder.
            switch (vr)
            {
                case VR.SH: case VR.LO: case VR.ST: case VR.LT: case VR.PN: case VR.UT: case VR.UC:
                    return true;
                default:
                    return false;
            }
        }
    }
}
