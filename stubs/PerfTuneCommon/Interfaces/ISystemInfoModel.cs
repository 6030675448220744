// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.Interfaces
{
    using System.Collections.Generic;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// The list of system components.
    /// </summary>
    public interface ISystemInfoModel
    {
        bool Initialize();

        List<ComponentInfo> GetSystemComponents();
    }
}
