/*
 * Holds one mailbox exchange as strings: read and write command codes, two parameters and an
 * expected return. Each setter stores its string and then converts it with HexConverter.ToUInt32
 * into the matching Actual property, so each number follows the last string set. Unlike
 * RawAtaInput, no "0x" prefix is added before converting, so the strings reach the converter
 * exactly as given.
 */
namespace BravaRex.HardwareServices.SystemSimulator
{
    public class RawMailboxInput
    {
        private string readCommand;
        private string writeCommand;
        private string param1;
        private string param2;
        private string expectedReturn;

        public string ReadCommand
        {
            get
            {
                return this.readCommand;
            }

            set
            {
                this.readCommand = value;
                this.ActualReadCommand = HexConverter.ToUInt32(value);
            }
        }

        /// <summary>
        /// The setter is private, so only ReadCommand can change this; to change the number, set
        /// the string.
        /// </summary>
        public uint ActualReadCommand { get; private set; }

        public string WriteCommand
        {
            get
            {
                return this.writeCommand;
            }

            set
            {
                this.writeCommand = value;
                this.ActualWriteCommand = HexConverter.ToUInt32(value);
            }
        }

        public uint ActualWriteCommand { get; private set; }

        public string Param1
        {
            get
            {
                return this.param1;
            }

            set
            {
                this.param1 = value;
                this.ActualParam1 = HexConverter.ToUInt32(value);
            }
        }

        public uint ActualParam1 { get; private set; }

        public string Param2
        {
            get
            {
                return this.param2;
            }

            set
            {
                this.param2 = value;
                this.ActualParam2 = HexConverter.ToUInt32(value);
            }
        }

        public uint ActualParam2 { get; private set; }

        public string ExpectedReturn
        {
            get
            {
                return this.expectedReturn;
            }

            set
            {
                this.expectedReturn = value;
                // The expected return is stored as a 32-bit value, the same width as the command
                // codes and parameters.
                this.ActualExpectedReturn = HexConverter.ToUInt32(value);
            }
        }

        public uint ActualExpectedReturn { get; private set; }
    }
}
