// Stand-in for the maker's libraries: AutoFunctionLibrarySem.Infrastructure.Logging
using System;

namespace AutoFunctionLibrarySem.Infrastructure.Logging
{
    public class LoggerEventArgs : EventArgs
    {
        public LoggerEventArgs(Severity severity, string message, object obj)
        {
            Severity = severity;
            Message = message;
            Object = obj;
        }

        public Severity Severity { get; }
        public string Message { get; }
        public object Object { get; }
    }

    // The autofunction library's log: each entry (a message, optionally with the image it is about) goes to LogChanged.
    public static class Logger
    {
        public static event EventHandler<LoggerEventArgs> LogChanged;

        // obj: typically the RawImage or AdornedImage the autofunction measured on (saved as a diagnostics image).
        public static void Log(Severity severity, string message, object obj = null)
        {
            LogChanged?.Invoke(null, new LoggerEventArgs(severity, message, obj));
        }
    }

    public enum Severity
    {
        Info,
        Warning,
        Error
    }
}
