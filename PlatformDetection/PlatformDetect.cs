/*
 * Identifies the machine's processor platform, and whether a graphics device is present, by
 * reading Plug and Play device records through WMI, all inside the constructor. The constructor
 * first fills a static, cached WMI result set. It then parses PCI device IDs out of that set and
 * looks each one up in a fixed table of ID lists, copying platform, processor, type and XTU flag
 * from the first list that holds one. A second pass over the same cached records checks class
 * codes for a graphics device. The properties only return fields set during construction, so
 * nothing is queried afterwards.
 */
using BravaRex.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace PlatformDetection
{
    public class PlatformDetect : IPlatformDetect
    {
        #region Public Functions

        public PlatformDetect()
        {
            BravaRex.Common.Log.LogInformation("Initializing WMI Based Platform Detection");

            // Pairs each static ID list with the values to report when a collected device ID
            // appears in it; every entry sets XtuSupported, and only the three sandybridge entries
            // give Desktop or Mobile, the rest leaving TypeOfPlatform Unknown.
            var platformDeviceList = new[]
            {
                new { DeviceIds = bloomfieldDevices, Platform = PlatformName.Nehalem, Processor = ProcessorName.Bloomfield, TypeOfPlatform = PlatformType.Unknown, XtuSupported = true },
                new { DeviceIds = lynnClarksfieldDevices, Platform = PlatformName.Nehalem, Processor = ProcessorName.LynnfieldClarkfield, TypeOfPlatform = PlatformType.Unknown, XtuSupported = true },
                new { DeviceIds = clarkdaleDevices, Platform = PlatformName.Nehalem, Processor = ProcessorName.Clarkdale, TypeOfPlatform = PlatformType.Unknown, XtuSupported = true },
                new { DeviceIds = sandybridgeDesktopDevices, Platform = PlatformName.SandyBridge, Processor = ProcessorName.SandyBridge, TypeOfPlatform = PlatformType.Desktop, XtuSupported = true },
                new { DeviceIds = sandybridgeMobileDevices, Platform = PlatformName.SandyBridge, Processor = ProcessorName.SandyBridge, TypeOfPlatform = PlatformType.Mobile, XtuSupported = true },
                new { DeviceIds = sandybridgeEDesktopDevices, Platform = PlatformName.SandyBridgeE, Processor = ProcessorName.SandyBridgeE, TypeOfPlatform = PlatformType.Desktop, XtuSupported = true },
                new { DeviceIds = ivybridgeDevices, Platform = PlatformName.IvyBridge, Processor = ProcessorName.IvyBridge, TypeOfPlatform = PlatformType.Unknown, XtuSupported = true },
                new { DeviceIds = haswellDevices, Platform = PlatformName.Haswell, Processor = ProcessorName.Haswell, TypeOfPlatform = PlatformType.Unknown, XtuSupported = true }
            }.ToList();
            
            // Must run before GetPlatformId and GetGraphicsInfo, because both enumerate the static
            // collection this call fills.
            GetObjectCollection();
            var deviceList = GetPlatformId();

            // Find out if any of our devices are the one currently installed on the system
            foreach (var device in deviceList)
            {
                // SingleOrDefault gives null when no list holds the ID and throws if more than one
                // does; no ID appears in two lists now, but adding one to a second list would make
                // this throw out of the constructor.
                var platformDevice = platformDeviceList.SingleOrDefault(p => p.DeviceIds.Contains(device));

                if (platformDevice != null)
                {
                    this.platformName = platformDevice.Platform;
                    this.procName = platformDevice.Processor;
                    this.platformType = platformDevice.TypeOfPlatform;
                    this.xtuSupported = platformDevice.XtuSupported;

                    BravaRex.Common.Log.LogInformation("Successfully matched device ID to list of supported platforms: {0}", this.procName.ToString());

                    // Stopping at the first match keeps later IDs from resetting the result.
                    break;
                }

                // Reached only on a miss, and each miss resets the fields; if no collected ID
                // matches they end Unknown and false, a later match overwrites them, and with no
                // IDs at all the loop never runs and the field initializers stand.
                BravaRex.Common.Log.LogInformation("Failed to match device ID with list of supported platforms.");
                this.platformName = PlatformName.Unknown;
                this.platformType = PlatformType.Unknown;
                this.procName = ProcessorName.Unknown;
                this.xtuSupported = false;

            }

            // We detect integrated graphics separately from CPU information
            GetGraphicsInfo();
        }

        /// <summary>
        /// True only when a collected ID matched a table entry, since every entry sets it true and
        /// each miss sets it false.
        /// </summary>
        public bool IsXtuSupported
        {
            get { return this.xtuSupported; }
        }

        public bool IsiGfxPresent
        {
            get { return this.graphicsSupported; }
        }

        public PlatformType TypeOfPlatform
        {
            get { return this.platformType; }
        }

        public PlatformName Platform
        {
            get { return this.platformName; }
        }

        public ProcessorName Processor
        {
            get { return this.procName; }
        }

        public string MemoryInfoString
        {
            get { return string.Empty; }
        }

        public string PlatformInfoString
        {
            get { return string.Empty; }
        }

        public string MotherboardInfoString
        {
            get { return string.Empty; }
        }

        public string CpuInfoString
        {
            get { return string.Empty; }
        }

        #endregion

        #region Internals

        // WMI Namespace to Query -- http://msdn.microsoft.com/en-us/library/dd834123%28VS.85%29.aspx

        private const string WmiNamespace = @"root\cimv2";

        // WMI Query string to search for hardware data -- http://msdn.microsoft.com/en-us/library/aa394353%28VS.85%29.aspx

        private const string WqlQuery = @"Select HardwareID, DeviceID from Win32_PnPEntity";

        /// <summary>
        /// Shared by all instances and filled once by GetObjectCollection; it stays null after a
        /// failed query, so the next constructed instance tries the query again.
        /// </summary>
        private static ManagementObjectCollection wmiObjectList = null;
              
        private PlatformName platformName = PlatformName.Unknown;
        private ProcessorName procName = ProcessorName.Unknown;
        private PlatformType platformType = PlatformType.Unknown;

        private bool graphicsSupported;
        private bool xtuSupported;

        /// <summary>
        /// Each array holds device IDs, compared with the hex value parsed from the DEV_ token of a
        /// WMI DeviceID; an ID must sit in only one array because the constructor's lookup uses
        /// SingleOrDefault.
        /// </summary>
        private static readonly ushort[] bloomfieldDevices = new ushort[] {0x3400, 0x3401, 0x3402, 0x3403, 0x3404, 0x3405, 0x3406, 0x3407, 0x3408, 0x3409, 0x340a, 0x340b, 0x340c, 0x340d, 0x340e, 0x340f};
        private static readonly ushort[] lynnClarksfieldDevices = new ushort[] {0xD130, 0xD131, 0xD132, 0xD133, 0xD134, 0xD135, 0xD136, 0xD137, 0xD138, 0xD139, 0xD13A, 0xD13B, 0xD13C, 0xD13D, 0xD13E, 0xD13F};
        private static readonly ushort[] clarkdaleDevices = new ushort[] { 0x40, 0x41, 0x42, 0x43 };
        private static readonly ushort[] sandybridgeDesktopDevices = new ushort[] { 0x10C, 0x108 };
        private static readonly ushort[] sandybridgeMobileDevices = new ushort[] { 0x100, 0x104 };
        private static readonly ushort[] sandybridgeEDesktopDevices = new ushort[] { 0x3C00, 0x3C01 };
        private static readonly ushort[] ivybridgeDevices = new ushort[] { 0x150, 0x154 };
        private static readonly ushort[] haswellDevices = new ushort[] { 0xC00, 0xC04, 0xC08, 0xD04 };


        /// <summary>
        /// Retrieve the hardware device info for this computer via WMI
        /// </summary>
        private static void GetObjectCollection()
        {
            try
            {
                // The null check caches the records for the process lifetime, so later instances
                // reuse the first successful query instead of asking WMI again.
                if (wmiObjectList == null)
                {
                    BravaRex.Common.Log.LogInformation(@"Creating WMI Object Searcher - Namespace = {0} Query = ""{1}""", WmiNamespace, WqlQuery);

                    // Default options against the local root\cimv2 namespace; the query fetches
                    // only the HardwareID and DeviceID properties the two parsing methods read.
                    ConnectionOptions options = new ConnectionOptions();
                    ManagementScope scope = new ManagementScope(WmiNamespace, options);
                    ObjectQuery query = new ObjectQuery(WqlQuery);

                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    {
                        wmiObjectList = searcher.Get();
                    }
                    
                    BravaRex.Common.Log.LogInformation("Search Object Created - Object List Retrieved");
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; wmiObjectList stays null and the constructor carries
                // on.
                BravaRex.Common.Log.LogError(e, "Exception thrown while retrieving WMI object collection for query: " + PlatformDetect.WqlQuery);
            }
        }

        /// <summary>
        /// Retrieves the device ids of the Intel PCI devices on the current platform.
        /// If none is found, an empty list is returned.
        /// </summary>
        private List<UInt16> GetPlatformId()
        {
            // Returned even when scanning fails, so callers get an empty or partial list rather
            // than an exception.
            var platformDeviceIdList = new List<UInt16>();

            try
            {
                BravaRex.Common.Contract.Assert(wmiObjectList != null, @"WMI object collection must not be null.");

                BravaRex.Common.Log.LogInformation("Searching object list for platform ID");

                foreach (ManagementBaseObject queryObj in wmiObjectList)
                {
                    // DeviceID is split on backslashes, then its second segment on ampersands: for
                    // example PCI\VEN_8086&DEV_0C04&SUBSYS_...\... yields VEN_8086 and DEV_0C04,
                    // and the text after the underscore, 0C04, is read as hex, giving 0x0C04
                    // (3076).
                    string deviceId = (string)queryObj["DeviceID"];

                    // Parse the Device ID string to retrieve the appropriate subsystem and vendor IDs

                    string[] deviceIdParsed1 = deviceId.Split('\\');
                    string[] deviceIdParsed2 = null;
                    UInt16 platformDeviceId = 0;

                    if (deviceIdParsed1.Length > 0)
                    {
                        if (deviceIdParsed1[0] == "PCI")
                        {
                            deviceIdParsed2 = deviceIdParsed1[1].Split('&');

                            // Needs the vendor token first and at least one more token, read as a
                            // name, an underscore and hex digits; a second token with no
                            // underscore, or more than four hex digits, throws and ends the scan.
                            if ((deviceIdParsed2.Length >= 2) && (deviceIdParsed2[0] == "VEN_8086"))
                            {
                                // We want to return the deviceId in the lower WORD, since we only care about the platform
                                // not the combination of the platform + ssid.
                                

                                platformDeviceId = Convert.ToUInt16(deviceIdParsed2[1].Split('_')[1], 16);
                                // Duplicates are not removed; the constructor uses only the first
                                // ID that matches.
                                platformDeviceIdList.Add(platformDeviceId);
                                BravaRex.Common.Log.LogInformation(@"Found possible platform ID on system: " + platformDeviceId);

                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a null DeviceID or a malformed ID string, abandons the
                // remaining records, and the IDs already collected are still returned.
                BravaRex.Common.Log.LogError("Failed to get platform device Id via WMI.");
                BravaRex.Common.Log.LogError(e.ToString());
            }

            BravaRex.Common.Log.LogInformation("Found {0} possible Platform ID(s)", platformDeviceIdList.Count);
            return platformDeviceIdList;
        }

        private void GetGraphicsInfo()
        {
            // Cleared first so every failure path leaves it false; it becomes true only just
            // before the early return.
            graphicsSupported = false;

            try
            {
                BravaRex.Common.Contract.Assert(wmiObjectList != null, @"WMI object collection must not be null.");

                BravaRex.Common.Log.LogInformation("Searching object list for integrated graphics devices");

                foreach (ManagementBaseObject queryObj in wmiObjectList)
                {
                    // Each record can carry several hardware IDs, and these, unlike DeviceID, are
                    // searched for a CC_ class-code token; a null list is skipped.
                    string[] hardwareIdList = (string[])queryObj["HardwareID"];

                    if (hardwareIdList != null)
                    {
                        foreach (string hardwareId in hardwareIdList)
                        {
                            // Parse the Hardware ID string to retrieve the appropriate IDs for graphics devices.  Note that we do this because
                            // the query will return a Device ID which is incapable of distinguishing between PCH and Graphics parts.

                            string[] hardwareIdParsed1 = hardwareId.Split('\\');
                            string[] hardwareIdParsed2 = null;

                            if (hardwareIdParsed1.Length > 0)
                            {
                                if (hardwareIdParsed1[0] == "PCI")
                                {
                                    hardwareIdParsed2 = hardwareIdParsed1[1].Split('&');

                                    if ((hardwareIdParsed2.Length >= 2) && (hardwareIdParsed2[0] == "VEN_8086"))
                                    {
                                        // Every ampersand token is checked, so a CC_ token is
                                        // found at any position.
                                        for (int index = 0; index < hardwareIdParsed2.Length; index++)
                                        {
                                            string[] hardwareIdParsed3 = hardwareIdParsed2[index].Split('_');

                                            if ((hardwareIdParsed3.Length >= 2) && (hardwareIdParsed3[0] == "CC"))
                                            {
                                                // The first two hex digits of the class code form
                                                // the base class: CC_030000 gives "03", which parses
                                                // to 3 and matches below; a class code shorter than
                                                // two characters makes Substring throw, ending the
                                                // scan with the flag still false.
                                                UInt32 baseClass = Convert.ToUInt32(hardwareIdParsed3[1].Substring(0,2), 16);

                                                // Any device with the matching vendor token and base
                                                // class 0x03 counts, and the first one found ends
                                                // the whole search.
                                                if (baseClass == 0x03)
                                                {
                                                    BravaRex.Common.Log.LogInformation("Platform detection found integrated graphics device");
                                                    graphicsSupported = true;
                                                    return;
                                                }
                                            }
                                        }                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; graphicsSupported keeps the false value set at the top.
                BravaRex.Common.Log.LogError("Failed to obtain integrated graphics information via WMI.");
                BravaRex.Common.Log.LogError(e.ToString());
            }

            // Reached on every path without a match, including after a caught exception.
            BravaRex.Common.Log.LogInformation("Platform detection did not find an integrated graphics device.");
        }

        #endregion

    }
}
