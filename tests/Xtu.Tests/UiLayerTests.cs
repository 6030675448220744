using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Client;
using PerfTuneCommon.DataClasses;
using Xtu3ServiceLayer;
using StressTestStatus = PerfTuneCommon.DataClasses.StressTestStatus;
using Xunit;

namespace Xtu.Tests
{
    /// <summary>
    /// The Xtu3ServiceLayer models as the UI host uses them, over the client library in direct-connect mode and the sample simulation file.
    /// </summary>
    [Collection("IoC")]
    public class UiLayerTests : IDisposable
    {
        private ClientLibrary client = ClientLibraryTests.Run();

        public void Dispose()
        {
            this.client.Close();
        }

        [Fact]
        public void SystemInformationListsTheSimulatedProcessor()
        {
            var model = new Xtu3SystemInfoModel();
            Assert.True(model.Initialize());
            Assert.Contains(model.GetSystemComponents(), c => c.Value == "Intel(R) Core(TM) i7-4770K CPU @ 3.50GHz");
        }

        [Fact]
        public void ServiceInfoLooksUpAnItem()
        {
            var model = new Xtu3ServiceInfoModel();
            model.Initialize();
            Assert.Equal("4", model.LookupItem("NumPhysicalCpuCores"));
        }

        [Fact]
        public void ControlsCarryTheirMetadataAndSimulatedValues()
        {
            TuningControl turbo = new Xtu3PerfTuneModel(true, this.client).GetAllControls().Single(c => c.Id == "63");
            Assert.Equal("Turbo Ratio Override", turbo.Name);
            Assert.Equal(ControlType.Range, turbo.ControlType);
            Assert.Equal(Enumerable.Range(8, 36).Select(v => (decimal)v), turbo.PossibleValues.Select(v => v.Value));
        }

        [Fact]
        public void ProposedAndAppliedValueBecomesActive()
        {
            var model = new Xtu3PerfTuneModel(true, this.client);
            TuningControl ring = model.GetAllControls().Single(c => c.Id == "7");
            decimal before = ring.ActiveValue.Value, value = before == 41 ? 42 : 41;
            TuningProfile proposed;
            Assert.True(model.ProposeChange(ring, new TuningValue { Value = value }, out proposed));
            Assert.Equal(value, proposed.ProposedValues.Single(p => p.ControlId == "7").ProposedValue.Value);
            Assert.Equal(value, model.GetProposedProfile().ProposedValues.Single(p => p.ControlId == "7").ProposedValue.Value);

            TuningProfile active;
            Assert.True(model.Apply(false, out active));
            Assert.Equal(value, active.ProposedValues.Single(p => p.ControlId == "7").ProposedValue.Value);
            Assert.Equal(value, ring.ActiveValue.Value);
            model.ProposeChange(ring, new TuningValue { Value = before }, out proposed);
            model.Apply(false, out active);
        }

