/*
 * Guard helpers that return the value unchanged when the check passes, so they can sit inside a
 * call chain, and otherwise throw the caller's exception.
 */
using System;

namespace CALVATIA.Diagnostics
{
    public static class Extensions
    {
        public static T ThrowIf<T>(this T value, Func<T, bool> predicate, Exception exception)
        {
            if (predicate(value))
            {
                throw exception;
            }
            return value;
        }

        /// <summary>
        /// The exception object is built by the caller before the check runs, even when nothing is
        /// thrown.
        /// </summary>
        public static T ThrowIfNull<T>(this T value, Exception exception)
            => value.ThrowIf(v => v == null, exception);
    }
}
