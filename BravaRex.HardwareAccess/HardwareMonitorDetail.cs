/*
 * Holds one monitor reading: an id, a raw hardware value, and its decimal value with minimum and
 * maximum.
 */
namespace BravaRex.HardwareAccess
{
    public class HardwareMonitorDetail
    {
        public uint Id { get; set; }
        public uint HardwareValue { get; set; }
        public decimal Value { get; set; }
        public decimal MinimumValue { get; set; }
        public decimal MaximumValue { get; set; }
    }
}
