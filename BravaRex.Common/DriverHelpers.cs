namespace BravaRex.Common
{
    /// <summary>
    /// Builds I/O control codes.
    /// </summary>
    public static class DriverHelpers
    {
        private const uint FileDeviceUnknown = 0x22;

        /// <summary>
        /// The code of a driver function: device type FILE_DEVICE_UNKNOWN, buffered, any access.
        /// </summary>
        public static uint CreateCode(uint function)
        {
            return CTL_CODE(FileDeviceUnknown, function, 0, 0);
        }

        /// <summary>
        /// The Windows CTL_CODE macro.
        /// </summary>
        public static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
        {
            return (deviceType << 16) | (access << 14) | (function << 2) | method;
        }
    }
}
