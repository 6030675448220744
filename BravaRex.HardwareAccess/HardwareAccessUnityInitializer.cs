using BravaRex.Common;
using BravaRex.Common.Privileges;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using BravaRex.HardwareServicesInterfaces;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Registers the hardware access layer over the hardware services; runs after ServicesUnityInitializer.
    /// </summary>
    [InitializationFixture]
    public static class HardwareAccessUnityInitializer
    {
        /// <summary>
        /// Registers the access interfaces, then every tuning device and monitor device by name
        /// (the BIOS device first, so that its reboot-time settings lead the aggregation).
        /// </summary>
        [InitializationMethod]
        public static void Initialize()
        {
            IoC.RegisterSingleton<IPrivilege, ProcessPrivilege>();

            var msrAccess = new MsrAccess(IoC.Resolve<IMsrService>());
            IoC.RegisterInstance<IMsrAccess>(msrAccess);
            var platformInformation = new PlatformInformation(msrAccess);
            platformInformation.Initialize();
            IoC.RegisterInstance<IPlatformInformation>(platformInformation);

            IoC.RegisterInstance<IWatchdogAccess>(new WatchdogAccess(IoC.Resolve<IWatchdogService>()));
            var acpiService = IoC.Resolve<IAcpiHardwareService>();
            IoC.RegisterInstance<IXmpDataAccess>(new XmpDataAccess(acpiService));
            IoC.RegisterInstance<IAtaAccess>(new AtaAccess(IoC.Resolve<IAtaService>()));

            var acpiHwInit = new AcpiHwInit(acpiService);
            IoC.RegisterInstance<IAcpiHwInit>(acpiHwInit);
            var smiService = IoC.Resolve<ISmiHardwareService>();
            uint smiAddress = acpiHwInit.SmiAddress;
            if (smiAddress != AcpiHwConstants.NoSmiCommand)
            {
                smiService.SetSmiAddress(smiAddress);
            }

            var mailboxAccess = new OcMailboxAccess(IoC.Resolve<IOcMailboxService>());
            IoC.RegisterInstance<IOcMailboxAccess>(mailboxAccess);
            var iccAccess = new IccTuningAccess(IoC.Resolve<IIccHardwareService>());
            IoC.RegisterInstance<IIccTuningAccess>(iccAccess);

            IoC.RegisterInstance<IHardwareAccessDevice>("Bios", new BiosDevice(acpiHwInit, smiService));
            IoC.RegisterInstance<IHardwareAccessDevice>("BiosRealTime", new AcpiRealTimeDevice(acpiHwInit, acpiService));
            IoC.RegisterInstance<IHardwareAccessDevice>("Msr", new MsrDevice(msrAccess, platformInformation));
            IoC.RegisterInstance<IHardwareAccessDevice>("OcMailbox", new OcMailboxDevice(mailboxAccess));
            IoC.RegisterInstance<IHardwareAccessDevice>("ReferenceClock", new IccDevice(iccAccess));

            IoC.RegisterInstance<IHardwareMonitorAccess>("AcpiSensors", new AcpiMonitorDevice(IoC.Resolve<IAcpiMonitoringService>()));
            IoC.RegisterInstance<IHardwareMonitorAccess>("Processor", new ProcessorMonitorDevice(msrAccess, platformInformation, iccAccess));
        }
    }
}
