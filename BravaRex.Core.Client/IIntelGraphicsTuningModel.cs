namespace BravaRex.Core.Client
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents the client side model for the intel graphics (Gen) features
    /// </summary>
    public interface IIntelGraphicsTuningModel
    {
        /// <summary>
        /// Gets the active ratio.
        /// </summary>
        /// <value>The active ratio.</value>
        decimal ActiveRatio { get; }

        /// <summary>
        /// Gets the active voltage.
        /// </summary>
        /// <value>The active voltage.</value>
        decimal ActiveVoltage { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="IIntelGraphicsTuningModel"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        bool Enabled { get; }

        /// <summary>
        /// Gets a value indicating whether [graphics supported].
        /// </summary>
        /// <value><c>true</c> if [graphics supported]; otherwise, <c>false</c>.</value>
        bool GraphicsSupported { get; }

        /// <summary>
        /// Gets the ratio supported values.
        /// </summary>
        /// <value>The ratio supported values.</value>
        IEnumerable<decimal> RatioSupportedValues { get; }

        /// <summary>
        /// Gets the voltage supported values.
        /// </summary>
        /// <value>The voltage supported values.</value>
        IEnumerable<decimal> VoltageSupportedValues { get; }

        /// <summary>
        /// Writes the graphics turbo.
        /// </summary>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        /// <param name="ratioValue">The ratio value.</param>
        /// <param name="voltageValue">The voltage value.</param>
        /// <returns>Returns true if successfully written</returns>
        bool WriteGraphicsTurbo(bool enabled, decimal ratioValue, decimal voltageValue);
    }
}
