using System;
using System.Threading;
using BravaRex.Core.Client;
using BravaRex.Core.Client.StressTesting;
using Xunit;

namespace Xtu.Tests
{
    public class ClientTests
    {
        [Fact]
        public void ThrottleTemperatureStopsTheTest()
        {
            var test = new MemoryTest();
            test.Start(TimeSpan.FromSeconds(30), () => 100M, 0, null);
            Assert.Equal(StressTestState.ThrottleDetected, WaitForEnd(test));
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
