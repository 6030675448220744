namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using BravaRex.Common;

    /// <summary>
    /// Interface that describes dependencies between controls that will be
    /// post-processed after a control is written.
    /// </summary>
    public interface IDependencyResolution
    {
        /// <summary>
        /// Returns an updated list of dependency information
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if tuningState or tuningProposal are null</exception>
        /// <param name="tuningState">Current state of the tuning controls</param>
        /// <param name="tuningProposal">Proposed change; may be an empty collection but not null</param>
        /// <returns>List of dependency tuples detailing each change</returns>
        IEnumerable<DependencyItem> ResolveDependencies(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal);
    }
}
