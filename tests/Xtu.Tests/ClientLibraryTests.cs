using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaRex.Common;
using BravaRex.Core.Client;
using Xunit;

namespace Xtu.Tests
{
    /// <summary>
    /// The client library's jobs in direct-connect mode over the sample simulation file.
    /// </summary>
    [Collection("IoC")]
    public class ClientLibraryTests : IDisposable
    {
        private static readonly string SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xtu_Simulation.xml");

        private readonly ClientLibrary client = Run();

        public void Dispose()
        {
            this.client.Close();
        }

        /// <summary>
        /// Registers and starts the client library over the sample as the UI host does; every client-side test class
        /// starts its run here.
        /// </summary>
        internal static ClientLibrary Run()
        {
            IoC.Reset();
            var client = new ClientLibrary();
            IoC.RegisterInstance<IClientLibrary>(client);
            client.Initialize(true, SamplePath);
            return client;
        }

        [Fact]
        public void SystemInformationListsTheSimulatedMachine()
        {
            List<ClientSystemInfoItem> items = this.client.GetAvailableSystemInfo();
            Func<string, string> value = id => items.Single(i => i.Id == id).Value;
            Assert.Equal("Intel(R) Core(TM) i7-4770K CPU @ 3.50GHz", value("BrandString"));
            Assert.Contains("AVX", value("Instructions"));
            Assert.Contains("EIST", value("FeatureFlags"));
            Assert.Equal("True", value("WatchdogPresent"));
            Assert.Equal(VersionInformation.Version, value("XtuServiceVersion"));
            Assert.Equal("SN0001SIM240", value("DriveSerialNum"));

            // No WMI under Mono: no memory, graphics, BIOS, operating system or board items.
            Assert.Equal(new[] { "Processor", "Solid State Drives", "Watchdog", "XTU" }, items.Select(i => i.Category).Distinct().OrderBy(c => c));
            string cores;
            Assert.True(this.client.ServiceInfo.TryLookupItem("NumLogicalCpuCores", out cores));
            Assert.Equal("8", cores);
        }
    }
}
