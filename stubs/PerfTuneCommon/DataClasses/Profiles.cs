// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.DataClasses
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A saved tuning profile.
    /// </summary>
    public class SavedProfile
    {
        /// <summary>
        /// The profile's id; null for a profile not yet stored.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        public string Score { get; set; }

        public int Order { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// A profile the UI creates is the user's and shown (hidden ones are made by autotune).
        /// </summary>
        public bool IsUserVisible { get; set; } = true;

        public bool IsReadOnly { get; set; }

        public TuningProfile TuningProfile { get; set; } = new TuningProfile();

        public List<HardwareItem> Hardware { get; set; } = new List<HardwareItem>();
    }

    /// <summary>
    /// A hardware detail kept with a profile.
    /// </summary>
    public class HardwareItem
    {
        public HardwareItem()
        {
        }

        public HardwareItem(string name, string value, string category, string id)
        {
            this.Name = name;
            this.Value = value;
            this.Category = category;
            this.Id = id;
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Category { get; set; }

        public string Id { get; set; }
    }
}
