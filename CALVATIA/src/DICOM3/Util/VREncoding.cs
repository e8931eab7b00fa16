namespace CALVATIA.DICOM3.Util
{
    public enum VREncoding
    {
        Explicit,
        Implicit
    }
}
