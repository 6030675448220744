using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// PCI configuration write request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PciWrite
    {
        public PciAddress Address;
        public ulong WriteValue;
    }
}
