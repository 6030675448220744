namespace BravaRex.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using BravaRex.Common;
    using BravaRex.XtuApplication;

    /// <summary>
    /// The monitoring contract over the application's IMonitoring. A client connects with its process id and keeps its
    /// session alive by calling; monitoring runs while at least one client's session is alive.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class XtuMonitoringService : IXtuMonitoring
    {
        private static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(60);

        private readonly IMonitoring monitoring;

        private readonly Dictionary<int, DateTime> sessions = new Dictionary<int, DateTime>();

        private readonly Timer sessionTimer;

        public XtuMonitoringService(IMonitoring monitoring)
        {
            this.monitoring = monitoring;
            this.sessionTimer = new Timer(v => this.ExpireSessions(DateTime.UtcNow), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        public List<XtuMonitorData> GetMonitorIds()
        {
            return this.monitoring.AvailableControls.Select(v => new XtuMonitorData { Id = v.MonitorId }).ToList();
        }

        public decimal? GetValue(uint id)
        {
            this.Touch();
            decimal value;
            return this.monitoring.CurrentValues.TryGetValue(id, out value) ? value : (decimal?)null;
        }

        public bool Connect(int processId)
        {
            lock (this.sessions)
            {
                this.sessions[processId] = DateTime.UtcNow;
                if (!this.monitoring.IsRunning)
                {
                    Log.LogInformation("Monitoring session of process {0} starts monitoring", processId);
                    this.monitoring.Start();
                }
            }

            return true;
        }

        public void Ping()
        {
            this.Touch();
        }

        public void Dispose()
        {
            this.sessionTimer.Dispose();
        }

        /// <summary>
        /// Ends the sessions of clients that are gone or silent, and stops monitoring when none is left.
        /// </summary>
        public void ExpireSessions(DateTime now)
        {
            lock (this.sessions)
            {
                foreach (int processId in this.sessions.Keys.ToList())
                {
                    if (now - this.sessions[processId] > SessionTimeout || !IsProcessAlive(processId))
                    {
                        Log.LogInformation("Monitoring session of process {0} ended", processId);
                        this.sessions.Remove(processId);
                    }
                }

                if (this.sessions.Count == 0 && this.monitoring.IsRunning)
                {
                    this.monitoring.Stop();
                }
            }
        }

        private static bool IsProcessAlive(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private void Touch()
        {
            lock (this.sessions)
            {
                foreach (int processId in this.sessions.Keys.ToList())
                {
                    this.sessions[processId] = DateTime.UtcNow;
                }
            }
        }
    }
}
