namespace BravaRex.XtuApplication
{
    using BravaRex.Common;
    using BravaRex.Common.Privileges;
    using BravaRex.HardwareAccessInterfaces;
    using Unity;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// XTU XtuMonitoring Thread, which queries the monitoring hardware devices.
    /// </summary>
    public class XtuMonitoring : IMonitoring, IDisposable
    {
        #region fields
        /// <summary>
        /// Synchronize operations on this object when multiple sources call into this object
        /// </summary>
        private object synchLock = new object();

        /// <summary>
        /// Thread that contains the monitoring loop
        /// </summary>
        private Thread runThread;

        /// <summary>
        /// Event to signal the monitoring thread to complete
        /// </summary>
        private AutoResetEvent monitorRunEvent = new AutoResetEvent(false);

        /// <summary>
        /// The monitors that are available on this platform.
        /// </summary>
        private List<HardwareMonitorData> monitorList = new List<HardwareMonitorData>();

        /// <summary>
        /// The available hardware access interfaces.
        /// </summary>
        private IEnumerable<IHardwareMonitorAccess> hardwareAccessMonitors;

        /// <summary>
        /// CurrentValues is a collection of uint keys associates with a decimal value.
        /// </summary>
        private Dictionary<uint, decimal> curValues = new Dictionary<uint, decimal>();

        /// <summary>
        /// Used to notify interested parties of some application state changes, such as suspend/resume events.
        /// </summary>
        private IServiceStateNotification serviceStateNotifier;

        /// <summary>
        /// Tuning service interface
        /// </summary>
        private ITuning tuning;

        /// <summary>
        /// Indicates that the monitor has been suspended
        /// </summary>
        private bool suspended;

        /// <summary>
        /// Indicates that this instance has been disposed
        /// </summary>
        private bool disposed;
        #endregion

        #region constructor
        /// <summary>
        /// Initializes a new instance of the XtuMonitoring class
        /// </summary>
        /// <param name="serviceStateNotifier">A notifier instance for state change notifications</param>
        /// <param name="tuning">Interface to tuning service</param>
        [SuppressMessage(
            "Microsoft.Design", 
            "CA1062:Validate arguments of public methods", 
            MessageId = "0", 
            Justification = "Handled by assert of serviceStateNotifier != null")]
        public XtuMonitoring(IServiceStateNotification serviceStateNotifier, ITuning tuning)
        {
            Contract.Assert(serviceStateNotifier != null, "serviceStateNotifier must not be null");
            Contract.Assert(tuning != null, "tuning must not be null");

            this.serviceStateNotifier = serviceStateNotifier;
            this.tuning = tuning;
            this.serviceStateNotifier.OnSystemEnteringSuspend += this.OnSystemEnteringSuspend;
            this.serviceStateNotifier.OnSystemResumingFromSuspend += this.OnSystemResumingFromSuspend;
        }
        #endregion

