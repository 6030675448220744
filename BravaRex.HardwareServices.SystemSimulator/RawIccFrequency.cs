using System.Linq;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /*
     * Whereas in the 'real' model the Frequency is an array, in 
     * here it will be a single item, but the SaveToFile/LoadFromFile
     * routines will have to account for looping over the full array
     * of this values to get the correct state saved to / loaded from
     * file.
     */
    public class RawIccFrequency
    {
        /// <summary>
        /// Held as ulong, like the frequency fields of RawIccInput.
        /// </summary>
        public ulong Frequency { get; set; }
    }
}
