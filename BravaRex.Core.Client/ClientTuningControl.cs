using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using BravaRex.Common;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// A decimal value based control that can be tuned.
    /// </summary>
    public class ClientTuningControl
    {
        /// <summary>
        /// Gets or sets the control identifier.
        /// </summary>
        /// <value>
        /// The control identifier.
        /// </value>
        public uint Id { get; set; }

        /// <summary>
        /// Gets or sets the default control value.
        /// </summary>
        /// <value>
        /// The default value.
        /// </value>
        public decimal DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the current control active setting.
        /// </summary>
        /// <value>
        /// The active value.
        /// </value>
        public decimal ActiveValue { get; set; }

        /// <summary>
        /// Gets or sets the control value currently set but not applied to hardware. This is for app and boot profiles.
        /// but also for per-app profiling to be able to set a proposed value before it's applied.
        /// </summary>
        /// <value>
        /// The proposed value.
        /// </value>
        public decimal ProposedValue { get; set; }

        /// <summary>
        /// Gets or sets the boot-time control value.
        /// </summary>
        /// <value>
        /// The boot value.
        /// </value>
        public decimal BootValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the control requires a reboot to stick and set its overclocked state.
        /// </summary>
        /// <value>
        /// A value indicating whether this control requires a reboot.
        /// </value>
        public bool RequiresReboot { get; set; }

        /// <summary>
        /// Gets or sets the supported values of the control. This is not a range like a slider, but an acceptable value subset like an enumeration.
        /// </summary>
        /// <value>
        /// The supported values.
        /// </value>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Does not matter")]
        public List<decimal> SupportedValues { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the control is locked or not.
        /// </summary>
        /// <value>
        /// A value indicating whether this control is read only.
        /// </value>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the control supports externally tuning this value or not.
        /// </summary>
        /// <value>
        /// A value indicating whether this control  externally tunable.
        /// </value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the name of the control.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the category of the control.
        /// </summary>
        /// <value>
        /// The category.
        /// </value>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the disabled string, if any.
        /// </summary>
        /// <value>
        /// The disabled string.
        /// </value>
        public string ShowDisabled { get; set; }

        /// <summary>
        /// Gets or sets the description of the control.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the units of the control.
        /// </summary>
        /// <value>
        /// The units.
        /// </value>
        public string Units { get; set; }

        /// <summary>
        /// Gets or sets the type of the control value. This is used in the UI.
        /// </summary>
        /// <value>
        /// The type of the control value.
        /// </value>
        public string ControlType { get; set; }

        /// <summary>
        /// Gets or sets the enumeration name of this control. This is used in the UI when ControlType is "Enumeration".
        /// </summary>
        /// <value>
        /// The enumeration of the control, if applicable for specific control types.
        /// </value>
        public string Enumeration { get; set; }

        /// <summary>
        /// Gets or sets an ordering field useful for listbox creation.
        /// </summary>
        /// <value>
        /// The category ordering number.
        /// </value>
        public int CategoryOrder { get; set; }

        /// <summary>
        /// Gets or sets an ratio for use with difference based control sets (PerformanceStates).
        /// </summary>
        /// <value>
        /// The ratio.
        /// </value>
        public decimal Ratio { get; set; }

        /// <summary>
        /// Gets the lowest valid value of this control if it has a range.
        /// </summary>
        /// <returns>The lowest value, as a string, in the supported values collection.</returns>
        public string GetMinPossibleValue()
        {
            if (SupportedValues != null && SupportedValues.Count > 0)
            {
                return SupportedValues[0].ToString(CultureInfo.InvariantCulture);
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the highest valid value of this control if it has a range.
        /// </summary>
        /// <returns>The highest value, as a string, in the supported values collection.</returns>
        public string GetMaxPossibleValue()
        {
            if (SupportedValues != null && SupportedValues.Count > 0)
            {
                return SupportedValues[SupportedValues.Count - 1].ToString(CultureInfo.InvariantCulture);
            }

            return string.Empty;
        }
    }
}
