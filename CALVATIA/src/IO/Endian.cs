namespace CALVATIA.IO
{
    /// <summary>
    /// Byte order of the numbers read or written.
    /// </summary>
    public enum Endian
    {
        Little,
        Big
    }
}
