using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// System clocks.
    /// </summary>
    public class SystemClocks
    {
        /// <summary>
        /// The xtu tuning class.
        /// </summary>
        private ITuning xtuTuning;

        /// <summary>
        /// Initializes a new instance of the <see cref="BravaRex.XtuApplication.SystemClocks"/> class.
        /// </summary>
        /// <param name="tuning">ITuning class.</param>
        public SystemClocks(ITuning tuning)
        {
           Contract.Assert(tuning != null, "tuning should be null.");

            xtuTuning = tuning;
        }

        /// <summary>
        /// Gets the reference clock.
        /// </summary>
        /// <value>The reference clock.</value>
        public decimal ReferenceClock
        {
            get
            {
                if ((xtuTuning != null) && (xtuTuning.AvailableControls != null))
                {
                    var bclkControl = xtuTuning.AvailableControls.FirstOrDefault(c => c.ControlId == ControlId.BclkFreq);
                    if (bclkControl != null)
                    {
                        Log.LogInformation("System Clocks found valid BCLK implementation. Using reference frequency value of " + bclkControl.Active);
                        return bclkControl.Active;
                    }
                }

                Log.LogError("System Clocks found no valid BCLK implementation in bios.");
                return 100;
            }
        }
    }
}
