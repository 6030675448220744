namespace Xtu3ServiceLayer
{
    using System.Collections.Generic;
    using BravaRex.Core.Client;
    using PerfTuneCommon.DataClasses;
    using PerfTuneCommon.Interfaces;


    using BravaRex.Common;

    /// <summary>
    /// The Platform Detection Model class represents the model containing information about available system monitors and devices
    /// </summary>
    public class Xtu3SystemInfoModel : ISystemInfoModel
    {
        private List<PerfTuneCommon.DataClasses.ComponentInfo> componentList = new List<ComponentInfo>();

        #region ISystemInfoModel Members

        /// <summary>
        /// Gets the system components.
        /// </summary>
        public List<PerfTuneCommon.DataClasses.ComponentInfo> GetSystemComponents()
        {
            // This hands out the model's own list rather than a copy, so changes a caller makes
            // are seen by every other user.
            return this.componentList;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public bool Initialize()
        {
            // The following indicates the core object that needs to be queried for architecture speciifc data
            var result = IoC.Resolve<IClientLibrary>().GetAvailableSystemInfo();

            // Entries are appended without clearing the list first, so every further call to
            // Initialize adds another copy of each component.
            foreach (var item in result)
            {
                this.componentList.Add(CreateComponentInfo(item));
            }

            // Always reports success; a failure while resolving or querying surfaces as an
            // exception instead.
            return true;
        }

        /// <summary>
        /// Creates the component info.
        /// </summary>
        private static ComponentInfo CreateComponentInfo(ClientSystemInfoItem item)
        {
            return new ComponentInfo
            {
                Id = item.Id, 
                Description = item.Description, 
                InstanceId = item.InstanceId, 
                Name = item.Name, 
                Value = item.Value, 
                Category = item.Category, 
            };
        }
        #endregion
    }
}
