/*
 * Settable fan controller record: its ID, hardware index, and automatic or manual duty-cycle mode.
 */
namespace BravaRex.HardwareServices
{
    public class ControllerHardwareData : IControllerHardwareData
    {
        public uint FanControllerId { get; set; }

        public byte ControllerIndex { get; set; }

        public bool Automatic { get; set; }
        public decimal ManualDutyCycle { get; set; }
    }
}
