/*
 * Wraps SQL identifiers in double quotes: Name becomes "Name", dbo.Users becomes dbo."Users",
 * already-quoted text passes unchanged, and empty input returns null.
 */
using System.Linq;

namespace CALVATIA.ServiceModel
{
    static class StringExtensions
    {
        public static string SqlEscape(this string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            if (value.Contains('\"')) return value;
            var coms = value.Split(new char[] { '.' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (coms.Length < 2)
                return "\"" + value + "\"";
            return coms[0] + ".\"" + coms[1] +"\"";
        }
    }
}
