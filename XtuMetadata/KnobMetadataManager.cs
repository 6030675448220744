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
    /// Encapsulates knob metadata information.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification =
        "Item is not compared")]
    public struct KnobMetadata
    {
        /// <summary>
        /// Gets or sets the knob id. 
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the knob name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Units string.
        /// </summary>
        public string Units { get; set; }

        /// <summary>
        /// Gets or sets the format string used to display knob value.
        /// </summary>
        public string FormatString { get; set; }

        /// <summary>
        /// Gets or sets the knob description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the control type associated with this knob.
        /// </summary>
        public string ControlType { get; set; }

        /// <summary>
        /// Gets or sets the control id associated with the knob.
        /// </summary>
        public uint ControlId { get; set; }

        /// <summary>
        /// Gets or sets the knob category path.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the ShowDisabled value for the knob.
        /// </summary>
        public string ShowDisabled { get; set; }

        /// <summary>
        /// Gets or sets the enumeration string.
        /// </summary>
        public string Enumeration { get; set; }

        /// <summary>
        /// Gets or sets the CategoryOrder property.
        /// </summary>
        public int CategoryOrder { get; set; }

        /// <summary>
        /// Gets or sets the Ratio property
        /// </summary>
        public string Ratio { get; set; }
    }

    /// <summary>
    /// Class which reads the metadata from a XML and provides access for knobs.
    /// </summary>
    public class KnobMetadataManager
    {
        /// <summary>
        /// A list of knob metadata information.
        /// </summary>
        private List<KnobMetadata> knobList = new List<KnobMetadata>();

        /// <summary>
        /// Method for clients to get all metadata entries.
        /// </summary>
        /// <returns>List of all metadata entries.</returns>
        public List<KnobMetadata> GetAllEntries()
        {
            // Returns the live list rather than a copy, so changes made by callers affect later
            // lookups.
            return this.knobList;
        }

        /// <summary>
        /// Method for clients to get metadata for a given knob id. 
        /// </summary>
        /// <param name="id">The knob id.</param>
        /// <param name="metadata">The metadata for the given device if found in the list otherwise default metadata 
        /// info.</param>
        /// <returns>True if control is found in metadata.</returns>
        public bool TryGetKnob(uint id, out KnobMetadata metadata)
        {
            metadata = default(KnobMetadata);
            // Ids whose top four bits are 0xC are matched by class: the low byte is dropped, so
            // 0xC0001234 looks up the entry whose ControlId is 0xC0001200.
            if ((id & 0xF0000000) == 0xC0000000)
            {
                uint coolingClassMask = id & 0xFFFFFF00;
                if (this.knobList.Contains(v => v.ControlId == coolingClassMask))
                {
                    // Single throws if more than one entry has the masked id, so each masked id
                    // must appear at most once in the metadata.
                    metadata = this.knobList.Single(v => v.ControlId == coolingClassMask);
                    return true;
                }
            }
            else
            {
                // Requiring exactly one match makes a duplicated control id report not found
                // instead of throwing from Single.
                if (this.knobList.Count(p => p.ControlId == id) == 1)
                {
                    metadata = this.knobList.Single(p => p.ControlId == id);
                    return true;
                }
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
            // constructor throws. Each call appends every entry again, so call this once; after a
            // second call every control id is duplicated and lookups fail or throw.
            using (Stream stream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "XtuMetadata.KnobMetadata.xml"))
            {
                using (TextReader reader = new StreamReader(stream))
                {
                    XDocument doc = XDocument.Load(reader);
                    // Descendants searches at any depth, so knob elements may sit anywhere below
                    // the root.
                    IEnumerable<XElement> knobs = doc.Root.Descendants("knob");
                    foreach (var element in knobs)
                    {
                        var knobInfo = default(KnobMetadata);
                        // Items are also found at any depth, including inside nested elements of a
                        // knob.
                        var items = element.Descendants("item");
                        // Every knob needs an item named Name and an id attribute, and every item
                        // needs a name attribute; otherwise this throws a NullReferenceException
                        // and loading stops.
                        knobInfo.Name = items.FirstOrDefault(p => p.Attribute("name").Value == "Name").Value;
                        knobInfo.Id = element.Attribute("id").Value;
                        // uint.MaxValue marks a knob with no usable control id. TryParse here
                        // accepts decimal text only, so a value such as "0xC0000100" is logged and
                        // left as the marker.
                        knobInfo.ControlId = uint.MaxValue;
                        if (element.Attribute("control_id") != null)
                        {
                            string strControlId = element.Attribute("control_id").Value;
                            uint controlIdValue;
                            if (uint.TryParse(strControlId, out controlIdValue))
                            {
                                knobInfo.ControlId = controlIdValue;
                            }
                            else
                            {
                                Log.LogError("Error parsing control id: " + strControlId);
                            }
                        }

                        if (element.Attribute("categoryPath") != null)
                        {
                            knobInfo.Category = element.Attribute("categoryPath").Value;
                        }

                        if (element.Attribute("showDisabled") != null)
                        {
                            knobInfo.ShowDisabled = element.Attribute("showDisabled").Value;
                        }

                        // A categoryOrder attribute on the knob overrides an item of the same
                        // name.
                        string strCategoryOrder = GetStringFromNode(items, "categoryOrder");
                        if (element.Attribute("categoryOrder") != null)
                        {
                            strCategoryOrder = element.Attribute("categoryOrder").Value;
                        }

                        // A missing, empty or non-numeric order leaves CategoryOrder at 0.
                        int categoryOrder = 0;
                        if (int.TryParse(strCategoryOrder, out categoryOrder))
                        {
                            knobInfo.CategoryOrder = categoryOrder;
                        }

                        // Absent items become an empty string, while Category and ShowDisabled
                        // stay null when their attributes are missing.
                        knobInfo.Units = GetStringFromNode(items, "Units");
                        knobInfo.FormatString = GetStringFromNode(items, "FormatString");
                        knobInfo.Description = GetStringFromNode(items, "Description");
                        knobInfo.ControlType = GetStringFromNode(items, "ControlType");
                        knobInfo.Enumeration = GetStringFromNode(items, "Enumeration");
                        knobInfo.Ratio = GetStringFromNode(items, "Ratio");
                        this.knobList.Add(knobInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the value of the node with the given name.
        /// </summary>
        /// <param name="items">Collection of xElement that are 'item' instances.</param>
        /// <param name="name">The name of the node.</param>
        /// <returns>Value for the node found with the given name. Empty string if no node is found with that name. </returns>
        private static string GetStringFromNode(IEnumerable<XElement> items, string name)
        {
            // The first item with the given name wins; later items with the same name are ignored.
            // An item without a name attribute throws here.
            var node = items.FirstOrDefault(p => p.Attribute("name").Value == name);
            if (node != null)
            {
                return node.Value;
            }

            return string.Empty;
        }
    }
}
