/*
 * Exposes clock queries and frequency changes through an injected IIccProxyClockManipulations,
 * turning library status codes into return values or InvalidOperationException. GetClockId
 * converts a usage into a set of clock ids. Callers can pass those ids to GetClockFrequencies to
 * list supported frequencies, to ReadRuntimeClockSetting to read the current one, or to
 * SetRuntimeClockSetting to change it. Each clock id is narrowed to a byte before it reaches the
 * library, so only its low eight bits are used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Interop.IccProxy;
using BravaRex.Common;
using IccServiceClockUsage = Interop.IccProxy._ICC_CLOCK_USAGE;
using IccLibStatus = Interop.IccProxy._ICC_LIB_STATUS;
using IccClockRanges = Interop.IccProxy._ICC_CLOCK_RANGES;
using IccClockSettings = Interop.IccProxy._ICC_CLOCK_SETTINGS;

namespace BravaRex.HardwareServices
{
    public class IccProxyService : IIccHardwareService
    {
        IIccProxyClockManipulations clockManipulations;

        public IccProxyService(IIccProxyClockManipulations clockManipulations)
        {
            Contract.Assert(clockManipulations != null, "clockManipulations must not be null");
            this.clockManipulations = clockManipulations;
        }

        public IEnumerable<uint> GetClockId(IccClockUsage usage)
        {
            IccServiceClockUsage iccUsageValue = TranslateToIccServiceClockUsage(usage);
 
            uint clockId = 0;
            IccLibStatus status = clockManipulations.IccLibGetClockId(iccUsageValue, out clockId);
            if (status == IccLibStatus.FEATURE_NOT_SUPPORTED)
            {
                // return empty list to indicate there are no clocks available for this usage.
                // callers of this method will need to determine if success or not.
                return new List<uint>();
            }
            else if (status == IccLibStatus.SUCCESS)
            {
                // The library reports clock ids as a bit mask, and each set bit's index becomes
                // one id. On a little-endian machine, index i here is bit i of the value, so a
                // mask of 0x5 yields [0, 2] and a zero mask yields an empty list.
                BitArray clockIdBits = new BitArray(BitConverter.GetBytes(clockId));
                List<uint> clocks = new List<uint>();

                for (uint i = 0; i < clockIdBits.Length; i++)
                {
                    if (clockIdBits[(int)i])
                    {
                        clocks.Add(i);
                    }
                }  

                return clocks;
 
            }
            else
            {
                // Any status other than success or not-supported is treated as an error, with the
                // status text in the message.
                throw new InvalidOperationException(string.Format("Failed during GetClockId: {0}", status));

            }
        }

        public IEnumerable<ulong> GetClockFrequencies(uint clockId)
        {
            IccClockRanges clockRange = new IccClockRanges();
            IccLibStatus status = this.clockManipulations.IccLibGetClockRanges((byte)clockId, out clockRange);
            if (status == IccLibStatus.SUCCESS)
            {
                List<ulong> frequencies = new List<ulong>();
                // A fixed-frequency clock reports equal min and max and gets a one-entry list.
                if(clockRange.FrequencyMax == clockRange.FrequencyMin)
                    frequencies.Add(clockRange.FrequencyMin);
                else
                {
                    uint currentClockFrequency = 0;
                    // Walks the range by asking for the frequency after the previous one. With min
                    // 100, max 102 and next values 101 then 102, the list becomes [100, 101, 102].
                    // The walk stops on a non-success status, on a value past max, or right after
                    // max is added. A failure partway through still returns what was gathered
                    // rather than throwing.
                    status = this.clockManipulations.IccLibGetNextFrequency((byte)clockId, clockRange.FrequencyMin, out currentClockFrequency);
                    frequencies.Add(clockRange.FrequencyMin);
                    while(status == IccLibStatus.SUCCESS && currentClockFrequency <= clockRange.FrequencyMax)
                    {
                        frequencies.Add(currentClockFrequency);
                        if (currentClockFrequency == clockRange.FrequencyMax)
                            break;
                        status = this.clockManipulations.IccLibGetNextFrequency((byte)clockId, currentClockFrequency, out currentClockFrequency);
                    }
                }

                return frequencies;
            }

            throw new System.InvalidOperationException(string.Format("Failed IccLibGetClockRange: {0}", status));
        }

        public ulong ReadRuntimeClockSetting(uint clockId)
        {
            IccClockSettings cs = new IccClockSettings();
            IccLibStatus status = this.clockManipulations.IccLibGetCurrentClockSettings((byte)clockId, out cs);
            if (status == IccLibStatus.SUCCESS)
            {
                return cs.Frequency;
            }

            throw new System.InvalidOperationException(string.Format("Failed IccLibGetCurrentClockSettings: {0}", status));
        }

        public void SetRuntimeClockSetting(uint clockId, ulong frequency)
        {
            IccClockSettings cs = new IccClockSettings();
            // The current settings are read first so SscMode, SscPercent and DmiPegRatio are
            // written back unchanged and only Frequency is replaced.
            IccLibStatus status = this.clockManipulations.IccLibGetCurrentClockSettings((byte)clockId, out cs);
            if (status == IccLibStatus.SUCCESS)
            {
                // Frequencies above UInt32.MaxValue lose their upper bits in this cast.
                cs.Frequency = (uint)frequency;
                try
                {
                    status = this.clockManipulations.IccLibSetCurrentClockSettings((byte)clockId, cs);
                }
                catch (Exception ex)
                {
                    // Logs every field of the settings being applied, then rethrows the original
                    // exception with its stack trace intact.
                    Log.LogError("Exception caught on IccLibSetCurrentClockSettings({0}, (Freq={1},Mode={2},SscPct={3},DmiPegRatio={4}))",
                        clockId, cs.Frequency, cs.SscMode, cs.SscPercent, cs.DmiPegRatio);
                    Log.LogError(ex);
                    throw;
                }

                if (status != IccLibStatus.SUCCESS)
                {
                    throw new System.InvalidOperationException(string.Format("Failed IccLibSetCurrentClockSettings: {0}", status));
                }
            }
            else
            {
                throw new System.InvalidOperationException(string.Format("Failed IccLibGetCurrentClockSettings: {0}", status));
            }
        }

        /// <summary>
        /// The cast keeps the numeric value, so it relies on IccClockUsage and the interop usage
        /// enum assigning the same numbers to the same usages.
        /// </summary>
        IccServiceClockUsage TranslateToIccServiceClockUsage(IccClockUsage clockUsage)
        {
            // intentionally using raw values defined in IccProxy Dotnet wrapper
            return (IccServiceClockUsage)clockUsage;
        }
    }
}
