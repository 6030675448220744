// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.DataClasses
{
    using System.Collections.Generic;

    /// <summary>
    /// How the UI shows a control.
    /// </summary>
    public enum ControlType
    {
        Range,
        Toggle,
        ReadOnly,
        DriveRange
    }

    /// <summary>
    /// A value of a control: the number and the text shown for it.
    /// </summary>
    public class TuningValue
    {
        public decimal Value { get; set; }

        public string Display { get; set; }

        /// <summary>
        /// Values are equal when their numbers are; the text may differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            TuningValue other = obj as TuningValue;
            return other != null && other.Value == this.Value;
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }
    }

    /// <summary>
    /// A tuning control as the UI shows it.
    /// </summary>
    public class TuningControl
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public string Units { get; set; }

        public string Enumeration { get; set; }

        public decimal Ratio { get; set; }

        public uint TrailLength { get; set; }

        public ControlType ControlType { get; set; }

        public TuningValue ActiveValue { get; set; }

        public TuningValue ProposedValue { get; set; }

        public TuningValue BootValue { get; set; }

        public TuningValue DefaultValue { get; set; }

        public List<TuningValue> PossibleValues { get; set; }

        public bool ShowDisabled { get; set; }

        public bool AllowForceReboot { get; set; }

        public int TuningOrder { get; set; }

        public bool IsDisplayedInDap { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsSettable { get; set; }

        public bool IsRebootRequired { get; set; }
    }

    /// <summary>
    /// One control's value in a profile.
    /// </summary>
    public class TuningItem
    {
        public TuningItem(string controlId, TuningValue proposedValue, bool enabled)
        {
            this.ControlId = controlId;
            this.ProposedValue = proposedValue;
            this.Enabled = enabled;
        }

        public string ControlId { get; }

        public TuningValue ProposedValue { get; }

        public bool Enabled { get; }
    }

    /// <summary>
    /// A set of control values.
    /// </summary>
    public class TuningProfile
    {
        public List<TuningItem> ProposedValues { get; set; } = new List<TuningItem>();

        public bool RebootRequired { get; set; }
    }

    /// <summary>
    /// A memory XMP profile: control ids and values.
    /// </summary>
    public class XmpProfile
    {
        public List<XmpItem> Items { get; } = new List<XmpItem>();

        public class XmpItem
        {
            public string Id { get; set; }

            public decimal Value { get; set; }
        }
    }

    /// <summary>
    /// An overclockable drive.
    /// </summary>
    public class Drive
    {
        public Drive(string driveModel, string serialNum, string firmwareRev, uint controlCode)
        {
            this.DriveModel = driveModel;
            this.SerialNum = serialNum;
            this.FirmwareRev = firmwareRev;
            this.ControlCode = controlCode;
        }

        public string DriveModel { get; }

        public string SerialNum { get; }

        public string FirmwareRev { get; }

        public uint ControlCode { get; }
    }
}
