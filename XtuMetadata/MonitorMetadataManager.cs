namespace XtuMetadata
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;
    using BravaRex.Common;

    /// <summary>
    /// Encapsulates Monitor metadata information.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", 
        Justification = "item is not compared")]
    public struct MonitorMetadata
    {
        /// <summary>
        /// Gets or sets the monitor id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the monitor name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Units string.
        /// </summary>
        public string Units { get; set; }

        /// <summary>
        /// Gets or sets the format string used to display monitor value.
        /// </summary>
        public string FormatString { get; set; }

        /// <summary>
        /// Gets or sets the monitor description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the numeric id associated with the monitor.
        /// </summary>
        public uint MonitorId { get; set; }
    }

    /// <summary>
    /// Class which reads the metadata from a XML and provides access for monitors.
    /// </summary>
    public class MonitorMetadataManager
    {
        /// <summary>
        /// A list of monitor metadata information.
        /// </summary>
        private List<MonitorMetadata> monitors = new List<MonitorMetadata>();

        /// <summary>
        /// Method for clients to get all metadata entries.
        /// </summary>
        /// <returns>List of all metadata entries.</returns>
        public List<MonitorMetadata> GetAllEntries()
        {
            // Returns the live list rather than a copy, so changes made by callers affect later
            // lookups.
            return this.monitors;
        }

        /// <summary>
        /// Method for clients to get metadata for a given monitor id. 
        /// </summary>
        /// <param name="id">The monitor id.</param>
        /// <param name="metadata">The metadata for the given device if found in the list otherwise default metadata 
        /// info.</param>
        /// <returns>True if monitor is found in metadata.</returns>
        public bool TryGetMonitor(uint id, out MonitorMetadata metadata)
        {
            metadata = default(MonitorMetadata);

            // Exactly one match is required, so a duplicated id reports not found. Monitors
            // without a usable monitor_id all share uint.MaxValue, so a lookup of that value fails
            // once two such monitors exist.
            if (this.monitors.Count(p => p.MonitorId == id) == 1)
            {
                metadata = this.monitors.Single(p => p.MonitorId == id);
                return true;
            }

            return false;
        }

        /// <summary>
        /// This method initializes the Metadata information to known XML file provided to the application.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", 
            Justification = "Not disposed multiple times")]
        public void Initialize()
        {
            // If the embedded resource is missing the stream is null and the StreamReader
            // constructor throws. Entries are appended on every call, so call this once; a second
            // call duplicates every id and TryGetMonitor then finds none.
            using (Stream stream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "XtuMetadata.MonitorMetadata.xml"))
            {
                using (TextReader reader = new StreamReader(stream))
                {
                    XDocument doc = XDocument.Load(reader);
                    IEnumerable<XElement> monitorNodes = doc.Root.Descendants("monitor");
                    foreach (var monitorNode in monitorNodes)
                    {
                        var monitorInfo = default(MonitorMetadata);
                        var items = monitorNode.Descendants("item");
                        // Each monitor needs an item named Name and an id attribute, and every
                        // item needs a name attribute; otherwise this throws and loading stops.
                        // Items are found at any depth below the monitor.
                        monitorInfo.Name = items.FirstOrDefault(p => p.Attribute("name").Value == "Name").Value;
                        monitorInfo.Id = monitorNode.Attribute("id").Value;
                        // uint.MaxValue marks a missing or unparseable id; only decimal text
                        // parses, and a failure is logged.
                        monitorInfo.MonitorId = uint.MaxValue;
                        if (monitorNode.Attribute("monitor_id") != null)
                        {
                            string strMonitorId = monitorNode.Attribute("monitor_id").Value;
                            uint monitorIdValue;
                            if (uint.TryParse(strMonitorId, out monitorIdValue))
                            {
                                monitorInfo.MonitorId = monitorIdValue;
                            }
                            else
                            {
                                Log.LogError("Error converting monitor id to int value: " + strMonitorId);
                            }
                        }

                        // Unlike knobs, absent Units, FormatString and Description stay null
                        // rather than becoming empty strings.
                        var units = items.FirstOrDefault(p => p.Attribute("name").Value == "Units");
                        if (units != null)
                        {
                            monitorInfo.Units = units.Value;
                        }

                        var formatString =
                            items.FirstOrDefault(p => p.Attribute("name").Value == "FormatString");
                        if (formatString != null)
                        {
                            monitorInfo.FormatString = formatString.Value;
                        }

                        var description = items.FirstOrDefault(p => p.Attribute("name").Value == "Description");
                        if (description != null)
                        {
                            monitorInfo.Description = description.Value;
                        }

                        this.monitors.Add(monitorInfo);
                    }
                }
            }
        }
    }
}
