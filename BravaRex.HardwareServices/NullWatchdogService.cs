/*
 * Satisfies the watchdog contract without any hardware: all four status flags read false, all four
 * time values read TimeSpan.Zero, and Clear, Lock, Ping, Start, StartAtBoot, Stop, Unlock and
 * Dispose do nothing. The timeout passed to Start or StartAtBoot is ignored, so no countdown ever
 * begins and CurrentCountdownTime stays zero. Nothing is allocated, so Dispose has nothing to
 * release and can run any number of times; the suppressions cover the analyzer's IDisposable rules
 * for that case.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Null implementation of the watchdog service.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Null implementation")]
    public class NullWatchdogService : IWatchdogService
    {
        /// <see cref="IWatchdogService.IsEnabled"/>
        public bool IsEnabled
        {
            // Stays false even after Start, because Start stores nothing.
            get { return false; }
        }

        /// <see cref="IWatchdogService.IsRunning"/>
        public bool IsRunning
        {
            get { return false; }
        }

        /// <see cref="IWatchdogService.IsPostSupportEnabled"/>
        public bool IsPostSupportEnabled
        {
            get { return false; }
        }

        /// <see cref="IWatchdogService.Failed"/>
        public bool Failed
        {
            // Constant false, so this service never reports a failure.
            get { return false; }
        }

        /// <see cref="IWatchdogService.CurrentCountdownTime"/>
        public TimeSpan CurrentCountdownTime
        {
            get { return TimeSpan.Zero; }
        }

        /// <see cref="IWatchdogService.MaximumTimeoutPeriod"/>
        public TimeSpan MaximumTimeoutPeriod
        {
            // With both limits at zero, the only timeout inside the reported range is
            // TimeSpan.Zero.
            get { return TimeSpan.Zero; }
        }

        /// <see cref="IWatchdogService.MinimumTimeoutPeriod"/>
        public TimeSpan MinimumTimeoutPeriod
        {
            get { return TimeSpan.Zero; }
        }

        /// <see cref="IWatchdogService.TimeoutResolution"/>
        public TimeSpan TimeoutResolution
        {
            // No step size is advertised; the value is the same zero as the other time properties.
            get { return TimeSpan.Zero; }
        }

        /// <see cref="IWatchdogService.Clear()"/>
        public void Clear()
        {

        }

        /// <see cref="IWatchdogService.Lock"/>
        public void Lock()
        {

        }

        /// <see cref="IWatchdogService.Ping"/>
        public void Ping()
        {

        }

        /// <see cref="IWatchdogService.Start(TimeSpan)"/>
        public void Start(TimeSpan timeout)
        {

        }

        /// <see cref="IWatchdogService.StartAtBoot(TimeSpan)"/>
        public void StartAtBoot(TimeSpan timeout)
        {

        }

        /// <see cref="IWatchdogService.Stop"/>
        public void Stop()
        {

        }

        /// <see cref="IWatchdogService.Unlock"/>
        public void Unlock()
        {

        }

        /// <see cref="IDisposable.Dispose"/>
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Empty implementation")]
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "Empty implementation")]
        public void Dispose()
        {

        }
    }

}
