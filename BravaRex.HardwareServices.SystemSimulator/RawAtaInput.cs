using System.Linq;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// Serialized data input from the driver file, used to configure the hardware 
    /// simulator.
    /// </summary>
    public class RawAtaInput
    {
        private string serial;
        private string command;
        private string addressStr;
        private string valueStr;

        /// <summary>
        /// This should match the serial member of the RawAtaDrive class
        /// </summary>
        public string SerialNum
        {
            get
            {
                return this.serial;
            }
            set
            {
                this.serial = value;
            }
        }

        /// <summary>
        /// The IOCTL I/O control code as a string, match the code with read/write and ioctl types
        /// </summary>
        public string Command
        {
            get
            {
                return this.command;
            }
            set
            {
                this.command = value;
                this.ActualCommand = HexConverter.ToUInt32(value);
            }
        }

        /// <summary>
        /// The IOCTL I/O control code expected 
        /// </summary>
        public uint ActualCommand { get; private set; }

        /// <summary>
        /// The port address in hexadecimal form not including any header such as 0x for the address
        /// to be read.  This is the expected input when matching a request
        /// </summary>
        public string Address
        {
            get
            {
                return this.addressStr;
            }
            set
            {
                this.addressStr = value;
                this.ActualAddress = HexConverter.ToULong(string.IsNullOrEmpty(value) ? value : "0x" + value);
            }
        }

        /// <summary>
        /// The actual unsigned long value of the input address
        /// </summary>
        public ulong ActualAddress { get; private set; }

        /// <summary>
        /// The value to be written to address as a hexadecimal string not including any
        /// 0x or other headers
        /// </summary>
        public string Value
        {
            get
            {
                return this.valueStr;
            }

            set
            {
                this.valueStr = value;
                this.ActualValue = HexConverter.ToULong(string.IsNullOrEmpty(value) ? value : "0x" + value);
            }
        }

        /// <summary>
        /// The actual value calculated from the input string
        /// </summary>
        public ulong ActualValue { get; private set; }
    }
}
