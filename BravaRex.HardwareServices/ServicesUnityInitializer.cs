/*
 * Registers the hardware service interfaces in the IoC container, choosing for each between the
 * simulator, a driver-backed implementation and a null or stub fallback. A simulator file that
 * exists and loads supplies per-service simulation flags; otherwise every flag stays false. The
 * IOC BIOS and ACPI driver connections are made only when a flag leaves a service unsimulated, and
 * the watchdog connection only when the watchdog is not simulated. A failed connection yields
 * null, so the services that depend on it fall back. The MSR service is chosen first and handed to
 * the mailbox service, and the SMI and ACPI services can be wrapped in recorders before
 * registration.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using PlatformDetection;
using BravaRex.Common;
using BravaRex.HardwareServices.SystemSimulator;


namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Unity Initializer for the hardware services
    /// </summary>
    [InitializationFixture]
    public static class ServicesUnityInitializer
    {
        /// <summary>
        /// Initializer method
        /// </summary>
        /// <param name="enableHardwareRecording">True if hardware recording is to be enabled.
        /// 
        /// false if recording shouldn't happen.</param>
        /// <param name="simulatorFile">The file path for the simulator (null or empty string if not using a simulator).
        /// If a simulator file is specified it must be loadable to succeed.</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Initialization method")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Complex conditional")]
        [InitializationMethod]
        public static void Initialize(bool enableHardwareRecording, string simulatorFile)
        {
            // Every flag starts false, so without a loaded simulator each service gets its real or
            // fallback implementation.
            bool simMsr = false;
            bool simSmi = false;
            bool simAcpi = false;
            bool simWatchdog = false;
            bool simAcpiMonitor = false;
            bool simMch = false;
            bool simPci = false;
            bool simPlatformDetection = false;
            bool simIcc = false;
            bool simRestart = false;
            bool simOcMailbox = false;
            bool simAta = false;

            if (string.IsNullOrEmpty(simulatorFile))
            {
                Log.LogInformation("No simulation file discovered");
            }

            BasicSystemSimulator simulator = null;

            // A non-empty path that does not exist is handled like no file: nothing is logged for
            // it and every flag stays false.
            if (!string.IsNullOrEmpty(simulatorFile) && File.Exists(simulatorFile))
            {
                Log.LogInformation("Simulation file discovered: " + simulatorFile);
                simulator = new BasicSystemSimulator();
                string text = File.ReadAllText(simulatorFile);
                // On a load failure the simulator object stays assigned, but every flag stays
                // false, so it is never registered.
                if (!simulator.Load(text))
                {
                    Log.LogError("Simulator file found but failed to load");
                }
                else
                {
                    var options = simulator.GetSimulationOptions();
                    // A null options object also leaves every flag false.
                    if (options != null)
                    {
                        simMsr = options.SimulateMsr;
                        simSmi = options.SimulateSmi;
                        simAcpi = options.SimulateAcpiTables;
                        simWatchdog = options.SimulateWatchdog;
                        simAcpiMonitor = options.SimulateAcpiMonitoring;
                        simMch = options.SimulateMchBarOffsetData;
                        simPci = options.SimulatePciData;
                        simPlatformDetection = options.SimulatePlatformDetect;
                        simIcc = options.SimulateIcc;
                        simRestart = options.SimulateRestart;
                        simOcMailbox = options.SimulateOcMailbox;
                        simAta = options.SimulateAta;
                    }
                }
            }

            // Always register the registry abstraction

            IoC.RegisterSingleton(typeof(IRegistryAbstraction), typeof(RegistryAbstraction));

            // Register the ISystemMethods services

            if (simRestart)
            {
                IoC.RegisterSingleton<ISystemMethods, SimulatedSystemMethods>();
            }
            else
            {
                IoC.RegisterSingleton<ISystemMethods, SystemMethods>();
            }

            // Register ICC hardware service

            if (simIcc)
            {
                // The same simulator object backs every simulated interface, so those services
                // share its state.
                IoC.RegisterInstance<IIccHardwareService>(simulator);
            }
            else
            {
                IoC.RegisterSingleton<Interop.IccProxy.IIccProxyClockManipulations, Interop.IccProxy.IccProxyClockManipulationsClass>();
                IoC.RegisterSingleton<IIccHardwareService, IccProxyService>();
            }

            // register the ICC/PDS instance
            if (simPlatformDetection)
            {
                // we don't have a good mechanism for simulating this, so return the simulator as the service
                IoC.RegisterInstance<IPlatformDetect>(simulator);
            }
            else
            {
                IoC.RegisterSingleton<IPlatformDetect, PlatformDetect>();
            }

            // biosDriver stays null when the MSR, SMI, mailbox, MCH and PCI flags are all set or
            // when its connection fails; driver stays null for ACPI in the same way.
            IDriverWrapper biosDriver = null;
            IDriverWrapper driver = null;

            // always register the interop wrapper
            IoC.RegisterSingleton<INativeMethodsWrapper, NativeMethodsWrapper>();

            // Connect to the driver object only if we aren't simulating all of the msr, smi, oc mailbox, mch & pci

            if (!simMsr || !simSmi || !simOcMailbox || !simMch || !simPci)
            {
                // One unsimulated service is enough: simulating only MSR still connects, because
                // the SMI, mailbox, MCH and PCI services need the driver.
                biosDriver = ConnectIocBiosDriver();
            }

            // Connect to the driver object only if we aren't simulating acpi

            if (!simAcpi)
            {
                driver = ConnectAcpiDriver();
            }

            // NullMsrService is used when the MSR is neither simulated nor backed by a connected
            // driver.
            IMsrService msrService = new NullMsrService();
            if (simMsr)
            {
                msrService = simulator;
            }
            else if (biosDriver != null)
            {
                msrService = new MsrService(biosDriver);
            }

            IoC.RegisterInstance<IMsrService>(msrService);

            // OcMailboxService receives the MSR service chosen above. With MSR simulated and the
            // mailbox real, mailbox register traffic goes through the simulator.
            IOcMailboxService ocMailboxService = new NullOcMailboxService();
            if (simOcMailbox)
            {
                ocMailboxService = simulator;
            }
            else if (biosDriver != null)
            {
                ocMailboxService = new OcMailboxService(biosDriver, msrService);
            }

            IoC.RegisterInstance<IOcMailboxService>(ocMailboxService);

            // ATA has no null fallback: unless it is simulated, a real AtaService is created
            // whatever the driver connections did.
            var ataService = simAta               
                ? (HardwareServicesInterfaces.IAtaService)simulator
                : new AtaService();

            IoC.RegisterInstance(ataService);

            // XmlSmiStub is the fallback, and recording wraps whichever SMI implementation was
            // chosen, stub and simulator included.
            ISmiHardwareService smiService = new XmlSmiStub(null);
            if (simSmi)
            {
                smiService = simulator;
            }
            else if (biosDriver != null)
            {
                smiService = new SmiHardwareService(biosDriver);
            }

            if (enableHardwareRecording)
            {
                SmiHardwareServiceRecorder recorder = new SmiHardwareServiceRecorder(smiService);
                // The recorder ends up registered both as ISmiHardwareRecording here and as
                // ISmiHardwareService below, so both resolve to the same object.
                IoC.RegisterInstance<ISmiHardwareRecording>(recorder);

                // replace the active service with the recording service
                smiService = recorder;
            }

            IoC.RegisterInstance<ISmiHardwareService>(smiService);

            // Monitoring depends on the ACPI driver connection, which is opened only when ACPI
            // tables are not simulated. With simAcpi set and simAcpiMonitor clear, driver is null
            // and XmlAcpiStub is used.
            IAcpiMonitoringService acpiMonitoringService = new XmlAcpiStub();
            if (simAcpiMonitor)
            {
                acpiMonitoringService = simulator;
            }
            else if (driver != null)
            {
                acpiMonitoringService = new AcpiMonitoringService(driver);
            }

            IoC.RegisterInstance<IAcpiMonitoringService>(acpiMonitoringService);

            IAcpiHardwareService acpiService = new XmlAcpiStub(null);
            if (simAcpi)
            {
                acpiService = simulator;
            }
            else if (driver != null)
            {
                acpiService = new AcpiHardwareService(driver);
            }

            if (enableHardwareRecording)
            {
                // As with SMI, one recorder object serves both the recording interface and the
                // active ACPI service.
                AcpiHardwareSvcRecorder recorder = new AcpiHardwareSvcRecorder(acpiService);
                IoC.RegisterInstance<IAcpiHardwareRecording>(recorder);

                // replace the active service with the recording service
                acpiService = recorder;
            }

            IoC.RegisterInstance<IAcpiHardwareService>(acpiService);

            Log.LogInformation("Starting watchdog initialization");
            // The watchdog tries its own driver whenever it is not simulated, whatever biosDriver
            // did.
            IWatchdogService watchdog = new NullWatchdogService();
            if (simWatchdog)
            {
                Log.LogInformation("Simulating the watchdog");
                watchdog = simulator;
            }
            else
            {
                Log.LogInformation("Attempting to connect to true watchdog");
                var watchdogDriver = ConnectWatchdogDriver();
                if (watchdogDriver != null)
                {
                    Log.LogInformation("Attempting to create PCH Watchdog service");
                    watchdog = new PchWatchdogService(watchdogDriver);
                }
                else
                {
                    Log.LogInformation("Driver was null, using Null watchdog driver");
                }
            }

            IoC.RegisterInstance<IWatchdogService>(watchdog);

            // MCH and PCI follow the same order as MSR: simulator, then the BIOS driver, then the
            // null service.
            IMchBarService mchService = new NullMchbarService();
            if (simMch)
            {
                mchService = simulator;
            }
            else if (biosDriver != null)
            {
                mchService = new MchBarHardwareService(biosDriver);
            }

            IoC.RegisterInstance<IMchBarService>(mchService);

            IPciHardwareService pciService = new NullPciService();
            if (simPci)
            {
                pciService = simulator;
            }
            else if (biosDriver != null)
            {
                pciService = new PciHardwareService(biosDriver);
            }

            IoC.RegisterInstance<IPciHardwareService>(pciService);

            // HPET has no simulation flag and depends only on biosDriver: when all five
            // BIOS-driver flags are set, no connection is made and NullHpetService is registered.
            IHpetService hpet = new NullHpetService();
            if (biosDriver != null)
            {
                hpet = new HpetHardwareService(biosDriver);
            }

            IoC.RegisterInstance<IHpetService>(hpet);
        }

        /// <summary>
        /// An invalid wrapper yields null. On an exception the error is logged and driver is
        /// returned as it stands, which is null when the constructor threw.
        /// </summary>
        private static IDriverWrapper ConnectWatchdogDriver()
        {
            WatchdogDriverWrapper driver = null;

            try
            {
                driver = new WatchdogDriverWrapper();
                if (!driver.IsValid)
                {
                    Log.LogWarning("Could not connect to the Watchdog driver");
                    // return null for an invalid device so that we can use the null service
                    return null;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to connect to the watchdog driver");
            }

            return driver;
        }

        /// <summary>
        /// Same pattern as ConnectWatchdogDriver, except that an invalid wrapper is cleared to null
        /// instead of returned from early.
        /// </summary>
        private static IMsrDriverWrapper ConnectIocBiosDriver()
        {
            MsrDriverWrapper driver = null;

            try
            {
                driver = new MsrDriverWrapper();
                if (!driver.IsValid)
                {
                    Log.LogWarning("Could not connect to the IOC BIOS driver");
                    driver = null;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to connect to the IOC BIOS driver");
            }

            return driver;
        }

        /// <summary>
        /// Same pattern for the ACPI driver: null when invalid, or when the constructor throws.
        /// </summary>
        private static IAcpiDriverWrapper ConnectAcpiDriver()
        {
            AcpiDriverWrapper driver = null;

            try
            {
                driver = new AcpiDriverWrapper();
                if (!driver.IsValid)
                {
                    Log.LogWarning("Could not connect to the ACPI driver");
                    driver = null;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to connect to the ACPI driver");
            }

            return driver;
        }
    }
}
