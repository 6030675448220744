/*
 * Exposes monitor details, a sampling period, and PerformRead, which returns a set of details.
 */
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public interface IHardwareMonitorDebug 
    {
        IEnumerable<HardwareMonitorDetail> MonitorDetails { get;}
        TimeSpan SamplingPeriod { get; }
        IEnumerable<HardwareMonitorDetail> PerformRead();
    }
}
