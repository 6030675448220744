namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using BravaRex.Common;

    /// <summary>
    /// Runs a stress test's executable for a duration while checking the package temperature and the core frequency once a
    /// second, and reads the result lines it prints ("... check=pass" or "... check=fail").
    /// </summary>
    public abstract class StressTestBase
    {
        /// <summary>
        /// Package temperature (degrees Celsius) at which the processor throttles.
        /// </summary>
        private const decimal ThrottleTemperature = 100M;

        /// <summary>
        /// Guards the state.
        /// </summary>
        private readonly object sync = new object();

        private Process process;
        private DateTime startTime;
        private TimeSpan duration;
        private TimeSpan elapsedAtEnd;
        private Func<decimal?> temperatureRead;
        private Func<decimal?> frequencyRead;
        private decimal expectedFrequency;
        private decimal highestFrequency;
        private volatile bool resultFailed;
        private int resultsPassed;

        /// <summary>
        /// Gets the time the test has run.
        /// </summary>
        public TimeSpan TimeElapsed
        {
            get
            {
                lock (this.sync)
                {
                    if (this.TestState != StressTestState.Running)
                    {
                        return this.elapsedAtEnd;
                    }

                    TimeSpan elapsed = DateTime.Now - this.startTime;
                    return elapsed < this.duration ? elapsed : this.duration;
                }
            }
        }

        /// <summary>
        /// Gets the time left to run.
        /// </summary>
        public TimeSpan TimeRemaining
        {
            get { return this.duration - this.TimeElapsed; }
        }

        /// <summary>
        /// Gets the state of the test.
        /// </summary>
        public StressTestState TestState { get; private set; }

        /// <summary>
        /// Gets the folder of this assembly.
        /// </summary>
        protected static string PathToExecutingAssembly
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// Gets or sets the executable to run.
        /// </summary>
        protected string TestExecutablePath { get; set; }

        /// <summary>
        /// Gets or sets the integrity level (SID) meant for the executable; Windows only, not applied here.
        /// </summary>
        protected string ProcessPrivelegeLevel { get; set; }

        /// <summary>
        /// Starts the executable. The test fails on a failed result line, an exit code other than 0, or no start; it is
        /// stopped as ThrottleDetected at the throttle temperature; after the duration, it completes, or fails with
        /// FrequencyReqdNotMet when frequency checks are on and the core frequency never reached the expected frequency.
        /// </summary>
        /// <param name="duration">How long to run.</param>
        /// <param name="procTempRead">Reads the package temperature; null for no thermal check.</param>
        /// <param name="expectedTurboFreqMHz">The expected core frequency in MHz.</param>
        /// <param name="freqRead">Reads the core frequency in MHz; null for no frequency check.</param>
        public void Start(TimeSpan duration, Func<decimal?> procTempRead, decimal expectedTurboFreqMHz, Func<decimal?> freqRead)
        {
            lock (this.sync)
            {
                this.duration = duration;
                this.temperatureRead = procTempRead;
                this.frequencyRead = freqRead;
                this.expectedFrequency = expectedTurboFreqMHz;
                this.highestFrequency = 0;
                this.resultFailed = false;
                this.resultsPassed = 0;
                this.startTime = DateTime.Now;
                this.TestState = StressTestState.Running;
                try
                {
                    List<string> args = this.GetProcessArgs();
                    this.process = new Process { StartInfo = new ProcessStartInfo(this.TestExecutablePath, string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true } };
                    this.process.OutputDataReceived += this.OnOutput;
                    this.process.Start();
                    this.process.BeginOutputReadLine();
                    Log.LogInformation("Stress test started: {0} {1}", this.TestExecutablePath, string.Join(" ", args));
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Unable to start stress test " + this.TestExecutablePath);
                    this.Finish(StressTestState.Failed);
                    return;
                }

                // A thread of its own: the checks must not wait behind a busy thread pool.
                new Thread(this.CheckEverySecond) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Stops a running test.
        /// </summary>
        public virtual void Cancel()
        {
            lock (this.sync)
            {
                if (this.TestState == StressTestState.Running)
                {
                    this.Finish(StressTestState.Cancelled);
                }
            }
        }

        /// <summary>
        /// Gets the arguments of the executable.
        /// </summary>
        /// <returns>The arguments, joined with spaces.</returns>
        protected abstract List<string> GetProcessArgs();

        /// <summary>
        /// Reads a monitor; null when it fails.
        /// </summary>
        private static decimal? Read(Func<decimal?> read)
        {
            try
            {
                return read == null ? null : read();
            }
            catch (Exception e)
            {
                Log.LogError(e, "Stress test monitor read failed");
                return null;
            }
        }

        /// <summary>
        /// Takes in a result line of the executable.
        /// </summary>
        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null && e.Data.Contains("check="))
            {
                Log.LogInformation("Stress test result: {0}", e.Data);
                if (e.Data.Contains("check=fail"))
                {
                    this.resultFailed = true;
                }
                else
                {
                    Interlocked.Increment(ref this.resultsPassed);
                }
            }
        }

        /// <summary>
        /// Runs the checks once a second while the test runs.
        /// </summary>
        private void CheckEverySecond()
        {
            while (this.TestState == StressTestState.Running)
            {
                Thread.Sleep(1000);
                this.Check();
            }
        }

        /// <summary>
        /// Checks the results, the temperature, the frequency and the time.
        /// </summary>
        private void Check()
        {
            lock (this.sync)
            {
                if (this.TestState != StressTestState.Running)
                {
                    return;
                }

                decimal? frequency = Read(this.frequencyRead);
                if (frequency > this.highestFrequency)
                {
                    this.highestFrequency = frequency.Value;
                }

                bool exited = this.process.WaitForExit(0);
                if (exited)
                {
                    this.process.WaitForExit();
                }

                if (this.resultFailed || (exited && this.process.ExitCode != 0))
                {
                    this.Finish(StressTestState.Failed);
                }
                else if (Read(this.temperatureRead) >= ThrottleTemperature)
                {
                    this.Finish(StressTestState.ThrottleDetected);
                }
                else if (exited || DateTime.Now - this.startTime >= this.duration)
                {
                    this.Finish(this.frequencyRead != null && this.highestFrequency < this.expectedFrequency ? StressTestState.FrequencyReqdNotMet : StressTestState.Completed);
                }
            }
        }

        /// <summary>
        /// Ends the running test in the given state and stops the executable.
        /// </summary>
        private void Finish(StressTestState state)
        {
            this.elapsedAtEnd = this.TimeElapsed;
            this.TestState = state;
            try
            {
                if (this.process != null && !this.process.HasExited)
                {
                    this.process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                // It has just exited.
            }

            if (this.process != null)
            {
                this.process.Dispose();
            }

            Log.LogInformation("Stress test ended: {0} after {1}, {2} results passed, highest frequency {3} MHz", state, this.elapsedAtEnd, this.resultsPassed, this.highestFrequency);
        }
    }
}
