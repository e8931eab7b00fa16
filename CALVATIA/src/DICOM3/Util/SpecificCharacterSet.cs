namespace CALVATIA.DICOM3.Util
{
    public static class SpecificCharacterSet
    {
        /// <summary>
        /// True when the value, less its padding, is a defined term TextEncoding knows.
        /// </summary>
        public static bool IsSpecificCharacterSetString(string value)
        {
            return value != null && TextEncoding.EncodingMap.ContainsKey(value.Trim(' ', '\0'));
        }
    }
}
