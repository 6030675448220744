using System;
using System.Collections.Generic;
using System.Data.SqlTypes;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Class that encapsulates a tuning profile that may or may not be applied at system-scope (XTU service provider).
    /// </summary>
    public class ClientTuningProfile
    {
        /// <summary>
        /// The collection of control settings contained in this profile.
        /// </summary>
        private List<ControlSetting> controlSettings;
        /// <summary>
        /// The list of hardware settings for this profile.
        /// </summary>
        private List<HardwareSetting> hardwareSettings;

        /// <summary>
        /// Backing variable for the modified date value.
        /// </summary>
        private DateTime modifiedDate = (DateTime)SqlDateTime.MinValue;

        /// <summary>
        /// Backing variable for the created date value.
        /// </summary>
        private DateTime creationDate = (DateTime)SqlDateTime.MinValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientTuningProfile" /> class.
        /// </summary>
        public ClientTuningProfile()
        {
            this.controlSettings = new List<ControlSetting>();
            this.hardwareSettings = new List<HardwareSetting>();
        }

        /// <summary>
        /// Gets or sets the name of the tuning profile.
        /// </summary>
        /// <value>
        /// The profile name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the tuning profile score.
        /// </summary>
        /// <value>
        /// The profile score.
        /// </value>
        public string Score { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the tuning profile.
        /// </summary>
        /// <value>
        /// The profile identifier.
        /// </value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the order that this profile should be shown in if all profiles are listed.
        /// </summary>
        /// <value>
        /// The order.
        /// </value>
        public int Order { get; set; }

        /// <summary>
        /// Gets or sets the modified date.
        /// </summary>
        /// <value>
        /// The modified date.
        /// </value>
        public DateTime ModifiedDate
        {
            get
            {
                return this.modifiedDate;
            }

            set
            {
                if (value < (DateTime)SqlDateTime.MinValue)
                {
                    value = (DateTime)SqlDateTime.MinValue;
                }

                if (value > (DateTime)SqlDateTime.MaxValue)
                {
                    value = (DateTime)SqlDateTime.MaxValue;
                }

                this.modifiedDate = value;
            }
        }

        /// <summary>
        /// Gets or sets the created date.
        /// </summary>
        /// <value>
        /// The created date.
        /// </value>
        public DateTime CreationDate
        {
            get
            {
                return this.creationDate;
            }

            set
            {
                if (value < (DateTime)SqlDateTime.MinValue)
                {
                    value = (DateTime)SqlDateTime.MinValue;
                }

                if (value > (DateTime)SqlDateTime.MaxValue)
                {
                    value = (DateTime)SqlDateTime.MaxValue;
                }

                this.creationDate = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this profile shows up in the UI or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this profile is user visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsUserVisible { get; set; }

        /// <summary>
        /// Gets the list of control settings hosted by this tuning profile.
        /// </summary>
        /// <value>
        /// The control settings list.
        /// </value>
        public List<ControlSetting> ControlSettings
        {
            get
            {
                return this.controlSettings;
            }
        }

        /// <summary>
        /// Gets the list of hardware settings hosted by this tuning profile.
        /// </summary>
        /// <value>
        /// The hardware settings list.
        /// </value>
        public List<HardwareSetting> HardwareSettings
        {
            get
            {
                return this.hardwareSettings;
            }
        }

        /// <summary>
        /// A single hardware setting contained in a tuning profile.
        /// </summary>
        public class HardwareSetting
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="HardwareSetting"/> class.
            /// </summary>
            public HardwareSetting()
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="HardwareSetting" /> class.
            /// </summary>
            /// <param name="name">The name of the hardware setting.</param>
            /// <param name="value">The value string.</param>
            /// <param name="category">The category name.</param>
            /// <param name="id">The id of the hardware setting.</param>
            public HardwareSetting(string name, string value, string category, string id)
            {
                this.Name = name;
                this.Value = value;
                this.Category = category;
                this.Id = id;
            }

            /// <summary>
            /// Gets or sets the name of the hardware setting.
            /// </summary>
            /// <value>
            /// The setting name.
            /// </value>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the hardware setting value string.
            /// </summary>
            /// <value>
            /// The value.
            /// </value>
            public string Value { get; set; }

            /// <summary>
            /// Gets or sets the hardware setting category.
            /// </summary>
            /// <value>
            /// The category.
            /// </value>
            public string Category { get; set; }

            /// <summary>
            /// Gets or sets an identifier for the hardware setting.
            /// </summary>
            /// <value>
            /// The identifier.
            /// </value>
            public string Id { get; set; }

            /// <summary>
            /// Gets or sets the profile identifier guid.
            /// </summary>
            /// <value>
            /// The profile identifier.
            /// </value>
            public Guid ProfileId { get; set; }
        }

        /// <summary>
        /// A single control setting whose value is to be applied
        /// </summary>
        public class ControlSetting
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ControlSetting"/> class.
            /// </summary>
            public ControlSetting()
            {
            }

            /// <summary>
            /// Gets or sets the specific control identifier contained in this setting.
            /// </summary>
            /// <value>
            /// The identifier this setting uses.
            /// </value>
            public uint Id { get; set; }

            /// <summary>
            /// Gets or sets the name contained in this setting.
            /// </summary>
            /// <value>
            /// The name of this setting.
            /// </value>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the value of the control setting.
            /// </summary>
            /// <value>
            /// The value of: ActiveValue.
            /// </value>
            public string Value { get; set; }

            /// <summary>
            /// Gets or sets the units of the control setting.
            /// </summary>
            /// <value>
            /// The units.
            /// </value>
            public string Units { get; set; }

            /// <summary>
            /// Gets or sets the minimum value the control can be set to.
            /// </summary>
            /// <value>
            /// The minimum value allowed.
            /// </value>
            public string Min { get; set; }

            /// <summary>
            /// Gets or sets the maximum value the control can be set to.
            /// </summary>
            /// <value>
            /// The maximum value allowed.
            /// </value>
            public string Max { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the control corresponding to this setting is read only or not.
            /// </summary>
            /// <value>
            /// A value indicating whether this control is read only.
            /// </value>
            public bool ReadOnly { get; set; }

            /// <summary>
            /// Gets or sets the type of the control.
            /// </summary>
            /// <value>
            /// The type of the control.
            /// </value>
            public string ControlType { get; set; }

            /// <summary>
            /// Gets or sets the category of the control that this setting comes from.
            /// This is primarily used for ordering controls for display in the UI.
            /// </summary>
            /// <value>
            /// The category.
            /// </value>
            public string Category { get; set; }

            /// <summary>
            /// Gets or sets the profile identifier this control setting is associated with.
            /// </summary>
            /// <value>
            /// The profile identifier.
            /// </value>
            public Guid ProfileId { get; set; }
        }

        /// <summary>
        /// Comparer to sort the setting by category.
        /// </summary>
        public class ControlSettingCategoryComparer : Comparer<ControlSetting>
        {
            /// <summary>
            /// Compares the specified controls.
            /// </summary>
            /// <param name="x">The first control setting.</param>
            /// <param name="y">The second control setting.</param>
            /// <returns>Result of the comparison.</returns>
            /// <exception cref="System.ArgumentNullException">
            /// Control settings are null.
            /// </exception>
            public override int Compare(ControlSetting x, ControlSetting y)
            {
                if (x != null && y != null)
                {
                    return x.Category.CompareTo(y.Category);
                }

                throw new ArgumentNullException("x");
            }
        }
    }
}
