namespace BravaRex.Common
{
    using System.Globalization;

    /// <summary>
    /// Monitor id helpers.
    /// </summary>
    public static class MonitorIdHelper
    {
        /// <summary>
        /// The id for logs, in hex as monitor ids are written.
        /// </summary>
        public static string MonitorIdToString(uint id)
        {
            return string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", id);
        }
    }
}
