namespace BravaRex.Core.Client
{
    /// <summary>
    /// Encapsulates a single piece of system info in a cleaner format for the UI.
    /// </summary>
    public class ClientSystemInfoItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSystemInfoItem" /> class.
        /// </summary>
        /// <param name="category">The info category as defined in <see cref="ClientSystemInfo.SystemInfoCategory"/>.</param>
        /// <param name="id">The info item unique name.</param>
        /// <param name="name">Display name of the info item.</param>
        /// <param name="value">The formatted string value of the item.</param>
        /// <param name="description">Any additional info about the value string.</param>
        /// <param name="instanceId">The numeric instance identifier of the info item.</param>
        /// <param name="order">The ordering of the info item, within groups, compared to others in its category.</param>
        public ClientSystemInfoItem(string category, string id, string name, string value, string description, int instanceId, int order)
        {
            Name = name;
            Id = id;
            Value = value;
            Category = category;
            Description = description;
            InstanceId = instanceId;
            Order = order;
        }

        /// <summary>
        /// Gets or sets the name of the system info item.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the system info item.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the value of the system info item.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the category of the system info item.
        /// </summary>
        /// <value>
        /// The category.
        /// </value>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the description related to the system info item.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the instance identifier of the instance this system info item should show up under.
        /// </summary>
        /// <value>
        /// The instance identifier.
        /// </value>
        public int InstanceId { get; set; }

        /// <summary>
        /// Gets or sets the order that this system info item should show up under in a list.
        /// </summary>
        /// <value>
        /// The order.
        /// </value>
        public int Order { get; set; }
    }
}
