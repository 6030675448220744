namespace BravaRex.HardwareServices.SystemSimulator
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using BravaRex.Common;

    /// <summary>
    /// The simulated watchdog, MCHBAR, PCI, clocks, OC mailbox and drives.
    /// </summary>
    public partial class BasicSystemSimulator
    {
        private const int AtaCommandAborted = 0x04;

        private readonly Stopwatch watchdogClock = new Stopwatch();
        private RawWatchdog watchdog;
        private bool watchdogLocked;
        private List<RawMchBarData> mchBar;
        private List<RawPciAccessData> pci;
        private List<RawIccInput> clocks;
        private Dictionary<uint, List<RawIccFrequency>> clockFrequencies;
        private List<RawMailboxInput> mailbox;
        private List<RawAtaDrive> drives;
        private List<RawAtaInput> ata;
        private HashSet<string> openDrives = new HashSet<string>();

        private void LoadDevices(Dictionary<string, string> tables)
        {
            this.watchdog = Rows<RawWatchdog>(tables, "WATCHDOG").FirstOrDefault() ?? new RawWatchdog();
            this.watchdogClock.Restart();
            this.mchBar = Rows<RawMchBarData>(tables, "MCHBAR");
            this.pci = Rows<RawPciAccessData>(tables, "PCI");
            this.clocks = Rows<RawIccInput>(tables, "ICC");
            this.clockFrequencies = Keyed<RawIccFrequency>(tables, "ICCFREQUENCY");
            this.mailbox = Rows<RawMailboxInput>(tables, "MAILBOX");
            this.drives = Rows<RawAtaDrive>(tables, "ATADRIVE");
            this.ata = Rows<RawAtaInput>(tables, "ATA");
        }

        #region IWatchdogService (times in the file are in seconds)

        public bool IsEnabled
        {
            get { return this.watchdog.Enabled; }
        }

        public bool IsRunning
        {
            get { return this.watchdog.Running; }
        }

        public bool IsPostSupportEnabled
        {
            get { return this.watchdog.PostEnabled; }
        }

        public bool Failed
        {
            get { return this.watchdog.Failed; }
        }

        /// <summary>
        /// While running, the timeout less the time since the last start or ping (not below zero).
        /// </summary>
        public TimeSpan CurrentCountdownTime
        {
            get
            {
                lock (this.sync)
                {
                    TimeSpan countdown = TimeSpan.FromSeconds(this.watchdog.CountdownTime);
                    if (this.watchdog.Running)
                    {
                        countdown = countdown > this.watchdogClock.Elapsed ? countdown - this.watchdogClock.Elapsed : TimeSpan.Zero;
                    }

                    return countdown;
                }
            }
        }

        public TimeSpan MaximumTimeoutPeriod
        {
            get { return TimeSpan.FromSeconds(this.watchdog.MaximumTimeout); }
        }

        public TimeSpan MinimumTimeoutPeriod
        {
            get { return TimeSpan.FromSeconds(this.watchdog.MinimumTimeout); }
        }

        public TimeSpan TimeoutResolution
        {
            get { return TimeSpan.FromSeconds(this.watchdog.TimeoutResolution); }
        }

        public void Clear()
        {
            this.watchdog.Failed = false;
        }

        /// <summary>
        /// While locked, start, start at boot and stop change nothing.
        /// </summary>
        public void Lock()
        {
            this.watchdogLocked = true;
        }

        public void Unlock()
        {
            this.watchdogLocked = false;
        }

        public void Ping()
        {
            lock (this.sync)
            {
                this.watchdogClock.Restart();
            }
        }

        public void Start(TimeSpan timeout)
        {
            lock (this.sync)
            {
                if (!this.watchdogLocked)
                {
                    this.watchdog.CountdownTime = (int)timeout.TotalSeconds;
                    this.watchdog.Running = true;
                    this.watchdogClock.Restart();
                }
            }
        }

        /// <summary>
        /// Has the BIOS start the watchdog during the next boot.
        /// </summary>
        public void StartAtBoot(TimeSpan timeout)
        {
            lock (this.sync)
            {
                if (!this.watchdogLocked)
                {
                    this.watchdog.PostEnabled = true;
                }
            }
        }

        public void Stop()
        {
            lock (this.sync)
            {
                if (!this.watchdogLocked)
                {
                    this.watchdog.Running = false;
                }
            }
        }

        #endregion

        #region IMchBarService and IPciHardwareService

        public uint ReadMchBarOffset(MchBarOffset offset, uint dataWidthInBytes)
        {
            lock (this.sync)
            {
                RawMchBarData row = this.mchBar.FirstOrDefault(r => r.OffsetId == (uint)offset);
                return row == null ? 0 : row.DataValue & WidthMask(dataWidthInBytes);
            }
        }

        /// <summary>
        /// Replaces the low dataWidthInBytes bytes of the offset's value.
        /// </summary>
        public uint WriteMchBarOffset(MchBarOffset offset, uint value, uint dataWidthInBytes)
        {
            lock (this.sync)
            {
                RawMchBarData row = this.mchBar.FirstOrDefault(r => r.OffsetId == (uint)offset);
                if (row == null)
                {
                    row = new RawMchBarData { OffsetId = (uint)offset };
                    this.mchBar.Add(row);
                }

                uint mask = WidthMask(dataWidthInBytes);
                row.DataValue = (row.DataValue & ~mask) | (value & mask);
                return 0;
            }
        }

        public ulong ReadPciData(PciAddress address)
        {
            lock (this.sync)
            {
                RawPciAccessData row = this.pci.FirstOrDefault(r => r.Address == (uint)address);
                return row == null ? 0 : row.DataValue;
            }
        }

        public uint WritePciData(PciAddress address, ulong value)
        {
            lock (this.sync)
            {
                RawPciAccessData row = this.pci.FirstOrDefault(r => r.Address == (uint)address);
                if (row == null)
                {
                    row = new RawPciAccessData { Address = (uint)address };
                    this.pci.Add(row);
                }

                row.DataValue = value;
                return 0;
            }
        }

        private static uint WidthMask(uint dataWidthInBytes)
        {
            return dataWidthInBytes >= 4 ? uint.MaxValue : (1u << (int)(dataWidthInBytes * 8)) - 1;
        }

        #endregion

        #region IIccHardwareService

        public IEnumerable<uint> GetClockId(IccClockUsage usage)
        {
            lock (this.sync)
            {
                return this.clocks.Where(c => c.Usage == usage).Select(c => c.ClockId).ToList();
            }
        }

        /// <summary>
        /// The clock's [ICCFREQUENCY.id] rows, else its minimum and maximum.
        /// </summary>
        public IEnumerable<ulong> GetClockFrequencies(uint clockId)
        {
            lock (this.sync)
            {
                RawIccInput clock = this.Clock(clockId);
                List<RawIccFrequency> frequencies;
                return this.clockFrequencies.TryGetValue(clockId, out frequencies)
                    ? frequencies.Select(f => f.Frequency).ToList()
                    : new[] { clock.MinimumFrequency, clock.MaximumFrequency }.Distinct().ToList();
            }
        }

        public ulong ReadRuntimeClockSetting(uint clockId)
        {
            lock (this.sync)
            {
                return this.Clock(clockId).CurrentFrequency;
            }
        }

        public void SetRuntimeClockSetting(uint clockId, ulong frequency)
        {
            lock (this.sync)
            {
                RawIccInput clock = this.Clock(clockId);
                if (frequency < clock.MinimumFrequency || frequency > clock.MaximumFrequency)
                {
                    throw new InvalidOperationException(string.Format("Frequency {0} is outside the range of clock {1}", frequency, clockId));
                }

                clock.CurrentFrequency = frequency;
            }
        }

        private RawIccInput Clock(uint clockId)
        {
            RawIccInput clock = this.clocks.FirstOrDefault(c => c.ClockId == clockId);
            if (clock == null)
            {
                throw new InvalidOperationException("No simulated clock " + clockId);
            }

            return clock;
        }

        #endregion

        #region IOcMailboxService

        /// <summary>
        /// The value of the [MAILBOX] row whose ReadCommand, Param1 and Param2 match; 0 when none does.
        /// </summary>
        public uint ReadMailbox(MailboxData command)
        {
            lock (this.sync)
            {
                RawMailboxInput row = this.mailbox.FirstOrDefault(r => r.ActualReadCommand == command.Command && r.ActualParam1 == command.Param1 && r.ActualParam2 == command.Param2);
                return row == null ? 0 : row.ActualExpectedReturn;
            }
        }

        /// <summary>
        /// Stores the data into the row whose WriteCommand, Param1 and Param2 match, so its reads return it.
        /// </summary>
        /// <returns>The completion code: Pass, or UnsupportedCmd when no row matches.</returns>
        public uint WriteMailbox(MailboxData command)
        {
            lock (this.sync)
            {
                RawMailboxInput row = this.mailbox.FirstOrDefault(r => r.ActualWriteCommand == command.Command && r.ActualParam1 == command.Param1 && r.ActualParam2 == command.Param2);
                if (row == null)
                {
                    return (uint)MailboxCompletionCode.UnsupportedCmd;
                }

                row.ExpectedReturn = "0x" + command.Data.ToString("X");
                return (uint)MailboxCompletionCode.Pass;
            }
        }

        #endregion

        #region IAtaService

        /// <summary>
        /// One 48-bit capable drive per [ATADRIVE] row; all of them are open afterwards.
        /// </summary>
        public List<IAtaDrive> GetAllDrives(AtaFieldInfo identify, AtaFieldInfo driveModel, AtaFieldInfo serialNum, AtaFieldInfo supports48, AtaFieldInfo firmware)
        {
            lock (this.sync)
            {
                this.openDrives = new HashSet<string>(this.drives.Select(d => d.SerialNum));
                return this.drives.Select((d, i) => (IAtaDrive)new AtaDrive(d.DriveModel, d.SerialNum, true, d.FirmwareRev, new List<uint>(), (uint)i)).ToList();
            }
        }

        /// <summary>
        /// A command the drive has an [ATA] row for (serial, command, address): a read returns the row's value, a write stores
        /// the input into every row of that address. Any other command is aborted (ATA error 0x04).
        /// </summary>
        public int SubmitCommand(IAtaDrive drive, byte command, ulong address, ushort numSectors, ulong input, bool readFlag, int length, int offset, out ulong value)
        {
            lock (this.sync)
            {
                this.CheckOpen(drive);
                value = 0;
                List<RawAtaInput> rows = this.ata.Where(r => r.SerialNum == drive.SerialNum && r.ActualAddress == address).ToList();
                RawAtaInput row = rows.FirstOrDefault(r => r.ActualCommand == command);
                if (row == null)
                {
                    return AtaCommandAborted;
                }

                if (readFlag)
                {
                    value = row.ActualValue;
                }
                else
                {
                    rows.ForEach(r => r.Value = input.ToString("X"));
                }

                return 0;
            }
        }

        public void RemoveFileHandle(IAtaDrive drive)
        {
            lock (this.sync)
            {
                this.CheckOpen(drive);
                this.openDrives.Remove(drive.SerialNum);
            }
        }

        /// <summary>
        /// True when the drive's log directory read succeeds and lists the device statistics log.
        /// </summary>
        public bool VerifySupportsOC(IAtaDrive drive, AtaFieldInfo logDir, bool supports48)
        {
            ulong pages;
            return this.SubmitCommand(drive, logDir.ReadCommand, logDir.Address, logDir.SectorCount, 0, true, logDir.Length, logDir.Offset, out pages) == 0 && pages > 0;
        }

        private void CheckOpen(IAtaDrive drive)
        {
            if (!this.openDrives.Contains(drive.SerialNum))
            {
                throw new DriveNotFoundException("The drive " + drive.SerialNum + " cannot be found");
            }
        }

        #endregion
    }
}
