using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Util
{
    /// <summary>
    /// Decodes element values: text in the given character sets, numbers in the element's byte
    /// order. Sequences, items and the binary VRs (OB, OW, OF, OD, UN) give null. The shared
    /// stream is left where it was.
    /// </summary>
    public static class DataReader
    {
        public static Data Read(Element element)
        {
            return Read(element, null);
        }

        public static Data Read(Element element, params string[] specificCharacterSets)
        {
            if (element == null || element.HasItems || element.Data == null || element.Data.Length == 0)
                return null;

            var syntax = ValueSyntaxCreator.Create(element);
            if (syntax == null || syntax.IsOther || syntax.IsElement)
                return null;

            byte[] bytes;
            using (var stream = element.Data.GetStream())
            {
                bytes = new byte[element.Data.Length];
                var read = 0;
                while (read < bytes.Length)
                {
                    var count = stream.Read(bytes, read, bytes.Length - read);
                    if (count <= 0) break;
                    read += count;
                }
            }

            if (syntax.IsString)
            {
                var encoding = element.VR.NeedTextEncoder() ? TextEncoding.GetEncoding(specificCharacterSets) : TextEncoding.DefaultEncoding;
                var text = TextEncoding.GetString(encoding, bytes);
                var values = element.VR == VR.LT || element.VR == VR.ST || element.VR == VR.UT ? new[] { text } : text.Split('\\');
                return new Data(values.Select(v => syntax.HasLeadingSpaces ? v.Trim(' ', '\0') : v.TrimEnd(' ', '\0')).ToArray(), syntax);
            }

            if (syntax.IsNumeric)
            {
                using (var reader = EndianReaderCreator.Create(new MemoryStream(bytes), false, element.Endian))
                {
                    switch (element.VR)
                    {
                        case VR.US: return new Data(Enumerable.Range(0, bytes.Length / 2).Select(i => reader.ReadUInt16()).ToArray(), syntax);
                        case VR.SS: return new Data(Enumerable.Range(0, bytes.Length / 2).Select(i => reader.ReadInt16()).ToArray(), syntax);
                        case VR.UL: return new Data(Enumerable.Range(0, bytes.Length / 4).Select(i => reader.ReadUInt32()).ToArray(), syntax);
                        case VR.SL: return new Data(Enumerable.Range(0, bytes.Length / 4).Select(i => reader.ReadInt32()).ToArray(), syntax);
                        case VR.FL: return new Data(Enumerable.Range(0, bytes.Length / 4).Select(i => reader.ReadSingle()).ToArray(), syntax);
                        case VR.FD: return new Data(Enumerable.Range(0, bytes.Length / 8).Select(i => reader.ReadDouble()).ToArray(), syntax);
                        case VR.AT: return new Data(Enumerable.Range(0, bytes.Length / 4).Select(i => new TagNumber(reader.ReadUInt16(), reader.ReadUInt16())).ToArray(), syntax);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The values joined with a backslash, or null when there are none.
        /// </summary>
        public static string ReadString(Element element, params string[] specificCharacterSets)
        {
            var values = ReadStringArray(element, specificCharacterSets);
            var text = string.Join("\\", values);
            return text.Length == 0 ? null : text;
        }

        public static string[] ReadStringArray(Element element)
        {
            return ReadStringArray(element, null);
        }

        private static string[] ReadStringArray(Element element, string[] specificCharacterSets)
        {
            var data = Read(element, specificCharacterSets);
            return data == null ? new string[0] : data.ToStringArray();
        }

        /// <summary>
        /// The first value as a number: text (IS, DS) is read with the invariant culture,
        /// binary values as they are.
        /// </summary>
        public static double? ReadDouble(Element element)
        {
            var data = Read(element);
            if (data == null) return null;
            if (data.ValueSyntax.IsNumeric)
            {
                var numbers = data.ToDoubleArray();
                return numbers.Length == 0 ? (double?)null : numbers[0];
            }
            var values = data.ToStringArray();
            double value;
            if (values.Length == 0 || !double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return null;
            return value;
        }

        public static int? ReadInt32(Element element)
        {
            var value = ReadDouble(element);
            if (value == null || value.Value < int.MinValue || value.Value > int.MaxValue) return null;
            return (int)value.Value;
        }

        public static string ReadDateString(Element element)
        {
            var text = ReadString(element);
            Date date;
            return Date.TryParse(text, out date) ? date.ToSlashDateString() : text;
        }

        public static string ReadTimeString(Element element)
        {
            var text = ReadString(element);
            Time time;
            return Time.TryParse(text, out time) ? time.ToColonTimeString() : text;
        }
    }
}
