/*
 * Extends lists with AddIfNotNull, which skips null values; non-nullable value types always pass
 * the check.
 */
namespace CALVATIA.DSP.Net
{
    #region IList<T>
        #region 확장
        internal static class ListExtensions
    {
        public static void AddIfNotNull<T>(this System.Collections.Generic.IList<T> list, T value)
        {
            if (value != null)
                list.Add(value);
        }
    }
        #endregion
    #endregion
}
