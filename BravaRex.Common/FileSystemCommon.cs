namespace BravaRex.Common
{
    using System;
    using System.IO;

    /// <summary>
    /// The program's well-known folders: data and logs under the user's application data, binaries beside this library.
    /// </summary>
    public static class FileSystemCommon
    {
        public static string XtuDataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravaRex", "XTU"); }
        }

        public static string XtuLogDataDirectory
        {
            get { return Path.Combine(XtuDataDirectory, "Logs"); }
        }

        public static string XtuTempDirectory
        {
            get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "XTU")).FullName; }
        }

        public static string XtuBinariesDirectory
        {
            get { return Path.GetDirectoryName(new Uri(typeof(FileSystemCommon).Assembly.CodeBase).LocalPath); }
        }
    }
}
