namespace BravaRex.Core
{
    using System;
    using System.IO;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;
    using BravaRex.Common;

    /// <summary>
    /// Runs CoreServer as the Windows service XTU3SERVICE under the service manager, and in the console otherwise.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string simulatorFile = args.FirstOrDefault();
            // Under Mono the service host is mono-service, which loads this assembly itself and is the process's
            // program; under Windows the service manager starts a process that is not interactive.
            bool underServiceManager = Type.GetType("Mono.Runtime") == null
                ? !Environment.UserInteractive
                : Path.GetFileName(Environment.GetCommandLineArgs()[0]) == "mono-service.exe";
            if (underServiceManager)
            {
                ServiceBase.Run(new XtuWindowsService(simulatorFile));
                return;
            }

            using (var server = new CoreServer())
            {
                server.Initialize(simulatorFile);
                server.Start();
                Console.WriteLine("XTU service started{0}", simulatorFile == null ? string.Empty : " over " + simulatorFile);
                foreach (Uri address in server.Addresses)
                {
                    Console.WriteLine("Listening on {0}", address);
                }

                Console.WriteLine("Service version {0}, session {1}, {2} tuning controls, {3} monitors", server.Core.GetServiceVersion(), server.Core.GetServiceSessionId(), server.Tuning.GetAllControls().Count, server.Monitoring.GetMonitorIds().Count);
                Console.WriteLine("Press Enter or Ctrl+C to stop.");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                ThreadPool.QueueUserWorkItem(v => { Console.ReadLine(); stop.Set(); });
                stop.WaitOne();
                server.Stop();
                Console.WriteLine("XTU service stopped");
            }
        }
    }

    /// <summary>
    /// The Windows service: starts and stops CoreServer and hands it the power events.
    /// </summary>
    public class XtuWindowsService : ServiceBase
    {
        private readonly string simulatorFile;

        private CoreServer server;

        public XtuWindowsService(string simulatorFile)
        {
            this.simulatorFile = simulatorFile;
            this.ServiceName = "XTU3SERVICE";
            this.CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            this.server = new CoreServer();
            this.server.Initialize(args.FirstOrDefault() ?? this.simulatorFile);
            this.server.Start();
        }

        protected override void OnStop()
        {
            this.server.Dispose();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                this.server.Suspend();
            }
            else if (powerStatus == PowerBroadcastStatus.ResumeAutomatic)
            {
                this.server.Resume();
            }

            return true;
        }
    }
}
