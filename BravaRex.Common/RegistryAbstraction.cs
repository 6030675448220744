namespace BravaRex.Common
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// The program's registry settings (Mono keeps the registry in a folder).
    /// </summary>
    public interface IRegistryAbstraction
    {
    }

    /// <summary>
    /// Reads the program's settings under HKEY_LOCAL_MACHINE\SOFTWARE\BravaRex\XTU.
    /// </summary>
    public class RegistryAbstraction : IRegistryAbstraction
    {
        private const string XtuKey = @"SOFTWARE\BravaRex\XTU";

        /// <summary>
        /// Gets the value HWBotFeaturesEnabled (1 switches the HWBot features on), 0 where it is not set.
        /// </summary>
        public static int HWBotFeaturesEnabled
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(XtuKey))
                {
                    return key == null ? 0 : Convert.ToInt32(key.GetValue("HWBotFeaturesEnabled", 0));
                }
            }
        }
    }
}
