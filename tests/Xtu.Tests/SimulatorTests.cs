using System;
using System.IO;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;
using BravaRex.HardwareServices.SystemSimulator;
using BravaRex.HardwareServicesInterfaces;
using PlatformDetection;
using Xunit;

namespace Xtu.Tests
{
    [Collection("IoC")]
    public class SimulatorTests
    {
        private static readonly string SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xtu_Simulation.xml");

        private static void Start(string simulationFile)
        {
            IoC.Reset();
            InitializationRunner.Run(typeof(ServicesUnityInitializer), false, simulationFile);
        }

        private static BasicSystemSimulator Sample()
        {
            var simulator = new BasicSystemSimulator();
            Assert.True(simulator.Load(File.ReadAllText(SamplePath)));
            return simulator;
        }

        [Fact]
        public void SampleIsServedAsEveryHardwareService()
        {
            Start(SamplePath);

            var simulator = Assert.IsType<BasicSystemSimulator>(IoC.Resolve<IMsrService>());
            object[] services =
            {
                IoC.Resolve<ISmiHardwareService>(), IoC.Resolve<IAcpiHardwareService>(), IoC.Resolve<IAcpiMonitoringService>(),
                IoC.Resolve<IWatchdogService>(), IoC.Resolve<IMchBarService>(), IoC.Resolve<IPciHardwareService>(), IoC.Resolve<IPlatformDetect>(),
                IoC.Resolve<IIccHardwareService>(), IoC.Resolve<IOcMailboxService>(), IoC.Resolve<IAtaService>()
            };
            Assert.All(services, s => Assert.Same(simulator, s));
            Assert.IsType<SimulatedSystemMethods>(IoC.Resolve<ISystemMethods>());
            Assert.IsType<NullHpetService>(IoC.Resolve<IHpetService>());
        }

        [Fact]
        public void WritesReadBackThroughEachService()
        {
            Start(SamplePath);

            var msr = IoC.Resolve<IMsrService>();
            msr.WriteRawMsr(0x199, 0x2A00);
            msr.WriteRawMultiCoreMsr(0x1A0, 0xFF, ~(1UL << 16), 0);
            Assert.Equal(0x2A00UL, msr.ReadRawMsr(0x199));
            Assert.Equal(0x840089UL, msr.ReadRawMsr(0x1A0));

            var smi = IoC.Resolve<ISmiHardwareService>();
            var settings = SmiHardwareSerialization.FromReadValues(smi.ReadValues()).ToList();
            int memoryMultiplier = settings.FindIndex(s => s.ControlId == ControlId.MEM_FACTOR);
            settings[memoryMultiplier] = new SmiSettingEntry { ControlId = ControlId.MEM_FACTOR, SettingValue = 14 };
            Assert.Equal(0u, smi.WriteValues(SmiHardwareSerialization.ToReadValues(SmiHardwareSerialization.GetBiosSettingHeader(), settings)));
            Assert.Equal(14u, SmiHardwareSerialization.FromReadValues(smi.ReadValues()).Single(s => s.ControlId == ControlId.MEM_FACTOR).SettingValue);

            uint error;
            var acpi = IoC.Resolve<IAcpiHardwareService>();
            Assert.Equal(0u, acpi.Write(ControlId.CORE_FACTOR, 42, out error));
            Assert.Equal(42u, AcpiHardwareSerialization.FromReadBiosSetting(acpi.Read(ControlId.CORE_FACTOR, out error)).CurrentValue);

            var mailbox = IoC.Resolve<IOcMailboxService>();
            Assert.Equal(0u, mailbox.WriteMailbox(new MailboxData { Command = 0x11, Param1 = 1, Data = 0x1E }));
            Assert.Equal(0x1Eu, mailbox.ReadMailbox(new MailboxData { Command = 0x10, Param1 = 1 }));

            var watchdog = IoC.Resolve<IWatchdogService>();
            watchdog.Start(TimeSpan.FromSeconds(30));
            Assert.True(watchdog.IsRunning && watchdog.CurrentCountdownTime <= TimeSpan.FromSeconds(30));

            IoC.Resolve<IMchBarService>().WriteMchBarOffset(MchBarOffset.RealTimeMaxTurboRatio, 0x12A, 1);
            Assert.Equal(0x2Au, IoC.Resolve<IMchBarService>().ReadMchBarOffset(MchBarOffset.RealTimeMaxTurboRatio, 4));
            IoC.Resolve<IPciHardwareService>().WritePciData(PciAddress.RuntimeTurbo, 5);
            Assert.Equal(5UL, IoC.Resolve<IPciHardwareService>().ReadPciData(PciAddress.RuntimeTurbo));

            var icc = IoC.Resolve<IIccHardwareService>();
            uint bclk = icc.GetClockId(IccClockUsage.BCLK).Single();
            icc.SetRuntimeClockSetting(bclk, icc.GetClockFrequencies(bclk).Max());
            Assert.Equal(105000000UL, icc.ReadRuntimeClockSetting(bclk));

            var ata = IoC.Resolve<IAtaService>();
            IAtaDrive drive = ata.GetAllDrives(new AtaFieldInfo(), new AtaFieldInfo(), new AtaFieldInfo(), new AtaFieldInfo(), new AtaFieldInfo()).Single();
            ulong value;
            Assert.Equal(0, ata.SubmitCommand(drive, 0x3F, 0x80, 1, 7, false, 8, 0, out value));
            Assert.Equal(0, ata.SubmitCommand(drive, 0x2F, 0x80, 1, 0, true, 8, 0, out value));
            Assert.Equal(7UL, value);
        }

