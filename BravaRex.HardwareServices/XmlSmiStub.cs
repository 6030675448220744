using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The SMI service where there is no BIOS driver: no settings to read, and writes fail as with a closed driver.
    /// </summary>
    public class XmlSmiStub : ISmiHardwareService
    {
        private readonly List<SmiDriverRecord> hardwareRecords = new List<SmiDriverRecord>();

        /// <param name="xmlFile">The XML data file of the older simulator, which BasicSystemSimulator replaced:
        /// callers pass null and nothing is read.</param>
        public XmlSmiStub(string xmlFile)
        {
        }

        public List<SmiDriverRecord> HardwareRecords
        {
            get { return this.hardwareRecords; }
        }

        public void SetSmiAddress(uint smiAddress)
        {
        }

        /// <returns>null, the SMI service's answer when there is nothing to read</returns>
        public byte[] ReadValues()
        {
            return null;
        }

        /// <returns>1, the SMI service's answer for a missing driver</returns>
        public uint WriteValues(byte[] writeBuffer)
        {
            Log.LogWarning("SMI write ignored: there is no BIOS driver");
            return 1;
        }
    }
}
