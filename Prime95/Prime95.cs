using System;

namespace Prime95
{
    public class Prime95
    {
        private static Prime95 Singleton = null;
        public Prime95Event OutputEvent;
        /// <summary>
        /// This is called when the object is initialized. It will setup default
        /// test parameters that are safe on this machine.Then you try
        /// calling StartTest()
        /// </summary>
        /// <param name="CompletedHandler"></param>
        public static Prime95 Initialize(ThreadCompletedDelegate CompletedHandler)
        {
            if (Singleton != null)
            {
                Singleton.OutputEvent.Prime95CompletedEvent += CompletedHandler;
                return Singleton;
            }

            Singleton = new Prime95();

            Module1.nameAndReadIniFiles(-1);
            Singleton.OutputEvent.Prime95CompletedEvent += CompletedHandler;
            if (Singleton.m_thread != -1)
                Singleton.m_thread = (int)(Module1.NUM_CPUS * Module1.CPU_HYPERTHREADS);
            return Singleton;
        }
        /// <summary>
        /// This is called when the object is initialized. It will setup default
        /// test parameters that are safe on this machine. Then you try
        /// calling StartTest()
        /// </summary>
        public static Prime95 Initialize()
        {
            if (Singleton != null)
                return Singleton;

            Singleton = new Prime95();

            Module1.nameAndReadIniFiles(-1);
            if (Singleton.m_thread != -1)
                Singleton.m_thread = (int)(Module1.NUM_CPUS * Module1.CPU_HYPERTHREADS);
            return Singleton;
        }
        public static Prime95 GetInstance()
        {
            return Singleton;
        }
        
        private Prime95()
        {
            m_state = Prime95States.NOTSTARTED;
            OutputEvent = new Prime95Event();
            //Setup default parameters for burnin/stresstest
            m_minfft = 8;
            m_maxfft = 4096;
            m_timefft = 15;
            int physRamTotal = (int) Module1.physical_memory();

            if (physRamTotal >= 2000)// cpu has at least 2.0GB of phys mem
            {
                m_blendmemory = (int)Module1.GetSuggestedMemory(1600);
                m_in_place_fft = 0;
            }else if (physRamTotal >= 500) // cpu has at least .5GB of phys mem
            {
                m_blendmemory = (int)Module1.GetSuggestedMemory((uint)physRamTotal - 256);
                m_in_place_fft = 0;
            }else if (physRamTotal >= 200) // cpu has at least 0.2GB of phys mem
            {
                m_blendmemory = (int)Module1.GetSuggestedMemory((uint)physRamTotal / 2);

                m_in_place_fft = 1;
                
            }else // cpu has at least 0.1GB of phys mem
            {
                m_blendmemory = 8;
                m_in_place_fft = 1;
            }
            m_memory = m_blendmemory;
           
        }
        public void FireEvent(int ThreadNum, string OutStuff)
        {
                OutputEvent.raise_Prime95OutputEvent(ThreadNum, OutStuff);
        }
        public void FireEvent2( int s_size, int l_size, int s_it,int l_it,double s_best,double l_best, double s_weight, double score)
        {
            OutputEvent.raise_Prime95CompletedEvent(s_size, l_size, s_it, l_it, s_best, l_best, s_weight, score);
        }
        public void Benchmark()
        {
            Module1.LaunchBench();
        }

        private int m_blendmemory;
        private int m_thread;
        private int m_minfft;
        private int m_maxfft;
        private int m_in_place_fft;
        private int m_memory;
        private int m_timefft;
        /// <summary>
        /// Sets prime95 to stop all threads
        /// </summary>
        public void StopThreads()
        {
            Module1.stop_workers_for_escape();
            m_state = Prime95States.STOPPED;
        }

        /// <summary>
        /// Sets up the test to run Small FFT handcrafted assembly.
        /// </summary>
        public void Setup_SmallFFT_Test()
        {
            //Aggressive sub test, will hit every fft size
            m_minfft = 8;
            if (Module1.CPU_L2_CACHE_SIZE <= 128)
            {
                m_maxfft = 8;
            }
            else if (Module1.CPU_L2_CACHE_SIZE <= 256)
            {
                m_maxfft = 16;
            }
            else if (Module1.CPU_L2_CACHE_SIZE <= 512)
            { m_maxfft = 32; }
            else
            { m_maxfft = 64; }

            m_in_place_fft = 1;
            m_memory = 0;
            m_timefft = 15;
        }
        /// <summary>
        /// Setup the In-Place FFT test that heats memory controller.
        /// </summary>
        public void Setup_InPLace_Test()
        {
            m_minfft = 128;
            m_maxfft = 1024;
            m_in_place_fft = 1;
            m_memory = 8;
            m_timefft = 15;
        }
        /// <summary>
        /// Setup the Blend Memory FFT Test. Aggressive and thorough
        /// </summary>
        public void Setup_Blend_Test()
        {
            m_minfft = 8;
            m_maxfft = 4096;
            m_in_place_fft = 0;
            m_memory = m_blendmemory;
            m_timefft = 15;
        }
        /// <summary>
        /// Gets the Current State of the Prime95 class
        /// </summary>
        /// <returns></returns>
        public Prime95States GetState()
        {
            if (Module1.WORKER_THREADS_ACTIVE > 0)
                return Prime95States.RUNNING;
            else if(Module1.ThreadsFailed)
                return Prime95States.FAILED;
            else if(Module1.ThreadsPassed)
                return Prime95States.PASSED;
            else if(Module1.ThreadsStopped)
                return Prime95States.STOPPED;

            

            return Prime95States.NOTSTARTED;
        }
        /// <summary>
        /// gets or sets amount of blend memory in MB
        /// </summary>
        public int BlendMemory
        {
            get
            {
                return m_blendmemory;
            }
            set
            {
                m_blendmemory = value;
            }
        }
        /// <summary>
        /// Gets or sets the number of threads to run simulataneously
        /// </summary>
        public int ThreadCount
        {
            get
            {
                return m_thread;
            }
            set
            {
                m_thread = value;
            }
        }
        /// <summary>
        /// The Minimum Fast Fourier Transform length used in the test
        /// </summary>
        public int MinFFt
        {
            get
            {
                return m_minfft;
            }
            set
            {
                m_minfft = value;
            }
        }
        /// <summary>
        /// Gets or sets the Maximum Fast Fourier Transform Length/Size
        /// </summary>
        public int MaxFFt
        {
            get
            {
                return m_maxfft;
            }
            set
            {
                m_maxfft = value;
            }
        }
        /// <summary>
        /// Gets or sets the use of In-Place FFT algorithm. 0 = not used, 1 = used
        /// </summary>
        public int InPlaceFFT
        {
            get
            {
                return m_in_place_fft;
            }
            set
            {
                m_in_place_fft = value;
            }
        }
        /// <summary>
        /// Will Return the Amount of memory used or trying to use
        /// </summary>
        public int Memory
        {
            get
            {
                return m_memory;
            }
            set
            {
                m_memory = value;
            }
        }
        /// <summary>
        /// gets or sets FFT Time in seconds.
        /// </summary>
        public int FFT_Time
        {
            get
            {
                return m_timefft;
            }
            set
            {
                m_timefft = value;
            }
        }
        /// <summary>
        /// gets the current Prime95 state
        /// </summary>
        public Prime95States State
        {
            get
            {
                return m_state;
            }
        }

        private Prime95States m_state;
        public enum Prime95States
        {
          NOTSTARTED,
          RUNNING,
          PASSED,
          FAILED,
          STOPPED
        } ;
      
    } 


}
