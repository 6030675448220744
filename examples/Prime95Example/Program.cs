using System;
using System.Threading;
using Prime95States = Prime95.Prime95.Prime95States;

namespace Prime95Example
{
    /// <summary>Runs the Prime95 benchmark through the Prime95 wrapper, then starts it again and stops it.</summary>
    public static class Program
    {
        public static void Main()
        {
            var prime95 = Prime95.Prime95.Initialize((s_size, l_size, s_it, l_it, s_best, l_best, s_weight, score) =>
            {
                Console.WriteLine("Small FFT {0}K: {1} iterations, best {2:F3} ms", s_size, s_it, s_best);
                Console.WriteLine("Large FFT {0}K: {1} iterations, best {2:F3} ms", l_size, l_it, l_best);
                Console.WriteLine("Small FFT weight {0}, score {1:F0}", s_weight, score);
            });
            prime95.OutputEvent.Prime95OutputEvent += (thread, text) => Console.WriteLine("[worker {0}] {1}", thread, text);
            Console.WriteLine("Threads {0}, blend memory {1} MB, state {2}", prime95.ThreadCount, prime95.BlendMemory, prime95.GetState());

            prime95.Benchmark();
            Console.WriteLine("Benchmark started, state {0}", prime95.GetState());
            while (prime95.GetState() == Prime95States.RUNNING)
                Thread.Sleep(50);
            Console.WriteLine("Benchmark finished, state {0}", prime95.GetState());

            prime95.Benchmark();
            Thread.Sleep(300);
            Console.WriteLine("Benchmark started again, state {0}", prime95.GetState());
            prime95.StopThreads();
            Console.WriteLine("After StopThreads, state {0}", prime95.GetState());
        }
    }
}
