namespace BravaRex.HardwareServices
{
    public class SensorHardwareData : ISensorHardwareData
    {
        public uint MonitorId { get; set; }

        public int Type { get; set; }

        public byte Index { get; set; }

        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
    }
}
