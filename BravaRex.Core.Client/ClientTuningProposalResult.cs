namespace BravaRex.Core.Client
{
    /// <summary>
    /// A control's value after a proposal or discard, and whether the control is enabled.
    /// </summary>
    public class ClientTuningProposalResult
    {
        /// <summary>
        /// Gets or sets the identifier of the control.
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Gets or sets the resulting value.
        /// </summary>
        public decimal Value { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the control is enabled.
        /// </summary>
        public bool Enabled { get; set; }
    }
}
