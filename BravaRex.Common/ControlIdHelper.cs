namespace BravaRex.Common
{
    using System.Globalization;

    /// <summary>
    /// Control id helpers.
    /// </summary>
    public static class ControlIdHelper
    {
        /// <summary>
        /// The id for logs: decimal and hex.
        /// </summary>
        public static string ControlIdToString(uint id)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} (0x{0:X8})", id);
        }
    }
}
