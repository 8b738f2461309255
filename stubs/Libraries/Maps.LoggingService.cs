// Stand-in for the maker's libraries: Maps.LoggingService
using System;

namespace Maps.LoggingService
{
    // Writes one line per call to standard error, or to Sink when one is set.
    public static class Log
    {
        private static readonly object Locker = new object();

        // Receives every line instead of standard error when set (the example can capture the log with it).
        public static Action<string> Sink { get; set; }

        public static void Trace(object sender, string message, Exception e = null)
        {
            Write("TRACE", sender, message, e);
        }

        public static void Info(object sender, string message, Exception e = null)
        {
            Write("INFO", sender, message, e);
        }

        public static void Warning(object sender, string message, Exception e = null)
        {
            Write("WARNING", sender, message, e);
        }

        public static void Error(object sender, string message, Exception e = null)
        {
            Write("ERROR", sender, message, e);
        }

        private static void Write(string level, object sender, string message, Exception e)
        {
            var senderName = sender is Type type ? type.Name : sender?.GetType().Name ?? "-";
            var line = $"[{level}] {senderName}: {message}";
            if (e != null)
            {
                line += $" ({e.GetType().Name}: {e.Message})";
            }
            var sink = Sink;
            if (sink != null)
            {
                sink(line);
                return;
            }
            lock (Locker)
            {
                Console.Error.WriteLine(line);
            }
        }
    }
}
