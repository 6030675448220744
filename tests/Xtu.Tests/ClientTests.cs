namespace Xtu.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using BravaRex.Core.Client;
    using BravaRex.Core.Client.StressTesting;
    using Xunit;

    public class ClientTests
    {
        [Fact]
        public void FrequencyBelowTheExpectedFailsTheCheck()
        {
            var test = new MemoryTest();
            test.Start(TimeSpan.FromSeconds(2), null, 3500M, () => 3400M);
            Assert.Equal(StressTestState.FrequencyReqdNotMet, WaitForEnd(test));
        }

        [Fact]
        public void ThrottleTemperatureStopsTheTest()
        {
            var test = new MemoryTest();
            test.Start(TimeSpan.FromSeconds(30), () => 100M, 0, null);
            Assert.Equal(StressTestState.ThrottleDetected, WaitForEnd(test));
        }

        [Fact]
        public void CancelStopsARunningTest()
        {
            var test = new MemoryTest();
            test.Start(TimeSpan.FromSeconds(30), null, 0, null);
            test.Cancel();
            Assert.Equal(StressTestState.Cancelled, test.TestState);
            Assert.True(test.TimeElapsed < TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void ProfilesAreKeptAcrossStores()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf");
            var store = new ClientTuningProfiles();
            store.Initialize(file);
            var profile = new ClientTuningProfile { Name = "Fast", IsUserVisible = true };
            profile.ControlSettings.Add(new ClientTuningProfile.ControlSetting { Id = 29, Name = "Turbo", Value = "40" });
            Guid id = store.CreateProfile(profile).Id;
            store.RenameProfile(id, "Faster");
            ClientTuningProfile loaded = store.LoadProfile(id);
            loaded.ControlSettings[0].Value = "41";
            store.UpdateProfile(loaded);

            var reopened = new ClientTuningProfiles();
            reopened.Initialize(file);
            ClientTuningProfile kept = reopened.GetProfiles().Single();
            Assert.Equal("Faster", kept.Name);
            Assert.Equal("41", kept.ControlSettings.Single().Value);
            Assert.Equal(29u, kept.ControlSettings.Single().Id);
            reopened.DeleteProfile(kept);
            Assert.Empty(reopened.GetProfiles());
        }

        private static StressTestState WaitForEnd(StressTestBase test)
        {
            for (int i = 0; i < 100 && test.TestState == StressTestState.Running; i++)
            {
                Thread.Sleep(200);
            }

            return test.TestState;
        }
    }
}
