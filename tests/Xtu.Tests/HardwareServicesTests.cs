using System;
using System.IO;
using System.Linq;
using BravaRex.Common;
using BravaRex.Common.Privileges;
using BravaRex.HardwareServices;
using BravaRex.HardwareServices.SystemSimulator;
using BravaRex.HardwareServicesInterfaces;
using PlatformDetection;
using Xunit;

namespace Xtu.Tests
{
    [Collection("IoC")]
    public class HardwareServicesTests
    {
        private static void Start(bool recording)
        {
            IoC.Reset();
            InitializationRunner.Run(typeof(ServicesUnityInitializer), recording, null);
        }

        [Fact]
        public void StartWithoutDriversRegistersTheFallbacks()
        {
            Start(false);

            Assert.IsType<NullMsrService>(IoC.Resolve<IMsrService>());
            Assert.IsType<NullOcMailboxService>(IoC.Resolve<IOcMailboxService>());
            Assert.IsType<XmlSmiStub>(IoC.Resolve<ISmiHardwareService>());
            Assert.IsType<XmlAcpiStub>(IoC.Resolve<IAcpiHardwareService>());
            Assert.IsType<XmlAcpiStub>(IoC.Resolve<IAcpiMonitoringService>());
            Assert.IsType<NullWatchdogService>(IoC.Resolve<IWatchdogService>());
            Assert.IsType<NullMchbarService>(IoC.Resolve<IMchBarService>());
            Assert.IsType<NullPciService>(IoC.Resolve<IPciHardwareService>());
            Assert.IsType<NullHpetService>(IoC.Resolve<IHpetService>());
            Assert.IsType<IccProxyService>(IoC.Resolve<IIccHardwareService>());
            Assert.IsType<PlatformDetect>(IoC.Resolve<IPlatformDetect>());
            Assert.IsType<SystemMethods>(IoC.Resolve<ISystemMethods>());
            Assert.IsType<RegistryAbstraction>(IoC.Resolve<IRegistryAbstraction>());
            Assert.IsType<NativeMethodsWrapper>(IoC.Resolve<INativeMethodsWrapper>());
        }

        [Fact]
        public void RecordersRecordTheCallsMadeThroughThem()
        {
            Start(true);

            ISmiHardwareService smi = IoC.Resolve<ISmiHardwareService>();
            smi.ReadValues();
            smi.WriteValues(new byte[] { 7 });
            var smiRecords = IoC.Resolve<ISmiHardwareRecording>().SmiHardwareRecord;
            Assert.Equal(new[] { SmiMethodCallType.ReadValues, SmiMethodCallType.WriteValues }, smiRecords.Select(r => r.MethodCall).ToArray());
            Assert.Equal(new byte[] { 7 }, smiRecords[1].DataValue);
            Assert.Equal(1u, smiRecords[1].ReturnCode);

            IAcpiHardwareService acpi = IoC.Resolve<IAcpiHardwareService>();
            uint errorCode;
            byte[] buffer;
            acpi.GetXmpData(1, out errorCode, out buffer);
            acpi.Write(5, 9, out errorCode);
            var acpiRecords = IoC.Resolve<IAcpiHardwareRecording>().AcpiHardwareRecord;
            Assert.Equal(new[] { AcpiMethodCallType.GetXmpData, AcpiMethodCallType.Write }, acpiRecords.Select(r => r.MethodCall).ToArray());
            Assert.Equal(AcpiHwConstants.XmpNotSupportedError, acpiRecords[0].ErrorCode);
            Assert.Equal(1u, acpiRecords[1].ErrorCode);
            Assert.Equal(9u, acpiRecords[1].WriteValue);
        }

        [Fact]
        public void RecorderKeepsTheStatusOfADriverThatCannotBeOpened()
        {
            var driver = new AcpiDriverWrapper();
            Assert.False(driver.IsValid);

            var recorder = new AcpiHardwareSvcRecorder(new AcpiHardwareService(driver));
            Assert.Throws<DriverAccessException>(() => recorder.GetInterfaceVersion());

            // ERROR_NOT_SUPPORTED: Mono has no kernel32
            Assert.Equal(50, recorder.AcpiHardwareRecord.Single().StatusCode);
        }