        [Fact]
        public void SavedAndDefaultProfilesAreValidAndLoad()
        {
            var tuning = new Xtu3PerfTuneModel(true, this.client);
            var model = new Xtu3ProfilesModel(this.client);
            model.Initialize(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf"));
            TuningControl turbo = tuning.GetAllControls().Single(c => c.Id == "63");
            TuningProfile proposed;
            tuning.ProposeChange(turbo, new TuningValue { Value = 42 }, out proposed);
            string id;
            Assert.True(model.CreateProfile(new SavedProfile { Name = "A", TuningProfile = tuning.GetProposedProfile() }, out id));
            tuning.ProposeChange(turbo, new TuningValue { Value = 40 }, out proposed);

            bool invalid;
            SavedProfile saved = model.GetProfiles().Single(p => p.Id == id);
            Assert.True(tuning.IsValidProfile(saved.TuningProfile));
            Assert.True(tuning.ProposeChange(saved.TuningProfile, out proposed, out invalid));
            Assert.Equal(42m, proposed.ProposedValues.Single(p => p.ControlId == "63").ProposedValue.Value);

            SavedProfile defaults = model.GetProfiles().Single(p => p.IsReadOnly);
            Assert.True(tuning.IsValidProfile(defaults.TuningProfile));
            Assert.True(tuning.ProposeChange(defaults.TuningProfile, out proposed, out invalid));
            Assert.Equal(new[] { 39m, 1.33m }, new[] { "63", "41" }.Select(c => proposed.ProposedValues.Single(p => p.ControlId == c).ProposedValue.Value));
        }

        [Fact]
        public void RebootReportsTheValueItDidNotApplyAndMonitoringGoesOn()
        {
            var model = new Xtu3PerfTuneModel(true, this.client);
            var monitoring = new Xtu3MonitoringModel(true);
            TuningControl multiplier = model.GetAllControls().Single(c => c.Id == "40");
            TuningProfile proposed;
            Assert.True(model.ProposeChange(multiplier, new TuningValue { Value = multiplier.ActiveValue.Value == 13 ? 14 : 13 }, out proposed));
            model.Reboot();
            Assert.Equal(new[] { 40u }, new Xtu3PerfTuneModel(true, this.client).InvalidApplyIds);

            Func<string> values = () => string.Join(" ", monitoring.GetAvailableMonitors().Where(m => char.IsDigit(m.Id[0])).Select(m => m.Value));
            monitoring.Start();
            Thread.Sleep(1500);
            string first = values();
            for (int i = 0; i < 10 && values() == first; i++)
            {
                Thread.Sleep(500);
            }

            monitoring.Stop();
            Assert.NotEqual(first, values());
        }

        [Fact]
        public void XmpProfilesAndDrivesComeFromTheSimulation()
        {
            var model = new Xtu3PerfTuneModel(true, this.client);
            Assert.Equal(new[] { 16m, 14m }, model.GetXmpProfiles().Select(p => p.Items.Single(i => i.Id == "40").Value));
            Drive drive = model.GetDrives().Single();
            Assert.Equal("SN0001SIM240", drive.SerialNum);
        }

        [Fact]
        public void MonitorsUpdateAgainAfterARestart()
        {
            var model = new Xtu3MonitoringModel(true);
            BasicMonitor temperature = model.GetAvailableMonitors().First(m => m.Id == "2701131777");
            Assert.Equal("Package Temperature", temperature.DisplayName);
            model.Start();
            Thread.Sleep(1500);
            model.Stop();
            Assert.InRange(temperature.Value.Value, 40m, 55m);

            temperature.UpdateValue(null);
            model.Start();
            Thread.Sleep(1500);
            model.Stop();
            Assert.NotNull(temperature.Value);
        }

        [Fact]
        public void ProfilesAreCreatedRenamedUpdatedKeptForANewRunAndDeleted()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf");
            var tuning = new Xtu3PerfTuneModel(true, this.client);
            var model = new Xtu3ProfilesModel(this.client);
            model.Initialize(file);
            string id;
            Assert.True(model.CreateProfile(new SavedProfile { Name = "Fast", TuningProfile = tuning.GetProposedProfile() }, out id));
            model.RenameProfile(id, "Faster");
            SavedProfile saved = model.GetProfiles().Single(p => p.Id == id);
            Assert.Equal("Faster", saved.Name);

            TuningProfile proposed;
            tuning.ProposeChange(tuning.GetAllControls().Single(c => c.Id == "63"), new TuningValue { Value = 41 }, out proposed);
            saved.TuningProfile = tuning.GetProposedProfile();
            Assert.True(model.UpdateProfile(saved));

            this.client.Close();
            this.client = ClientLibraryTests.Run();
            model = new Xtu3ProfilesModel(this.client);
            model.Initialize(file);
            SavedProfile kept = model.GetProfiles().Single(p => p.Id == id);
            Assert.Equal("Faster", kept.Name);
            Assert.Equal(41m, kept.TuningProfile.ProposedValues.Single(v => v.ControlId == "63").ProposedValue.Value);
            Assert.True(model.DeleteProfile(id));
            Assert.DoesNotContain(model.GetProfiles(), p => p.Id == id);
        }

        [Fact]
        public void ProfileValuesReadBackInACommaCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var model = new Xtu3ProfilesModel(this.client);
                model.Initialize(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf"));
                var profile = new SavedProfile { Name = "Volts" };
                profile.TuningProfile.ProposedValues.Add(new TuningItem("46", new TuningValue { Value = 0.125m }, true));
                string id;
                Assert.True(model.CreateProfile(profile, out id));
                Assert.Equal(0.125m, model.GetProfiles().Single(p => p.Id == id).TuningProfile.ProposedValues.Single().ProposedValue.Value);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PublishedStressTestRunsToAPass()
        {
            var model = new Xtu3StressTestModel();
            model.Initialize();
            Assert.Equal(new[] { "CpuTest", "MemoryTest", "GraphicsTest" }, model.GetAvailableTests().Select(t => t.Id));
            string session;
            Assert.False(model.StartTest("CPUQuick", TimeSpan.FromSeconds(2), out session));
            Assert.True(model.StartTest("MemoryTest", TimeSpan.FromSeconds(2), out session));
            Assert.Equal(StressTestStatus.Running, model.GetStatus(session).Status);

            StressTestProgress progress = model.GetStatus(session);
            for (int i = 0; i < 50 && progress.Status == StressTestStatus.Running; i++)
            {
                Thread.Sleep(200);
                progress = model.GetStatus(session);
            }

            Assert.Equal(StressTestStatus.Completed, progress.Status);
            Assert.True(progress.Passed);
        }

        [Fact]
        public void StoppedStressTestIsNoLongerRunning()
        {
            var model = new Xtu3StressTestModel();
            model.Initialize();
            string session;
            Assert.True(model.StartTest("CpuTest", TimeSpan.FromSeconds(30), out session));
            Assert.True(model.StopTest(session));
            Assert.Equal(StressTestStatus.Undefined, model.GetStatus(session).Status);
        }
    }
}
