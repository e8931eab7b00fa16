/*
 * Gives the same range text as DateRange for date-time bounds, but the constructor refuses bounds
 * carrying a UTC offset.
 */
using System;

namespace CALVATIA.DICOM3
{
    public class DateTimeRange
    {
        public DateTimeRange() { }

        public DateTimeRange(DateTime lower, DateTime upper)
        {
            // DateTime here is this namespace's type, not System.DateTime, since it can be null
            // and has OffsetFromUTC. A nonempty offset on either bound throws FormatException
            // naming that bound.
            if (lower != null && !string.IsNullOrEmpty(lower.OffsetFromUTC)) { throw new FormatException("lower.OffsetFromUTC"); }
            if (upper != null && !string.IsNullOrEmpty(upper.OffsetFromUTC)) { throw new FormatException("upper.OffsetFromUTC"); }

            Lower = lower;
            Upper = upper;
        }

        public DateTime Lower { get; }

        public DateTime Upper { get; }

        public static explicit operator string(DateTimeRange dateTimeRange)
        {
            return dateTimeRange.ToString();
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
