namespace BravaRex.Common
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Names and kinds of control ids.
    /// </summary>
    public static class ControlIdHelper
    {
        /// <summary>
        /// Names of the ControlId and DerivedControlConstants ids; aliases joined by '/'.
        /// </summary>
        private static readonly Dictionary<uint, string> Names = typeof(ControlId).GetFields()
            .Concat(typeof(DerivedControlConstants).GetFields())
            .GroupBy(f => (uint)f.GetValue(null))
            .ToDictionary(g => g.Key, g => string.Join("/", g.Select(f => f.Name)));

        /// <summary>
        /// The per active-core turbo ratio limits.
        /// </summary>
        private static readonly uint[] TurboRatios =
        {
            ControlId.CORE_FACTOR, ControlId.CORE_FACTOR2, ControlId.CORE_FACTOR3,
            ControlId.CORE_FACTOR4, ControlId.CORE_FACTOR5, ControlId.CORE_FACTOR6
        };

        /// <summary>
        /// The clock and ratio controls, which change the operating frequencies.
        /// </summary>
        private static readonly uint[] PerformanceControls = TurboRatios.Concat(new[]
        {
            ControlId.BclkFreq, ControlId.RatioBclkFreq, ControlId.DmiRatio, ControlId.UNCORE_PERFORMANCE_RATIO,
            ControlId.GRAPHICS_RATIO, ControlId.MEM_FACTOR, ControlId.MEMORY_REFERENCE_CLOCK,
            ControlId.MEMORY_CLOCK_RATIO, ControlId.MaximumMemoryFrequency, ControlId.RatioProcessorCoreMax
        }).ToArray();

        /// <summary>
        /// The id for logs: "NAME (id)", or hex for an id with no name (such as a fan controller).
        /// </summary>
        public static string ControlIdToString(this uint controlId)
        {
            string name;
            return Names.TryGetValue(controlId, out name)
                ? string.Format(CultureInfo.InvariantCulture, "{0} ({1})", name, controlId)
                : string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", controlId);
        }

        /// <summary>
        /// Tells whether the id is one of the per active-core turbo ratio limits.
        /// </summary>
        public static bool IsTurboRatioControl(this uint controlId)
        {
            return TurboRatios.Contains(controlId);
        }

        /// <summary>
        /// Tells whether the id is a clock or ratio control (voltages go up before these and down after).
        /// </summary>
        public static bool IsPerformanceControl(this uint controlId)
        {
            return PerformanceControls.Contains(controlId);
        }
    }
}
