using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management;
using BravaRex.Common;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Collects system information from WMI and the tuning service in a format suitable for the UI.
    /// </summary>
    public class ClientSystemInfo
    {
        /// <summary>
        /// Gets all system info items that can currently be reported.
        /// </summary>
        /// <returns>The list of system info items.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502: Reduce cyclomatic complexity to 25.", Justification = "Reducing complexity from 26 to 25 is not necessary.")]
        public static List<ClientSystemInfoItem> GetAvailableSystemInfo()
        {
            List<ClientSystemInfoItem> items = new List<ClientSystemInfoItem>();
            ulong totalMemory = 0;
            int count = 0;

            ManagementObjectCollection memoryObjects = GetSystemInfoClass("Win32_PhysicalMemory", out count);
            for (int bank = 0; bank < count; bank++)
            {
                items.Add(new ClientSystemInfoItem("Memory", "MemoryBankLabel" + bank, "Bank Label", GetSystemInfoProperty(memoryObjects, "BankLabel", bank), string.Empty, bank + 1, 1));
                items.Add(new ClientSystemInfoItem("Memory", "MemoryDeviceLocator" + bank, "Device Locator", GetSystemInfoProperty(memoryObjects, "DeviceLocator", bank), string.Empty, bank + 1, 2));
                items.Add(new ClientSystemInfoItem("Memory", "MemoryDefault Speed" + bank, "Default Speed", GetSystemInfoProperty(memoryObjects, "Speed", bank) + " MHz", string.Empty, bank + 1, 3));

                string capacity = GetSystemInfoProperty(memoryObjects, "Capacity", bank);
                ulong capacityValue = string.IsNullOrEmpty(capacity) ? 0 : Convert.ToUInt64(capacity);
                totalMemory += capacityValue;

                items.Add(new ClientSystemInfoItem("Memory", "MemoryCapacity" + bank, "Capacity", WmiMemoryFormatter(capacity), string.Empty, bank + 1, 4));
                items.Add(new ClientSystemInfoItem("Memory", "MemoryManufacturer" + bank, "Manufacturer", GetSystemInfoProperty(memoryObjects, "Manufacturer", bank), string.Empty, bank + 1, 5));
            }

            if (totalMemory > 0)
            {
                items.Add(new ClientSystemInfoItem("Memory", "TotalInstalledMemory", "Total Installed Memory", WmiMemoryFormatter(totalMemory.ToString()), string.Empty, 0, 0));
            }

            count = 0;
            ManagementObjectCollection videoObjects = GetSystemInfoClass("Win32_VideoController", out count);
            for (int adapter = 0; adapter < count; adapter++)
            {
                items.Add(new ClientSystemInfoItem("Graphics", "GraphicsName" + adapter, "Name", GetSystemInfoProperty(videoObjects, "Name", adapter), string.Empty, adapter, 1));
                items.Add(new ClientSystemInfoItem("Graphics", "GraphicsCompatibility" + adapter, "Compatibility", GetSystemInfoProperty(videoObjects, "AdapterCompatibility", adapter), string.Empty, adapter, 2));
                items.Add(new ClientSystemInfoItem("Graphics", "GraphicsRAM" + adapter, "RAM", WmiMemoryFormatter(GetSystemInfoProperty(videoObjects, "AdapterRAM", adapter)), string.Empty, adapter, 3));
                items.Add(new ClientSystemInfoItem("Graphics", "GraphicsDACType" + adapter, "DAC Type", GetSystemInfoProperty(videoObjects, "AdapterDACType", adapter), string.Empty, adapter, 4));
                items.Add(new ClientSystemInfoItem("Graphics", "GraphicsDriverVersion" + adapter, "Driver Version", GetSystemInfoProperty(videoObjects, "DriverVersion", adapter), string.Empty, adapter, 5));
                items.Add(new ClientSystemInfoItem("Graphics", "GraphicsDriverDate" + adapter, "Driver Date", WmiDateTimeFormatter(GetSystemInfoProperty(videoObjects, "DriverDate", adapter)), string.Empty, adapter, 6));
            }

            count = 0;
            ManagementObjectCollection biosObjects = GetSystemInfoClass("Win32_BIOS", out count);
            if (count > 0 && biosObjects != null)
            {
                items.Add(new ClientSystemInfoItem("BIOS", "BIOSManufacturer", "Manufacturer", GetSystemInfoProperty(biosObjects, "Manufacturer"), string.Empty, 0, 1));
                items.Add(new ClientSystemInfoItem("BIOS", "BIOSVersion", "Version", GetSystemInfoProperty(biosObjects, "SMBIOSBIOSVersion"), string.Empty, 0, 2));
                items.Add(new ClientSystemInfoItem("BIOS", "BIOSReleaseDate", "Release Date", WmiDateTimeFormatter(GetSystemInfoProperty(biosObjects, "ReleaseDate")), string.Empty, 0, 3));
            }

            count = 0;
            ManagementObjectCollection osObjects = GetSystemInfoClass("Win32_OperatingSystem", out count);
            if (count > 0 && osObjects != null)
            {
                items.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemManufacturer", "Manufacturer", GetSystemInfoProperty(osObjects, "Manufacturer"), string.Empty, 0, 1));
                items.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemName", "Name", GetSystemInfoProperty(osObjects, "Caption"), string.Empty, 0, 2));
                items.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemVersion", "Version", GetSystemInfoProperty(osObjects, "Version"), string.Empty, 0, 3));
                items.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemServicePack", "Service Pack", GetSystemInfoProperty(osObjects, "CSDVersion"), string.Empty, 0, 4));
                items.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemSystemName", "System Name", GetSystemInfoProperty(osObjects, "CSName"), string.Empty, 0, 5));
                items.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemBootDevice", "Boot Device", GetSystemInfoProperty(osObjects, "BootDevice"), string.Empty, 0, 6));
            }

            count = 0;
            ManagementObjectCollection boardObjects = GetSystemInfoClass("Win32_BaseBoard", out count);
            if (count > 0 && boardObjects != null)
            {
                items.Add(new ClientSystemInfoItem("Motherboard", "MotherboardManufacturer", "Manufacturer", GetSystemInfoProperty(boardObjects, "Manufacturer"), string.Empty, 0, 1));
                items.Add(new ClientSystemInfoItem("Motherboard", "MotherboardModel", "Model", GetSystemInfoProperty(boardObjects, "Product"), string.Empty, 0, 2));
                items.Add(new ClientSystemInfoItem("Motherboard", "MotherboardVersion", "Version", GetSystemInfoProperty(boardObjects, "Version"), string.Empty, 0, 3));
                items.Add(new ClientSystemInfoItem("Motherboard", "MotherboardSerialNumber", "Serial Number", GetSystemInfoProperty(boardObjects, "SerialNumber"), string.Empty, 0, 4));
            }

            count = 0;
            ManagementObjectCollection enclosureObjects = GetSystemInfoClass("Win32_SystemEnclosure", out count);
            if (count > 0 && enclosureObjects != null)
            {
                items.Add(new ClientSystemInfoItem("Motherboard", "MotherboardAssetTag", "Asset Tag", GetSystemInfoProperty(enclosureObjects, "SMBIOSAssetTag"), string.Empty, 0, 5));
            }

            List<CoreDrive> drives = IoC.Resolve<IClientLibrary>().Tuning.GetDrives();
            int driveIndex = 0;
            foreach (CoreDrive drive in drives)
            {
                items.Add(new ClientSystemInfoItem("Solid State Drives", "DriveModel", "Model", drive.DriveModel, string.Empty, driveIndex, 1));
                items.Add(new ClientSystemInfoItem("Solid State Drives", "DriveSerialNum", "Serial Number", drive.SerialNum, string.Empty, driveIndex, 2));
                items.Add(new ClientSystemInfoItem("Solid State Drives", "DriveFirmware", "Firmware Version", drive.FirmwareRev, string.Empty, driveIndex, 3));
                driveIndex++;
            }

            try
            {
                IServiceInfoConnection serviceInfo = IoC.Resolve<IClientLibrary>().ServiceInfo;

                string watchdogPresent;
                if (serviceInfo.TryLookupItem("WatchdogPresent", out watchdogPresent))
                {
                    items.Add(new ClientSystemInfoItem("Watchdog", "WatchdogPresent", "Watchdog Present", watchdogPresent, string.Empty, 0, 0));
                }

                string watchdogRunning;
                if (serviceInfo.TryLookupItem("WatchdogRunning", out watchdogRunning))
                {
                    items.Add(new ClientSystemInfoItem("Watchdog", "RunningAtBoot", "Running at Boot", watchdogRunning, string.Empty, 0, 0));
                }

                string watchdogFailed;
                if (serviceInfo.TryLookupItem("WatchdogFailed", out watchdogFailed))
                {
                    items.Add(new ClientSystemInfoItem("Watchdog", "WatchdogFailed", "Failed", watchdogFailed, string.Empty, 0, 0));
                }

                string brandString;
                if (serviceInfo.TryLookupItem("BrandString", out brandString))
                {
                    items.Add(new ClientSystemInfoItem("Processor", "BrandString", "Brand String", brandString, string.Empty, 0, 0));
                }

                string physicalCores;
                if (serviceInfo.TryLookupItem("NumPhysicalCpuCores", out physicalCores))
                {
                    items.Add(new ClientSystemInfoItem("Processor", "PhysicalCpuCores", "Physical CPU Cores", physicalCores, string.Empty, 0, 6));
                }

                string logicalCores;
                if (serviceInfo.TryLookupItem("NumLogicalCpuCores", out logicalCores))
                {
                    items.Add(new ClientSystemInfoItem("Processor", "LogicalCpuCores", "Logical CPU Cores", logicalCores, string.Empty, 0, 5));
                }

                int turboBins;
                if (serviceInfo.TryLookupIntItem("NumAllowedOCTurboBins", out turboBins))
                {
                    string turboBinsText = turboBins.ToString();
                    if (turboBins <= 0 || turboBins == 7)
                    {
                        turboBinsText = "Unlimited";
                    }

                    items.Add(new ClientSystemInfoItem("Processor", "OverclockableTurboBins", "Possible Turbo Bins", turboBinsText, string.Empty, 0, 4));
                }

                string turboOverclockable;
                if (serviceInfo.TryLookupItem("TurboOverclockable", out turboOverclockable))
                {
                    items.Add(new ClientSystemInfoItem("Processor", "TurboOverclockable", "Turbo Overclockable", turboOverclockable, string.Empty, 0, 3));
                }

                string featureFlags;
                if (serviceInfo.TryLookupItem("FeatureFlags", out featureFlags))
                {
                    items.Add(new ClientSystemInfoItem("Processor", "FeatureFlags", "Feature Flags", featureFlags, string.Empty, 0, 2));
                }

                string instructionSets;
                if (serviceInfo.TryLookupItem("InstructionSets", out instructionSets))
                {
                    items.Add(new ClientSystemInfoItem("Processor", "Instructions", "Instructions", instructionSets, string.Empty, 0, 1));
                }

                int microcodeUpdate = 0;
                if (serviceInfo.TryLookupIntItem("MicrocodeUpdate", out microcodeUpdate))
                {
                    items.Add(new ClientSystemInfoItem("Processor", "MicrocodeUpdate", "Microcode Update", string.Format("0x{0:X}", microcodeUpdate), string.Empty, 0, 0));
                }

                string serviceVersion = string.Empty;
                if (serviceInfo.TryLookupItem("ServiceVersion", out serviceVersion))
                {
                    items.Add(new ClientSystemInfoItem("XTU", "XtuServiceVersion", "Service Version", serviceVersion, string.Empty, 0, 0));
                }

                string clientVersion = string.Empty;
                if (serviceInfo.TryLookupItem("ClientVersion", out clientVersion))
                {
                    items.Add(new ClientSystemInfoItem("XTU", "XtuClientVersion", "Client Version", clientVersion, string.Empty, 0, 0));
                }

                string iocbiosDriverVersion = string.Empty;
                if (serviceInfo.TryLookupItem("IocbiosDriverVersion", out iocbiosDriverVersion) && !string.IsNullOrEmpty(iocbiosDriverVersion))
                {
                    items.Add(new ClientSystemInfoItem("XTU", "XtuIocbiosDriverVersion", "Intel Overclocking Bios Driver Version", iocbiosDriverVersion, string.Empty, 0, 0));
                }

                string acpiDriverVersion = string.Empty;
                if (serviceInfo.TryLookupItem("AcpiDriverVersion", out acpiDriverVersion) && !string.IsNullOrEmpty(acpiDriverVersion))
                {
                    items.Add(new ClientSystemInfoItem("XTU", "XtuAcpiDriverVersion", "Intel Acpi Control Driver Version", acpiDriverVersion, string.Empty, 0, 0));
                }

                string wdtDriverVersion = string.Empty;
                if (serviceInfo.TryLookupItem("WdtDriverVersion", out wdtDriverVersion) && !string.IsNullOrEmpty(wdtDriverVersion))
                {
                    items.Add(new ClientSystemInfoItem("XTU", "XtuWdtDriverVersion", "Intel ICC Watchdog Timer Driver Version", wdtDriverVersion, string.Empty, 0, 0));
                }

                string sessionId = string.Empty;
                if (serviceInfo.TryLookupItem("ServiceSessionId", out sessionId))
                {
                    items.Add(new ClientSystemInfoItem("XTU", "XtuServiceSessionId", "XTU Session Id", sessionId, string.Empty, 0, 0));
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception reading client system info");
            }

            return items;
        }

        /// <summary>
        /// Formats a WMI date time string as a short date.
        /// </summary>
        /// <param name="input">The WMI date time string.</param>
        /// <returns>The formatted date, or the input if it could not be parsed.</returns>
        private static string WmiDateTimeFormatter(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            input = input.Substring(0, input.IndexOfAny(new char[] { '+', '-' }));

            DateTimeOffset parsed;
            DateTimeStyles styles = DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal;
            if (DateTimeOffset.TryParseExact(input, "yyyyMMddHHmmss.FFFFFF", CultureInfo.CurrentUICulture, styles, out parsed))
            {
                return parsed.ToUniversalTime().Date.ToShortDateString();
            }

            return input;
        }

        /// <summary>
        /// Formats a byte count as a readable size.
        /// </summary>
        /// <param name="input">The number of bytes as a string.</param>
        /// <returns>The formatted size, or the input if it could not be parsed.</returns>
        private static string WmiMemoryFormatter(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            string[] units = new string[] { "Bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

            decimal size;
            if (decimal.TryParse(input, out size))
            {
                int unitIndex = 0;
                while (size >= 1024m)
                {
                    size /= 1024m;
                    unitIndex++;
                }

                return string.Format("{0:F2} {1}", size, units[unitIndex]);
            }

            return input;
        }

        /// <summary>
        /// Queries all objects of a WMI class.
        /// </summary>
        /// <param name="wmiClass">The WMI class name.</param>
        /// <param name="count">The number of objects retrieved.</param>
        /// <returns>The objects retrieved, or null if there are none.</returns>
        private static ManagementObjectCollection GetSystemInfoClass(string wmiClass, out int count)
        {
            count = 0;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("SELECT * FROM {0}", wmiClass)))
                {
                    ManagementObjectCollection results = searcher.Get();
                    count = results.Count;
                    if (count > 0)
                    {
                        return results;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "WMI query failed for class " + wmiClass);
            }

            Log.LogError("No WMI objects retrieved for class " + wmiClass);
            return null;
        }

        /// <summary>
        /// Gets a property of the first object in a WMI object collection.
        /// </summary>
        /// <param name="wmiClassObjects">The WMI objects.</param>
        /// <param name="property">The property name.</param>
        /// <returns>The property value as a string.</returns>
        private static string GetSystemInfoProperty(ManagementObjectCollection wmiClassObjects, string property)
        {
            return GetSystemInfoProperty(wmiClassObjects, property, 0);
        }

        /// <summary>
        /// Gets a property of the object at the given index in a WMI object collection.
        /// </summary>
        /// <param name="wmiClassObjects">The WMI objects.</param>
        /// <param name="property">The property name.</param>
        /// <param name="index">The index of the object.</param>
        /// <returns>The property value as a string, or an empty string if it is not available.</returns>
        private static string GetSystemInfoProperty(ManagementObjectCollection wmiClassObjects, string property, int index)
        {
            try
            {
                Contract.Assert(wmiClassObjects != null, "The query object list parameter must not be null.");

                int current = 0;
                foreach (ManagementObject wmiObject in wmiClassObjects)
                {
                    object value = wmiObject.GetPropertyValue(property);
                    if (value != null && current == index)
                    {
                        return value.ToString();
                    }

                    current++;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception thrown while retrieving property: " + property);
                return string.Empty;
            }
        }

        /// <summary>
        /// Category names of system info items.
        /// </summary>
        public static class SystemInfoCategory
        {
            /// <summary>
            /// The tuning utility category.
            /// </summary>
            public const string Xtu = "XTU";
        }
    }
}
