namespace BravaRex.HardwareServices.SystemSimulator
{
    /*
     * Works in a similar way to the RawDiscreteInput type,
     * In fact, the values are a direct one to one correspondence.
     */
    public class RawXmpInput
    {
        public uint Id { get; set; }

        public uint Precision { get; set; }

        /// <summary>
        /// Unlike RawDiscreteInput, this is already numeric and involves no text parsing.
        /// </summary>
        public uint DisplayValue { get; set; }
    }
}
