namespace CALVATIA.DICOM3
{
    /// <summary>
    /// A group and element number pair; converts to and from the packed group &lt;&lt; 16 | element.
    /// </summary>
    public struct TagNumber
    {
        public TagNumber(ushort groupNumber, ushort elementNumber)
        {
            GroupNumber = groupNumber;
            ElementNumber = elementNumber;
        }

        public ushort GroupNumber { get; }

        public ushort ElementNumber { get; }

        public static explicit operator uint(TagNumber value)
        {
            return ((uint)value.GroupNumber << 16) | value.ElementNumber;
        }

        public static explicit operator TagNumber(uint value)
        {
            return new TagNumber((ushort)(value >> 16), (ushort)(value & 0xFFFF));
        }

        public override string ToString()
        {
            return $"({GroupNumber:X4},{ElementNumber:X4})";
        }
    }
}
