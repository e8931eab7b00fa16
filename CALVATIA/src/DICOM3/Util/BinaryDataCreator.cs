using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CALVATIA.IO;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Syntax;

namespace CALVATIA.DICOM3.Util
{
    /// <summary>
    /// Provides method to create Binary Data for DICOM.
    /// </summary>
    public static class BinaryDataCreator
    {
        #region ValidateValueMultiplicity

        /// <summary>
        /// Checks a value count against the syntax's multiplicity. Min is a hard lower bound, and a
        /// value count of zero never reaches here because callers return early on empty input.
        /// </summary>
        private static bool ValidateValueMultiplicity(ValueMultiplicity vm, int valueCount)
        {
            if (valueCount < vm.Min)
            {
                return false;
            }

            // A Max of zero or below places no upper limit. Only a positive Max caps the count.
            if (vm.Max > 0 && valueCount > vm.Max)
            {
                return false;
            }

            // A Max below -1 whose magnitude equals Min means "any multiple of Min". With Min 2
            // and Max -2, counts 2, 4 and 6 pass, while 3 and 5 fail.
            if (vm.Max < -1 && vm.Min == -vm.Max && valueCount % -vm.Max != 0)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region StringsToBinary

        /// <summary>
        /// Trasforms values to byte array.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="vr">VR.</param>
        /// <param name="specificCharacterSet">Specific Character Set to encode the values.</param>
        /// <param name="values">Values.</param>
        /// <returns>DICOM Data.</returns>
        private static byte[] StringsToBinary(TagNumber tagNumber, VR vr, string specificCharacterSet, params string[] values)
        {
            // Overloads without a character set pass an empty string rather than null, so the
            // split below is skipped and the encoding lookup gets a single empty entry.
            return StringsToBinary(tagNumber, vr, false, specificCharacterSet, values);
        }

        /// <summary>
        /// Trasforms values to byte array.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="vr">VR.</param>
        /// <param name="values">Values.</param>
        /// <returns>DICOM Data.</returns>
        private static byte[] StringsToBinary(TagNumber tagNumber, VR vr, params string[] values)
        {
            return StringsToBinary(tagNumber, vr, false, "", values);
        }

        /// <summary>
        /// Transforms values to byte array.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="vr">VR.</param>
        /// <param name="isRange">Use Range Flag.</param>
        /// <param name="values">Values.</param>
        /// <returns>DICOM Data.</returns>
        private static byte[] StringsToBinary(TagNumber tagNumber, VR vr, bool isRange, params string[] values)
        {
            return StringsToBinary(tagNumber, vr, isRange, "", values);
        }

        /// <summary>
        /// Transforms values to byte array.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="vr">VR.</param>
        /// <param name="specificCharacterSet">Specific Character Set to encode the values.</param>
        /// <param name="isRange">Use Range Flag.</param>
        /// <param name="values">Values.</param>
        /// <returns>DICOM Data.</returns>
        private static byte[] StringsToBinary(TagNumber tagNumber, VR vr, bool isRange, string specificCharacterSet, params string[] values)
        {
            // Null or empty input yields a null array rather than an exception. Public callers
            // wrap that null in BinaryData as it is.
            if (values == null || values.Length == 0)
            {
                return null;
            }

            // The syntax for this tag and VR drives every check below: multiplicity, max length,
            // leading and trailing spaces, line feeds, and the pad byte.
            ValueSyntax syntax = ValueSyntaxCreator.Create(tagNumber, vr);

            // Array-valued types are not counted per value, so the multiplicity check applies only
            // to scalar value types.
            if (!syntax.ValueType.IsArray && !ValidateValueMultiplicity(syntax.ValueMultiplicity, values.Length))
            {
                throw new ArgumentOutOfRangeException("values.Length");
            }

            // Without a backslash the whole string, even null or empty, is passed as the only
            // character set.
            string[] scss = { specificCharacterSet };

            // A backslash-separated list names several character sets. "A\\B" becomes { "A", "B"
            // }, and empty parts such as a leading backslash are dropped.
            if (specificCharacterSet != null && specificCharacterSet.Contains('\\'))
            {
                scss = specificCharacterSet.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            }
            
            // Only VRs that need a text encoder use the requested character sets. All others are
            // encoded with the default encoding, whatever set is passed.
            System.Text.Encoding encoding = vr.NeedTextEncoder() ? TextEncoding.GetEncoding(scss) : TextEncoding.DefaultEncoding;

            // Output is built as one stream of bytes, with values joined by separators, so the
            // even-length padding below applies to the whole field and not to each value.
            List<byte> bin = new List<byte>();

            for (int i = 0; i < values.Length; i++)
            {
                // A null entry writes no bytes of its own, only its separator, so it stays an
                // empty value.
                if (values[i] != null)
                {
                    // 0x5C is the backslash separator. It is added before every written value
                    // except index 0, so "A","B" encodes as "A\B".
                    if (i > 0)
                    {
                        bin.Add(0x5c);
                    }

                    // Leading NUL characters are always stripped, before any length check, so they
                    // never count toward the limit.
                    string value = values[i].TrimStart('\u0000');

                    // Leading spaces are removed only when the syntax does not treat them as
                    // significant. Trailing spaces are never trimmed here.
                    if (!syntax.HasLeadingSpaces)
                    {
                        value = value.TrimStart(' ');
                    }

                    // Range values use fixed per-VR character limits instead of the syntax
                    // MaxLength, because a range string is longer than a single value. VRs other
                    // than DA, DT and TM have no limit in range mode.
                    if (isRange)
                    {
                        // Limits are in characters: 18 for DA, 54 for DT and 28 for TM.
                        if ((vr == VR.DA && value.Length > 18) || (vr == VR.DT && value.Length > 54) || (vr == VR.TM && value.Length > 28))
                        {
                            throw new ArgumentOutOfRangeException("value.Length");
                        }
                    }
                    else if (syntax.MaxLength > -1 && value.Length > syntax.MaxLength)
                    {
                        throw new ArgumentOutOfRangeException("value.Length");
                    }

                    // CR, LF and FF are rejected as a FormatException for VRs whose syntax does
                    // not allow line breaks. The check runs after trimming, so only the kept text
                    // is inspected.
                    if (!syntax.HasLineFeed)
                    {
                        if (value.IndexOf('\r') > -1 || value.IndexOf('\n') > -1 || value.IndexOf('\f') > -1)
                        {
                            throw new FormatException("value");
                        }
                    }

                    // Encoding happens per value after all checks pass. A failing value throws
                    // before its bytes are added, and no partial array is returned.
                    bin.AddRange(TextEncoding.GetBytes(encoding, value));
                }
                else if (i > 0)
                {
                    bin.Add(0x5c);
                }
            }

            // The total length must be even. An odd result gets one pad byte, so "ABC" (3 bytes)
            // becomes 4 bytes.
            if (bin.Count % 2 != 0)
            {
                // Text VRs that allow trailing spaces are padded with a space. Others, such as
                // identifiers, are padded with NUL.
                bin.Add(syntax.HasTrailingSpaces ? (byte)0x20 : (byte)0x00);
            }

            return bin.ToArray();
        }

        /// <summary>
        /// Flattens tags into group, element pairs in that order, so n tags give 2n ushorts and,
        /// once written, 4n bytes.
        /// </summary>
        private static IEnumerable<UInt16> GetNumbers(TagNumber[] tagNumbers)
        {
            foreach (TagNumber tagNumber in tagNumbers)
            {
                yield return tagNumber.GroupNumber;
                yield return tagNumber.ElementNumber;
            }
        }

        #endregion

        #region NumericToBinary<T>

        /// <summary>
        /// Transforms values to byte array.
        /// </summary>
        /// <typeparam name="T">T.</typeparam>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="vr">VR.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="numbers">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static byte[] NumericToBinary<T>(TagNumber tagNumber, VR vr, Endian endian, params T[] numbers) where T : struct
        {
            // Same empty-input rule as the text path: null or zero numbers give a null array.
            if (numbers == null || numbers.Length == 0)
            {
                return null;
            }

            ValueSyntax syntax = ValueSyntaxCreator.Create(tagNumber, vr);

            // Multiplicity is checked on the value count. For AT each tag was split into two
            // ushorts, so the tag count is half the number count.
            if (!syntax.ValueType.IsArray && !ValidateValueMultiplicity(syntax.ValueMultiplicity, syntax.IsAttributeTag ? numbers.Length / 2 : numbers.Length))
            {
                throw new ArgumentOutOfRangeException("numbers.Length");
            }

            // The buffer is sized exactly to element size times count, for example 3 doubles give
            // 24 bytes. The stream over it cannot grow, so the writer must emit exactly SizeOf<T>
            // bytes per value.
            byte[] bin = new byte[Marshal.SizeOf<T>() * numbers.Length];

            // The writer converts byte order according to endian. Disposing both before returning
            // ensures every value is in bin.
            using (MemoryStream ms = new MemoryStream(bin))
            using (EndianWriter ew = EndianWriterCreator.Create(ms, true, endian))
            {
                ew.WriteArray(numbers);
            }

            // Numeric values are always an even length here, since every supported type is 2, 4 or
            // 8 bytes wide, so no padding is added.
            return bin;
        }

        #endregion

        #region AtoT

        /// <summary>
        /// Transforms values to Application Entity binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="applicationEntities">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData AECreate(TagNumber tagNumber, params ApplicationEntity[] applicationEntities)
        {
            // Each entity name is right-padded with spaces to 16 characters before validation.
            // Names longer than 16 are left unchanged and rely on the max length check. A null
            // array throws in Select before StringsToBinary's null check is reached.
            return new BinaryData(StringsToBinary(tagNumber, VR.AE, applicationEntities.Select(a => ((string)a).PadRight(16, ' ')).ToArray()));
        }

        /// <summary>
        /// Transforms values to Age String binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="ageStrings">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData ASCreate(TagNumber tagNumber, params AgeString[] ageStrings)
        {
            // Each value is converted to its string form by an explicit cast. A null array throws
            // in Select, not in StringsToBinary.
            return new BinaryData(StringsToBinary(tagNumber, VR.AS, ageStrings.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Attribute Tag binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="tagNumbers">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData ATCreate(TagNumber tagNumber, Endian endian, params TagNumber[] tagNumbers)
        {
            // Tags are written as pairs of 16-bit numbers in the requested byte order, with the
            // group number first.
            return new BinaryData(NumericToBinary(tagNumber, VR.AT, endian, GetNumbers(tagNumbers).ToArray()));
        }

        /// <summary>
        /// Transforms values to Code String binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="codeStrings">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData CSCreate(TagNumber tagNumber, params CodeString[] codeStrings)
        {
            // An empty character set falls back to the default text handling.
            return CSCreate(tagNumber, "", codeStrings);
        }

        /// <summary>
        /// Transforms values to Code String binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="specificCharacterSet">Specific Character Set to encode the values.</param>
        /// <param name="codeStrings">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData CSCreate(TagNumber tagNumber, string specificCharacterSet, params CodeString[] codeStrings)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.CS, specificCharacterSet, codeStrings.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Date binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="dates">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData DACreate(TagNumber tagNumber, params Date[] dates)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.DA, dates.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Date binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="dateRanges">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData DACreate(TagNumber tagNumber, params DateRange[] dateRanges)
        {
            // Ranges take the isRange path, so the DA range limit replaces the normal date length
            // limit.
            return new BinaryData(StringsToBinary(tagNumber, VR.DA, true, dateRanges.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Decimal String binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="decimalStrings">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData DSCreate(TagNumber tagNumber, params DecimalString[] decimalStrings)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.DS, decimalStrings.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Date Time binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="dateTimes">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData DTCreate(TagNumber tagNumber, params DateTime[] dateTimes)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.DT, dateTimes.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Date Time binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="dateTimeRanges">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData DTCreate(TagNumber tagNumber, params DateTimeRange[] dateTimeRanges)
        {
            // Ranges take the isRange path and are checked against the DT range limit.
            return new BinaryData(StringsToBinary(tagNumber, VR.DT, true, dateTimeRanges.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Floating Point Double binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="doubles">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData FDCreate(TagNumber tagNumber, Endian endian, params double[] doubles)
        {
            return new BinaryData(NumericToBinary(tagNumber, VR.FD, endian, doubles));
        }

        /// <summary>
        /// Transforms values to Floating Point Single binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="floats">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData FLCreate(TagNumber tagNumber, Endian endian, params float[] floats)
        {
            return new BinaryData(NumericToBinary(tagNumber, VR.FL, endian, floats));
        }

        /// <summary>
        /// Transforms values to Integer String binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="integerStrings">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData ISCreate(TagNumber tagNumber, params IntegerString[] integerStrings)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.IS, integerStrings.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Signed Long binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="ints">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData SLCreate(TagNumber tagNumber, Endian endian, params int[] ints)
        {
            return new BinaryData(NumericToBinary(tagNumber, VR.SL, endian, ints));
        }

        /// <summary>
        /// Transforms values to Signed Short binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="shorts">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData SSCreate(TagNumber tagNumber, Endian endian, params short[] shorts)
        {
            return new BinaryData(NumericToBinary(tagNumber, VR.SS, endian, shorts));
        }

        /// <summary>
        /// Transforms values to Time binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="times">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData TMCreate(TagNumber tagNumber, params Time[] times)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.TM, times.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Time binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="timeRanges">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData TMCreate(TagNumber tagNumber, params TimeRange[] timeRanges)
        {
            // Ranges take the isRange path and are checked against the TM range limit.
            return new BinaryData(StringsToBinary(tagNumber, VR.TM, true, timeRanges.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Unique Identifier binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="uids">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData UICreate(TagNumber tagNumber, params UID[] uids)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.UI, uids.Select(a => (string)a).ToArray()));
        }

        /// <summary>
        /// Transforms values to Unsigned Long binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="uints">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData ULCreate(TagNumber tagNumber, Endian endian, params uint[] uints)
        {
            return new BinaryData(NumericToBinary(tagNumber, VR.UL, endian, uints));
        }

        /// <summary>
        /// Transforms values to Unsigned Short binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="ushorts">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData USCreate(TagNumber tagNumber, Endian endian, params ushort[] ushorts)
        {
            return new BinaryData(NumericToBinary(tagNumber, VR.US, endian, ushorts));
        }

        #endregion

        #region OtoU

        /// <summary>
        /// Transforms Other Byte values to binary data.
        /// </summary>
        /// <param name="bytes">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData OBCreate(byte[] bytes)
        {
            // Null or empty bytes give BinaryData(0U) rather than a null array, which differs from
            // the numeric and text creators.
            if (bytes == null || bytes.Length == 0)
            {
                return new BinaryData(0U);
            }

            // The array is passed through with no padding, so an odd-length input stays odd.
            return new BinaryData(bytes);
        }

        /// <summary>
        /// Transforms Unknown values to binary data.
        /// </summary>
        /// <param name="bytes">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData UNCreate(byte[] bytes)
        {
            // Unknown values share the Other Byte handling, including the empty case.
            return OBCreate(bytes);
        }

        /// <summary>
        /// Transforms Other Word values to binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="words">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData OWCreate(TagNumber tagNumber, Endian endian, ushort[] words)
        {
            // Word data goes through NumericToBinary, so it is byte-ordered by endian and checked
            // against the OW syntax.
            return new BinaryData(NumericToBinary(tagNumber, VR.OW, endian, words));
        }

        /// <summary>
        /// Transforms Other Float values to binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="floats">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData OFCreate(TagNumber tagNumber, Endian endian, float[] floats)
        {
            return new BinaryData(NumericToBinary(tagNumber, VR.OF, endian, floats));
        }

        /// <summary>
        /// Transforms Other Double values to binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="endian">Endian.</param>
        /// <param name="doubles">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData ODCreate(TagNumber tagNumber, Endian endian, double[] doubles)
        {
            return new BinaryData(NumericToBinary(tagNumber, VR.OD, endian, doubles));
        }

        #endregion

        #region LoToUt

        /// <summary>
        /// Transforms Long String values to binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="specificCharacterSet">Specific Character Set to encode the values.</param>
        /// <param name="longStrings">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData LOCreate(TagNumber tagNumber, string specificCharacterSet, params string[] longStrings)
        {
            // Long strings go through the full text path: multiplicity, max length, line break
            // checks and padding.
            return new BinaryData(StringsToBinary(tagNumber, VR.LO, specificCharacterSet, longStrings));
        }

        /// <summary>
        /// Transforms Short String values to binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="specificCharacterSet">Specific Character Set to encode the values.</param>
        /// <param name="shortStrings">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData SHCreate(TagNumber tagNumber, string specificCharacterSet, params string[] shortStrings)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.SH, specificCharacterSet, shortStrings));
        }

        /// <summary>
        /// Transforms Person Name values to binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="specificCharacterSet">Specific Character Set to encode the values.</param>
        /// <param name="patientNames">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData PNCreate(TagNumber tagNumber, string specificCharacterSet, params string[] patientNames)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.PN, specificCharacterSet, patientNames));
        }

        /// <summary>
        /// Transforms Long Text values to binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="specificCharacterSet">Specific Character Set to encode the values.</param>
        /// <param name="longText">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData LTCreate(TagNumber tagNumber, string specificCharacterSet, string longText)
        {
            // Text VRs take a single string. The syntax decides whether line breaks and leading
            // spaces are kept.
            return new BinaryData(StringsToBinary(tagNumber, VR.LT, specificCharacterSet, longText));
        }

        /// <summary>
        /// Transforms Short Text values to binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="specificCharacterSet">Specific Character Set to encode the values.</param>
        /// <param name="shortText">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData STCreate(TagNumber tagNumber, string specificCharacterSet, string shortText)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.ST, specificCharacterSet, shortText));
        }

        /// <summary>
        /// Transforms Unlimited Text values to binary data.
        /// </summary>
        /// <param name="tagNumber">TagNumber.</param>
        /// <param name="specificCharacterSet">Specific Character Set to encode the values.</param>
        /// <param name="unlimitedText">Values.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData UTCreate(TagNumber tagNumber, string specificCharacterSet, string unlimitedText)
        {
            return new BinaryData(StringsToBinary(tagNumber, VR.UT, specificCharacterSet, unlimitedText));
        }

        #endregion

        #region Item

        /// <summary>
        /// Creates Item.
        /// </summary>
        /// <param name="endian">Endian.</param>
        /// <param name="undefinedLength">Undefined length is used.</param>
        /// <param name="elements">Inner Element value.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData ItemCreate(Endian endian, bool undefinedLength, params Element[] elements)
        {
            // An empty item with a defined length is encoded as BinaryData(0x00000000U). With an
            // undefined length it recurses with a lone delimitation item, which the loop then
            // writes once.
            if (elements == null || elements.Length == 0)
            {
                if (!undefinedLength)
                {
                    return new BinaryData(0x00000000U);
                }
                else
                {
                    return ItemCreate(endian, undefinedLength, new ItemDelimitationItem(endian));
                }
            }
            else
            {
                // Elements are written in the given order. Delimitation items that are not last
                // are written as they are.
                using (MemoryStream ms = new MemoryStream())
                using (ElementWriter ew = new ElementWriter(ms))
                {
                    for (int i = 0; i < elements.Length; i++)
                    {
                        // Only the last element is adjusted, so the output ends with a delimiter
                        // exactly when the length is undefined, provided the caller has not placed
                        // other delimiters earlier.
                        if (i == elements.Length - 1)
                        {
                            // A defined length carries no delimiter, so a trailing delimitation
                            // item is dropped.
                            if (!undefinedLength && elements[i].Tag == Tag.ITEM_DELIMITATION_ITEM)
                            {
                                break;
                            }
                            else if (undefinedLength && elements[i].Tag != Tag.ITEM_DELIMITATION_ITEM)
                            {
                                // For an undefined length with no trailing delimiter, one is
                                // appended using the last element's endian, not the endian
                                // argument.
                                ew.Write(elements[i]);
                                ew.Write(new ItemDelimitationItem(elements[i].Endian));
                                break;
                            }
                        }

                        ew.Write(elements[i]);
                    }

                    return new BinaryData(ms.ToArray());
                }
            }
        }

        #endregion

        #region Sequence

        /// <summary>
        /// Creates Sequence.
        /// </summary>
        /// <param name="endian">Endian.</param>
        /// <param name="undefinedLength">Undefined length is used.</param>
        /// <param name="items">Inner Items.</param>
        /// <returns>DICOM Data.</returns>
        public static BinaryData SQCreate(Endian endian, bool undefinedLength, params Item[] items)
        {
            // Same empty-input rule as ItemCreate, using a sequence delimitation item.
            if (items == null || items.Length == 0)
            {
                if (!undefinedLength)
                {
                    return new BinaryData(0x00000000U);
                }
                else
                {
                    return SQCreate(endian, undefinedLength, new SequenceDelimitationItem(endian));
                }
            }
            else
            {
                using (MemoryStream ms = new MemoryStream())
                using (ElementWriter ew = new ElementWriter(ms))
                {
                    for (int i = 0; i < items.Length; i++)
                    {
                        // As in ItemCreate, only the last item decides whether the sequence
                        // delimiter is dropped or appended.
                        if (i == items.Length - 1)
                        {
                            if (!undefinedLength && items[i].Tag == Tag.SEQUENCE_DELIMITATION_ITEM)
                            {
                                break;
                            }
                            else if (undefinedLength && items[i].Tag != Tag.SEQUENCE_DELIMITATION_ITEM)
                            {
                                ew.Write(items[i]);
                                // The appended delimiter takes the last item's endian.
                                ew.Write(new SequenceDelimitationItem(items[i].Endian));
                                break;
                            }
                        }

                        ew.Write(items[i]);
                    }

                    return new BinaryData(ms.ToArray());
                }
            }
        }

        #endregion
    }
}
