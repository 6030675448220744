using System.Linq;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /*
     * These inputs model the raw data input from XML.
     * 
     * It could go through and represent data loaded from file,
     * or even from the domain models from HardwareWCF if the raw values
     * are applicable (this model does not work for PECI).
     */
    public class RawDiscreteInput
    {
        private string valueStr = null;
        private string displayStr = null;

        public string BiosValue 
        {
            get { return valueStr; }
            set
            {
                // The text is stored first and a parse failure throws from the setter. That leaves
                // the new text beside the old ActualBiosValue.
                valueStr = value;
                ActualBiosValue = HexConverter.ToUInt32(value);
            }
        }

        public string DisplayValue
        {
            get { return displayStr; }
            set
            {
                displayStr = value;
                ActualDisplayValue = HexConverter.ToUInt32(value);
            }
        }

        /// <summary>
        /// Public setters let these numbers be set directly, after which they no longer match the
        /// stored strings.
        /// </summary>
        public uint ActualDisplayValue { get; set; }

        public uint ActualBiosValue { get; set; }
    }
}
