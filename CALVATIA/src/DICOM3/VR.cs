namespace CALVATIA.DICOM3
{
    /// <summary>
    /// Value representations, each valued by its two characters as read in stream order
    /// (first + second &lt;&lt; 8). Zero means none, as for items and delimiters; NA is never read
    /// or written.
    /// </summary>
    public enum VR : ushort
    {
        AE = 0x4541, AS = 0x5341, AT = 0x5441, CS = 0x5343, DA = 0x4144, DS = 0x5344, DT = 0x5444,
        FD = 0x4446, FL = 0x4C46, IS = 0x5349, LO = 0x4F4C, LT = 0x544C, NA = 0x414E, OB = 0x424F,
        OD = 0x444F, OF = 0x464F, OW = 0x574F, PN = 0x4E50, SH = 0x4853, SL = 0x4C53, SQ = 0x5153,
        SS = 0x5353, ST = 0x5453, TM = 0x4D54, UI = 0x4955, UL = 0x4C55, UN = 0x4E55, US = 0x5355,
        UT = 0x5455, UC = 0x4355, UR = 0x5255, OL = 0x4C4F, OV = 0x564F, SV = 0x5653, UV = 0x5655
    }

    public enum StringVR
    {
        SH,
        LO,
        PN
    }

    public enum TextVR
    {
        ST,
        LT,
        UT
    }

    public static class TransferSyntaxUIDs
    {
        public const string Implicit = "1.2.840.10008.1.2";
        public const string ExplicitLittle = "1.2.840.10008.1.2.1";
        public const string ExplicitBig = "1.2.840.10008.1.2.2";
    }

    /// <summary>
    /// How many values an attribute holds: Max of zero or below has no upper bound, and a Max
    /// below -1 equal to -Min means multiples of Min ("2-2n").
    /// </summary>
    public class ValueMultiplicity
    {
        public ValueMultiplicity(int min, int max)
        {
            Min = min;
            Max = max;
        }

        public int Min { get; }

        public int Max { get; }

        /// <summary>
        /// Reads the dictionary form: "1", "1-8", "1-n", "2-2n".
        /// </summary>
        public static ValueMultiplicity Parse(string value)
        {
            var parts = value.Split('-');
            var min = int.Parse(parts[0]);
            if (parts.Length == 1) return new ValueMultiplicity(min, min);
            if (parts[1] == "n") return new ValueMultiplicity(min, -1);
            if (parts[1].EndsWith("n")) return new ValueMultiplicity(min, -int.Parse(parts[1].TrimEnd('n')));
            return new ValueMultiplicity(min, int.Parse(parts[1]));
        }
    }

    public class FileMetaInformationVersion
    {
        public byte[] ToBinary()
        {
            return new byte[] { 0x00, 0x01 };
        }
    }
}
