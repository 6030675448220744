using System;
using System.Runtime.InteropServices;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The PCH TCO watchdog through the watchdog driver: one I/O control reads its state, another sends it a command.
    /// </summary>
    public class PchWatchdogService : IWatchdogService
    {
        private const uint EnabledFlag = 0x1;
        private const uint RunningFlag = 0x2;
        private const uint PostSupportFlag = 0x4;
        private const uint FailedFlag = 0x8;

        private readonly uint readStateCode = DriverHelpers.CreateCode(0x801);
        private readonly uint commandCode = DriverHelpers.CreateCode(0x802);

        private IDriverWrapper driver;

        public PchWatchdogService(IDriverWrapper driver)
        {
            Contract.Assert(driver != null, "driver must not be null");
            this.driver = driver;
        }

        public bool IsEnabled
        {
            get { return (this.ReadState().Flags & EnabledFlag) != 0; }
        }

        public bool IsRunning
        {
            get { return (this.ReadState().Flags & RunningFlag) != 0; }
        }

        public bool IsPostSupportEnabled
        {
            get { return (this.ReadState().Flags & PostSupportFlag) != 0; }
        }

        public bool Failed
        {
            get { return (this.ReadState().Flags & FailedFlag) != 0; }
        }

        public TimeSpan CurrentCountdownTime
        {
            get { return TimeSpan.FromMilliseconds(this.ReadState().CountdownMilliseconds); }
        }

        public TimeSpan MaximumTimeoutPeriod
        {
            get { return TimeSpan.FromMilliseconds(this.ReadState().MaximumTimeoutMilliseconds); }
        }

        public TimeSpan MinimumTimeoutPeriod
        {
            get { return TimeSpan.FromMilliseconds(this.ReadState().MinimumTimeoutMilliseconds); }
        }

        public TimeSpan TimeoutResolution
        {
            get { return TimeSpan.FromMilliseconds(this.ReadState().ResolutionMilliseconds); }
        }

        public void Clear()
        {
            this.Send(WatchdogCommand.Clear, TimeSpan.Zero);
        }

        public void Lock()
        {
            this.Send(WatchdogCommand.Lock, TimeSpan.Zero);
        }

        public void Ping()
        {
            this.Send(WatchdogCommand.Ping, TimeSpan.Zero);
        }

        public void Start(TimeSpan timeout)
        {
            this.Send(WatchdogCommand.Start, timeout);
        }

        public void StartAtBoot(TimeSpan timeout)
        {
            this.Send(WatchdogCommand.StartAtBoot, timeout);
        }

        public void Stop()
        {
            this.Send(WatchdogCommand.Stop, TimeSpan.Zero);
        }

        public void Unlock()
        {
            this.Send(WatchdogCommand.Unlock, TimeSpan.Zero);
        }

        private WatchdogState ReadState()
        {
            WatchdogState state;
            long status = this.driver.DeviceIoControl(this.readStateCode, out state);
            if (status != 0)
            {
                throw new DriverAccessException("Watchdog state read failed", status);
            }

            return state;
        }

        private void Send(WatchdogCommand command, TimeSpan timeout)
        {
            Log.LogInformation("Watchdog command {0}, timeout {1}", command, timeout);
            uint result;
            long status = this.driver.DeviceIoControl(this.commandCode, new WatchdogRequest { Command = command, TimeoutMilliseconds = (uint)timeout.TotalMilliseconds }, out result);
            if (status != 0)
            {
                throw new DriverAccessException("Watchdog command " + command + " failed", status);
            }
        }

        private enum WatchdogCommand : uint
        {
            Clear,
            Lock,
            Ping,
            Start,
            StartAtBoot,
            Stop,
            Unlock
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WatchdogState
        {
            public uint Flags;
            public uint CountdownMilliseconds;
            public uint MaximumTimeoutMilliseconds;
            public uint MinimumTimeoutMilliseconds;
            public uint ResolutionMilliseconds;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WatchdogRequest
        {
            public WatchdogCommand Command;
            public uint TimeoutMilliseconds;
        }
    }
}
