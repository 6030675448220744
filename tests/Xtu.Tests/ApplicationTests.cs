using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using BravaRex.Common.Database;
using BravaRex.Core;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.XtuApplication;
using Xunit;

namespace Xtu.Tests
{
    [Collection("IoC")]
    public class ApplicationTests
    {
        private static readonly string SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xtu_Simulation.xml");

        class Platform : IPlatformInformation
        {
            public ProcessorFamily ProcessorFamily { get; set; }
            public int NumAllowedOCTurboBins => -1;
            public void Initialize() { }
            public bool IsUnlockedPart => true;
            public bool IsTurboCapable => true;
            public bool EistIsEnabled => true;
            public bool TurboIsEnabled => true;
            public bool IsConfigTdpSupported => false;
            public bool IsMemoryRatioMultiplierSupported => false;
            public ProcessorModel ProcessorModel => ProcessorModel.UNKNOWN;
            public uint NumPhysicalCpuCores => 4;
            public uint NumLogicalCpuCores => 8;
            public int MicrocodeUpdate => 0;
        }

        /// <summary>
        /// One real-time device with the one-core turbo ratio, 30 to 45.
        /// </summary>
        class RatioDevice : IHardwareAccessDevice
        {
            public bool SuppliesDefaultValue => true;
            public bool IsRealTimeDevice => true;
            public bool PromiscuousListener => false;
            public IEnumerable<TuningControlData> TuningControls => new[]
            {
                new TuningControlData { ControlId = ControlId.CORE_FACTOR, Active = 35, Default = 35, Settable = true, SupportedValues = Enumerable.Range(30, 16).Select(i => (decimal)i).ToList() }
            };

            public WriteResult Write(uint controlId, decimal value) => WriteResult.Success;
        }

        /// <summary>
        /// A monitoring device that cannot start its monitors.
        /// </summary>
        class MonitorsThatCannotStart : IHardwareMonitorAccess
        {
            public IEnumerable<HardwareMonitorData> AvailableMonitors => new HardwareMonitorData[0];
            public bool MonitorsReady => false;
            public decimal GetMonitorCurrentValue(uint monitorId) => 0;
            public void StartMonitors() => throw new InvalidOperationException("no monitors");
            public void StopMonitors() { }
        }

        static TuningAggregation Aggregate(ProcessorFamily family, ApplicationPersistenceDevice persistence)
        {
            var aggregation = new TuningAggregation(new ControlFilter(new Platform { ProcessorFamily = family }));
            aggregation.Initialize(new IHardwareAccessDevice[] { new RatioDevice(), persistence });
            return aggregation;
        }

        [Fact]
        public void WriteSucceedsWhileThePersistenceDeviceIsLockedAndRecordsNothing()
        {
            var persistence = new ApplicationPersistenceDevice();
            persistence.LockWriteChanges();
            var aggregation = Aggregate(ProcessorFamily.Haswell, persistence);

            Assert.True(aggregation.Write(ControlId.CORE_FACTOR, 40, false));
            Assert.Equal(40, aggregation.TuningControls.Single().Active);
            Assert.Empty(persistence.PlatformChanges);
        }

        [Fact]
        public void UnknownProcessorFamilyKeepsTheTurboRatioValues()
        {
            var aggregation = Aggregate(ProcessorFamily.Unknown, new ApplicationPersistenceDevice());

            Assert.Equal(16, aggregation.TuningControls.Single().SupportedValues.Count());
        }

        /// <summary>
        /// A row of the settings database's PlatformSettings and BootValues tables.
        /// </summary>
        class Setting
        {
            public uint ControlId { get; set; }
            public decimal Value { get; set; }
        }

        static CoreServer Start()
        {
            IoC.Reset();
            var server = new CoreServer();
            server.Initialize(SamplePath);
            return server;
        }

        static ProposableTuningControl Control(uint controlId)
        {
            return IoC.Resolve<ITuning>().AvailableControls.Single(c => c.ControlId == controlId);
        }

        static IList<TuningProposalResult> Propose(bool accepted, params decimal[] idsAndValues)
        {
            IList<TuningProposalResult> delta;
            bool reboot;
            var proposal = Enumerable.Range(0, idsAndValues.Length / 2).Select(i => new TuningProposal { ControlId = (uint)idsAndValues[2 * i], ProposedValue = idsAndValues[2 * i + 1] }).ToList();
            Assert.Equal(accepted, IoC.Resolve<ITuning>().ProposeChange(proposal, out delta, out reboot));
            return delta;
        }

        static decimal DeviceValue(string device, uint controlId)
        {
            return IoC.Resolve<IHardwareAccessDevice>(device).TuningControls.Single(c => c.ControlId == controlId).Active;
        }

        [Fact]
        public void ProposalsResolveDependenciesAndDerivedControlsAndDiscardRestoresThem()
        {
            using (Start())
            {
                ProposableTuningControl memory = Control(ControlId.MEM_FACTOR);
                Assert.Equal(new decimal[] { 12, 12, 6, 20 }, new[] { memory.Active, memory.Default, memory.SupportedValues.Min(), memory.SupportedValues.Max() });
                Assert.True(memory.RebootRequired);
                Assert.Equal(3500m, Control(DerivedControlConstants.MaxFrequency).Active);

                // SpeedStep off disables turbo; a faster reference clock raises the derived maximum non-turbo frequency.
                IList<TuningProposalResult> delta = Propose(true, ControlId.EIST_ENABLE, 0, ControlId.BclkFreq, 101);
                Assert.Contains(delta, r => r.ControlId == ControlId.TURBO_ENABLE && r.ProposedValue == 0 && !r.Enabled);
                Assert.Contains(delta, r => r.ControlId == DerivedControlConstants.MaxFrequency && r.ProposedValue == 3535);
                Propose(false, ControlId.RatioProcessorCoreMax, 81);

                ITuning tuning = IoC.Resolve<ITuning>();
                tuning.DiscardChanges(out delta);
                Assert.Contains(delta, r => r.ControlId == ControlId.TURBO_ENABLE && r.ProposedValue == 1 && r.Enabled);
                Assert.All(tuning.AvailableControls, c => Assert.Equal(c.Active, c.Proposed));
            }
        }

