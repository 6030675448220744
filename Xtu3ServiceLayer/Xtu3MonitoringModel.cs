using System.Diagnostics;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Xtu3ServiceLayer
{
    using global::PerfTuneCommon;
    using global::PerfTuneCommon.DataClasses;
    using global::PerfTuneCommon.Interfaces;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Collections.Generic;
    using System.Threading;

    using Microsoft.VisualBasic.Devices;

    using BravaRex.Core.Client;

    /// <summary>
    /// Monitoring model that combines the service monitors with local CPU and memory monitors.
    /// </summary>
    public class Xtu3MonitoringModel : IMonitoringModel
    {
        private const string CPUPerfmonMonitor = "CPUPerfmonMonitor";

        private const string MemoryPerfmonMonitor = "MemoryPerfmonMonitor";

        /// <summary>
        /// The core temperature monitors that Xtu wants to be able aggregate.
        /// 
        /// Don't fully believe the names of these temperature monitors. At least some of them actually read the temperature of each core.
        /// </summary>
        private static readonly string[] CpuCoreTemperatureMonitors = { 
                7.ToString(CultureInfo.InvariantCulture), 
                8.ToString(CultureInfo.InvariantCulture),  
                9.ToString(CultureInfo.InvariantCulture), 
                10.ToString(CultureInfo.InvariantCulture),  
                11.ToString(CultureInfo.InvariantCulture),  
                12.ToString(CultureInfo.InvariantCulture),  
                13.ToString(CultureInfo.InvariantCulture),  
                14.ToString(CultureInfo.InvariantCulture) 
        };


        /// <summary>
        /// A connection to the underlying platform monitors
        /// </summary>
        private readonly MonitoringConnection connection = new MonitoringConnection();
        
        /// <summary>
        /// A list of the monitors that are reported by the underlying xtu service
        /// </summary>
        private readonly List<BasicMonitor> serviceMonitors = new List<BasicMonitor>();

        /// <summary>
        /// The idle time reported by the previous CPU usage sample
        /// </summary>
        private ulong lastIdleTime;

        /// <summary>
        /// The system time reported by the previous CPU usage sample
        /// </summary>
        private ulong lastSystemTime;

        /// <summary>
        /// The underlying thread that is polling the monitors
        /// </summary>
        private Thread pollingThread;

        /// <summary>
        /// A flag indicating whether the polling thread should be running
        /// </summary>
        private bool threadRunning;

        /// <summary>
        /// A list of the monitors that are available
        /// </summary>
        private List<BasicMonitor> monitors;

        /// <summary>
        /// The amount of physical memory in the platform.
        /// </summary>
        private decimal availableSystemMemory;

        /// <summary>
        /// Aggregate the reported core specific temperatures into a single platform core temperature.
        /// </summary>
        private bool aggregateCoreTempMonitors;

        #region Performance Counter Monitors

        /// <summary>
        /// The memory performance counter
        /// </summary>
        private PerformanceCounter memoryCounter;

        #endregion

        #region Events

        /// <summary>
        /// Occurs when [on lost connection].
        /// </summary>
        public event Action OnLostConnection;

        /// <summary>
        /// The monitor data changed event
        /// </summary>
        public event MonitorDataChangedHandler OnMonitorDataChanged;

        #endregion


        [SuppressMessage("Microsoft.Interoperability", "CA1414:MarkBooleanPInvokeArgumentsWithMarshalAs", Justification = "Not a public portable method")]
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(
               out FILETIME idleTime,
               out FILETIME kernelTime,
               out FILETIME userTime);

        /// <summary>
        /// Constructs a Monitoring Model which uses PerfTune Client for underlying data 
        /// </summary>
        /// <param name="directConnect">Flag indicating whether the connection is direct or not 
        /// (true for legacy drivers, false for service based solution) </param>
        public Xtu3MonitoringModel(bool directConnect)
        {
            connection.Initialize(directConnect);

            List<ClientMonitor> availableMonitors = connection.GetAvailableMonitors();
            foreach (ClientMonitor monitor in availableMonitors)
            {
                BasicMonitor convertedMonitor = new BasicMonitor { Id = monitor.Id.ToString(), DisplayName = monitor.Name, Units = monitor.Units };
                convertedMonitor.Minimum = monitor.Minimum;
                convertedMonitor.Maximum = monitor.Maximum;
                if (!string.IsNullOrEmpty(monitor.FormatString))
                {
                    convertedMonitor.FormatString = monitor.FormatString;
                }

                this.serviceMonitors.Add(convertedMonitor);
            }

            // The core temperature monitors are only aggregated if the individual core temperature monitors exist and the package temperature monitor does not exist
            this.aggregateCoreTempMonitors = !availableMonitors.Any(v => v.Id == 2701131777) && availableMonitors.Any(v => CpuCoreTemperatureMonitors.Contains(v.Id.ToString(CultureInfo.InvariantCulture)));
            Logging.LogInfo(string.Format(CultureInfo.InvariantCulture, "Monitoring Model -> Aggregate Core Temperature Monitors: {0}", this.aggregateCoreTempMonitors));
        }

        public ulong ConvertFileTime(FILETIME fileTime)
        {
            return (ulong)fileTime.dwHighDateTime << 32 | (uint)fileTime.dwLowDateTime;
        }

        #region IMonitoringModel Members

        /// <summary>
        /// Gets the available monitors.
        /// </summary>
        public List<BasicMonitor> GetAvailableMonitors()
        {
            try
            {
                lock (this)
                {
                    if (this.monitors == null)
                    {
                        this.monitors = new List<BasicMonitor>();

                        if ((this.GetCPUMonitor()) != null)
                        {
                            this.monitors.Add(this.GetCPUMonitor());
                        }

                        if (this.GetMemoryMonitor() != null)
                        {
                            this.monitors.Add(this.GetMemoryMonitor());
                        }

                        // Xtu3Service monitors
                        foreach (var monitor in this.serviceMonitors)
                        {
                            this.monitors.Add(monitor);
                        }

                        if (this.aggregateCoreTempMonitors)
                        {
                            this.monitors.Add(this.GetAggregateCpuCoreTempMonitor());
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logging.LogException(exp, "Exception occurred getting available monitors");
                throw;
            }

            return this.monitors;
        }

        /// <summary>
        /// Gets the data for all the specified Monitors by ID.
        /// </summary>
        /// <param name="monitorIds">The monitor ids.</param>
        /// <returns>Strongly typed API object of MonitorData</returns>
        public List<MonitorData> GetMonitorData(List<string> monitorIds)
        {
            List<MonitorData> data = new List<MonitorData>();

            return data;
        }

        /// <summary>
        /// Gets the monitor data.
        /// </summary>
        /// <param name="monitorId">The monitor id.</param>
        /// <returns>Strongly typed API object of MonitorData</returns>
        public MonitorData GetMonitorData(string monitorId)
        {
            try
            {
                // If the polling thread has terminated, likely because it lost connection to the service, then report this as a lost connection issue
                if (this.pollingThread == null)
                {
                    throw new Exception();
                }
            }
            catch
            {
                if (this.OnLostConnection != null)
                {
                    this.OnLostConnection();
                }
            }

            return default(MonitorData);
        }

        #endregion

        public void Start()
        {
            lock (this)
            {
                if (this.pollingThread != null)
                {
                    return;
                }

                this.threadRunning = true;
                this.pollingThread = new Thread(this.RunThread);
                this.pollingThread.Start();
            }
        }

        public void Stop()
        {
            Thread thread = this.pollingThread;
            if (!this.threadRunning || thread == null)
            {
                return;
            }

            this.threadRunning = false;
            thread.Join();
            this.pollingThread = null;

            if (this.OnMonitorDataChanged != null)
            {
                this.OnMonitorDataChanged(this, new MonitorDataEventArgs());
            }
        }

        /// <summary>
        /// Gets the idle time.
        /// </summary>
        private static int GetIdleTime()
        {
            FILETIME idle, kernel, user;
            GetSystemTimes(out idle, out kernel, out user);

            ulong idleTime = ((ulong)idle.dwHighDateTime << 32 | (uint)idle.dwLowDateTime);
            int millisecondsIdle = (int)(idleTime / 10000);

            return millisecondsIdle;
        }

        /// <summary>
        /// Attempts to restore perfmon.
        /// </summary>
        private void AttemptRestorePerfmon()
        {
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.FileName = "lodctr";
                    p.StartInfo.Arguments = "/r";
                    p.Start();
                    p.WaitForExit(5000); // Wait 5 seconds for rebuild of counter strings
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e);
            }
        }

        /// <summary>
        /// Setups the perfmon counters.
        /// </summary>
        /// <returns>
        ///   <c>false</c> if any of the required performance counters are not detected
        /// </returns>
        private bool SetupPerfmonCounters()
        {
            try
            {
                this.memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception initialization cpu counter");
                try
                {
                    // Attempt to re-init the memory counter after re-loading performance counters
                    this.AttemptRestorePerfmon();
                    this.memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
                }
                catch (Exception anotherException)
                {
                    Logging.LogException(anotherException, "Attempt to re-iniitalize perfcounter monitor failed");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the cpu monitor.
        /// </summary>
        private BasicMonitor GetCPUMonitor()
        {
            return new BasicMonitor
            {
                Id = CPUPerfmonMonitor,
                LowDangerThreshold = 0,
                LowWarningThreshold = 0,
                HighDangerThreshold = 100,
                HighWarningThreshold = 100,
                DisplayName = "CPU Utilization",
                Units = "%",
                Minimum = 0,
                Maximum = 100,
                FormatString = "0",
            };
        }

        /// <summary>
        /// Gets the memory monitor.
        /// </summary>
        private BasicMonitor GetMemoryMonitor()
        {
            var memoryMonitor = new BasicMonitor();
            memoryMonitor.Id = MemoryPerfmonMonitor;
            memoryMonitor.LowDangerThreshold = 0;
            memoryMonitor.LowWarningThreshold = 0;
            memoryMonitor.DisplayName = "Memory Utilization";
            memoryMonitor.Units = " MB";
            memoryMonitor.Minimum = 0;
            memoryMonitor.FormatString = "0";

            if (this.availableSystemMemory == 0)
            {
                var systemInfo = new ComputerInfo();
                this.availableSystemMemory = systemInfo.TotalPhysicalMemory / 1024 / 1024;
            }

            memoryMonitor.HighDangerThreshold = this.availableSystemMemory;
            memoryMonitor.HighWarningThreshold = this.availableSystemMemory;
            memoryMonitor.Maximum = this.availableSystemMemory;

            return memoryMonitor;
        }

        private BasicMonitor GetAggregateCpuCoreTempMonitor()
        {
            var cpuTempSourceMonitor = this.monitors.FirstOrDefault(m => CpuCoreTemperatureMonitors.Contains(m.Id));

            BasicMonitor aggregatedCpuTempMonitor = new BasicMonitor
            {
                Id = 2701131777.ToString(CultureInfo.InvariantCulture),
                DisplayName = "CPU Core Temperature",
                Units = "°C",
                Minimum = cpuTempSourceMonitor != null ? cpuTempSourceMonitor.Minimum : 0,
                Maximum = cpuTempSourceMonitor != null ? cpuTempSourceMonitor.Maximum : 100,
            };

            return aggregatedCpuTempMonitor;
        }

        /// <summary>
        /// Gets the cpu used.
        /// </summary>
        private decimal GetCpuUsage()
        {
            try
            {
                FILETIME idle, kernel, user;
                GetSystemTimes(out idle, out kernel, out user);

                ulong idleTime = this.ConvertFileTime(idle);
                ulong kernelTime = this.ConvertFileTime(kernel);
                ulong userTime = this.ConvertFileTime(user);

                ulong systemTime = kernelTime + userTime;

                ulong deltaIdle = idleTime - this.lastIdleTime;
                ulong deltaSystem = systemTime - this.lastSystemTime;

                if (deltaIdle > deltaSystem || deltaSystem == 0)
                {
                    return 0;
                }

                decimal percentage = (decimal)(deltaSystem - deltaIdle) / deltaSystem * 100;

                this.lastIdleTime = idleTime;
                this.lastSystemTime = systemTime;
                return percentage;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Runs the thread.
        /// </summary>
        private void RunThread()
        {
            bool cpuEnabled = true;
            bool memoryEnabled = true;

            if (!this.SetupPerfmonCounters())
            {
                cpuEnabled = false;
                memoryEnabled = false;
            }

            var allMonitors = new Dictionary<string, BasicMonitor>();
            foreach (var monitor in this.GetAvailableMonitors())
            {
                if (allMonitors.ContainsKey(monitor.Id))
                {
                    Logging.LogWarning("There are multiple monitors with the id " + monitor.Id + " from the GetAvailableMonitors call");
                    continue;
                }

                allMonitors.Add(monitor.Id, monitor);
            }
            
            while (this.threadRunning)
            {
                Thread.Sleep(1000);

                // Query the service monitors
                try
                {
                    // Test the connection when there are no service monitors to query.
                    if (this.serviceMonitors.Count == 0)
                    {
                        this.connection.Ping();
                    }

                    foreach (var monitor in this.serviceMonitors)
                    {
                        uint id = Convert.ToUInt32(monitor.Id);
                        allMonitors[id.ToString()].UpdateValue(this.connection.GetValue(id));
                    }
                }
                catch (Exception e)
                {
                    Logging.LogException(e, "Exception polling monitors, determine if we can still talk to service");
                    if (this.OnLostConnection != null)
                    {
                        this.threadRunning = false;
                        this.pollingThread = null;
                        this.OnLostConnection();
                        break;
                    }
                }

                // Aggregate the core temp monitors (if they exist)
                try
                {
                    if (this.aggregateCoreTempMonitors)
                    {
                        this.GetAggregateCpuCoreTempMonitor();
                        var maxCpuTemp = allMonitors.Where(v => CpuCoreTemperatureMonitors.Contains(v.Key)).Max(t => t.Value.Value);
                        allMonitors[2701131777.ToString(CultureInfo.InvariantCulture)].UpdateValue(maxCpuTemp);
                    }
                }
                catch (Exception e)
                {
                    Logging.LogException(e, "Exception aggregating the CPU core temperature monitor");
                    this.aggregateCoreTempMonitors = false;
                }

                // CPU Utilization
                try
                {
                    if (cpuEnabled)
                    {
                        decimal usage = this.GetCpuUsage();
                        allMonitors[CPUPerfmonMonitor].UpdateValue(usage);
                    }
                }
                catch (Exception exp)
                {
                    Logging.LogException(exp);
                    cpuEnabled = false;
                }

                // Available System Memory
                try
                {
                    if (memoryEnabled)
                    {
                        double usedMemory = (double)this.availableSystemMemory - this.memoryCounter.NextValue();
                        allMonitors[MemoryPerfmonMonitor].UpdateValue((decimal)usedMemory);
                    }
                }
                catch (Exception exp)
                {
                    Logging.LogException(exp);
                    memoryEnabled = false;
                }
            }

            if (this.memoryCounter != null)
            {
                this.memoryCounter.Dispose();
            }
        }
    }
}
