/*
 * Per-control entry that ProposeChange and DiscardChanges return, giving the control's id, its
 * resulting value and whether it is enabled.
 */
namespace BravaRex.Core
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs are currently not compared")]
    public struct XtuTuningProposalResult
    {
        public uint Id { get; set; }

        public decimal Value { get; set; }

        public bool Enabled { get; set; }
    }
}
