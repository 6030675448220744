// Stand-in for the stress program PerfTuneStressTest.exe that the memory and graphics stress tests start (MemoryTest,
// GraphicsTest). "MEM hh:mm:ss kilobytes" writes patterns over a buffer of that size and reads them back; "GFX hh:mm:ss"
// draws frames of a fractal in software and compares each with the first. Until the time is up it prints one result
// line per pass ("pass 3: mode=MEM pattern=0x5555555555555555 kb=409600 errors=0 check=pass"); exit code 1 on any error.
namespace PerfTuneStressTest
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            bool memory = args[0] == "MEM";
            TimeSpan duration = TimeSpan.Parse(args[1], CultureInfo.InvariantCulture);
            ulong[] buffer = memory ? new ulong[long.Parse(args[2], CultureInfo.InvariantCulture) * 1024 / sizeof(ulong)] : null;
            ulong[] patterns = { 0, ulong.MaxValue, 0xAAAAAAAAAAAAAAAA, 0x5555555555555555, 1 };
            long expectedFrame = memory ? 0 : DrawFrame();
            bool allPassed = true;
            var watch = Stopwatch.StartNew();
            for (int pass = 1; watch.Elapsed < duration; pass++)
            {
                ulong pattern = patterns[pass % patterns.Length];
                long errors = memory ? CheckPattern(buffer, pattern) : (DrawFrame() == expectedFrame ? 0 : 1);
                allPassed &= errors == 0;
                Console.WriteLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "pass {0}: mode={1} pattern=0x{2:X16} kb={3} errors={4} check={5}",
                    pass,
                    args[0],
                    memory ? pattern : 0,
                    memory ? buffer.LongLength * sizeof(ulong) / 1024 : 0,
                    errors,
                    errors == 0 ? "pass" : "fail"));
            }

            return allPassed ? 0 : 1;
        }

        /// <summary>
        /// Writes the pattern (pattern 1 walks a one through each cell's bits, mixed with the cell's index), then counts the
        /// cells that do not read back the same.
        /// </summary>
        private static long CheckPattern(ulong[] buffer, ulong pattern)
        {
            for (long i = 0; i < buffer.LongLength; i++)
            {
                buffer[i] = pattern == 1 ? (1UL << (int)(i % 64)) ^ (ulong)i : pattern;
            }

            long errors = 0;
            for (long i = 0; i < buffer.LongLength; i++)
            {
                if (buffer[i] != (pattern == 1 ? (1UL << (int)(i % 64)) ^ (ulong)i : pattern))
                {
                    errors++;
                }
            }

            return errors;
        }

        /// <summary>
        /// Draws a 640x480 frame of the Mandelbrot set and returns a checksum of its pixels.
        /// </summary>
        private static long DrawFrame()
        {
            long checksum = 17;
            for (int y = 0; y < 480; y++)
            {
                for (int x = 0; x < 640; x++)
                {
                    double cr = (x / 213.0) - 2.0, ci = (y / 240.0) - 1.0, zr = 0, zi = 0;
                    int iterations = 0;
                    while (iterations < 255 && (zr * zr) + (zi * zi) < 4)
                    {
                        double t = (zr * zr) - (zi * zi) + cr;
                        zi = (2 * zr * zi) + ci;
                        zr = t;
                        iterations++;
                    }

                    checksum = unchecked((checksum * 31) + iterations);
                }
            }

            return checksum;
        }
    }
}
