using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The tunable clocks of the clock generator (ICC): the reference clock as the BCLK control, in MHz over the
    /// service's Hz. The clocks and their frequencies are read once, the current frequency on each use.
    /// </summary>
    public class IccTuningAccess : IIccTuningAccess
    {
        private const decimal HzPerMHz = 1000000;

        private readonly IIccHardwareService iccService;
        private List<IccClock> clocks;

        public IccTuningAccess(IIccHardwareService iccService)
        {
            this.iccService = iccService;
        }

        public IEnumerable<IccClock> SupportedClocks
        {
            get
            {
                if (this.clocks == null)
                {
                    this.clocks = this.ReadClocks();
                }
                else
                {
                    this.clocks.ForEach(this.ReadCurrent);
                }

                return this.clocks;
            }
        }

        /// <summary>
        /// Sets a clock to a supported display frequency; false when the clock or frequency is unknown or the set fails.
        /// </summary>
        public bool WriteClock(uint controlId, decimal value)
        {
            IccClock clock = this.SupportedClocks.FirstOrDefault(v => v.ControlId == controlId);
            IccClockFrequencyMapping mapping = clock == null ? null : clock.SupportedFrequencies.FirstOrDefault(v => v.DisplayFrequency == value);
            if (mapping == null)
            {
                Log.LogError("ICC clock for control {0} has no frequency {1}", controlId, value);
                return false;
            }

            try
            {
                this.iccService.SetRuntimeClockSetting(clock.IccClockId, (ulong)mapping.WriteFrequency);
                this.ReadCurrent(clock);
                return mapping.MatchFrequencies.Contains(clock.CurrentClockValue);
            }
            catch (InvalidOperationException e)
            {
                Log.LogError(e, "Setting ICC clock " + clock.IccClockId + " failed");
                return false;
            }
        }

        private static decimal ToMHz(ulong frequency)
        {
            return Math.Round(frequency / HzPerMHz, 2);
        }

        private void ReadCurrent(IccClock clock)
        {
            clock.CurrentClockValue = this.iccService.ReadRuntimeClockSetting(clock.IccClockId);
            clock.CurrentValue = ToMHz(clock.CurrentClockValue);
        }

        private List<IccClock> ReadClocks()
        {
            var result = new List<IccClock>();
            foreach (uint clockId in this.iccService.GetClockId(IccClockUsage.BCLK).Take(1))
            {
                ulong current = this.iccService.ReadRuntimeClockSetting(clockId);
                var frequencies = this.iccService.GetClockFrequencies(clockId)
                    .GroupBy(ToMHz)
                    .Select(g => new IccClockFrequencyMapping { DisplayFrequency = g.Key, WriteFrequency = g.First(), MatchFrequencies = g.Select(v => (decimal)v).ToList() })
                    .ToList();
                Log.LogInformation("ICC clock {0}: {1} MHz, {2} frequencies", clockId, ToMHz(current), frequencies.Count);
                result.Add(new IccClock
                {
                    ControlId = ControlId.BclkFreq,
                    IccClockId = clockId,
                    CurrentClockValue = current,
                    CurrentValue = ToMHz(current),
                    BootClockValue = current,
                    BootValue = ToMHz(current),
                    SupportedFrequencies = frequencies
                });
            }

            return result;
        }
    }
}
