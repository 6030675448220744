using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices.ThermalInterfacing
{
    /// <summary>
    /// The fan speed control (FSC) library: sensors by type (FscConstants) and index, fan controllers and their duty
    /// cycles. Each call answers whether it succeeded; where the library is missing, the call throws DllNotFoundException.
    /// </summary>
    public class NativeMethods
    {
        private const string FscLibrary = "Fsc.dll";

        public bool BeginConfiguration()
        {
            return FscBeginConfiguration();
        }

        /// <param name="mode">FscConstants.ApplyConfigMode or DiscardConfigMode</param>
        public bool EndConfiguration(int mode)
        {
            return FscEndConfiguration(mode);
        }

        public bool SetDutyAuto(byte controller)
        {
            return FscSetDutyAuto(controller);
        }

        public bool SetDutyManual(byte controller, decimal duty)
        {
            return FscSetDutyManual(controller, (double)duty);
        }

        public bool GetSensorState(int type, byte index, out int state, out decimal value)
        {
            double reading;
            bool status = FscGetSensorState(type, index, out state, out reading);
            value = (decimal)reading;
            return status;
        }

        public bool BeginMonitoring()
        {
            return FscBeginMonitoring();
        }

        public bool EndMonitoring()
        {
            return FscEndMonitoring();
        }

        public bool GetControllerCount(out byte count)
        {
            return FscGetControllerCount(out count);
        }

        public bool GetControllerAttributes(byte index, out int attributes)
        {
            return FscGetControllerAttributes(index, out attributes);
        }

        public bool GetDutyCycle(byte index, out bool automatic, out decimal duty)
        {
            double reading;
            bool status = FscGetDutyCycle(index, out automatic, out reading);
            duty = (decimal)reading;
            return status;
        }

        public bool GetSensorCount(int type, out byte count)
        {
            return FscGetSensorCount(type, out count);
        }

        /// <param name="usage">The sensor's usage, which FscConstants maps to a monitor id.</param>
        public bool GetSensorAttributes(int type, byte index, out int usage, out bool isController)
        {
            return FscGetSensorAttributes(type, index, out usage, out isController);
        }

        public bool GetSensorThresholds(int type, byte index, out decimal minimum, out decimal maximum)
        {
            double low, high;
            bool status = FscGetSensorThresholds(type, index, out low, out high);
            minimum = (decimal)low;
            maximum = (decimal)high;
            return status;
        }

        [DllImport(FscLibrary)]
        private static extern bool FscBeginConfiguration();

        [DllImport(FscLibrary)]
        private static extern bool FscEndConfiguration(int mode);

        [DllImport(FscLibrary)]
        private static extern bool FscSetDutyAuto(byte controller);

        [DllImport(FscLibrary)]
        private static extern bool FscSetDutyManual(byte controller, double duty);

        [DllImport(FscLibrary)]
        private static extern bool FscGetSensorState(int type, byte index, out int state, out double value);

        [DllImport(FscLibrary)]
        private static extern bool FscBeginMonitoring();

        [DllImport(FscLibrary)]
        private static extern bool FscEndMonitoring();

        [DllImport(FscLibrary)]
        private static extern bool FscGetControllerCount(out byte count);

        [DllImport(FscLibrary)]
        private static extern bool FscGetControllerAttributes(byte index, out int attributes);

        [DllImport(FscLibrary)]
        private static extern bool FscGetDutyCycle(byte index, out bool automatic, out double duty);

        [DllImport(FscLibrary)]
        private static extern bool FscGetSensorCount(int type, out byte count);

        [DllImport(FscLibrary)]
        private static extern bool FscGetSensorAttributes(int type, byte index, out int usage, out bool isController);

        [DllImport(FscLibrary)]
        private static extern bool FscGetSensorThresholds(int type, byte index, out double minimum, out double maximum);
    }
}