        #region destructor
        /// <summary>
        /// Destroys an instance of XtuMonitoring
        /// </summary>
        ~XtuMonitoring()
        {
            this.Dispose(false);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the monitors that are supported by this platform.
        /// </summary>
        public IEnumerable<HardwareMonitorData> AvailableControls
        {
            get { return this.monitorList; }
        }

        /// <summary>
        /// Gets a copy of the current values.
        /// </summary>
        public Dictionary<uint, decimal> CurrentValues
        {
            get
            {
                lock (this.curValues)
                {
                    return new Dictionary<uint, decimal>(this.curValues);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the monitoring thread is currently running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                bool returnValue;
                lock (this.synchLock)
                {
                    returnValue = this.runThread != null;
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Gets the current reference clock frequency.
        /// </summary>
        private decimal ReferenceClockFrequency
        {
            get
            {
                ProposableTuningControl refClockControl = this.tuning.AvailableControls.SingleOrDefault(v => v.ControlId == ControlId.BclkFreq);

                if (refClockControl != null)
                {
                    return refClockControl.Active;
                }

                return (decimal)100.0;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Initialize with IHardwareMonitorAccess objects using DI when using Unity instantiated instances
        /// This method will only be called by Unity during automatic construction
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            List<IHardwareMonitorAccess> hardwareMonitorDevices = new List<IHardwareMonitorAccess>();
            var privilages = new[] { "SeSystemEnvironmentPrivilege" };
            try
            {
                using (IoC.Resolve<IPrivilege>().Elevate(privilages))
                {
                    hardwareMonitorDevices = IoC.TryResolveAll<IHardwareMonitorAccess>().ToList();
                }
              }
            catch (Exception e)
            {
                Log.LogError(e, "Exception resolving IHardwareMonitorAccess");
            }

            this.Initialize(hardwareMonitorDevices);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Initialize with a specific set of IHardwareMonitorAccess objects.
        /// </summary>
        /// <param name="hardwareMonitors">The set of objects to initialize with.</param>
        public void Initialize(IEnumerable<IHardwareMonitorAccess> hardwareMonitors)
        {
            Contract.Assert(hardwareMonitors != null, "hardwareMonitors must not be null");

            Log.LogInformation("Initializing all monitors");

            this.hardwareAccessMonitors = hardwareMonitors.ToList();

            // Add all the available monitors to the local list
            foreach (IHardwareMonitorAccess hMon in this.hardwareAccessMonitors)
            {
                Contract.Assert(hMon.AvailableMonitors != null, "Available monitors collection must not be null");

                Log.LogInformation("Aggregating monitors from {0} hardware monitor service", hMon);

                this.monitorList.AddRange(hMon.AvailableMonitors);
            }

            Contract.Assert(this.hardwareAccessMonitors != null, "Hardware monitor access enumeration must not be null");

            Log.LogInformation("Monitor aggregation initialization completed");
        }

        /// <summary>
        /// Start the monitoring thread.
        /// </summary>
        public void Start() 
        {
            try
            {
                lock (this.synchLock)
                {
                    // Start a thread to run
                    if (this.runThread == null)
                    {
                        Log.LogInformation("XtuMonitoring -> Starting Monitoring");

                        // Reset the monitoring run event
                        this.monitorRunEvent.Reset();

                        // Start the monitoring thread
                        this.runThread = new Thread(this.Run);

                        // Find all hardware devices that can provide monitoring capabilities
                        Log.LogInformation("XtuMonitoring -> Starting monitoring access devices");

                        foreach (IHardwareMonitorAccess hardwareMonitorDevice in this.hardwareAccessMonitors)
                        {
                            hardwareMonitorDevice.StartMonitors();
                        }

                        Log.LogInformation("XtuMonitoring -> Starting monitoring thread");

                        // Start the thread to begin monitoring
                        this.runThread.Start();
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to start monitoring.");

                // The monitoring thread did not start.
                lock (this.synchLock)
                {
                    this.runThread = null;
                }
            }
        }

        /// <summary>
        /// Stop the monitoring thread.
        /// </summary>
        public void Stop() 
        {
            try
            {
                lock (this.synchLock)
                {
                    // Stop the thread to stop monitoring
                    if (this.runThread != null)
                    {
                        Log.LogInformation("XtuMonitoring -> Stopping Monitoring");

                        // Signal the monitoring Run loop to exit
                        this.monitorRunEvent.Set();

                        Log.LogInformation("XtuMonitoring -> Waiting for monitoring thread to stop");

                        // Wait for the thread to be closed
                        this.runThread.Join();

                        this.runThread = null;

                        Log.LogInformation("XtuMonitoring -> Monitoring thread closed");

                        // Stop monitoring on each hardware device.
                        Log.LogInformation("XtuMonitoring -> Stopping monitoring access devices");

                        foreach (IHardwareMonitorAccess hardwareMonitorDevice in this.hardwareAccessMonitors)
                        {
                            hardwareMonitorDevice.StopMonitors();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to stop monitoring.");
            }
        }

        /// <summary>
        /// Dispose the instance
        /// </summary>
        /// <param name="disposing">Set to true to dispose of managed resources.</param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Free managed resources
                    this.serviceStateNotifier.OnSystemEnteringSuspend -= this.OnSystemEnteringSuspend;
                    this.serviceStateNotifier.OnSystemResumingFromSuspend -= this.OnSystemResumingFromSuspend;
                    this.Stop();
                    this.monitorRunEvent.Close();
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Event that is fired when the system is going into suspend mode.
        /// This event will suspend monitoring until <see cref="OnSystemResumingFromSuspend"/> event is fired.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="args">The arguments sent with this event.</param>
        private void OnSystemEnteringSuspend(object sender, EventArgs args)
        {
            lock (this.synchLock)
            {
                if (this.IsRunning)
                {
                    Log.LogInformation("XtuMonitoring -> Received Suspend Notification, Stopping Monitoring");

                    // Mark as suspended so that restart can be attempted when resuming
                    this.suspended = true;

                    // Stop the monitoring
                    this.Stop();
                }
            }
        }

        /// <summary>
        /// Event that is fired when the system is resuming from suspend mode.
        /// This event will restart monitoring if <see cref="OnSystemEnteringSuspend"/> event was fired.
        /// </summary>
        /// <param name="sender">The sender of the event.</param> 
        /// <param name="args">The arguments sent with this event.</param> 
        private void OnSystemResumingFromSuspend(object sender, EventArgs args)
        {
            lock (this.synchLock)
            {
                if (this.suspended)
                {
                    Log.LogInformation("XtuMonitoring -> Received Resume Notification, Restarting Monitoring");

                    this.suspended = false;

                    // Restart monitoring
                    this.Start();
                }
            }
        }

        /// <summary>
        /// Thread that monitors the values of the registered controls.
        /// </summary>
        private void Run()
        {
            var privilages = new[] { "SeSystemEnvironmentPrivilege" };
            using (IoC.Resolve<IPrivilege>().Elevate(privilages))
            {
                Log.LogInformation("Monitoring thread running");

                // Loop continuously until the event monitorRunEvent is set. Specify a timeout on the
                // wait so we can periodically update the information
                while (!this.monitorRunEvent.WaitOne(1000, false))
                {
                    // Refresh the data for all the monitors.
                    foreach (var monitor in this.monitorList)
                    {
                        try
                        {
                            foreach (IHardwareMonitorAccess curAccess in hardwareAccessMonitors)
                            {
                                if (curAccess.AvailableMonitors.Select(v => v.MonitorId).ToList().Contains(monitor.MonitorId))
                                {
                                    if (curAccess.MonitorsReady)
                                    {
                                        decimal value = this.GetValue(monitor.MonitorId, curAccess);
                                        lock (this.curValues)
                                        {
                                            this.curValues[monitor.MonitorId] = value;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.LogError("Failed to get the current value of monitor id = {0}", monitor.MonitorId);
                            Log.LogError(e);
                        }
                    }
                }

                Log.LogInformation("Monitoring thread stopped");
            }
        }

        /// <summary>
        /// Gets the value of the monitor specified by ID from the current accessor.
        /// </summary>
        /// <param name="id">The ID of the monitor.</param>
        /// <param name="curAccess">The current monitoring access point.</param>
        /// <returns>The value of the monitor.</returns>
        private decimal GetValue(uint id, IHardwareMonitorAccess curAccess)
        {
            var value = curAccess.GetMonitorCurrentValue(id);

            if (id == 6 || id == 17)
            {
                // Capture reference clock frequency
                if (curAccess.AvailableMonitors.Select(v => v.MonitorId).ToList().Contains(15))
                {
                    value *= curAccess.GetMonitorCurrentValue(15);
                }
                else
                {
                    value *= this.ReferenceClockFrequency;
                }
            }
            
            return value;
        }
        #endregion
    }
}
