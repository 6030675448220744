/*
 * Holds one MSR line from the simulator input: the address and value as text, plus numeric forms
 * that each setter refreshes through HexConverter.ToULong.
 */
namespace BravaRex.HardwareServices.SystemSimulator
{
    /*
     *  These are the input lines in the file per MSR address
     */
    public class RawMsrInput
    {
        private string addressStr = null;
        private string valueStr = null;
        

        public string Address 
        {
            get { return addressStr; }
            set
            {
                addressStr = value;
                // A parse failure propagates to the caller after addressStr already holds the new
                // text, leaving ActualAddress at its old value.
                ActualAddress = HexConverter.ToULong(value);
            }
        }

        public string Value
        {
            get { return valueStr; }
            set
            {
                valueStr = value;
                ActualValue = HexConverter.ToULong(value);
            }
        }

        public ulong ActualAddress { get; private set; }

        public ulong ActualValue { get; private set; }
    }
}
