using System;
using CALVATIA.IO;
using CALVATIA.DICOM3.Util;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// One data element: its tag, how it is encoded, the length as written (uint.MaxValue when
    /// undefined) and its value bytes.
    /// </summary>
    public class Element
    {
        /// <summary>
        /// A null data argument becomes empty BinaryData, so Data is never null.
        /// </summary>
        public Element(ushort groupNumber, ushort elementNumber, Endian endian, VREncoding vrEncoding, VR vr, uint length, IBinaryData data)
        {
            TagNumber = new TagNumber(groupNumber, elementNumber);
            Endian = endian;
            VREncoding = vrEncoding;
            VR = vr;
            Length = length;
            Data = data ?? new BinaryData(0);
        }

        public TagNumber TagNumber { get; }

        public uint TagNumberUInt32 => (uint)TagNumber;

        public Tag Tag
        {
            get
            {
                // Element 0 of every group maps to GROUP_LENGTH, so different groups' length
                // elements compare equal. Use TagNumber to tell them apart.
                if (TagNumber.ElementNumber == 0) return Tag.GROUP_LENGTH;
                // Numbers with no Tag member give UNKNOWN rather than an undefined enum value.
                return Enum.IsDefined(typeof(Tag), TagNumberUInt32) ? (Tag)TagNumberUInt32 : Tag.UNKNOWN;
            }
        }

        public VR VR { get; }

        public Endian Endian { get; }

        public VREncoding VREncoding { get; }

        public uint Length { get; }

        public IBinaryData Data { get; }

        /// <summary>
        /// Sequences, items and any element of undefined length hold elements; the two
        /// delimiters do not.
        /// </summary>
        public bool HasItems
        {
            get
            {
                // Delimiters never hold items, whatever their length or VR.
                if (Tag == Tag.ITEM_DELIMITATION_ITEM || Tag == Tag.SEQUENCE_DELIMITATION_ITEM) return false;
                return VR == VR.SQ || Tag == Tag.ITEM || Length == uint.MaxValue;
            }
        }
    }

    public class Item : Element
    {
        /// <summary>
        /// Items and both delimiters sit in group FFFE. They are always implicit and carry VR 0.
        /// </summary>
        public Item(Endian endian, uint length, IBinaryData data) : this(0xE000, endian, length, data) { }

        protected Item(ushort elementNumber, Endian endian, uint length, IBinaryData data)
            : base(0xFFFE, elementNumber, endian, VREncoding.Implicit, 0, length, data) { }
    }

    public class ItemDelimitationItem : Item
    {
        /// <summary>
        /// Delimiters always have length 0 and empty data.
        /// </summary>
        public ItemDelimitationItem(Endian endian) : base(0xE00D, endian, 0, new BinaryData(0)) { }
    }

    public class SequenceDelimitationItem : Item
    {
        public SequenceDelimitationItem(Endian endian) : base(0xE0DD, endian, 0, new BinaryData(0)) { }
    }
}
