namespace BravaRex.HardwareServices.SystemSimulator
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareServicesInterfaces;
    using PlatformDetection;

    /// <summary>
    /// A whole simulated machine loaded from a simulation file. It serves every hardware service interface from the
    /// file's tables; writes change the simulated state that later reads return. One instance serves many threads.
    /// </summary>
    public partial class BasicSystemSimulator : IMsrService, ISmiHardwareService, IAcpiHardwareService, IAcpiMonitoringService, IPlatformDetect,
        IWatchdogService, IMchBarService, IPciHardwareService, IIccHardwareService, IOcMailboxService, IAtaService
    {
        private const string SimulatedDriverVersion = "1.0.0.0";
        private const uint AcpiInterfaceVersion = 0x00010000;
        private const uint NotRealTimeError = 1;
        private const uint SmiBiosError = 2;
        private const int NumCores = 64;
        private const int NumMsrBlocks = 4;
        private const ulong PerfStatus = 0x198;
        private const ulong TurboRatioLimit = 0x1AD;

        private readonly object sync = new object();
        private readonly List<SmiDriverRecord> hardwareRecords = new List<SmiDriverRecord>();
        private readonly Random random = new Random();

        private SimulationOptions options;
        private List<AslGenerator.SmiAddress> smiAddresses;
        private List<BiosDeviceInput> bios;
        private Dictionary<uint, List<RawDiscreteInput>> discrete;
        private Dictionary<uint, List<RawXmpInput>> xmp;
        private List<SmiOverload> smiOverloads;
        private Dictionary<ulong, ulong> msrs;
        private List<Tuple<int, int, ulong>> msrOverloads;
        private List<CpuInfoInput> cpuInfo;
        private List<RawAcpiMonitor> temperatures;
        private List<RawAcpiMonitor> voltages;
        private List<RawAcpiMonitor> fans;
        private RawAcpiMonitoringParameters monitoring;
        private RawPlatformDetect platform;

        /// <summary>
        /// Reads the simulation tables: chunks separated by '@', each headed by its [SECTION] line, rows read by TableReader.
        /// </summary>
        /// <param name="text">The whole content of the simulation file.</param>
        /// <returns>True when the text was read and holds an [OPTIONS] table.</returns>
        public bool Load(string text)
        {
            if (text == null)
            {
                return false;
            }

            try
            {
                var tables = new Dictionary<string, string>();
                foreach (string table in text.Split('@'))
                {
                    string[] lines = table.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length > 0)
                    {
                        tables[lines[0].Trim()] = string.Join(Environment.NewLine, lines.Skip(1)) + Environment.NewLine;
                    }
                }

                lock (this.sync)
                {
                    this.options = Rows<SimulationOptions>(tables, "OPTIONS").FirstOrDefault();
                    this.smiAddresses = Rows<AslGenerator.SmiAddress>(tables, "SMIADDRESS");
                    this.bios = Rows<BiosDeviceInput>(tables, "BIOS");
                    this.discrete = Keyed<RawDiscreteInput>(tables, "DISCRETE");
                    this.xmp = Keyed<RawXmpInput>(tables, "XMP");
                    this.smiOverloads = Rows<SmiOverload>(tables, "SMIOVERLOAD");
                    this.msrs = new Dictionary<ulong, ulong>();
                    foreach (RawMsrInput msr in Rows<RawMsrInput>(tables, "MSR"))
                    {
                        this.msrs[msr.ActualAddress] = msr.ActualValue;
                    }

                    // an overload's Field names one cell of the multi-core read output as "block:core"
                    this.msrOverloads = Rows<MsrOverload>(tables, "MSROVERLOAD")
                        .Select(o => Tuple.Create(int.Parse(o.Field.Split(':')[0]), int.Parse(o.Field.Split(':')[1]), o.ActualValue))
                        .ToList();
                    this.cpuInfo = Rows<CpuInfoInput>(tables, "CPUINFO");
                    this.temperatures = Rows<RawAcpiMonitor>(tables, "TEMPERATURE");
                    this.voltages = Rows<RawAcpiMonitor>(tables, "VOLTAGE");
                    this.fans = Rows<RawAcpiMonitor>(tables, "FAN");
                    this.monitoring = Rows<RawAcpiMonitoringParameters>(tables, "ACPIMONITORING").FirstOrDefault() ?? new RawAcpiMonitoringParameters();
                    this.platform = Rows<RawPlatformDetect>(tables, "PLATFORM").FirstOrDefault() ?? new RawPlatformDetect();
                    this.LoadDevices(tables);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception occurred loading simulation file");
                return false;
            }

            return this.options != null;
        }

        /// <summary>
        /// The options table: which hardware services the simulator stands in for (null before a successful load).
        /// </summary>
        public SimulationOptions GetSimulationOptions()
        {
            return this.options;
        }

        private static List<T> Rows<T>(Dictionary<string, string> tables, string section) where T : new()
        {
            string table;
            return tables.TryGetValue("[" + section + "]", out table) ? TableReader<T>.ReadItems(table) : new List<T>();
        }

        private static Dictionary<uint, List<T>> Keyed<T>(Dictionary<string, string> tables, string section) where T : new()
        {
            string prefix = "[" + section + ".";
            return tables.Where(t => t.Key.StartsWith(prefix, StringComparison.Ordinal) && t.Key.EndsWith("]", StringComparison.Ordinal))
                .ToDictionary(t => Convert.ToUInt32(t.Key.Substring(prefix.Length, t.Key.Length - prefix.Length - 1)), t => TableReader<T>.ReadItems(t.Value));
        }

        #region IMsrService

        public string Version
        {
            get { return SimulatedDriverVersion; }
        }

        public ulong ReadRawMsr(ulong address)
        {
            lock (this.sync)
            {
                ulong value, limits;
                this.msrs.TryGetValue(address, out value);

                // The simulated processor is busy and runs at its highest turbo ratio, the 1-active-core limit in
                // TURBO_RATIO_LIMIT (bits 0-7), which IA32_PERF_STATUS reports as its current ratio (bits 8-15).
                if (address == PerfStatus && this.msrs.TryGetValue(TurboRatioLimit, out limits) && (limits & 0xFF) != 0)
                {
                    value = (value & ~0xFF00UL) | ((limits & 0xFF) << 8);
                }

                return value;
            }
        }

        public uint WriteRawMsr(ulong address, ulong value)
        {
            lock (this.sync)
            {
                this.msrs[address] = value;
                return 0;
            }
        }

        /// <summary>
        /// EAX, EBX, ECX and EDX of the CPUID leaf: its [CPUINFO] rows by Index 0..3, 0 where a row is missing.
        /// </summary>
        public List<uint> ReadCpuInfo(uint cpuInfoType)
        {
            lock (this.sync)
            {
                return Enumerable.Range(0, 4)
                    .Select(i => this.cpuInfo.Where(r => r.CpuInfoType == cpuInfoType && r.Index == i).Select(r => r.ActualValue).FirstOrDefault())
                    .ToList();
            }
        }

        public CpuPerCoreIdResults ReadPerCoreCpuInfo(ulong affinity, int infoType, int infoParam)
        {
            List<uint> values = this.ReadCpuInfo((uint)infoType);
            var result = new CpuPerCoreIdResults { Affinity = affinity, CpuInfo = new CpuPerCoreInfo[NumCores] };
            for (int core = 0; core < NumCores; core++)
            {
                if (((affinity >> core) & 1) != 0)
                {
                    result.CpuInfo[core] = new CpuPerCoreInfo { CpuInfo0 = (int)values[0], CpuInfo1 = (int)values[1], CpuInfo2 = (int)values[2], CpuInfo3 = (int)values[3] };
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the four MSRs of a serialized MsrMultiCoreRead on every core of its affinity, then applies the [MSROVERLOAD] cells.
        /// </summary>
        public MsrMultiCoreReadOutput ReadRawMultiCoreMsr(byte[] input)
        {
            if (input == null)
            {
                return new MsrMultiCoreReadOutput();
            }

            MsrMultiCoreRead request = StructSerializer.RawDeserialize<MsrMultiCoreRead>(input, 0);
            uint[] addresses = { request.Msr0, request.Msr1, request.Msr2, request.Msr3 };
            var output = new MsrMultiCoreReadOutput
            {
                TickCount = (uint)Environment.TickCount,
                TimeStamp = (ulong)Stopwatch.GetTimestamp(),
                Affinity = request.Affinity,
                MsrData = new ulong[NumMsrBlocks][]
            };

            lock (this.sync)
            {
                for (int block = 0; block < NumMsrBlocks; block++)
                {
                    output.MsrData[block] = new ulong[NumCores];
                    ulong value = this.ReadRawMsr(addresses[block]);
                    for (int core = 0; core < NumCores; core++)
                    {
                        output.MsrData[block][core] = ((request.Affinity >> core) & 1) != 0 ? value : 0;
                    }
                }

                foreach (var cell in this.msrOverloads.Where(c => c.Item1 < NumMsrBlocks && c.Item2 < NumCores && ((request.Affinity >> c.Item2) & 1) != 0))
                {
                    output.MsrData[cell.Item1][cell.Item2] = cell.Item3;
                }
            }

            return output;
        }

        public uint WriteRawMultiCoreMsr(uint address, ulong affinity, ulong andMask, ulong dataOrMask)
        {
            lock (this.sync)
            {
                return this.WriteRawMsr(address, (this.ReadRawMsr(address) & andMask) | dataOrMask);
            }
        }

        #endregion

        #region ISmiHardwareService

        public List<SmiDriverRecord> HardwareRecords
        {
            get { return this.hardwareRecords; }
        }

        /// <summary>
        /// The simulated BIOS answers whatever SMI command value is used.
        /// </summary>
        public void SetSmiAddress(uint smiAddress)
        {
        }

        /// <summary>
        /// The "$BD2" settings buffer: one entry per [BIOS] row with a non-negative SmiActiveValue.
        /// </summary>
        public byte[] ReadValues()
        {
            lock (this.sync)
            {
                return SmiHardwareSerialization.ToReadValues(
                    SmiHardwareSerialization.GetBiosSettingHeader(),
                    this.bios.Where(b => b.SmiActiveValue >= 0).Select(b => new SmiSettingEntry { ControlId = b.Id, SettingValue = (uint)b.SmiActiveValue }));
            }
        }

        /// <summary>
        /// Stores each written setting; the BIOS rejects (2) a write that holds an [SMIOVERLOAD] id and value pair.
        /// </summary>
        public uint WriteValues(byte[] writeBuffer)
        {
            lock (this.sync)
            {
                List<SmiSettingEntry> entries = SmiHardwareSerialization.FromReadValues(writeBuffer).ToList();
                if (entries.Any(e => this.smiOverloads.Any(o => o.ActualId == e.ControlId && o.ActualValue == e.SettingValue)))
                {
                    Log.LogWarning("Simulated BIOS rejected an SMI write that matches an overload");
                    return SmiBiosError;
                }

                foreach (SmiSettingEntry entry in entries)
                {
                    foreach (BiosDeviceInput row in this.bios.Where(b => b.Id == entry.ControlId && b.SmiActiveValue >= 0))
                    {
                        row.SmiActiveValue = entry.SettingValue;
                    }
                }

                return 0;
            }
        }

        #endregion

        #region IAcpiHardwareService (the ACPI methods AslGenerator writes for device PTMD)

        public void GetAvailableControls(out uint errorCode, out byte[] outBuffer)
        {
            lock (this.sync)
            {
                errorCode = 0;
                outBuffer = AcpiHardwareSerialization.ToGetAvailableControls(this.bios.Select(b => new AcpiControlInfo
                {
                    Id = b.Id,
                    ValueCount = (ushort)b.NumItems,
                    Precision = (byte)b.Precision,
                    Flags = (byte)b.Flags,
                    DefaultValue = b.Default,
                    MinimumBiosValue = b.MinData,
                    MaximumBiosValue = b.MaxData,
                    MinimumDisplayValue = b.MinDisplay,
                    MaximumDisplayValue = b.MaxDisplay
                }));
            }
        }

        public void GetSupportedDiscreteValues(uint implementationType, out uint errorCode, out byte[] outBuffer)
        {
            lock (this.sync)
            {
                List<RawDiscreteInput> values;
                errorCode = this.discrete.TryGetValue(implementationType, out values) ? 0 : AcpiHwConstants.DiscreteNotSupportedError;
                outBuffer = values == null
                    ? BitConverter.GetBytes(errorCode)
                    : AcpiHardwareSerialization.ToGetSupportedDiscreteValues(values.Select(v => new AcpiDiscreteValue { BiosValue = v.ActualBiosValue, DisplayValue = v.ActualDisplayValue }));
            }
        }

        public void GetXmpData(uint profileId, out uint errorCode, out byte[] outBuffer)
        {
            lock (this.sync)
            {
                List<RawXmpInput> values = null;
                errorCode = this.xmp.Count == 0 ? AcpiHwConstants.XmpNotSupportedError
                    : profileId > 2 || !this.xmp.TryGetValue(profileId, out values) ? AcpiHwConstants.InvalidProfileTypeError : 0;
                outBuffer = values == null
                    ? BitConverter.GetBytes(errorCode)
                    : AcpiHardwareSerialization.ToGetXmpData(values.Select(v => new XmpDisplayValue { ControlId = (ushort)v.Id, Precision = (byte)v.Precision, DisplayValue = v.DisplayValue }));
            }
        }

        public uint GetSmiCommandValue()
        {
            lock (this.sync)
            {
                return this.smiAddresses.Count > 0 ? (uint)this.smiAddresses[0].Address : AcpiHwConstants.NoSmiCommand;
            }
        }

        /// <summary>
        /// The current value of a real-time control (Flags 1) as an AcpiBiosRead buffer; error 1 for any other control.
        /// </summary>
        public byte[] Read(uint implementationType, out uint errorCode)
        {
            lock (this.sync)
            {
                BiosDeviceInput row = this.RealTimeControl(implementationType);
                errorCode = row == null ? NotRealTimeError : 0;
                return AcpiHardwareSerialization.ToReadBiosSetting(new AcpiBiosRead { ErrorCode = errorCode, CurrentValue = row == null ? 0 : (uint)row.RealtimeActiveValue });
            }
        }

        /// <summary>
        /// Sets a real-time control (Flags 1); error 1 for any other control. Without SimulateRealtimeAcpi the write succeeds and changes nothing.
        /// </summary>
        public uint Write(uint implementationType, uint value, out uint errorCode)
        {
            lock (this.sync)
            {
                BiosDeviceInput row = this.RealTimeControl(implementationType);
                errorCode = row == null ? NotRealTimeError : 0;
                if (row != null && this.options.SimulateRealtimeAcpi)
                {
                    row.RealtimeActiveValue = value;

                    // The BIOS applies the run-time turbo override as the turbo ratio limit of any number of active cores:
                    // each field in use of TURBO_RATIO_LIMIT (one byte per active-core count) takes its ratio.
                    if (implementationType == ControlId.RatioProcessorCoreMax)
                    {
                        ulong limits = this.ReadRawMsr(TurboRatioLimit);
                        for (int shift = 0; shift < 64; shift += 8)
                        {
                            if (((limits >> shift) & 0xFF) != 0)
                            {
                                limits = (limits & ~(0xFFUL << shift)) | ((ulong)value << shift);
                            }
                        }

                        this.msrs[TurboRatioLimit] = limits;
                    }
                }

                return errorCode;
            }
        }

        public uint GetInterfaceVersion()
        {
            return AcpiInterfaceVersion;
        }

        private BiosDeviceInput RealTimeControl(uint id)
        {
            return this.bios.FirstOrDefault(b => b.Id == id && b.Flags == 1u);
        }

        #endregion

        #region IAcpiMonitoringService

        public byte[] GetTemperatureSensorData()
        {
            return this.SensorData(this.temperatures);
        }

        public byte[] GetVoltageSensorData()
        {
            return this.SensorData(this.voltages);
        }

        public byte[] GetFanSensorData()
        {
            return this.SensorData(this.fans);
        }

        public uint GetSamplingPeriod()
        {
            return this.monitoring.SamplingPeriod;
        }

        /// <summary>
        /// The sensors as a monitor data buffer; a sensor with SimulateMonitor takes a new value in [SimulationMin, SimulationMax] on each read.
        /// </summary>
        private byte[] SensorData(List<RawAcpiMonitor> sensors)
        {
            lock (this.sync)
            {
                foreach (RawAcpiMonitor sensor in sensors.Where(s => s.SimulateMonitor))
                {
                    sensor.CurrentValue = (uint)this.random.Next((int)sensor.SimulationMin, (int)sensor.SimulationMax + 1);
                }

                return AcpiHardwareSerialization.ToGetMonitorData(sensors.Select(s => new AcpiMonitorInfo { UsageId = s.UsageId, UniqueId = s.UniqueId, CurrentValue = s.CurrentValue }));
            }
        }

        #endregion

        #region IPlatformDetect

        public bool IsXtuSupported
        {
            get { return this.platform.IsXtuSupported; }
        }

        public bool IsiGfxPresent
        {
            get { return this.platform.IsiGfxPresent; }
        }

        public PlatformType TypeOfPlatform
        {
            get { return this.platform.TypeOfPlatform; }
        }

        public PlatformName Platform
        {
            get { return this.platform.Platform; }
        }

        public ProcessorName Processor
        {
            get { return this.platform.Processor; }
        }

        public string MemoryInfoString
        {
            get { return string.Empty; }
        }

        public string PlatformInfoString
        {
            get { return string.Empty; }
        }

        public string MotherboardInfoString
        {
            get { return string.Empty; }
        }

        public string CpuInfoString
        {
            get { return string.Empty; }
        }

        #endregion
    }
}
