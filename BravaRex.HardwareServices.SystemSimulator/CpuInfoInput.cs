using System;
using System.Linq;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /*
     * For use with simulating a CPU INFO interface.
     * 
     * The UI can bind to this class, but typically
     * is should not.  This type is conceptually what a
     * file will look like.  The UI accesses the properties
     * that it needs, another type must be used to move the
     * data from the UI into actual values that other types will
     * access.
     * 
     * Another type can then use this class as a container in 
     * which to store the data while it is being manipulated, or 
     * for practical purposes, it doesn't need to be manipulated at
     * all, the other type can just read the value that is there
     * at initialization time more or less.
     * 
     * Or, this type can bind to the UI directly, and
     * manage the manipulation of the data.  Overkill for
     * now.
     */
    public class CpuInfoInput
    {
        /// <summary>
        /// The raw text is stored before conversion, so Value always holds the last text assigned,
        /// even when that text does not parse.
        /// </summary>
        public uint CpuInfoType { get; set; }

        private string valueStr = null;
        public string Value
        {
            get { return valueStr; }
            set
            {
                try
                {
                    valueStr = value;
                    // Any parse failure is swallowed and ActualValue keeps its previous number.
                    // Null or empty text sets it to 0, and "0x1F" gives 31.
                    ActualValue = HexConverter.ToUInt32(value);
                }
                catch
                {
                    // do nothing for conversion, ok if it fails
                }
            }
        }

        public uint ActualValue { get; private set; }

        public uint Index { get; set; }
    }
}
