namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// This defines a class which allows access to private data fields of the RawPciRegisters
    /// class, these values can be tampered with to allow different configurations to be tried
    /// during a given test.
    /// </summary>
    public class RawPciAccessData
    {
        /// <summary>
        /// The address value to obtain the PCI data for
        /// </summary>
        public uint Address { get; set; }

        /// <summary>
        /// The value for the PCI address, this can be overloaded to change the value of the
        /// PCI address at run time to change the pci register values.
        /// </summary>
        public ulong DataValue { get; set; }
    }
}
