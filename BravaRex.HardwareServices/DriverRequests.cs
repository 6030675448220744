using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// CPUID request (InfoType = EAX) and answer (EAX..EDX), in one 16-byte buffer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct CpuIdRead
    {
        [FieldOffset(0)]
        public uint InfoType;
        [FieldOffset(0)]
        public uint CpuInfo0;
        [FieldOffset(4)]
        public uint CpuInfo1;
        [FieldOffset(8)]
        public uint CpuInfo2;
        [FieldOffset(12)]
        public uint CpuInfo3;
    }

    /// <summary>
    /// CPUID request for the cores of an affinity mask.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CpuPerCoreIdRead
    {
        public ulong Affinity;
        public int InfoType;
        public int InfoParam;
    }

    /// <summary>
    /// MSR read request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsrRead
    {
        public uint RegisterId;
        public ulong MsrByteRead;
    }

    /// <summary>
    /// MSR read answer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsrReadOutput
    {
        public ulong MsrByteResult;
    }

    /// <summary>
    /// MSR write request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsrWrite
    {
        public uint RegisterId;
        public ulong MsrByteWrite;
    }

    /// <summary>
    /// MSR read-modify-write on the cores of an affinity mask: value = (value AND AndMask) OR OrMask.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsrMultiCoreWrite
    {
        public uint Address;
        public ulong Affinity;
        public ulong AndMask;
        public ulong OrMask;
    }

    /// <summary>
    /// HPET register read request; ReadLength is in bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HpetOffsetRead
    {
        public HpetOffset Offset;
        public uint ReadLength;
    }

    /// <summary>
    /// HPET register write request; WriteLength is in bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HpetOffsetWrite
    {
        public HpetOffset Offset;
        public uint WriteLength;
        public ulong WriteData;
    }

    /// <summary>
    /// MCHBAR register read request; ReadLength is in bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MchbarOffsetRead
    {
        public MchBarOffset Offset;
        public uint ReadLength;
    }

    /// <summary>
    /// MCHBAR register write request; WriteLength is in bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MchbarOffsetWrite
    {
        public MchBarOffset Offset;
        public uint WriteLength;
        public uint WriteData;
    }
}
