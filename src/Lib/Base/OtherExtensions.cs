/*
 * Makes a digits-only local timestamp down to 100-nanosecond ticks, and a percent where 50 of 200
 * gives 25; a total of 0 gives infinity or NaN.
 */
using System;

namespace Lib.Base
{
    public static class OtherExtensions
    {
        public static string GetTimeStampString()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
        }

        public static double GetProgressPercent(long curr, long total)
        {
            return curr * 100.0 / total;
        }
    }
}
