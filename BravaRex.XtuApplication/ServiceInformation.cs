/*
 * Builds a snapshot dictionary of string keys and values that describes the processor, the
 * watchdog, the platform and the service session, and keeps it for the life of the object. The
 * constructor starts with the CPU entries from ObtainCPUInfo and then passes that same dictionary
 * through the append methods, which add or overwrite keys. Feature flags, instruction sets and the
 * brand string come from CPUID reads through the MSR access service and are turned into
 * comma-separated names. The brand string is also cached for SystemHardwareFingerprint. Every
 * collaborator is resolved from the IoC container when it is used, and CPUID failures are logged
 * so construction still completes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using PlatformDetection;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Provides information about the system as well as the XtuService.
    /// </summary>
    public class ServiceInformation : IServiceInformation
    {
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public ServiceInformation()
        {
            // ObtainCPUInfo must run first because it creates the dictionary and sets
            // processorBrandString; the append steps only add to a dictionary that already exists.
            Dictionary<string, string> cpuInformation = ObtainCPUInfo();
            AppendWatchdogInfo(ref cpuInformation);
            AppendPlatformInfo(ref cpuInformation);
            AppendServiceInfo(ref cpuInformation);

            // Only this finished dictionary is stored, so the watchdog and service values are a
            // snapshot taken at construction time.
            serviceInformation = cpuInformation;
        }

        #endregion

        #region Properites
        /// <summary>
        /// The information about the system as well as the XtuService.
        /// </summary>
        private Dictionary<string, string> serviceInformation;

        /// <summary>
        /// The brand string as queried from CPUID for the processor.
        /// </summary>
        private string processorBrandString;

        /// <summary>
        /// Gets the CPU brand string.
        /// </summary>
        /// <value>The system hardware fingerprint.</value>
        public string SystemHardwareFingerprint
        {
            // This is null only if ObtainCPUInfo threw before it reached the brand string. A
            // failed brand-string read on its own yields an empty string because of the
            // null-coalescing step.
            get { return processorBrandString; }
        }

        #endregion

        #region Methods

        #region public methods

        /// <summary>
        /// Append the watchdog information to the information dictionary.
        /// </summary>
        /// <param name="info">dictionary for info items.</param>
        public static void AppendWatchdogInfo(ref Dictionary<string, string> info)
        {
            // A null dictionary makes this a no-op. Existing keys are overwritten by the indexer
            // rather than causing a duplicate-key exception.
            if (info != null)
            {
                IWatchdogAccess watchdogAccess = IoC.Resolve<IWatchdogAccess>();
                info["WatchdogPresent"] = watchdogAccess.WatchdogPresent.ToString();
                info["WatchdogFailed"] = watchdogAccess.Failed.ToString();
                info["WatchdogRunning"] = watchdogAccess.Running.ToString();
            }
        }

        /// <summary>
        /// Appends the platform info.
        /// </summary>
        /// <param name="info">The info.</param>
        public static void AppendPlatformInfo(ref Dictionary<string, string> info)
        {
            if (info != null)
            {
                var platform = IoC.Resolve<IPlatformDetect>();
                info["IsIntegratedGraphicsPresent"] = platform.IsiGfxPresent.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Indicates if the watchdog is running
        /// </summary>
        /// <returns>Returns true if the watchdog is running; otherwise, false.</returns>
        public bool IsWatchdogRunning()
        {
            // The watchdog is resolved again and read live, so this can differ from the
            // "WatchdogRunning" value captured in the dictionary at construction.
            IWatchdogAccess watchdogAccess = IoC.Resolve<IWatchdogAccess>();
            return watchdogAccess.Running;
        }

        /// <summary>
        /// Gets the dictionary containing the service information.
        /// </summary>
        /// <returns>A dictionary containing the service information.</returns>
        public Dictionary<string, string> GetServiceInformation()
        {
            // The stored instance is returned, not a copy, so changes a caller makes are seen by
            // every later caller.
            return serviceInformation;
        }

        /// <summary>
        /// Obtain CPU Information from msr access and return a cpu info dictionary.
        /// </summary>
        /// <returns>dictionary of cpu info items</returns>
        public Dictionary<string, string> ObtainCPUInfo()
        {
            var cpuInfo = new Dictionary<string, string>();

            IPlatformInformation platformInfo = IoC.Resolve<IPlatformInformation>();
            cpuInfo["IsUnlockedPart"] = platformInfo.IsUnlockedPart.ToString();

            // The turbo-bin count is added only for unlocked parts, so consumers must handle the
            // key being absent.
            if (platformInfo.IsUnlockedPart)
            {
                cpuInfo["NumAllowedOCTurboBins"] = platformInfo.NumAllowedOCTurboBins.ToString();
            }

            cpuInfo["NumPhysicalCpuCores"] = platformInfo.NumPhysicalCpuCores.ToString();
            cpuInfo["NumLogicalCpuCores"] = platformInfo.NumLogicalCpuCores.ToString();
            cpuInfo["ProcessorFamily"] = platformInfo.ProcessorFamily.ToString();
            // This carries the same value as "IsUnlockedPart".
            cpuInfo["TurboOverclockable"] = platformInfo.IsUnlockedPart.ToString();
            cpuInfo["MicrocodeUpdate"] = platformInfo.MicrocodeUpdate.ToString();

            // The platform entries above are already in the dictionary, so a CPUID failure here
            // drops only the feature, instruction-set and brand keys.
            try
            {
                List<uint> returnValues = IoC.Resolve<IMsrAccess>().ReadCpuInfo(1);

                byte cpuCount;  //not used below.. but if this is moved up it should be used after CPU count has been modified.
                CpuIdWrapper.EcxProcessorFeatureFlags ecxFeatureFlags;
                CpuIdWrapper.EdxProcessorFeatureFlags edxFeatureFlags;

                CpuIdWrapper.ProcessorInstructionSets supportedProcessorInstructions;
                CpuIdWrapper.SetProcessorFeatureFlags(returnValues, out supportedProcessorInstructions,
                    out ecxFeatureFlags, out edxFeatureFlags, out cpuCount);


                // GetEdxFlags keeps its leading ", " and so joins its names onto the ECX list. If
                // there are no ECX flags, the combined string begins with ", ".
                cpuInfo["FeatureFlags"] = GetEcxFlags(ecxFeatureFlags) + GetEdxFlags(edxFeatureFlags);
                cpuInfo["InstructionSets"] = GetProcessorInstructions(supportedProcessorInstructions);

                // currently reading Processor Brand String every time the service starts
                processorBrandString = ReadProcessorBrandString() ?? string.Empty;
                cpuInfo["BrandString"] = processorBrandString;
            }
            catch (Exception e)
            {
                // The exception is only logged, and the partial dictionary is still returned to
                // the constructor.
                Log.LogError(e, "Exception reading cpu info");
            }
            return cpuInfo;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Read the Processor Brand String for the system.
        /// </summary>
        /// <returns>The Processor Brand String.</returns>
        private static string ReadProcessorBrandString()
        {
            IMsrAccess msrAccess = IoC.Resolve<IMsrAccess>();
            List<uint> returnValues = null;
            // The buffer is 48 bytes: three brand-string leaves, each giving four 32-bit
            // registers, is 3 × 4 × 4.
            byte[] tempStringBytes = new byte[48];
            byte[] returnValueBytes = new byte[4];
            uint cumulativeBytes = 0;

            List<ProcessorInfoType> procInfoTypes = new List<ProcessorInfoType>();
            procInfoTypes.Add(ProcessorInfoType.PROCESSOR_BRAND_STRING_ONE);
            procInfoTypes.Add(ProcessorInfoType.PROCESSOR_BRAND_STRING_TWO);
            procInfoTypes.Add(ProcessorInfoType.PROCESSOR_BRAND_STRING_THREE);
            
            string processorBrandString = null;

            try
            {
                // The first register of this read is taken as the highest extended leaf supported,
                // and the brand leaves are read only if it reaches the third brand-string leaf.
                returnValues = msrAccess.ReadCpuInfo((uint)ProcessorInfoType.PROCESSOR_EXTENDED_FUNCTION_COUNT);

                uint parameterToCpuIdInstruction = returnValues[0];

                if (parameterToCpuIdInstruction >= (uint)ProcessorInfoType.PROCESSOR_BRAND_STRING_THREE)
                {
                    foreach (var procInfoType in procInfoTypes)
                    {
                        // The leaves are read in list order, one, two, three, so the text fills
                        // the buffer in the right sequence.
                        returnValues = msrAccess.ReadCpuInfo((uint)procInfoType);

                        Log.LogInformation("CPUID 0x{0:x}:  EAX={1:x8} EBX={2:x8} ECX={3:x8} EDX={4:x8}", procInfoType,
                                                   returnValues[0],
                                                   returnValues[1],
                                                   returnValues[2],
                                                   returnValues[3]);

                        for (int i = 0; i < 4; i++)
                        {
                            // The variable is reused here to hold each register value in turn, EAX
                            // through EDX.
                            parameterToCpuIdInstruction = returnValues[i];
                            returnValueBytes = BitConverter.GetBytes(parameterToCpuIdInstruction);

                            // Convert return values to bytes and store them in a temporary array
                            returnValueBytes.CopyTo(tempStringBytes, cumulativeBytes);
                            // The copy offset grows 0, 4, 8 … 44, so the 12 registers fill all 48
                            // bytes. Each register's bytes come out in the machine's byte order.
                            cumulativeBytes += 4;
                        }
                    }

                    // Only the first 47 bytes are decoded; the last buffer byte is never part of
                    // the string.
                    processorBrandString =
                        Encoding.UTF8.GetString(tempStringBytes, 0, tempStringBytes.Length - 1);

                    // Trailing NUL characters are trimmed, and so are any leading ones. Other
                    // padding, such as spaces, is kept.
                    processorBrandString = processorBrandString.Trim(new char[] { (char)0 });
                    Log.LogInformation("Brand String: {0}", processorBrandString);
                }
                else
                {
                    // In this branch the result stays null, which the caller turns into an empty
                    // string.
                    Log.LogInformation(
                        string.Format("The current processor does not support retrieval of the Processor Brand string.")
                    );
                }
            }
            catch (Exception e)
            {
                // On any exception, including a register list shorter than four entries, the
                // method logs the error and returns whatever was assigned so far, usually null.
                Log.LogError(string.Format("Error retrieving the processor brand string: {0}", e));
            }

            return processorBrandString;
        }

        /// <summary>
        /// Return a comma-delimited string of processor instructions from Flags
        /// </summary>
        /// <param name="instructions">The instructions.</param>
        private static string GetProcessorInstructions(CpuIdWrapper.ProcessorInstructionSets instructions)
        {
            StringBuilder builder = new StringBuilder();

            foreach (CpuIdWrapper.ProcessorInstructionSets flag in Enum.GetValues(typeof(CpuIdWrapper.ProcessorInstructionSets)))
            {
                // Enum.GetValues returns members sorted by value, so names appear in ascending
                // flag order. A flag matches only if all of its bits are set.
                if ((instructions & flag) == flag)
                {
                    switch (flag)
                    {
                        case CpuIdWrapper.ProcessorInstructionSets.SSE4_1:
                            builder.Append(", SSE4.1"); break;
                        case CpuIdWrapper.ProcessorInstructionSets.SSE4_2:
                            builder.Append(", SSE4.2"); break;
                        default:
                            builder.Append(", " + flag); break;
                    }
                }
            }

            // The leading ", " before the first name is removed. For example, ", SSE4.1, SSE4.2"
            // becomes "SSE4.1, SSE4.2", and an empty builder is left as it is.
            if (builder.Length > 2)
            {
                builder.Remove(0, 2);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Names are built as in GetProcessorInstructions, with "PSE-36" spelled out, but the
        /// leading separator is left in place for concatenation.
        /// </summary>
        private static string GetEdxFlags(CpuIdWrapper.EdxProcessorFeatureFlags edxFlags)
        {
            StringBuilder builder = new StringBuilder();

            foreach (CpuIdWrapper.EdxProcessorFeatureFlags flag in Enum.GetValues(typeof(CpuIdWrapper.EdxProcessorFeatureFlags)))
            {
                if ((edxFlags & flag) == flag)
                {
                    switch (flag)
                    {
                        case CpuIdWrapper.EdxProcessorFeatureFlags.PSE36:
                            builder.Append(", PSE-36"); break;
                        default:
                            builder.Append(", " + flag); break;
                    }
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Flag names are used exactly as the enum's ToString gives them, with no special
        /// spellings.
        /// </summary>
        private static string GetEcxFlags(CpuIdWrapper.EcxProcessorFeatureFlags ecxFlags)
        {
            StringBuilder builder = new StringBuilder();

            foreach (CpuIdWrapper.EcxProcessorFeatureFlags flag in Enum.GetValues(typeof(CpuIdWrapper.EcxProcessorFeatureFlags)))
            {
                if ((ecxFlags & flag) == flag)
                {
                    builder.Append(", " + flag);
                }
            }

            if (builder.Length > 2)
            {
                builder.Remove(0, 2);
            }

            return builder.ToString();
        }

        /// <summary>
        /// append the platform information to the dictionary
        /// </summary>
        /// <param name="info">current info tuple set</param>
        private static void AppendServiceInfo(ref Dictionary<string, string> info)
        {
            if (info != null)
            {
                // A new GUID is generated per instance, so each construction gets a distinct
                // session id.
                info["ServiceSessionId"] = Guid.NewGuid().ToString();
                // The service and client versions are both taken from the same
                // VersionInformation.Version value.
                info["ServiceVersion"] = VersionInformation.Version;
                info["ClientVersion"] = VersionInformation.Version;
            }
        }

        #endregion

        #endregion
    }
}
