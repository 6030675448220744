// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.DataClasses
{
    using System;

    /// <summary>
    /// A monitor as the UI shows it, holding its latest value.
    /// </summary>
    public class BasicMonitor
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Units { get; set; }

        public string FormatString { get; set; }

        public decimal Minimum { get; set; }

        public decimal Maximum { get; set; }

        public decimal LowDangerThreshold { get; set; }

        public decimal LowWarningThreshold { get; set; }

        public decimal HighDangerThreshold { get; set; }

        public decimal HighWarningThreshold { get; set; }

        /// <summary>
        /// The latest reading; null before the first one or when the source had none.
        /// </summary>
        public decimal? Value { get; private set; }

        public void UpdateValue(decimal? value)
        {
            this.Value = value;
        }
    }

    /// <summary>
    /// Monitor readings asked for by id (the models give none back).
    /// </summary>
    public class MonitorData
    {
    }

    /// <summary>
    /// Sent when the monitor values change.
    /// </summary>
    public class MonitorDataEventArgs : EventArgs
    {
    }

    public delegate void MonitorDataChangedHandler(object sender, MonitorDataEventArgs e);
}
