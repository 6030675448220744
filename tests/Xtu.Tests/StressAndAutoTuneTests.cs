using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Client;
using BravaRex.Core.Client.AutoTuning;
using BravaRex.Core.Client.StressTesting;
using BravaRex.HardwareServices;
using Xunit;

namespace Xtu.Tests
{
    /// <summary>
    /// The stress tests and automatic tuning through the client library in direct-connect mode over the sample simulation file.
    /// </summary>
    [Collection("IoC")]
    public class StressAndAutoTuneTests : IDisposable
    {
        private readonly ClientLibrary client = ClientLibraryTests.Run();

        public void Dispose()
        {
            this.client.Close();
        }

        [Fact]
        public void CpuTestShowsProgressAndPasses()
        {
            // With the frequency check: the simulated core runs at turbo ratio 39, above the expected 38.5 x 100 MHz. No LINPACK
            // trial ends within 3 s here, so a pass is the whole duration without a failed trial, a crash or throttling.
            IClientStressTesting stress = this.client.StressTesting;
            Assert.True(stress.StartTest(StressTestType.CpuTest, TimeSpan.FromSeconds(3), true));
            Thread.Sleep(1500);
            StressTestStatus status = stress.CurrentStatus;
            Assert.Equal(StressTestState.Running, status.TestState);
            Assert.True(status.TimeElapsed > TimeSpan.Zero && status.TimeRemaining < TimeSpan.FromSeconds(3));
            Assert.Equal(StressTestState.Completed, WaitWhileRunning(stress));
            Assert.Equal(TimeSpan.FromSeconds(3), stress.CurrentStatus.TimeElapsed);
        }

        [Fact]
        public void LowFrequencyFailsTheCpuTest()
        {
            IClientStressTesting stress = this.client.StressTesting;

            // The simulated processor's turbo ratio limits drop to 32, below what control 63 expects.
            IoC.Resolve<IMsrService>().WriteRawMsr(0x1AD, 0x20202020);
            Assert.True(stress.StartTest(StressTestType.CpuTest, TimeSpan.FromSeconds(2), true));
            Assert.Equal(StressTestState.FrequencyReqdNotMet, WaitWhileRunning(stress));
        }

        [Fact]
        public void TurboRunStepsToTheEndOfTheRangeAndACancelledRunIsReset()
        {
            IAutoTuning auto = this.client.AutoTuning;
            Assert.True(auto.StartTuning(AutoTuneTarget.Turbo, TimeSpan.FromSeconds(1), true));
            string session = auto.CurrentSession.SessionId;
            for (int i = 0; i < 300 && auto.State == AutoTuneState.Running; i++)
            {
                Thread.Sleep(200);
            }

            // Control 63 goes from its default 39 to 43, the sample's 4 overclocking bins above it, each step stressed and passed.
            List<AutoTuneProgress> progress = new AutoTuneDb().GetProgressBySessionId(session);
            Assert.Equal(AutoTuneState.Complete, auto.State);
            Assert.Equal(new decimal[] { 40, 41, 42, 43 }, progress.Where(p => p.Step == AutoTuneStep.Applying).Select(p => p.TuningValue));
            Assert.Equal(5, progress.Count(p => p.Step == AutoTuneStep.Complete));
            Assert.Equal("Auto tune completed due to no more values to apply", progress.Last().Message);
            Assert.Equal("42", auto.GetAutoTuneProfile(session, 42).ControlSettings.Single(c => c.Id == 63).Value);

            // Started at the defaults again, cancelled once it applies its first step, then reset to its starting values.
            var applying = new ManualResetEvent(false);
            auto.OnProgress += p =>
            {
                if (p.Step == AutoTuneStep.Applying)
                {
                    applying.Set();
                }
            };
            Assert.True(auto.StartTuning(AutoTuneTarget.Turbo, TimeSpan.FromSeconds(1), true));
            Assert.Equal(39, this.Turbo());
            Assert.True(applying.WaitOne(30000));
            auto.Cancel();
            Assert.Equal(AutoTuneState.Canceled, auto.State);
            Assert.Equal(40, this.Turbo());
            auto.ResetControls();
            Assert.Equal(39, this.Turbo());
        }

        private decimal Turbo()
        {
            return this.client.Tuning.GetAvailableControls().Single(c => c.Id == 63).ActiveValue;
        }

        private static StressTestState WaitWhileRunning(IClientStressTesting stress)
        {
            for (int i = 0; i < 100 && stress.CurrentStatus.TestState == StressTestState.Running; i++)
            {
                Thread.Sleep(200);
            }

            return stress.CurrentStatus.TestState;
        }
    }
}
