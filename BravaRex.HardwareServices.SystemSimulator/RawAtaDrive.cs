/*
 * Holds one ATA drive's model, serial number and firmware revision as plain string properties for
 * serialization; no value is checked or converted, so null or empty strings are stored as given.
 */
namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// Used for serialization of the raw ata drive data
    /// </summary>
    public class RawAtaDrive
    {
        private string driveModel;
        private string serialNum;
        private string firmwareRev;

        public string DriveModel
        {
            get
            {
                return this.driveModel;
            }

            set
            {
                this.driveModel = value;
            }
        }

        /// <summary>
        /// RawAtaInput.SerialNum is documented to match this value, but nothing here enforces it.
        /// </summary>
        public string SerialNum
        {
            get
            {
                return this.serialNum;
            }

            set
            {
                this.serialNum = value;
            }
        }

        public string FirmwareRev
        {
            get
            {
                return this.firmwareRev;
            }

            set
            {
                this.firmwareRev = value;
            }
        }
    }
}
