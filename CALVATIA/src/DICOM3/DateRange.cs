/*
 * Formats a range of two optional Date bounds as text: both give "lower-upper", only lower gives
 * "lower-", only upper gives "-upper", and neither gives an empty string.
 */
using CALVATIA.DICOM3;

namespace CALVATIA.DICOM3
{
    public class DateRange
    {
        public DateRange() { }

        public DateRange(Date lower, Date upper)
        {
            Lower = lower;
            Upper = upper;
        }

        public Date Lower { get; }

        public Date Upper { get; }

        public static explicit operator string(DateRange dateRange)
        {
            return dateRange.ToString();
        }

        public override string ToString()
        {
            if (Lower == null && Upper == null)
            {
                return "";
            }
            return (Lower == null ? "-" : Lower.ToString() + "-") + (Upper == null ? "" : Upper.ToString());
        }
    }
}
