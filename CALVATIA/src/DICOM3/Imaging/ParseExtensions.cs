/*
 * Converts text values into numbers, points and arrays. Multi-valued strings are split on
 * backslash with empty pieces dropped. Any missing, malformed or wrong-count input returns a fixed
 * default instead of throwing: null, (0,0), (1,1) or an empty array.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CALVATIA.DICOM3.Imaging
{
    public static class ParseExtensions
    {
        /// <summary>
        /// Uses int.TryParse with the current culture, so "12.5" or "abc" gives null.
        /// </summary>
        public static int? ToInt32(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (int.TryParse(value, out int result))
            {
                return result;
            }
            return null;
        }

        public static double? ToDouble(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Invariant culture makes "." the decimal separator. NumberStyles.Float allows a sign,
            // surrounding whitespace and an exponent, but not thousands separators.
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Needs exactly two numbers: "0.3\0.3" gives (0.3, 0.3). A single value, three values or
        /// either one unparsable gives (0, 0).
        /// </summary>
        public static Point ToPixelSpacing(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new Point(0, 0);
            }

            var values = value.Split("\\".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
            if (values.Length == 2)
            {
                double? x = values[0].ToDouble();
                if (x == null) return new Point(0, 0);
                double? y = values[1].ToDouble();
                if (y == null) return new Point(0, 0);

                return new Point(x.Value, y.Value);
            }
            return new Point(0, 0);
        }
        /// <summary>
        /// Same rules as ToPixelSpacing but falls back to (1, 1); for example "1\2" gives (1, 2).
        /// </summary>
        public static Point ToPixelAspectRatio(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new Point(1, 1);
            }

            var values = value.Split("\\".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
            if (values.Length == 2)
            {
                double? x = values[0].ToDouble();
                if (x == null) return new Point(1, 1);
                double? y = values[1].ToDouble();
                if (y == null) return new Point(1, 1);

                return new Point(x.Value, y.Value);
            }
            return new Point(1, 1);
        }

        /// <summary>
        /// Needs exactly six numbers; a wrong count or any unparsable one returns null.
        /// </summary>
        public static double[] ToImageOrientationPatient(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            var values = value.Split("\\".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
            if (values.Length == 6)
            {
                double[] result = new double[6];
                for (int i = 0; i < 6; i++)
                {
                    double? t = values[i].ToDouble();
                    if (t == null) return null;
                    result[i] = t.Value;
                }
                return result;
            }
            return null;
        }
        /// <summary>
        /// Needs exactly three numbers; a wrong count or any unparsable one returns null.
        /// </summary>
        public static double[] ToImagePositionPatient(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            var values = value.Split("\\".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
            if (values.Length == 3)
            {
                double[] result = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    double? t = values[i].ToDouble();
                    if (t == null) return null;
                    result[i] = t.Value;
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Pairs widths and centers by index up to the shorter list, skipping a pair if either part
        /// fails to parse. Casting truncates toward zero: width "400.7" with center "40.2" gives
        /// WindowLevel(400, 40), width first.
        /// </summary>
        public static WindowLevel[] ToWindowLevels(this string width, string center)
        {
            List<WindowLevel> result = new List<WindowLevel>(10);
            if (string.IsNullOrEmpty(width) || string.IsNullOrEmpty(center))
            {
                return result.ToArray();
            }

            var widths = width.Split("\\".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
            var centers = center.Split("\\".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);

            // Catches strings made only of backslashes, which split into no entries.
            if (widths == null || widths.Length <= 0 || centers == null || centers.Length <= 0)
            {
                return result.ToArray();
            }

            for (int i = 0, Count = System.Math.Min(widths.Length, centers.Length); i < Count; i++)
            {
                double? w = widths[i].ToDouble();
                if (w != null)
                {
                    double? c = centers[i].ToDouble();
                    if (c != null)
                    {
                        result.Add(new WindowLevel((int)w.Value, (int)c.Value));
                    }
                }
            }

            return result.ToArray();
        }
    }
}
