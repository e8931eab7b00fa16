/*
 * Builds DICOM data elements from a tag, a transfer syntax UID, and either raw fields or typed
 * values. Callers first set the tag and TransferSyntaxUID, through a constructor or the
 * properties, and then call one Create overload. The transfer syntax decides the byte order and
 * whether the VR is written. Each typed overload passes its values to BinaryDataCreator with a VR
 * that is fixed by the overload or chosen by its flag, then wraps the encoded bytes in an Element.
 * The parameterless Create instead uses the VR, Length and Data properties as set, and turns the
 * three group-FFFE tags into Item or delimitation objects. Sequences are built bottom-up: elements
 * go into Items, and Items go into an SQ element.
 */
using CALVATIA.IO;
using System;

namespace CALVATIA.DICOM3.Util
{
    public class ElementCreator
    {
        /// <summary>
        /// Every Create overload throws NullReferenceException when this is null or empty. Endian
        /// and VREncoding are recomputed from it on each read.
        /// </summary>
        public string TransferSyntaxUID { get; set; }

        /// <summary>
        /// Read only by the parameterless Create. If this is not a valid VR there, it is replaced
        /// by the VR that TagNumberUInt32.GetVR() returns.
        /// </summary>
        public VR VR { get; set; }
        public ushort GroupNumber { get; set; }
        public ushort ElementNumber { get; set; }
        /// <summary>
        /// Read only by the parameterless Create, where uint.MaxValue marks undefined length. The
        /// typed overloads ignore it and use the size of the encoded data.
        /// </summary>
        public uint Length { get; set; }
        /// <summary>
        /// Read only by the parameterless Create, which replaces null with an empty BinaryData.
        /// </summary>
        public IBinaryData Data { get; set; }

        public bool UndefinedLength
        {
            get
            {
                return Length == uint.MaxValue;
            }
        }

        public Endian Endian => TransferSyntaxUID.GetEndian();
        public VREncoding VREncoding => TransferSyntaxUID.GetVREncoding();

        /// <summary>
        /// The group sits in the high 16 bits and the element in the low 16, so group 0x0028 and
        /// element 0x0010 give 0x00280010. The setter splits a value the same way.
        /// </summary>
        public uint TagNumberUInt32
        {
            get
            {
                return ((uint)GroupNumber << 16) + ElementNumber;
            }
            set
            {
                GroupNumber = (ushort)((value >> 16) & 0x0000ffff);
                ElementNumber = (ushort)(value & 0x0000ffff);
            }
        }

        public TagNumber TagNumber
        {
            get
            {
                return (TagNumber)TagNumberUInt32;
            }
            set
            {
                TagNumberUInt32 = (uint)value;
            }
        }

        /// <summary>
        /// Unlike TagNumber, any element number 0 reads as GROUP_LENGTH whatever the group, and any
        /// combined value not defined in the Tag enum reads as UNKNOWN.
        /// </summary>
        public Tag Tag
        {
            get
            {
                if (ElementNumber == 0)
                {
                    return Tag.GROUP_LENGTH;
                }

                uint tagNumberUInt32 = GroupNumber;
                tagNumberUInt32 <<= 16;
                tagNumberUInt32 += ElementNumber;

                return Enum.IsDefined(typeof(Tag), tagNumberUInt32) ? (Tag)tagNumberUInt32 : Tag.UNKNOWN;
            }
            set
            {
                ElementNumber = (ushort)((uint)value & 0xFFFF);
                GroupNumber = (ushort)(((uint)value >> 16) & 0xFFFF);
            }
        }

        public ElementCreator()
        {

        }

        public ElementCreator(ushort groupNumber, ushort elementNumber, string transferSyntaxUID)
        {
            GroupNumber = groupNumber;
            ElementNumber = elementNumber;
            TransferSyntaxUID = transferSyntaxUID;
        }

        /// <summary>
        /// Goes through the Tag setter, which splits the enum value into group and element.
        /// </summary>
        public ElementCreator(Tag tag, string transferSyntaxUID)
        {
            Tag = tag;
            TransferSyntaxUID = transferSyntaxUID;
        }

        public ElementCreator(string transferSyntaxUID)
        {
            TransferSyntaxUID = transferSyntaxUID;
        }

        /// <summary>
        /// Fills in the VR and defaults Data before dispatching, so Item always receives non-null
        /// data. Tags FFFE,E000, FFFE,E00D and FFFE,E0DD become Item, ItemDelimitationItem and
        /// SequenceDelimitationItem; the two delimiters take only the byte order. Any other tag
        /// becomes an Element whose length is the Length property as set, not the size of Data.
        /// </summary>
        public Element Create()
        {
            if (string.IsNullOrEmpty(TransferSyntaxUID))
            {
                throw new NullReferenceException("TransferSyntaxUID");
            }

            // Only an unset or invalid VR is replaced. A valid VR that was set explicitly is kept,
            // even if the tag lookup would give a different one.
            if (!VR.IsVR())
            {
                VR = TagNumberUInt32.GetVR();
            }

            if (Data == null)
            {
                Data = new BinaryData(0);
            }

            if (GroupNumber == 0xFFFE && ElementNumber == 0xE000)
            {
                return new Item(Endian, Length, Data);
            }
            else if (GroupNumber == 0xFFFE && ElementNumber == 0xE00D)
            {
                return new ItemDelimitationItem(Endian);
            }
            else if (GroupNumber == 0xFFFE && ElementNumber == 0xE0DD)
            {
                return new SequenceDelimitationItem(Endian);
            }
            else
            {
                return new Element(GroupNumber, ElementNumber, Endian, VREncoding, VR, Length, Data);
            }
        }

