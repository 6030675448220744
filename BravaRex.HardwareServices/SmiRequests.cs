using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// SMI read/write request: the driver's 6-byte header (SMI port, value written to it, buffer length), then the
    /// start of the BIOS settings header ($BD2 signature, length, revision).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SmiReadWriteRequest
    {
        public byte WritePortAddress;
        public byte WritePortValue;
        public uint Length;
        public byte Signature0;
        public byte Signature1;
        public byte Signature2;
        public byte Signature3;
        public uint RequestLength;
        public ushort MajorRevision;
        public ushort MinorRevision;
    }

    /// <summary>
    /// The BIOS's answer to the last SMI: its EBX register.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BiosErrorInfo
    {
        public uint EbxValue;
    }

    /// <summary>
    /// SMI outcomes.
    /// </summary>
    public enum SmiBiosError
    {
        Success,
        TooSmall,
        BadSignature,
        UnknownError
    }
}
