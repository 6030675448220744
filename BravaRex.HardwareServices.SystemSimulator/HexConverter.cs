using System;
using System.Linq;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /*
     * This is a simple class to help out with converting
     * hex strings into real values.
     */
    public static class HexConverter
    {
        /// <summary>
        /// Converts the string to a uint value, but first strips 
        /// of any '0x' - this is appropriate to arguments passed into 
        /// our simulated routines.
        /// 
        /// If value is null, returns 0 rather than an exception.
        /// </summary>
        public static uint ToUInt32(string str)
        {
            // Null and empty both give 0. Whitespace-only text passes this check, trims to empty
            // and makes Parse throw.
            if(string.IsNullOrEmpty(str))
            {
                return 0;
            }

            // treat it as hex if '0x' is in there
            string val = str.Trim();
            // Only a lowercase "0x" selects hex, and every occurrence is removed. Other text is
            // parsed as decimal, so "10" gives 10 and "0x10" gives 16. Malformed or out-of-range
            // text throws.
            if(str.Contains("0x"))
            {
                val = str.Replace("0x", string.Empty).Trim();
                return UInt32.Parse(val, System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            return UInt32.Parse(val);
        }

        /// <summary>
        /// Converts the string to a ulong value, but first strips 
        /// of any '0x' - this is appropriate to arguments passed into 
        /// our simulated routines.
        /// 
        /// If value is null or empty, return 0.
        /// </summary>
        public static ulong ToULong(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }
            // treat it as hex if '0x' is in there
            string val = str.Trim();
            // Same rules as ToUInt32, over the 64-bit range.
            if (str.Contains("0x"))
            {
                val = str.Replace("0x", string.Empty).Trim();
                return UInt64.Parse(val, System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            return UInt64.Parse(val);
        }
    }
}
