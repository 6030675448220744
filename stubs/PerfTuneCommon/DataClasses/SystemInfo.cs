// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// One item of system information.
    /// </summary>
    public class ComponentInfo
    {
        public string Id { get; set; }

        public int InstanceId { get; set; }

        public string Category { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Description { get; set; }
    }
}