        /// <summary>
        /// Shared tail of the typed overloads. The length is the encoded byte count, or 0 when the
        /// encoder returned null, in which case the null data is passed on. The VR, Length and Data
        /// properties are not consulted here.
        /// </summary>
        private Element Create(VR vr, BinaryData binaryData)
        {
            if (string.IsNullOrEmpty(TransferSyntaxUID))
            {
                throw new NullReferenceException("TransferSyntaxUID");
            }

            uint length = 0;
            if (binaryData != null)
            {
                length = binaryData.Length;
            }

            return new Element(GroupNumber, ElementNumber, Endian, VREncoding, vr, length, binaryData);
        }

        public Element Create(params ApplicationEntity[] applicationEntities)
        {
            return Create(CALVATIA.DICOM3.VR.AE, BinaryDataCreator.AECreate(TagNumber, applicationEntities));
        }

        public Element Create(params AgeString[] ageStrings)
        {
            return Create(CALVATIA.DICOM3.VR.AS, BinaryDataCreator.ASCreate(TagNumber, ageStrings));
        }

        /// <summary>
        /// This encoder and the numeric ones below (FL/OF, FD/OD, SL, SS, UL, US/OW) receive Endian
        /// so binary values follow the transfer syntax byte order; the string encoders do not take
        /// it.
        /// </summary>
        public Element Create(params TagNumber[] tagNumbers)
        {
            return Create(CALVATIA.DICOM3.VR.AT, BinaryDataCreator.ATCreate(TagNumber, Endian, tagNumbers));
        }

        public Element Create(params CodeString[] codeStrings)
        {
            return Create(CALVATIA.DICOM3.VR.CS, BinaryDataCreator.CSCreate(TagNumber, codeStrings));
        }

        public Element Create(string specificCharacterSet, params CodeString[] codeStrings)
        {
            return Create(CALVATIA.DICOM3.VR.CS, BinaryDataCreator.CSCreate(TagNumber, specificCharacterSet, codeStrings));
        }

        public Element Create(params Date[] dates)
        {
            return Create(CALVATIA.DICOM3.VR.DA, BinaryDataCreator.DACreate(TagNumber, dates));
        }

        public Element Create(params DateRange[] dateRanges)
        {
            return Create(CALVATIA.DICOM3.VR.DA, BinaryDataCreator.DACreate(TagNumber, dateRanges));
        }

        public Element Create(params DecimalString[] decimalStrings)
        {
            return Create(CALVATIA.DICOM3.VR.DS, BinaryDataCreator.DSCreate(TagNumber, decimalStrings));
        }

        public Element Create(params DateTime[] dateTimes)
        {
            return Create(CALVATIA.DICOM3.VR.DT, BinaryDataCreator.DTCreate(TagNumber, dateTimes));
        }

        public Element Create(params DateTimeRange[] dateTimeRanges)
        {
            return Create(CALVATIA.DICOM3.VR.DT, BinaryDataCreator.DTCreate(TagNumber, dateTimeRanges));
        }

        /// <summary>
        /// The bool-first overloads choose between two VRs that share a value type: OD or FD here,
        /// then OF or FL, OW or US, and UN or OB below.
        /// </summary>
        public Element Create(bool isOD, params double[] doubles)
        {
            if (isOD)
            {
                return Create(CALVATIA.DICOM3.VR.OD, BinaryDataCreator.ODCreate(TagNumber, Endian, doubles));
            }
            else
            {
                return Create(CALVATIA.DICOM3.VR.FD, BinaryDataCreator.FDCreate(TagNumber, Endian, doubles));
            }
        }

        public Element Create(bool isOF, params float[] floats)
        {
            if (isOF)
            {
                return Create(CALVATIA.DICOM3.VR.OF, BinaryDataCreator.OFCreate(TagNumber, Endian, floats));
            }
            else
            {
                return Create(CALVATIA.DICOM3.VR.FL, BinaryDataCreator.FLCreate(TagNumber, Endian, floats));
            }
        }

        public Element Create(params IntegerString[] integerStrings)
        {
            return Create(CALVATIA.DICOM3.VR.IS, BinaryDataCreator.ISCreate(TagNumber, integerStrings));
        }

        public Element Create(params int[] ints)
        {
            return Create(CALVATIA.DICOM3.VR.SL, BinaryDataCreator.SLCreate(TagNumber, Endian, ints));
        }

