using System.IO;
using Utilities.Logging;

namespace Logging
{
    public static class LogManager
    {
        /// <summary>
        /// The one log file that every logger writes to; set it before the first logger is handed out.
        /// </summary>
        public static string LogFile = Path.Combine(Path.GetTempPath(), "Upgrader2.log");

        public static ILogger GetLogger(string name)
        {
            return new SimpleFileLogger(LogFile, name);
        }
    }
}
