namespace BravaRex.Common
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Writes the program's log: a line with time, level and text, to Xtu.log in the log folder.
    /// </summary>
    public static class Log
    {
        private static readonly object Sync = new object();

        public static void LogInformation(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void LogError(Exception exception)
        {
            Write("ERROR", "{0}", new object[] { exception });
        }

        public static void LogError(Exception exception, string message)
        {
            Write("ERROR", "{0}: {1}", new object[] { message, exception });
        }

        private static void Write(string level, string format, object[] args)
        {
            try
            {
                string text = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
                string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} {2}", DateTime.Now, level, text);
                lock (Sync)
                {
                    Directory.CreateDirectory(FileSystemCommon.XtuLogDataDirectory);
                    File.AppendAllText(Path.Combine(FileSystemCommon.XtuLogDataDirectory, "Xtu.log"), line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Logging never fails the caller.
            }
        }
    }
}
