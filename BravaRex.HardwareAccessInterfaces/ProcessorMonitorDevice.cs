using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// The processor's own monitors through its MSRs: core frequency (Hz: current ratio times the reference clock),
    /// core voltage (V) and each core's temperature (C below TjMax), where the processor reports them.
    /// </summary>
    public class ProcessorMonitorDevice : IHardwareMonitorAccess
    {
        private const uint CoreVoltage = 2;
        private const uint CoreFrequency = 5;
        private const uint Core0Temperature = 7;
        private const int MaximumCoreTemperatures = 8;
        private const decimal DefaultReferenceClock = 100;
        private const decimal HzPerMHz = 1000000;
        private const decimal VoltsPerUnit = 1m / 8192;

        private readonly IMsrAccess msrAccess;
        private readonly IIccTuningAccess iccAccess;
        private readonly List<uint> monitors = new List<uint>();
        private readonly int threadsPerCore;
        private volatile bool started;

        public ProcessorMonitorDevice(IMsrAccess msrAccess, IPlatformInformation platformInformation, IIccTuningAccess iccAccess)
        {
            this.msrAccess = msrAccess;
            this.iccAccess = iccAccess;
            if (msrAccess.ReadMsr(MsrFieldId.PERF_STATUS_RATIO) != 0)
            {
                this.monitors.Add(CoreFrequency);
            }

            if (msrAccess.ReadMsr(MsrFieldId.PERF_STATUS_VOLTAGE) != 0)
            {
                this.monitors.Add(CoreVoltage);
            }

            uint cores = Math.Min(platformInformation.NumPhysicalCpuCores, MaximumCoreTemperatures);
            if (cores > 0 && msrAccess.ReadMsr(MsrFieldId.TEMPERATURE_TARGET_TJ_MAX) != 0)
            {
                this.threadsPerCore = (int)Math.Max(1, platformInformation.NumLogicalCpuCores / platformInformation.NumPhysicalCpuCores);
                this.monitors.AddRange(Enumerable.Range(0, (int)cores).Select(v => Core0Temperature + (uint)v));
            }
        }

        public IEnumerable<HardwareMonitorData> AvailableMonitors
        {
            get { return this.monitors.Select(v => new HardwareMonitorData(v)).ToList(); }
        }

        public bool MonitorsReady
        {
            get { return this.started; }
        }

        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            if (!this.monitors.Contains(monitorId))
            {
                throw new InvalidOperationException("The processor has no monitor " + MonitorIdHelper.MonitorIdToString(monitorId));
            }

            switch (monitorId)
            {
                case CoreFrequency:
                    return this.msrAccess.ReadMsr(MsrFieldId.PERF_STATUS_RATIO) * this.ReferenceClock() * HzPerMHz;
                case CoreVoltage:
                    return this.msrAccess.ReadMsr(MsrFieldId.PERF_STATUS_VOLTAGE) * VoltsPerUnit;
                default:
                    return this.CoreTemperature((int)(monitorId - Core0Temperature));
            }
        }

        public void StartMonitors()
        {
            this.started = true;
        }

        public void StopMonitors()
        {
            this.started = false;
        }

        private decimal ReferenceClock()
        {
            IccClock clock = this.iccAccess.SupportedClocks.FirstOrDefault(v => v.ControlId == ControlId.BclkFreq);
            return clock == null ? DefaultReferenceClock : clock.CurrentValue;
        }

        /// <summary>
        /// TjMax less the digital readout of the core's first logical processor.
        /// </summary>
        private decimal CoreTemperature(int core)
        {
            int processor = core * this.threadsPerCore;
            MsrFieldInfo readout = this.msrAccess.GetFieldInfo(MsrFieldId.THERM_STATUS_READOUT);
            MsrMultiCoreReadOutput output = this.msrAccess.ReadMultiCoreMsr(new MsrMultiCoreRead { Affinity = 1UL << processor, Msr0 = (uint)readout.Address });
            ulong value = (output.MsrData[0][processor] >> readout.Offset) & ((1UL << readout.NumBits) - 1);
            return (decimal)this.msrAccess.ReadMsr(MsrFieldId.TEMPERATURE_TARGET_TJ_MAX) - value;
        }
    }
}
