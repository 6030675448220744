// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The UI's log: one line per entry on standard error.
    /// </summary>
    public static class Logging
    {
        public static void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public static void LogWarning(string message)
        {
            Write("WARN", message);
        }

        public static void LogException(Exception exception)
        {
            Write("ERROR", exception.ToString());
        }

        public static void LogException(Exception exception, string message)
        {
            Write("ERROR", message + ": " + exception);
        }

        private static void Write(string level, string text)
        {
            Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1,-5} {2}", DateTime.Now, level, text));
        }
    }
}
