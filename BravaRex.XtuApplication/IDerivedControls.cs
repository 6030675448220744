namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;

    /// <summary>
    /// Defines an interface that will provide a collection of derived controls based upon the
    /// state of the current tuning affairs
    /// </summary>
    public interface IDerivedControls
    {
        /// <summary>
        /// Gets a collection of derived controls
        /// </summary>
        IEnumerable<ProposableTuningControl> AvailableControls { get; }

        /// <summary>
        /// Derives a control based upon the specified tuning state
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if tuningControls or xmpAccess is null</exception>
        /// <param name="tuningControls">Tuning state of the system</param>
        /// <param name="xmpAccess">Xmp access interface used to acquire XMP profile data</param>
        /// <param name="platformInfo">Instance of the platform information class used to read PlatformFlags</param>
        /// <returns>Enumerable list of proposable tuning controls that have been derived</returns>
        IEnumerable<ProposableTuningControl> UpdateDerivedControls(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess, IPlatformInformation platformInfo);
    }
}