        [Fact]
        public void ReadsHaveTheLayoutsOfTheRealServices()
        {
            BasicSystemSimulator simulator = Sample();
            uint error;
            byte[] buffer;

            simulator.GetAvailableControls(out error, out buffer);
            AcpiControlInfo offset = AcpiHardwareSerialization.FromGetAvailableControls(buffer).Single(c => c.Id == ControlId.IACORE_VOLTAGE_OFFSET);
            Assert.Equal(-1000, (int)offset.MinimumDisplayValue);
            simulator.GetXmpData(2, out error, out buffer);
            Assert.Equal(14u, AcpiHardwareSerialization.FromGetXmpData(buffer).Single(v => v.ControlId == ControlId.MEM_FACTOR).DisplayValue);
            AcpiMonitorInfo package = AcpiHardwareSerialization.FromGetMonitorData(simulator.GetTemperatureSensorData()).Single(m => m.UsageId == 1);
            Assert.InRange(package.CurrentValue, 40u, 55u);
            Assert.Equal(0x306C3u, simulator.ReadCpuInfo(1)[0]);

            // Per-core thermal status: the sample's overloads give cores 2-7 their own readings.
            byte[] request = StructSerializer.RawSerialize(new MsrMultiCoreRead { Affinity = 0x0F, Msr0 = 0x19C, Msr1 = 0x198 });
            MsrMultiCoreReadOutput cores = simulator.ReadRawMultiCoreMsr(request);
            Assert.Equal(new ulong[] { 0x88370000, 0x88370000, 0x88340000, 0x88340000, 0 }, cores.MsrData[0].Take(5));
            Assert.Equal(0x000024CD00002700UL, cores.MsrData[1][3]);
        }

        [Fact]
        public void ErrorsAreThoseOfTheRealHardware()
        {
            BasicSystemSimulator simulator = Sample();
            uint error;
            byte[] buffer;

            simulator.GetSupportedDiscreteValues(ControlId.CORE_FACTOR, out error, out buffer);
            Assert.Equal(AcpiHwConstants.DiscreteNotSupportedError, error);
            simulator.GetXmpData(0, out error, out buffer);
            Assert.Equal(AcpiHwConstants.InvalidProfileTypeError, error);
            Assert.Equal(1u, simulator.Write(ControlId.MEM_FACTOR, 14, out error));

            // The sample's BIOS rejects memory multiplier 20 and keeps the setting.
            var settings = new[] { new SmiSettingEntry { ControlId = ControlId.MEM_FACTOR, SettingValue = 20 } };
            Assert.Equal(2u, simulator.WriteValues(SmiHardwareSerialization.ToReadValues(settings)));
            Assert.Equal(12u, SmiHardwareSerialization.FromReadValues(simulator.ReadValues()).Single(s => s.ControlId == ControlId.MEM_FACTOR).SettingValue);

            Assert.Throws<InvalidOperationException>(() => simulator.SetRuntimeClockSetting(0, 110000000));

            IAtaDrive drive = simulator.GetAllDrives(null, null, null, null, null).Single();
            ulong value;
            Assert.True(simulator.VerifySupportsOC(drive, new AtaFieldInfo { ReadCommand = 0x2F }, true));
            Assert.Equal(4, simulator.SubmitCommand(drive, 0xB0, 0, 1, 0, true, 8, 0, out value));
            simulator.RemoveFileHandle(drive);
            Assert.Throws<DriveNotFoundException>(() => simulator.SubmitCommand(drive, 0x2F, 0, 1, 0, true, 8, 0, out value));
        }

        [Fact]
        public void FileThatDoesNotLoadLeavesTheNullServices()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[OPTIONS]\nSimulateMsr,NoSuchOption\ntrue,true\n");

            Start(path);

            Assert.False(new BasicSystemSimulator().Load(File.ReadAllText(path)));
            Assert.IsType<NullMsrService>(IoC.Resolve<IMsrService>());
            Assert.IsType<XmlAcpiStub>(IoC.Resolve<IAcpiHardwareService>());
            Assert.IsType<NullWatchdogService>(IoC.Resolve<IWatchdogService>());
        }

        [Fact]
        public void AslGeneratorTurnsTheSampleBiosTablesIntoAsl()
        {
            var generator = new AslGenerator();
            Assert.True(generator.Load(File.ReadAllText(SamplePath)));

            string asl = generator.GenerateAsl();

            Assert.Contains("Name(_HID, EISAID(\"INT3394\"))", asl);
            Assert.Contains("0x1d, 0x0, 0x0, 0x0,  // Control Id", asl);
            Assert.Contains("If(LEqual(Arg0, 41))", asl);
            Assert.Contains("0x72", asl);
            Assert.Contains("0x28, 0x0,  // Control Id", asl);
        }
    }
}