        [Fact]
        public void ActivationWritesTheHardwareAndTheNextStartRestoresTheRunTimeSettings()
        {
            decimal original, turbo;
            using (Start())
            {
                original = Control(ControlId.RatioProcessorCoreMax).Active;
                turbo = original == 41 ? 42 : 41;
                Propose(true, ControlId.RatioProcessorCoreMax, turbo);
                Assert.True(IoC.Resolve<ITuning>().ActivateChanges(false));
                Assert.Equal(turbo, DeviceValue("BiosRealTime", ControlId.RatioProcessorCoreMax));

                // Reboot-only: the BIOS setting for the next boot.
                Propose(true, ControlId.MEM_FACTOR, 16);
                Assert.True(IoC.Resolve<ITuning>().ActivateChanges(false));
                Assert.Equal(16, DeviceValue("Bios", ControlId.MEM_FACTOR));
            }

            // The stop recorded the written values and the values the controls booted with.
            using (var database = new SqlCompactAdapter(Path.Combine(FileSystemCommon.XtuDataDirectory, "PerformanceSettings.sdf"), false))
            {
                Assert.Contains(database.Retrieve<Setting>("PlatformSettings"), s => s.ControlId == ControlId.MEM_FACTOR && s.Value == 16);
                Assert.Contains(database.Retrieve<Setting>("BootValues"), s => s.ControlId == ControlId.MEM_FACTOR && s.Value == 12);
                Assert.Contains(database.Retrieve<Setting>("PlatformSettings"), s => s.ControlId == ControlId.RatioProcessorCoreMax && s.Value == turbo);
            }

            using (Start())
            {
                Assert.Equal(turbo, Control(ControlId.RatioProcessorCoreMax).Active);
                Assert.Equal(turbo, DeviceValue("BiosRealTime", ControlId.RatioProcessorCoreMax));
                Assert.Equal(12, Control(ControlId.MEM_FACTOR).Active);
                Propose(true, ControlId.RatioProcessorCoreMax, original);
                IoC.Resolve<ITuning>().ActivateChanges(false);
            }
        }

        [Fact]
        public void MonitoringIsNotRunningOnceDisposedOrWhenADeviceCannotStart()
        {
            using (Start())
            {
                var monitoring = (XtuMonitoring)IoC.Resolve<IMonitoring>();
                monitoring.Start();
                monitoring.Dispose();
                Assert.False(monitoring.IsRunning);

                var failing = new XtuMonitoring(IoC.Resolve<IServiceStateNotification>(), IoC.Resolve<ITuning>());
                failing.Initialize(new IHardwareMonitorAccess[] { new MonitorsThatCannotStart() });
                failing.Start();
                Assert.False(failing.IsRunning);
            }
        }

        [Fact]
        public void ResumeProposesAgainOnlyWhatTheLastSuspendSaved()
        {
            using (CoreServer server = Start())
            {
                decimal boot = Control(ControlId.RatioProcessorCoreMax).AtBoot;
                Propose(true, ControlId.RatioProcessorCoreMax, boot + 2);
                Assert.True(IoC.Resolve<ITuning>().ActivateChanges(false));
                Propose(true, ControlId.UNCORE_PERFORMANCE_RATIO, 40);
                server.Suspend();
                server.Resume();
                Assert.Equal(40, Control(ControlId.UNCORE_PERFORMANCE_RATIO).Proposed);

                // Back at the boot values, the next suspend has nothing to roll back and saves nothing.
                IList<TuningProposalResult> delta;
                IoC.Resolve<ITuning>().DiscardChanges(out delta);
                Propose(true, ControlId.RatioProcessorCoreMax, boot);
                Assert.True(IoC.Resolve<ITuning>().ActivateChanges(false));
                server.Suspend();
                server.Resume();
                Assert.Equal(Control(ControlId.UNCORE_PERFORMANCE_RATIO).Active, Control(ControlId.UNCORE_PERFORMANCE_RATIO).Proposed);
            }
        }

        [Fact]
        public void MonitorsPollAndServiceInformationAnswers()
        {
            using (CoreServer server = Start())
            {
                IMonitoring monitoring = IoC.Resolve<IMonitoring>();
                monitoring.Start();
                for (int i = 0; i < 30 && monitoring.CurrentValues.Count < monitoring.AvailableControls.Count(); i++)
                {
                    Thread.Sleep(100);
                }

                monitoring.Stop();
                Assert.Equal(monitoring.AvailableControls.Select(m => m.MonitorId).OrderBy(id => id), monitoring.CurrentValues.Keys.OrderBy(id => id));
                Assert.Equal(5.04m, monitoring.CurrentValues[0xA2000002]);

                var published = IoC.Resolve<IServiceInformation>().GetServiceInformation().ToList();
                Assert.Equal(17, published.Count);
                Assert.All(published, i => Assert.Equal(i.Value, server.ServiceInformation.LookupItem(i.Key)));
            }
        }
    }
}
