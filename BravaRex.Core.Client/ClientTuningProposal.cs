namespace BravaRex.Core.Client
{
    /// <summary>
    /// A value proposed for a tuning control.
    /// </summary>
    public class ClientTuningProposal
    {
        /// <summary>
        /// Gets or sets the identifier of the control.
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Gets or sets the proposed value.
        /// </summary>
        public decimal Value { get; set; }
    }
}
