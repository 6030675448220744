namespace BravaRex.Core.Client
{
    /// <summary>
    /// Client object for monitors
    /// </summary>
    public class ClientMonitor
    {
        /// <summary>
        /// Gets or sets the identifier of the monitor.
        /// </summary>
        /// <value>The id.</value>
        public uint Id
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the last reported value of the monitor.
        /// </summary>
        /// <value>The value.</value>
        public decimal Value
        {
            get;
            // Nothing here keeps Value between Minimum and Maximum; any decimal is stored as
            // given.
            set;
        }

        /// <summary>
        /// Gets or sets the name of the monitor.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the units of the monitor.
        /// </summary>
        /// <value>The units.</value>
        public string Units
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the format string for the value.
        /// </summary>
        /// <value>The format string.</value>
        public string FormatString
        {
            get;
            // Stored without any check; until set it stays null, as Name and Units do.
            set;
        }
        
        /// <summary>
        /// Gets or sets the minimum value for the monitor.
        /// </summary>
        /// <value>The minimum.</value>
        public decimal Minimum
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the maximum value for the monitor.
        /// </summary>
        /// <value>The maximum.</value>
        public decimal Maximum
        {
            get;
            // No check keeps Maximum at or above Minimum, and both start at zero until set.
            set;
        }
    }
}
