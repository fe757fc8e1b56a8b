// Stand-in for the SoliSYSTEMS SDK (SoliSYSTEMS.Utils): the helper that the reader's keys file needs.
using System;

namespace SoliSYSTEMS.Utils
{
    public static class StringExtensions
    {
        /// <summary>"0A1B" gives { 0x0A, 0x1B }.</summary>
        public static byte[] HexStringToByteArray(this string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
