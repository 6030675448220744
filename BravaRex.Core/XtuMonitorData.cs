/*
 * Describes one monitor as returned by GetMonitorIds: the id that GetValue takes, plus the minimum
 * and maximum of its values.
 */
namespace BravaRex.Core
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs are currently not compared")]
    public struct XtuMonitorData
    {
        public uint Id { get; set; }

        public decimal Minimum { get; set; }

        public decimal Maximum { get; set; }
    }
}
