/*
 * Wraps a raw value array with the ValueSyntax that describes it and converts the values to
 * doubles, to strings, or to one backslash-joined string. A missing array or syntax gives empty
 * results rather than an exception.
 */
using System;
using System.Linq;
using CALVATIA.DICOM3.Syntax;

namespace CALVATIA.DICOM3
{
    public class Data
    {
        private static readonly Type _type = typeof(double);

        public Data() : this(null, null) { }

        public Data(Array value, ValueSyntax valueSyntax)
        {
            InternalValue = value;
            ValueSyntax = valueSyntax;
        }

        private Array InternalValue { get; }

        public ValueSyntax ValueSyntax { get; }

        public double[] ToDoubleArray()
        {
            if (InternalValue == null || ValueSyntax == null)
            {
                return new double[0];
            }

            double[] ret = new double[InternalValue.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                // Attribute tag values go through an explicit TagNumber to uint cast instead of
                // Convert.ChangeType.
                if (ValueSyntax.IsAttributeTag)
                {
                    ret[i] = (uint)(TagNumber)InternalValue.GetValue(i);
                    continue;
                }
                ret[i] = (double)Convert.ChangeType(InternalValue.GetValue(i), _type);
            }
            return ret;
        }

        public string[] ToStringArray()
        {
            if (InternalValue == null || ValueSyntax == null)
            {
                return new string[0];
            }

            string[] ret = new string[InternalValue.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = InternalValue.GetValue(i).ToString();
            }
            return ret;
        }

        public override string ToString()
        {
            if (InternalValue == null || ValueSyntax == null)
            {
                return "";
            }

            // Numeric values are printed from their double form, so values {1, 2} give 1\2. Other
            // values use each element's own ToString.
            if (ValueSyntax.IsNumeric)
            {
                return string.Join("\\", ToDoubleArray().Select(d => d.ToString()));
            }

            return ToStringArray().Length == 0 ? "" : string.Join("\\", ToStringArray());
        }
    }
}
