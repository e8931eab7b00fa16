/*
 * Splits text on Environment.NewLine, drops empty pieces, trims each remaining line and rejoins
 * them; null input gives an empty string.
 */
using System;
using System.Linq;

namespace CALVATIA.Diagnostics
{
    public static class StringExtensions
    {
        private static readonly string[] NewLine = new[] { Environment.NewLine };

        /// <summary>
        /// Emptiness is tested before trimming, so a whitespace-only line survives as an empty
        /// line.
        /// </summary>
        public static string ToMultiLineTrim(this string value)
            => value?.Split(NewLine, StringSplitOptions.RemoveEmptyEntries).Select(s =>
                   s.Trim()).ToArray() is string[] arr ? string.Join(Environment.NewLine, arr) : "";
    }
}
