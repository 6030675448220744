using System.Collections.Generic;
using System.Threading;
using Xunit;
using Prime95States = Prime95.Prime95.Prime95States;

namespace Xtu.Tests
{
    public class Prime95Tests
    {
        [Fact]
        public void BenchmarkReportsScoresMeasuredByTheWorkers()
        {
            double score = 0;
            var lines = new List<string>();
            var prime95 = Prime95.Prime95.Initialize();
            Prime95.ThreadCompletedDelegate completed = (s_size, l_size, s_it, l_it, s_best, l_best, s_weight, sc) => score = sc;
            Prime95.ThreadOutputDelegate output = (thread, text) => { lock (lines) lines.Add(text); };
            prime95.OutputEvent.Prime95CompletedEvent += completed;
            prime95.OutputEvent.Prime95OutputEvent += output;
            prime95.Benchmark();
            Assert.Equal(Prime95States.RUNNING, prime95.GetState());
            while (prime95.GetState() == Prime95States.RUNNING)
                Thread.Sleep(50);
            prime95.OutputEvent.Prime95CompletedEvent -= completed;
            prime95.OutputEvent.Prime95OutputEvent -= output;
            Assert.Equal(Prime95States.PASSED, prime95.GetState());
            Assert.True(score > 0);
            Assert.Contains(lines, l => l.StartsWith("Best time for "));
        }

        [Fact]
        public void StopThreadsStopsTheWorkersWithoutScores()
        {
            bool scored = false;
            var prime95 = Prime95.Prime95.Initialize();
            Prime95.ThreadCompletedDelegate completed = (s_size, l_size, s_it, l_it, s_best, l_best, s_weight, sc) => scored = true;
            prime95.OutputEvent.Prime95CompletedEvent += completed;
            prime95.Benchmark();
            prime95.StopThreads();
            Assert.Equal(Prime95States.STOPPED, prime95.GetState());
            Assert.False(scored);
            prime95.OutputEvent.Prime95CompletedEvent -= completed;
        }
    }
}
