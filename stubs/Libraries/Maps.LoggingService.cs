// Stand-in for the maker's libraries: Maps.LoggingService
using System;

namespace Maps.LoggingService
{
    public static class Log
    {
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
            Console.Error.WriteLine(line);
        }
    }
}
