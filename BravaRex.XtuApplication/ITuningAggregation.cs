namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.Common;

    /// <summary>
    /// Interface that describes a tuning aggregation layer to the host application. This layer
    /// is responsible for abstracting the underlying hardware implementation detaisl and presenting
    /// a common API. 
    /// </summary>
    public interface ITuningAggregation
    {
        /// <summary>
        /// Gets a collection of tuning controls available to the system
        /// </summary>
        IEnumerable<TuningControlData> TuningControls { get; }

        /// <summary>
        /// Writes a value to the tuning hardware
        /// </summary>
        /// <param name="controlId">The control id to write</param>
        /// <param name="value">Value to write</param>
        /// <param name="skipRealTime">Parameter that may be passed to drivers which support real-time stepping. Unsupported controls continue to function normall.</param>
        /// <returns>True on successful write. False otherwise</returns>
        bool Write(uint controlId, decimal value, bool skipRealTime);
    }
}
