/*
 * Keeps the four query/retrieve level code strings as static read-only fields, so each value is
 * built once and the same instance is given to every caller.
 */
namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// QUERY/RETRIEVE LEVEL
    /// </summary>
    public static class QueryRetrieveLevel
    {
        public readonly static CodeString Patient = new CodeString("PATIENT");
        public readonly static CodeString Study = new CodeString("STUDY");
        public readonly static CodeString Series = new CodeString("SERIES");
        public readonly static CodeString Image = new CodeString("IMAGE");
    }
}
