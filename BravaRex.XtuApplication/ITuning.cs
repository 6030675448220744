namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;

    /// <summary>
    /// Tuning application interface facade
    /// </summary>
    public partial interface ITuning
    {
        /// <summary>
        /// Gets a collection of tuning controls available to the application
        /// </summary>
        IEnumerable<ProposableTuningControl> AvailableControls { get; }

        /// <summary>
        /// Initializes the tuning controls
        /// </summary>
        void Initialize();

        /// <summary>
        /// Returns the XMP profiles available in the system
        /// </summary>
        /// <returns>A list of XMP profiles, which are represented as lists of proposed tuning controls</returns>
        List<List<TuningProposal>> GetXmpProfiles();

        /// <summary>
        /// Gets a list of connected ATA drives
        /// </summary>
        /// <returns>Collection of connected ATA drives</returns>
        List<IAtaDrive> GetDrives();

        /// <summary>
        /// Discards proposed changes and returns a list of changed controls
        /// </summary>
        /// <param name="changeList">Output parameter; receives the list of reverted entries</param>
        void DiscardChanges(out IList<TuningProposalResult> changeList);
       
        /// <summary>
        /// Activates any proposed changes
        /// </summary>
        /// <param name="forceReboot">Indicates if the changes are to be applied at the next boot</param>
        /// <returns>True upon success, false otherwise</returns>
        bool ActivateChanges(bool forceReboot);

        /// <summary>
        /// Reboots the system
        /// </summary>
        void Reboot();

        /// <summary>
        /// Proposes a set of tuning changes and returns the changed value set
        /// </summary>
        /// <param name="proposal">Proposed set of tuning changes</param>
        /// <param name="proposalDelta">Change list containing all proposed changes and any derived value changes</param>
        /// <param name="requiresReboot">Indicates if the specified proposal requires a reboot</param>
        /// <returns>True if the proposal validates and results in a proposed change. False otherwise</returns>
        bool ProposeChange(IList<TuningProposal> proposal, out IList<TuningProposalResult> proposalDelta, out bool requiresReboot);
    }

    /// <summary>
    /// Processor information class; documents the SYSINFO value alues passed to the driver.
    /// Note that, while these values are not specific to the tuning named space, it makes 
    /// sense to specify them here due to the HDI depending upon the Tuning namespace and
    /// the tuning code needing to refer to these constants. In future revisions these values
    /// may be moved to the HDI interface's namespace instead.
    /// </summary>
    public enum ProcessorInfoType : uint
    {
        /// <summary>
        /// Returns the processor model/family
        /// </summary>
        PROCESSOR_FAMILY_MODEL = 1,
        
        /// <summary>
        /// Returns the processor turbo availability bit
        /// </summary>
        PROCESSOR_TURBO_AVAILABLE = 6,

        /// <summary>
        /// Returns the processor digital thermal sensor availability bit
        /// </summary>
        PROCESSOR_DIGITAL_THERMAL_SENSOR_AVAILABLE = 6,

        /// <summary>
        /// Returns the number of 'extended' CPUID instruction sets 
        /// </summary>
        PROCESSOR_EXTENDED_FUNCTION_COUNT = 0x80000000,

        /// <summary>
        /// Returns the extended features as reported by CPUID instruction
        /// </summary>
        PROCESSOR_EXTENDED_FEATURES = 0x80000001,

        /// <summary>
        /// Request the processor brand name string (first four characters are reported as an uint)
        /// </summary>
        PROCESSOR_BRAND_STRING_ONE = 0x80000002,

        /// <summary>
        /// Request the processor brand name string (first four characters are reported as an uint)
        /// </summary>
        PROCESSOR_BRAND_STRING_TWO = 0x80000003,

        /// <summary>
        /// Request the processor brand name string (first four characters are reported as an uint)
        /// </summary>
        PROCESSOR_BRAND_STRING_THREE = 0x80000004,
    }
}
