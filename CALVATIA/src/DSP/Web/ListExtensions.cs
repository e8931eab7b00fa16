/*
 * Extension that appends a value to a list only when the value is non-null.
 */
using System.Collections.Generic;

namespace CALVATIA.DSP.Web
{
    internal static class ListExtensions
    {
        public static void AddIfNotNull<T>(this IList<T> list, T value)
        {
            if (value != null)
                list.Add(value);
        }
    }
}
