using System;
using System.IO;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Xunit;

namespace Xtu.Tests
{
    [Collection("IoC")]
    public class HardwareAccessTests
    {
        private static void Start(bool sample)
        {
            IoC.Reset();
            string file = sample ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xtu_Simulation.xml") : null;
            InitializationRunner.Run(typeof(ServicesUnityInitializer), false, file);
            InitializationRunner.Run(typeof(HardwareAccessUnityInitializer));
        }

        private static TuningControlData Control(string device, uint controlId)
        {
            return IoC.Resolve<IHardwareAccessDevice>(device).TuningControls.SingleOrDefault(c => c.ControlId == controlId);
        }

        [Fact]
        public void DevicesListTheSampleControlsAndWritesReadBack()
        {
            Start(true);

            // Memory multiplier: a BIOS setting only, applied at the next boot.
            TuningControlData memory = Control("Bios", ControlId.MEM_FACTOR);
            Assert.Equal(new decimal[] { 12, 12, 6, 20 }, new[] { memory.Active, memory.Default, memory.SupportedValues.First(), memory.SupportedValues.Last() });
            Assert.True(memory.RebootRequired);
            Assert.Null(Control("BiosRealTime", ControlId.MEM_FACTOR));
            Assert.Equal(WriteResult.Success, IoC.Resolve<IHardwareAccessDevice>("Bios").Write(ControlId.MEM_FACTOR, 16));
            Assert.Equal(16, Control("Bios", ControlId.MEM_FACTOR).Active);

            // Core voltage offset: also real time, through ACPI and the OC mailbox.
            Assert.False(Control("BiosRealTime", ControlId.IACORE_VOLTAGE_OFFSET).RebootRequired);
            Assert.Equal(WriteResult.Success, IoC.Resolve<IHardwareAccessDevice>("OcMailbox").Write(ControlId.IACORE_VOLTAGE_OFFSET, -50));
            Assert.Equal(-50, Control("OcMailbox", ControlId.IACORE_VOLTAGE_OFFSET).Active);

            // Turbo ratio limits in their MSR; the reference clock through the clock generator.
            Assert.Equal(new uint[] { 29, 30, 31, 32 }, IoC.Resolve<IHardwareAccessDevice>("Msr").TuningControls.Where(c => c.Settable).Select(c => c.ControlId));
            Assert.Equal(WriteResult.Success, IoC.Resolve<IHardwareAccessDevice>("Msr").Write(ControlId.CORE_FACTOR, 45));
            Assert.Equal(45UL, IoC.Resolve<IMsrAccess>().ReadMsr(MsrFieldId.TURBO_RATIO_LIMIT_1C));
            Assert.Equal(WriteResult.Success, IoC.Resolve<IHardwareAccessDevice>("ReferenceClock").Write(ControlId.BclkFreq, 101));
            Assert.Equal(101, Control("ReferenceClock", ControlId.BclkFreq).Active);
            Assert.Equal(100, Control("ReferenceClock", ControlId.BclkFreq).Default);
        }

        [Fact]
        public void RejectedOrUnsupportedWritesFailAndChangeNothing()
        {
            Start(true);
            IHardwareAccessDevice bios = IoC.Resolve<IHardwareAccessDevice>("Bios");

            // The sample's BIOS refuses memory multiplier 20 ([SMIOVERLOAD]); 21 is no value of the control.
            Assert.Equal(WriteResult.Failure, bios.Write(ControlId.MEM_FACTOR, 20));
            Assert.Equal(WriteResult.Failure, bios.Write(ControlId.MEM_FACTOR, 21));
            Assert.Equal(12, Control("Bios", ControlId.MEM_FACTOR).Active);
            Assert.Equal(WriteResult.Failure, IoC.Resolve<IHardwareAccessDevice>("Msr").Write(ControlId.PKG_TDP_LOCK, 1));
        }

        [Fact]
        public void MonitorsAndPlatformFactsComeFromTheSample()
        {
            Start(true);

            IHardwareMonitorAccess sensors = IoC.Resolve<IHardwareMonitorAccess>("AcpiSensors");
            Assert.Equal(10, sensors.AvailableMonitors.Count());
            Assert.Equal(5.04m, sensors.GetMonitorCurrentValue(0xA2000002));
            IHardwareMonitorAccess processor = IoC.Resolve<IHardwareMonitorAccess>("Processor");
            Assert.Equal(new uint[] { 5, 2, 7, 8, 9, 10 }, processor.AvailableMonitors.Select(m => m.MonitorId));
            Assert.Equal(new decimal[] { 45, 48, 43, 50 }, new uint[] { 7, 8, 9, 10 }.Select(processor.GetMonitorCurrentValue));
            Assert.Equal(3900000000m, processor.GetMonitorCurrentValue(5));

            IPlatformInformation platform = IoC.Resolve<IPlatformInformation>();
            Assert.Equal(ProcessorFamily.Haswell, platform.ProcessorFamily);
            Assert.Equal(new uint[] { 4, 8 }, new[] { platform.NumPhysicalCpuCores, platform.NumLogicalCpuCores });
            Assert.Equal(4, platform.NumAllowedOCTurboBins);
            Assert.True(platform.TurboIsEnabled && platform.EistIsEnabled);
        }

        [Fact]
        public void WithoutHardwareTheSameStartGivesEmptyLists()
        {
            Start(false);

            Assert.Equal(5, IoC.TryResolveAll<IHardwareAccessDevice>().Count());
            Assert.All(IoC.TryResolveAll<IHardwareAccessDevice>(), d => Assert.Empty(d.TuningControls));
            Assert.All(IoC.TryResolveAll<IHardwareMonitorAccess>(), m => Assert.Empty(m.AvailableMonitors));
            Assert.Empty(IoC.Resolve<IXmpDataAccess>().Profile1Values);
            Assert.Empty(IoC.Resolve<IAtaAccess>().Drives);
            Assert.False(IoC.Resolve<IWatchdogAccess>().WatchdogPresent);
        }
    }
}
