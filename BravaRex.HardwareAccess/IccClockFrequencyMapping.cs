/*
 * Pairs a displayed frequency with the frequency to write and a set of frequencies that match it.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public class IccClockFrequencyMapping
    {
        public decimal DisplayFrequency { get; set; }
        public decimal WriteFrequency { get; set; }
        public IEnumerable<decimal> MatchFrequencies { get; set; }
    }
}
