/*
 * Shared CodeString values for the four directory record levels; DIR keys its record arrays by
 * their ToString text.
 */
namespace CALVATIA.DICOM3
{
    public static class DirectoryRecordType
    {
        public static readonly CodeString PATIENT = new CodeString("PATIENT");
        public static readonly CodeString STUDY = new CodeString("STUDY");
        public static readonly CodeString SERIES = new CodeString("SERIES");
        public static readonly CodeString IMAGE = new CodeString("IMAGE");
    }
}
