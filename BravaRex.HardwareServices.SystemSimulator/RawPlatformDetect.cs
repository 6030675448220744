using PlatformDetection;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /*
     * Should be simple, just enough information to construct a
     * PlatformInfo object via PlatformDetector routines.  
     * In other words, I don't think I need another 'envelope' to 
     * store these in, since they are pre-packaged enough.
     */
    public class RawPlatformDetect
    {
        public bool IsXtuSupported { get; set; }

        public bool IsiGfxPresent { get; set; }

        public PlatformType TypeOfPlatform { get; set; }

        public PlatformName Platform { get; set; }

        public ProcessorName Processor { get; set; }
    }
}
