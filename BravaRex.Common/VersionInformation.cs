namespace BravaRex.Common
{
    /// <summary>
    /// The program's version, taken from this assembly.
    /// </summary>
    public static class VersionInformation
    {
        public static string Version
        {
            get { return typeof(VersionInformation).Assembly.GetName().Version.ToString(); }
        }
    }
}
