/*
 * One profile control value, keyed by control id: raw value, precision and decimal formatted
 * value.
 */
namespace BravaRex.HardwareAccess
{
    public class XmpControlData
    {
        public uint ControlId { get; set; }
        public uint Precision { get; set; }
        public uint Value { get; set; }
        public decimal FormattedValue { get; set; }
    }
}
