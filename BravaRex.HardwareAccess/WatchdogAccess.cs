using System;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The platform watchdog over the watchdog service: armed before tuning changes are applied.
    /// </summary>
    public class WatchdogAccess : IWatchdogAccess
    {
        /// <summary>
        /// How long an armed watchdog waits, kept within the timer's range.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

        private readonly IWatchdogService watchdogService;

        public WatchdogAccess(IWatchdogService watchdogService)
        {
            this.watchdogService = watchdogService;
        }

        public bool WatchdogPresent
        {
            get { return this.watchdogService.IsEnabled; }
        }

        public bool Running
        {
            get { return this.watchdogService.IsRunning; }
        }

        public bool Failed
        {
            get { return this.watchdogService.Failed; }
        }

        public void StartWatchdogTimer()
        {
            if (this.WatchdogPresent)
            {
                Log.LogInformation("Starting the watchdog timer");
                this.watchdogService.Start(this.ClampedTimeout());
            }
        }

        public void StartWatchdogTimerDuringNextBoot()
        {
            if (this.WatchdogPresent)
            {
                Log.LogInformation("Arming the watchdog timer for the next boot");
                this.watchdogService.StartAtBoot(this.ClampedTimeout());
            }
        }

        private TimeSpan ClampedTimeout()
        {
            TimeSpan timeout = Timeout > this.watchdogService.MaximumTimeoutPeriod ? this.watchdogService.MaximumTimeoutPeriod : Timeout;
            return timeout < this.watchdogService.MinimumTimeoutPeriod ? this.watchdogService.MinimumTimeoutPeriod : timeout;
        }
    }
}
