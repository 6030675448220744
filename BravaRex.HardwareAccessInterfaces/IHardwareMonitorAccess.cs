/*
 * Monitor access: lists available monitors, reports readiness, returns a monitor's current decimal
 * value by id, and starts and stops monitoring.
 */
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccessInterfaces
{
    public interface IHardwareMonitorAccess
    {
        IEnumerable<HardwareMonitorData> AvailableMonitors { get; }
        bool MonitorsReady { get; }
        decimal GetMonitorCurrentValue(uint monitorId);
        void StartMonitors();
        void StopMonitors();
    }
}
