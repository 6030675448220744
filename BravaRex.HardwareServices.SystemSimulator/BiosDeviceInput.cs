/*
 * Holds one row of the [BIOS] simulation table. AslGenerator packs its fields into a 28-byte BUFF
 * record, and a Flags value of 1 gives the device real-time read and write branches.
 */
namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// Describes a BIOS device entry of the simulation.
    /// </summary>
    public class BiosDeviceInput
    {
        public uint Id { get; set; }

        public uint MinData { get; set; }

        public uint MaxData { get; set; }

        public uint Default { get; set; }

        public uint NumItems { get; set; }

        public uint MinDisplay { get; set; }

        public uint MaxDisplay { get; set; }

        public uint Precision { get; set; }

        public uint Flags { get; set; }

        public long SmiActiveValue { get; set; }

        public long RealtimeActiveValue { get; set; }

        public string Comment { get; set; }
    }
}
