// Stand-in for the Prime95 engine "Module1": the native Prime95 code that was linked into the
// original mixed-mode wrapper assembly, with only the members Prime95/Prime95.cs uses.
// It reads this machine's processor and memory facts (/proc/cpuinfo, /proc/meminfo, the sysfs
// cache size, Environment.ProcessorCount). Its benchmark runs on one worker thread per logical
// CPU, times real complex FFTs (forward and inverse, checked for round-off) of a size that fits
// the L2 cache and of one well beyond it, and reports as the engine did by calling back into the
// wrapper: FireEvent (output lines) and FireEvent2 (the result). The wrapper is in the assembly
// above this one, so it is found by name.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Prime95
{
    /// <summary>Machine facts and the benchmark workers of the Prime95 engine.</summary>
    public static class Module1
    {
        private const int PhaseMilliseconds = 1000;
        private const double SmallWeight = 0.5;
        private const double MaxRoundOff = 1e-9;
        private static Thread[] workers = new Thread[0];
        private static int active, finishing;
        private static volatile bool stopRequested, failed;
        private static int[] smallIts, largeIts;
        private static double[] smallBest, largeBest, rates;
        private static string resultsFile = "results.txt";

        public static uint NUM_CPUS, CPU_HYPERTHREADS;
        /// <summary>L2 cache size in KB, -1 if unknown.</summary>
        public static int CPU_L2_CACHE_SIZE;
        public static volatile bool ThreadsFailed, ThreadsPassed, ThreadsStopped;

        static Module1()
        {
            var cpuinfo = Lines("/proc/cpuinfo");
            uint siblings = Field(cpuinfo, "siblings"), cores = Field(cpuinfo, "cpu cores");
            CPU_HYPERTHREADS = cores > 0 ? Math.Max(1, siblings / cores) : 1;
            NUM_CPUS = Math.Max(1, (uint)Environment.ProcessorCount / CPU_HYPERTHREADS);
            const string caches = "/sys/devices/system/cpu/cpu0/cache";
            var l2 = Directory.Exists(caches) ? Directory.GetDirectories(caches, "index*")
                .FirstOrDefault(d => Lines(Path.Combine(d, "level")).FirstOrDefault() == "2") : null;
            uint size = l2 != null ? Number(File.ReadAllText(Path.Combine(l2, "size"))) : Field(cpuinfo, "cache size");
            CPU_L2_CACHE_SIZE = size > 0 ? (int)size : -1;
        }

        /// <summary>Number of benchmark worker threads still running.</summary>
        public static uint WORKER_THREADS_ACTIVE
        {
            get { return (uint)Volatile.Read(ref active); }
        }

        /// <summary>Names the engine's files in the current directory (-1: default names).</summary>
        public static void nameAndReadIniFiles(int named_ini_files)
        {
            resultsFile = Path.GetFullPath(named_ini_files < 0 ? "results.txt" : "results" + named_ini_files + ".txt");
        }

        /// <summary>Physical memory in MB.</summary>
        public static uint physical_memory()
        {
            return Field(Lines("/proc/meminfo"), "MemTotal") / 1024;
        }

        /// <summary>The desired memory in MB, limited to what is available now.</summary>
        public static uint GetSuggestedMemory(uint nDesiredMemory)
        {
            return Math.Min(nDesiredMemory, Field(Lines("/proc/meminfo"), "MemAvailable") / 1024);
        }

        /// <summary>Starts the benchmark workers; the result comes through the wrapper's FireEvent2.</summary>
        public static void LaunchBench()
        {
            if (WORKER_THREADS_ACTIVE > 0)
                return;
            int count = (int)(NUM_CPUS * CPU_HYPERTHREADS);
            int smallK = 1;
            while (smallK * 2 * 32 <= Math.Max(CPU_L2_CACHE_SIZE, 256))
                smallK *= 2;
            stopRequested = failed = ThreadsFailed = ThreadsPassed = ThreadsStopped = false;
            smallIts = new int[count];
            largeIts = new int[count];
            smallBest = new double[count];
            largeBest = new double[count];
            rates = new double[count];
            active = finishing = count;
            workers = Enumerable.Range(0, count).Select(i => new Thread(() => Work(i, smallK, smallK * 32)) { IsBackground = true }).ToArray();
            foreach (var worker in workers)
                worker.Start();
        }

        /// <summary>Asks the workers to stop and waits for them.</summary>
        public static void stop_workers_for_escape()
        {
            stopRequested = true;
            foreach (var worker in workers.Where(w => w != Thread.CurrentThread))
                worker.Join();
        }

        private static void Work(int index, int smallK, int largeK)
        {
            int thread = index + 1;
            double rate = 0;
            for (int phase = 0; phase < 2 && !stopRequested && !failed; phase++)
            {
                int k = phase == 0 ? smallK : largeK, its = 0;
                double best = double.MaxValue;
                Report("FireEvent", thread, string.Format("Timing {0}K FFT length", k));
                var timer = new FftTimer(k * 1024, thread);
                var watch = Stopwatch.StartNew();
                for (; !stopRequested && (its == 0 || watch.ElapsedMilliseconds < PhaseMilliseconds); its++)
                {
                    double error, ms = timer.Run(out error);
                    if (error > MaxRoundOff)
                    {
                        Report("FireEvent", thread, string.Format("FATAL ERROR: Round off was {0:E2}, expected less than {1:E0}", error, MaxRoundOff));
                        failed = true;
                        break;
                    }
                    best = Math.Min(best, ms);
                }
                rate += (phase == 0 ? SmallWeight : 1 - SmallWeight) * k * its / watch.Elapsed.TotalSeconds;
                (phase == 0 ? smallIts : largeIts)[index] = its;
                (phase == 0 ? smallBest : largeBest)[index] = best;
                if (its > 0)
                    Report("FireEvent", thread, string.Format("Best time for {0}K FFT length: {1:F3} ms ({2} iterations)", k, best, its));
            }
            rates[index] = rate;
            if (Interlocked.Decrement(ref finishing) == 0)
                Finish(smallK, largeK);
            Interlocked.Decrement(ref active);
        }

        private static void Finish(int smallK, int largeK)
        {
            ThreadsStopped = stopRequested;
            ThreadsFailed = !stopRequested && failed;
            ThreadsPassed = !stopRequested && !failed;
            if (!ThreadsPassed)
            {
                Report("FireEvent", 0, stopRequested ? "Benchmark stopped." : "Benchmark failed: hardware failure detected.");
                return;
            }
            int sIt = smallIts.Sum(), lIt = largeIts.Sum();
            double sBest = smallBest.Min(), lBest = largeBest.Min(), score = rates.Sum();
            File.AppendAllText(resultsFile, string.Format("[{0:G}] Benchmark on {1} threads: {2}K FFT best {3:F3} ms, {4}K FFT best {5:F3} ms, score {6:F0}{7}",
                DateTime.Now, rates.Length, smallK, sBest, largeK, lBest, score, Environment.NewLine));
            Report("FireEvent2", smallK, largeK, sIt, lIt, sBest, lBest, SmallWeight, score);
        }

        private static void Report(string method, params object[] args)
        {
            var wrapper = Type.GetType("Prime95.Prime95, BravaRex.Xtu");
            var instance = wrapper == null ? null : wrapper.GetMethod("GetInstance").Invoke(null, null);
            if (instance != null)
                wrapper.GetMethod(method).Invoke(instance, args);
        }

        private static string[] Lines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()).ToArray() : new string[0];
        }

        private static uint Field(string[] lines, string key)
        {
            var line = lines.FirstOrDefault(l => l.Split(':')[0].Trim() == key);
            return line == null ? 0 : Number(line.Substring(line.IndexOf(':') + 1));
        }

        private static uint Number(string text)
        {
            uint value;
            return uint.TryParse(new string(text.Trim().TakeWhile(char.IsDigit).ToArray()), out value) ? value : 0;
        }

        /// <summary>One FFT length: times a forward and inverse transform and measures the round-off.</summary>
        private sealed class FftTimer
        {
            private readonly double[] re, im, re0, im0, cos, sin;

            public FftTimer(int n, int seed)
            {
                var random = new Random(seed);
                this.re0 = Enumerable.Range(0, n).Select(i => random.NextDouble() - 0.5).ToArray();
                this.im0 = Enumerable.Range(0, n).Select(i => random.NextDouble() - 0.5).ToArray();
                this.re = new double[n];
                this.im = new double[n];
                this.cos = Enumerable.Range(0, n / 2).Select(i => Math.Cos(2 * Math.PI * i / n)).ToArray();
                this.sin = Enumerable.Range(0, n / 2).Select(i => Math.Sin(2 * Math.PI * i / n)).ToArray();
            }

            /// <summary>Returns the milliseconds taken; error is the largest difference from the input.</summary>
            public double Run(out double error)
            {
                Array.Copy(this.re0, this.re, this.re.Length);
                Array.Copy(this.im0, this.im, this.im.Length);
                var watch = Stopwatch.StartNew();
                this.Transform(false);
                this.Transform(true);
                watch.Stop();
                error = 0;
                for (int i = 0; i < this.re.Length; i++)
                    error = Math.Max(error, Math.Max(Math.Abs(this.re[i] - this.re0[i]), Math.Abs(this.im[i] - this.im0[i])));
                return watch.Elapsed.TotalMilliseconds;
            }

            private void Transform(bool inverse)
            {
                double[] re = this.re, im = this.im, cos = this.cos, sin = this.sin;
                int n = re.Length;
                double sign = inverse ? 1 : -1;
                for (int i = 1, j = 0; i < n; i++)
                {
                    int bit = n >> 1;
                    for (; (j & bit) != 0; bit >>= 1)
                        j ^= bit;
                    j ^= bit;
                    if (i < j)
                    {
                        double t = re[i]; re[i] = re[j]; re[j] = t;
                        t = im[i]; im[i] = im[j]; im[j] = t;
                    }
                }
                for (int len = 2; len <= n; len <<= 1)
                {
                    int half = len >> 1, step = n / len;
                    for (int i = 0; i < n; i += len)
                        for (int k = 0; k < half; k++)
                        {
                            double wr = cos[k * step], wi = sign * sin[k * step];
                            int a = i + k, b = a + half;
                            double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
                            re[b] = re[a] - xr;
                            im[b] = im[a] - xi;
                            re[a] += xr;
                            im[a] += xi;
                        }
                }
                if (inverse)
                    for (int i = 0; i < n; i++)
                    {
                        re[i] /= n;
                        im[i] /= n;
                    }
            }
        }
    }
}
