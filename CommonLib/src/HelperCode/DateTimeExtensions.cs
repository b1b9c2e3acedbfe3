/*
 * Extension helpers for a date's first and last millisecond and for a range test that excludes
 * both ends.
 */
using System;

namespace CommonLib.HelperCode
{
    public static class DateTimeExtensions
    {
        public static DateTime StartOfDay(this DateTime @this) => new DateTime(@this.Year, @this.Month, @this.Day);

        /// <summary>
        /// Next midnight minus one millisecond, so 5 March 14:20 gives 5 March 23:59:59.999.
        /// </summary>
        public static DateTime EndOfDay(this DateTime @this) => new DateTime(@this.Year, @this.Month, @this.Day).AddDays(1).Subtract(new TimeSpan(0, 0, 0, 0, 1));

        public static bool Between(this DateTime @this, DateTime minValue, DateTime maxValue) => minValue.CompareTo(@this) == -1 && @this.CompareTo(maxValue) == -1;
    }
}
