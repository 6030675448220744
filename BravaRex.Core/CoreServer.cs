namespace BravaRex.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareServices;
    using BravaRex.XtuApplication;

    /// <summary>
    /// The service's server side: runs the initializers, builds the four contracts over the application and hosts them
    /// on named pipes.
    /// </summary>
    public sealed class CoreServer : ICoreServer
    {
        /// <summary>
        /// The address that every contract's name is appended to.
        /// </summary>
        public const string BaseAddress = "net.pipe://localhost/ExtremeTuningUtility/";

        private readonly List<ServiceHost> hosts = new List<ServiceHost>();

        private ServiceStateNotification notification;

        private XtuMonitoringService monitoring;

        private IMonitoring applicationMonitoring;

        public IXtuTuning Tuning { get; private set; }

        public IXtuMonitoring Monitoring
        {
            get { return this.monitoring; }
        }

        public IXtuServiceInfo ServiceInformation { get; private set; }

        public IXtuCore Core { get; private set; }

        /// <summary>
        /// Gets the addresses that the hosts listen on.
        /// </summary>
        public IEnumerable<Uri> Addresses
        {
            get { return this.hosts.SelectMany(h => h.Description.Endpoints).Select(e => e.Address.Uri).ToList(); }
        }

        /// <summary>
        /// Runs the hardware, access layer and application initializers (the hardware over the simulation file where one
        /// is given) and builds the contracts.
        /// </summary>
        public void Initialize(string simulatorFile)
        {
            InitializationRunner.Run(typeof(ServicesUnityInitializer), false, simulatorFile);
            InitializationRunner.Run(typeof(HardwareAccessUnityInitializer));
            InitializationRunner.Run(typeof(ApplicationUnityInitializer));
            this.notification = IoC.Resolve<ServiceStateNotification>();

            ITuning tuning = IoC.Resolve<ITuning>();
            IServiceInformation serviceInformation = IoC.Resolve<IServiceInformation>();
            this.Tuning = new XtuTuningService(tuning);
            this.applicationMonitoring = IoC.Resolve<IMonitoring>();
            this.monitoring = new XtuMonitoringService(this.applicationMonitoring);
            this.ServiceInformation = new XtuServiceInfoService(serviceInformation);
            this.Core = new XtuCoreService(serviceInformation.GetServiceInformation()["ServiceSessionId"]);
        }

        /// <summary>
        /// Hosts the four contracts.
        /// </summary>
        public void Start()
        {
            this.Open(typeof(IXtuTuning), this.Tuning, "Tuning");
            this.Open(typeof(IXtuMonitoring), this.Monitoring, "Monitoring");
            this.Open(typeof(IXtuServiceInfo), this.ServiceInformation, "ServiceInfo");
            this.Open(typeof(IXtuCore), this.Core, "Core");
        }

        /// <summary>
        /// Raises the shutdown notification, stops monitoring and its session timer and closes the hosts.
        /// </summary>
        public void Stop()
        {
            if (this.notification != null)
            {
                this.notification.RaiseServiceShutDown();
                this.notification = null;
                this.applicationMonitoring.Stop();
                this.monitoring.Dispose();
            }

            foreach (ServiceHost host in this.hosts)
            {
                host.Close();
            }

            this.hosts.Clear();
        }

        /// <summary>
        /// Tells the application that the system enters suspend.
        /// </summary>
        public void Suspend()
        {
            this.notification.RaiseSystemEnteringSuspend();
        }

        /// <summary>
        /// Tells the application that the system resumes from suspend.
        /// </summary>
        public void Resume()
        {
            this.notification.RaiseSystemResumingFromSuspend();
        }

        public void Dispose()
        {
            this.Stop();
        }

        private void Open(Type contract, object service, string name)
        {
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(contract, new NetNamedPipeBinding(), BaseAddress + name);
            host.Open();
            this.hosts.Add(host);
            Log.LogInformation("Opened {0}{1}", BaseAddress, name);
        }
    }
}
