using System.Linq;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /*
     * This is filled out by the UI and loaded in from the file
     */
    public class MsrOverload
    {
        // 0-based field in the 2-dimensional array
        public string Field
        {
            get;
            set;
        }

        private string valueStr = string.Empty;
        public string Value
        {
            get { return valueStr; }
            set
            {
                // The text is stored before conversion, which has no catch here. If ToULong
                // throws, Value holds the new text while ActualValue keeps the old number.
                valueStr = value;
                ActualValue = HexConverter.ToULong(value);
            }
        }

        public ulong ActualValue { get; private set; }
    }
}
