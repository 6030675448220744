using System;
using System.Collections.Generic;
using PlatformDetection;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// Placeholder so that ServicesUnityInitializer compiles: it loads no simulation file, so nothing is simulated.
    /// The simulator itself is issue 4's.
    /// </summary>
    public class BasicSystemSimulator : IIccHardwareService, IPlatformDetect, IMsrService, IOcMailboxService, ISmiHardwareService,
        IAcpiMonitoringService, IAcpiHardwareService, IWatchdogService, IMchBarService, IPciHardwareService
    {
        public string Version => throw new NotImplementedException();
        public bool IsXtuSupported => throw new NotImplementedException();
        public bool IsiGfxPresent => throw new NotImplementedException();
        public PlatformType TypeOfPlatform => throw new NotImplementedException();
        public PlatformName Platform => throw new NotImplementedException();
        public ProcessorName Processor => throw new NotImplementedException();
        public string MemoryInfoString => throw new NotImplementedException();
        public string PlatformInfoString => throw new NotImplementedException();
        public string MotherboardInfoString => throw new NotImplementedException();
        public string CpuInfoString => throw new NotImplementedException();
        public List<SmiDriverRecord> HardwareRecords => throw new NotImplementedException();
        public bool IsEnabled => throw new NotImplementedException();
        public bool IsRunning => throw new NotImplementedException();
        public bool IsPostSupportEnabled => throw new NotImplementedException();
        public bool Failed => throw new NotImplementedException();
        public TimeSpan CurrentCountdownTime => throw new NotImplementedException();
        public TimeSpan MaximumTimeoutPeriod => throw new NotImplementedException();
        public TimeSpan MinimumTimeoutPeriod => throw new NotImplementedException();
        public TimeSpan TimeoutResolution => throw new NotImplementedException();

        public bool Load(string text) => false;
        public SimulationOptions GetSimulationOptions() => null;

        public IEnumerable<uint> GetClockId(IccClockUsage usage) => throw new NotImplementedException();
        public IEnumerable<ulong> GetClockFrequencies(uint clockId) => throw new NotImplementedException();
        public ulong ReadRuntimeClockSetting(uint clockId) => throw new NotImplementedException();
        public void SetRuntimeClockSetting(uint clockId, ulong frequency) => throw new NotImplementedException();
        public ulong ReadRawMsr(ulong address) => throw new NotImplementedException();
        public List<uint> ReadCpuInfo(uint cpuInfoType) => throw new NotImplementedException();
        public CpuPerCoreIdResults ReadPerCoreCpuInfo(ulong affinity, int infoType, int infoParam) => throw new NotImplementedException();
        public uint WriteRawMsr(ulong address, ulong value) => throw new NotImplementedException();
        public MsrMultiCoreReadOutput ReadRawMultiCoreMsr(byte[] input) => throw new NotImplementedException();
        public uint WriteRawMultiCoreMsr(uint address, ulong affinity, ulong andMask, ulong dataOrMask) => throw new NotImplementedException();
        public uint ReadMailbox(MailboxData command) => throw new NotImplementedException();
        public uint WriteMailbox(MailboxData command) => throw new NotImplementedException();
        public void SetSmiAddress(uint smiAddress) => throw new NotImplementedException();
        public byte[] ReadValues() => throw new NotImplementedException();
        public uint WriteValues(byte[] writeBuffer) => throw new NotImplementedException();
        public byte[] GetTemperatureSensorData() => throw new NotImplementedException();
        public byte[] GetVoltageSensorData() => throw new NotImplementedException();
        public byte[] GetFanSensorData() => throw new NotImplementedException();
        public uint GetSamplingPeriod() => throw new NotImplementedException();
        public void GetAvailableControls(out uint errorCode, out byte[] outBuffer) => throw new NotImplementedException();
        public void GetSupportedDiscreteValues(uint implementationType, out uint errorCode, out byte[] outBuffer) => throw new NotImplementedException();
        public void GetXmpData(uint profileId, out uint errorCode, out byte[] outBuffer) => throw new NotImplementedException();
        public uint GetSmiCommandValue() => throw new NotImplementedException();
        public byte[] Read(uint implementationType, out uint errorCode) => throw new NotImplementedException();
        public uint Write(uint implementationType, uint value, out uint errorCode) => throw new NotImplementedException();
        public uint GetInterfaceVersion() => throw new NotImplementedException();
        public void Clear() => throw new NotImplementedException();
        public void Lock() => throw new NotImplementedException();
        public void Ping() => throw new NotImplementedException();
        public void Start(TimeSpan timeout) => throw new NotImplementedException();
        public void StartAtBoot(TimeSpan timeout) => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public void Unlock() => throw new NotImplementedException();
        public uint ReadMchBarOffset(MchBarOffset offset, uint dataWidthInBytes) => throw new NotImplementedException();
        public uint WriteMchBarOffset(MchBarOffset offset, uint value, uint dataWidthInBytes) => throw new NotImplementedException();
        public ulong ReadPciData(PciAddress address) => throw new NotImplementedException();
        public uint WritePciData(PciAddress address, ulong value) => throw new NotImplementedException();
    }
}