        public Element Create(params short[] shorts)
        {
            return Create(CALVATIA.DICOM3.VR.SS, BinaryDataCreator.SSCreate(TagNumber, Endian, shorts));
        }

        public Element Create(params Time[] times)
        {
            return Create(CALVATIA.DICOM3.VR.TM, BinaryDataCreator.TMCreate(TagNumber, times));
        }

        public Element Create(params TimeRange[] timeRanges)
        {
            return Create(CALVATIA.DICOM3.VR.TM, BinaryDataCreator.TMCreate(TagNumber, timeRanges));
        }

        public Element Create(params UID[] uids)
        {
            return Create(CALVATIA.DICOM3.VR.UI, BinaryDataCreator.UICreate(TagNumber, uids));
        }

        public Element Create(params uint[] uints)
        {
            return Create(CALVATIA.DICOM3.VR.UL, BinaryDataCreator.ULCreate(TagNumber, Endian, uints));
        }

        public Element Create(bool isOW, params ushort[] ushorts)
        {
            if (isOW)
            {
                return Create(CALVATIA.DICOM3.VR.OW, BinaryDataCreator.OWCreate(TagNumber, Endian, ushorts));
            }
            else
            {
                return Create(CALVATIA.DICOM3.VR.US, BinaryDataCreator.USCreate(TagNumber, Endian, ushorts));
            }
        }

        public Element Create(bool isUN, params byte[] bytes)
        {
            if (isUN)
            {
                return Create(CALVATIA.DICOM3.VR.UN, BinaryDataCreator.UNCreate(bytes));
            }
            else
            {
                return Create(CALVATIA.DICOM3.VR.OB, BinaryDataCreator.OBCreate(bytes));
            }
        }

        /// <summary>
        /// Any StringVR other than SH or PN falls through to LO.
        /// </summary>
        public Element Create(string specificCharacterSet, StringVR stringVR, params string[] strings)
        {
            if (stringVR == StringVR.SH)
            {
                return Create(CALVATIA.DICOM3.VR.SH, BinaryDataCreator.SHCreate(TagNumber, specificCharacterSet, strings));
            }
            else if (stringVR == StringVR.PN)
            {
                return Create(CALVATIA.DICOM3.VR.PN, BinaryDataCreator.PNCreate(TagNumber, specificCharacterSet, strings));
            }
            else
            {
                return Create(CALVATIA.DICOM3.VR.LO, BinaryDataCreator.LOCreate(TagNumber, specificCharacterSet, strings));
            }
        }

        /// <summary>
        /// Any TextVR other than ST or LT gives UT, and the text is a single value rather than a
        /// params list.
        /// </summary>
        public Element Create(string specificCharacterSet, TextVR textVR, string text)
        {
            if (textVR == TextVR.ST)
            {
                return Create(CALVATIA.DICOM3.VR.ST, BinaryDataCreator.STCreate(TagNumber, specificCharacterSet, text));
            }
            else if (textVR == TextVR.LT)
            {
                return Create(CALVATIA.DICOM3.VR.LT, BinaryDataCreator.LTCreate(TagNumber, specificCharacterSet, text));
            }
            else
            {
                return Create(CALVATIA.DICOM3.VR.UT, BinaryDataCreator.UTCreate(TagNumber, specificCharacterSet, text));
            }
        }

        /// <summary>
        /// Wraps elements into an Item. When undefinedLength is true, the flag goes to ItemCreate
        /// and the stored length is forced to uint.MaxValue whatever the encoded size. Otherwise
        /// the length is the encoded byte count, or 0 if encoding returned null.
        /// </summary>
        public Item Create(bool undefinedLength, params Element[] elements)
        {
            if (string.IsNullOrEmpty(TransferSyntaxUID))
            {
                throw new NullReferenceException("TransferSyntaxUID");
            }

            BinaryData binaryData = BinaryDataCreator.ItemCreate(Endian, undefinedLength, elements);

            uint length = 0;
            if (binaryData != null)
            {
                length = binaryData.Length;
            }

            if (undefinedLength)
            {
                length = uint.MaxValue;
            }

            return new Item(Endian, length, binaryData);
        }

        /// <summary>
        /// Builds an SQ element from Items, using the same length rule as the Item overload.
        /// Arguments of type Item bind here rather than to the Element[] overload, because Item[]
        /// is the more specific parameter type.
        /// </summary>
        public Element Create(bool undefinedLength, params Item[] items)
        {
            if (string.IsNullOrEmpty(TransferSyntaxUID))
            {
                throw new NullReferenceException("TransferSyntaxUID");
            }

            BinaryData binaryData = BinaryDataCreator.SQCreate(Endian, undefinedLength, items);

            uint length = 0;
            if (binaryData != null)
            {
                length = binaryData.Length;
            }

            if (undefinedLength)
            {
                length = uint.MaxValue;
            }

            return new Element(GroupNumber, ElementNumber, Endian, VREncoding, CALVATIA.DICOM3.VR.SQ, length, binaryData);
        }
    }
}
