namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;

    /// <summary>
    /// Ordering to apply control activation
    /// </summary>
    public interface IActivationOrdering
    {
        /// <summary>
        /// Orders activation of a change list
        /// </summary>
        /// <param name="changeList">List of controls to activate</param>
        /// <returns>List of controls, ordered in an appropriate activation order</returns>
        IEnumerable<ProposableTuningControl> OrderActivation(IEnumerable<ProposableTuningControl> changeList);
    }
}
