namespace CALVATIA.DSP
{
    /// <summary>
    /// Authority levels of an account: contracts treat Admin (1) and above as administrators.
    /// </summary>
    public static class Authority
    {
        public const int Admin = 1;
    }

    public enum ImportStatus
    {
        Success,
        CouldNotSaveDB
    }

    public enum ExportType
    {
        FileOnly,
        Directory,
        DICOMDIR
    }

    public enum PackType
    {
        Zip,
        ISO
    }

    public enum DBMethod
    {
        Upload,
        Storage
    }

    /// <summary>
    /// Why a file is taken for no DICOM file: shorter than the 132-byte preamble and prefix, or
    /// without "DICM" after the preamble.
    /// </summary>
    public enum NotDICOMFileReason
    {
        TooShort,
        NoPrefix
    }
}

namespace CALVATIA.DSP.Entities
{
    public interface IMember
    {
    }

    public enum ReportStatus
    {
        None
    }

    public enum Database
    {
        Main
    }
}