        [Fact]
        public void SmiSettingsHaveTheBd2Layout()
        {
            var entries = new[] { new SmiSettingEntry { ControlId = 3, SettingValue = 0x1234 }, new SmiSettingEntry { ControlId = 29, SettingValue = 40 } };
            byte[] data = SmiHardwareSerialization.ToReadValues(SmiHardwareSerialization.GetBiosSettingHeader(), entries);

            Assert.Equal(new byte[]
            {
                (byte)'$', (byte)'B', (byte)'D', (byte)'2', 32, 0, 0, 0, 2, 0, 0, 0, 2, 0, 0, 0,
                3, 0, 0, 0, 0x34, 0x12, 0, 0, 29, 0, 0, 0, 40, 0, 0, 0
            }, data);
            Assert.Equal(new uint[] { 3, 29 }, SmiHardwareSerialization.FromReadValues(data).Select(e => e.ControlId));
            Assert.Empty(SmiHardwareSerialization.FromReadValues(data.Take(24).ToArray()));
        }

        [Fact]
        public void AcpiBuffersHaveTheDriverLayout()
        {
            var control = new AcpiControlInfo { Id = 0x11, ValueCount = 2, Precision = 3, Flags = 1, DefaultValue = 4, MinimumBiosValue = 5, MaximumBiosValue = 6, MinimumDisplayValue = 7, MaximumDisplayValue = 8 };
            byte[] controls = AcpiHardwareSerialization.ToGetAvailableControls(new[] { control });
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x11, 0, 0, 0, 2, 0, 3, 1, 4, 0, 0, 0, 5, 0, 0, 0, 6, 0, 0, 0, 7, 0, 0, 0, 8, 0, 0, 0 }, controls);
            Assert.Equal(8u, AcpiHardwareSerialization.FromGetAvailableControls(controls).Single().MaximumDisplayValue);

            byte[] xmp = AcpiHardwareSerialization.ToGetXmpData(new[] { new XmpDisplayValue { ControlId = 0x102, Precision = 2, DisplayValue = 1600 } });
            Assert.Equal(new byte[] { 0, 0, 0, 0, 2, 1, 0, 2, 0x40, 6, 0, 0 }, xmp);

            byte[] monitors = AcpiHardwareSerialization.ToGetMonitorData(new[] { new AcpiMonitorInfo { UsageId = 1, UniqueId = 2, CurrentValue = 3 } });
            Assert.Equal(new byte[] { 24, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0 }, monitors);
            Assert.Equal(3u, AcpiHardwareSerialization.FromGetMonitorData(monitors).Single().CurrentValue);

            byte[] read = AcpiHardwareSerialization.ToReadBiosSetting(new AcpiBiosRead { ErrorCode = 1, CurrentValue = 0x20 });
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0x20, 0, 0, 0 }, read);
        }

        [Fact]
        public void MailboxReadThatDoesNotCompleteIsAnError()
        {
            // Over the sample's MSRs the mailbox register reads back the command, so its command byte stands as a completion code other than Pass.
            var msrs = new BasicSystemSimulator();
            Assert.True(msrs.Load(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xtu_Simulation.xml"))));

            Assert.Throws<DriverAccessException>(() => new OcMailboxService(null, msrs).ReadMailbox(new MailboxData { Command = 0x10, Param1 = 1 }));
        }

        [Fact]
        public void NothingIsElevatedWithoutTheWindowsTokenApi()
        {
            using (Privilege privilege = Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
            {
                Assert.False(privilege.IsElevated);
            }
        }

        [Fact]
        public void TableRowsFillTheNamedProperties()
        {
            var rows = TableReader<BiosDeviceInput>.ReadItems("id, MinData, Flags, Comment\r\n0x20, 10, , core ratio, per core\r\n\r\n33, 1, 1\r\n");

            Assert.Equal(new uint[] { 0x20, 33 }, rows.Select(r => r.Id));
            Assert.Equal(0u, rows[0].Flags);
            Assert.Equal("core ratio, per core", rows[0].Comment);
            Assert.Equal(PlatformType.Desktop, TableReader<RawPlatformDetect>.ReadItems("TypeOfPlatform\ndesktop").Single().TypeOfPlatform);
            Assert.Throws<System.IO.InvalidDataException>(() => TableReader<BiosDeviceInput>.ReadItems("Identifier\n1"));
        }
    }
}
