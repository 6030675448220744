// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.Interfaces
{
    using System;
    using System.Collections.Generic;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// Live monitors: the list, and polling started and stopped by the UI.
    /// </summary>
    public interface IMonitoringModel
    {
        event Action OnLostConnection;

        event MonitorDataChangedHandler OnMonitorDataChanged;

        List<BasicMonitor> GetAvailableMonitors();

        List<MonitorData> GetMonitorData(List<string> monitorIds);

        MonitorData GetMonitorData(string monitorId);

        void Start();

        void Stop();
    }
}
