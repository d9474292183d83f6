// Stand-in for the third-party BitFactory.Logging library, which no registry serves: the calls
// the library makes, each entry written with its time, level and category to the console.
using System;

namespace BitFactory.Logging
{
    public class Logger
    {
        static readonly object Sync = new object();

        void Write(string level, string category, object item)
        {
            lock (Sync)
            {
                Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-8} [{2}] {3}", DateTime.Now, level, category, item);
            }
        }

        public void LogDebug(string category, object item) { Write("DEBUG", category, item); }

        public void LogInfo(string category, object item) { Write("INFO", category, item); }

        public void LogInfo(object item) { Write("INFO", "", item); }

        public void LogWarning(string category, object item) { Write("WARNING", category, item); }

        public void LogError(string category, object item) { Write("ERROR", category, item); }

        public void LogError(object item) { Write("ERROR", "", item); }

        public void LogCritical(string category, object item) { Write("CRITICAL", category, item); }
    }

    public static class ConfigLogger
    {
        public static Logger Instance { get; } = new Logger();
    }
}
