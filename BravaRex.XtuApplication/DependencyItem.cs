using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Dependency Item is used to in DependencyGroup to describe a relationship between controls.
    /// </summary>
    public class DependencyItem
    {
        /// <summary>
        /// Gets or sets the control identifier.
        /// </summary>
        /// <value>The control identifier.</value>
        public uint ControlId { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public decimal Value { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="DependencyItem"/> is enbable.
        /// </summary>
        /// <value><c>true</c> if enbabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }
    }
}
