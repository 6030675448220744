namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.Common;

    /// <summary>
    /// Defines an interface that provides a method used to filter control lists as received
    /// from the hardware aggregation layer
    /// </summary>
    public interface IControlFilter
    {
        /// <summary>
        /// Filters the specified control list
        /// </summary>
        /// <param name="controlList">Input control list</param>
        /// <returns>Filtered version of the input list</returns>
        IList<TuningControlData> FilterControlList(IList<TuningControlData> controlList);
    }
}
