using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BravaRex.Common;
using BravaRex.Core;
using BravaRex.XtuApplication;
using Xunit;

namespace Xtu.Tests
{
    [Collection("IoC")]
    public class ServiceTests
    {
        private static readonly string SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xtu_Simulation.xml");

        [Fact]
        public void CoreServerHostsTheContractsAndAnswersInProcess()
        {
            IoC.Reset();
            using (var server = new CoreServer())
            {
                server.Initialize(SamplePath);
                server.Start();

                XtuTuningControl turbo = server.Tuning.GetControl(ControlId.RatioProcessorCoreMax);
                Assert.Contains(39m, turbo.SupportedValues);
                Assert.Equal(server.Tuning.GetAllControls().Count, server.Tuning.GetControlIds().Count);
                Assert.Equal("Intel(R) Core(TM) i7-4770K CPU @ 3.50GHz", server.ServiceInformation.LookupItem("BrandString"));
                Assert.Null(server.ServiceInformation.LookupItem("NoSuchItem"));
                Assert.Equal(server.Core.GetServiceSessionId(), server.ServiceInformation.LookupItem("ServiceSessionId"));
                Assert.Equal(VersionInformation.Version, server.Core.GetServiceVersion());
                server.Stop();
            }
        }

        [Fact]
        public void MonitoringRunsWhileAClientSessionIsAlive()
        {
            IoC.Reset();
            using (var server = new CoreServer())
            {
                server.Initialize(SamplePath);
                var monitoring = (XtuMonitoringService)server.Monitoring;
                Assert.Contains(monitoring.GetMonitorIds(), m => m.Id == 0xA1000001);
                Assert.Null(monitoring.GetValue(0xA1000001));

                Assert.True(monitoring.Connect(Process.GetCurrentProcess().Id));
                monitoring.ExpireSessions(DateTime.UtcNow);
                Assert.True(IoC.Resolve<IMonitoring>().IsRunning);
                monitoring.ExpireSessions(DateTime.UtcNow.AddMinutes(2));
                Assert.False(IoC.Resolve<IMonitoring>().IsRunning);
            }
        }
    }
}
