/*
 * Snapshot of one tuning control returned by GetControl and GetAllControls, keyed by the id that
 * proposals use. It holds the default, active, proposed and boot values side by side, along with a
 * reboot flag, the supported values, and read-only, enabled and realtime-only flags.
 */
namespace BravaRex.Core
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs are currently not compared")]
    public struct XtuTuningControl
    {
        public uint Id { get; set; }

        public decimal DefaultValue { get; set; }

        public decimal ActiveValue { get; set; }

        public decimal ProposedValue { get; set; }

        public decimal BootValue { get; set; }

        public bool RequiresReboot { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Does not matter")]
        public List<decimal> SupportedValues { get; set; }

        public bool ReadOnly { get; set; }

        public bool Enabled { get; set; }

        public bool RealtimeOnly { get; set; }
    }
}
