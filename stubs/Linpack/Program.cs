// Stand-in for the LINPACK benchmark executable (linpack_xeon64.exe) that the CPU and memory stress tests start
// (TestLinPac). It reads the input file that TestLinPac writes (two title lines, the number of problems, then one
// row each of problem sizes, leading dimensions, trials and alignments), solves random dense systems of those sizes
// by LU factorization with partial pivoting on OMP_NUM_THREADS threads, and prints one result line per trial:
// "trial 1: n=4096 lda=4096 seconds=20.512 gflops=2.236 residual=0.0213 check=pass".
// A trial passes when the normalized residual |Ax-b| / (|A| |x| n eps) stays below 16. Exit code 1 if any failed.
namespace Linpack
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            string[] lines = File.ReadAllLines(args[0]).Select(l => l.Trim()).ToArray();
            int problems = int.Parse(lines[2], CultureInfo.InvariantCulture);
            long[][] rows = Enumerable.Range(3, 3).Select(i => lines[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => long.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
            int threads;
            if (!int.TryParse(Environment.GetEnvironmentVariable("OMP_NUM_THREADS"), out threads) || threads < 1)
            {
                threads = Environment.ProcessorCount;
            }

            var options = new ParallelOptions { MaxDegreeOfParallelism = threads };
            bool allPassed = true;
            int trial = 0;
            for (int p = 0; p < problems; p++)
            {
                int n = (int)rows[0][p];
                int lda = (int)Math.Max(rows[1][p], n);
                for (long t = 0; t < rows[2][p]; t++)
                {
                    trial++;
                    var watch = Stopwatch.StartNew();
                    double residual = Solve(n, lda, trial, threads, options);
                    double seconds = watch.Elapsed.TotalSeconds;
                    bool passed = residual < 16.0;
                    allPassed &= passed;
                    Console.WriteLine(string.Format(
                        CultureInfo.InvariantCulture,
                        "trial {0}: n={1} lda={2} seconds={3:F3} gflops={4:F3} residual={5:G4} check={6}",
                        trial,
                        n,
                        lda,
                        seconds,
                        ((2.0 / 3.0 * n * n * n) + (2.0 * n * n)) / seconds / 1e9,
                        residual,
                        passed ? "pass" : "fail"));
                }
            }

            return allPassed ? 0 : 1;
        }

        /// <summary>
        /// Solves one random system of order n and returns its normalized residual.
        /// </summary>
        private static double Solve(int n, int lda, int seed, int threads, ParallelOptions options)
        {
            double[][] a = new double[n][];
            for (int i = 0; i < n; i++)
            {
                a[i] = new double[lda];
                Fill(a[i], n, seed, i);
            }

            double[] b = new double[n];
            Fill(b, n, seed, -1);
            double[] rhs = (double[])b.Clone();

            for (int k = 0; k < n - 1; k++)
            {
                int pivot = k;
                for (int i = k + 1; i < n; i++)
                {
                    if (Math.Abs(a[i][k]) > Math.Abs(a[pivot][k]))
                    {
                        pivot = i;
                    }
                }

                double[] row = a[pivot];
                a[pivot] = a[k];
                a[k] = row;
                double value = b[pivot];
                b[pivot] = b[k];
                b[k] = value;
                int col = k;
                Parallel.ForEach(Partitioner.Create(k + 1, n, Math.Max(16, (n - k) / (4 * threads))), options, range =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        double factor = a[i][col] / row[col];
                        Eliminate(a[i], row, factor, col + 1, n);
                        b[i] -= factor * b[col];
                    }
                });
            }

            double[] x = new double[n];
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = b[i];
                double[] row = a[i];
                for (int j = i + 1; j < n; j++)
                {
                    sum -= row[j] * x[j];
                }

                x[i] = sum / row[i];
            }

            // Residual against the original matrix, generated again row by row.
            double[] original = new double[n];
            double normA = 0, normR = 0, normX = x.Max(v => Math.Abs(v));
            for (int i = 0; i < n; i++)
            {
                Fill(original, n, seed, i);
                double sum = -rhs[i], rowSum = 0;
                for (int j = 0; j < n; j++)
                {
                    sum += original[j] * x[j];
                    rowSum += Math.Abs(original[j]);
                }

                normR = Math.Max(normR, Math.Abs(sum));
                normA = Math.Max(normA, rowSum);
            }

            return normR / (normA * normX * n * 2.220446049250313e-16);
        }

        /// <summary>
        /// target[j] -= factor * source[j] for j in [from, to).
        /// </summary>
        private static unsafe void Eliminate(double[] target, double[] source, double factor, int from, int to)
        {
            fixed (double* t = target, s = source)
            {
                for (int j = from; j < to; j++)
                {
                    t[j] -= factor * s[j];
                }
            }
        }

        /// <summary>
        /// Fills the first n entries with values in [-0.5, 0.5) that depend only on the seed and the row.
        /// </summary>
        private static void Fill(double[] target, int n, int seed, int row)
        {
            var random = new Random(unchecked((seed * 7919) + row));
            for (int j = 0; j < n; j++)
            {
                target[j] = random.NextDouble() - 0.5;
            }
        }
    }
}
