namespace Xtu.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using BravaRex.Common;
    using BravaRex.Core.Client;
    using Xunit;

    /// <summary>
    /// The client library's jobs in direct-connect mode over the sample simulation file.
    /// </summary>
    [Collection("IoC")]
    public class ClientLibraryTests : IDisposable
    {
        private static readonly string SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xtu_Simulation.xml");

        private ClientLibrary client = Run();

        public void Dispose()
        {
            this.client.Close();
        }

        private static ClientLibrary Run()
        {
            IoC.Reset();
            var client = new ClientLibrary();
            client.Initialize(true, SamplePath);
            IoC.RegisterInstance<IClientLibrary>(client);
            return client;
        }

        private static ClientTuningControl Control(ITuningConnection tuning, uint id)
        {
            return tuning.GetAvailableControls().Single(c => c.Id == id);
        }

        private static void Propose(ITuningConnection tuning, uint id, decimal value)
        {
            List<ClientTuningProposalResult> delta;
            bool reboot;
            Assert.True(tuning.ProposeChange(new List<ClientTuningProposal> { new ClientTuningProposal { Id = id, Value = value } }, out delta, out reboot));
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

        [Fact]
        public void TuningProposesAppliesDiscardsAndRestarts()
        {
            ITuningConnection tuning = this.client.Tuning;
            ClientTuningControl turbo = Control(tuning, 63);
            Assert.Equal(new[] { "Turbo Ratio Override", "x" }, new[] { turbo.Name, turbo.Units });
            decimal original = turbo.ActiveValue, value = original == 41 ? 42 : 41;
            Propose(tuning, 63, value);
            Assert.True(tuning.ApplyChanges(false));
            Assert.Equal(value, Control(tuning, 63).ActiveValue);

            Propose(tuning, 40, 14);
            Assert.Contains(tuning.DiscardChanges(), r => r.Id == 40 && r.Value == 12);

            // The simulated restart: the pending proposal is gone, the applied run-time value is restored.
            Propose(tuning, 40, 14);
            tuning.Restart();
            Assert.Equal(12, Control(tuning, 40).ProposedValue);
            Assert.Equal(value, Control(tuning, 63).ActiveValue);
            Propose(tuning, 63, original);
            tuning.ApplyChanges(false);
        }

        [Fact]
        public void MonitorsHaveNamesAndValues()
        {
            ClientMonitor temperature = this.client.Monitoring.GetAvailableMonitors().Single(m => m.Id == 0xA1000001);
            Assert.Equal(new[] { "Package Temperature", "°C" }, new[] { temperature.Name, temperature.Units });
            decimal? value = null;
            for (int i = 0; i < 50 && value == null; i++)
            {
                Thread.Sleep(100);
                value = this.client.Monitoring.GetValue(0xA1000001);
            }

            Assert.InRange(value.Value, 40m, 55m);
        }

        [Fact]
        public void ProfilesSurviveANewRun()
        {
            ClientTuningProfile profile = this.client.Tuning.GetDefaultProfile();
            Guid id = this.client.Profiles.CreateProfile(profile).Id;
            this.client.Profiles.RenameProfile(id, "Renamed " + id);
            this.client.Close();

            this.client = Run();
            Assert.Contains(this.client.Profiles.GetProfiles(), p => p.Id == id);
            ClientTuningProfile kept = this.client.Profiles.LoadProfile(id);
            Assert.Equal("Renamed " + id, kept.Name);
            Assert.Equal(profile.ControlSettings.Select(s => s.Id + "=" + s.Value).OrderBy(s => s), kept.ControlSettings.Select(s => s.Id + "=" + s.Value).OrderBy(s => s));
            this.client.Profiles.DeleteProfile(kept);
            Assert.DoesNotContain(this.client.Profiles.GetProfiles(), p => p.Id == id);
        }
    }
}
