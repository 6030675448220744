namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// This class represents an override for an SMI operation and will match only if
    /// the id and value match
    /// </summary>
    public class SmiOverload
    {
        /// <summary>
        /// Both strings start empty, and the Actual values stay 0 until a setter runs.
        /// </summary>
        string valueStr = string.Empty;
        string controlIdValue = string.Empty;

        /// <summary>
        /// A hex string not including 0x or any other header information
        /// for the setting id
        /// </summary>
        public string Id
        {
            get
            {
                return controlIdValue;
            }

            set
            {
                controlIdValue = value;
                // This parses into a ulong, unlike the uint mailbox fields, so ids wider than 32
                // bits are kept. The text is stored first, so a failed parse leaves Id and
                // ActualId out of step.
                ActualId = HexConverter.ToULong(value);
            }
        }

        /// <summary>
        /// The actual id value for the override calculated
        /// </summary>
        public ulong ActualId { get; private set; }

        /// <summary>
        /// The value as a hex string not including 0x or any other headers to
        /// be used for an SMI write operation
        /// </summary>
        public string Value
        {
            get
            {
                return valueStr;
            }

            set
            {
                valueStr = value;
                ActualValue = HexConverter.ToULong(value);
            }
        }

        /// <summary>
        /// The actual value for the id
        /// </summary>
        public ulong ActualValue { get; private set; }
    }
}
