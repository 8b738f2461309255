// Stand-in for the maker's libraries: AutoFunctionLibrarySem.Infrastructure.Logging
using System;

namespace AutoFunctionLibrarySem.Infrastructure.Logging
{
    public class LoggerEventArgs : EventArgs
    {
        internal LoggerEventArgs(Severity severity, string message, object obj)
        {
            Severity = severity;
            Message = message;
            Object = obj;
        }

        public Severity Severity { get; }
        public string Message { get; }
        public object Object { get; }
    }

    public static class Logger
    {
        public static event EventHandler<LoggerEventArgs> LogChanged;
    }

    public enum Severity
    {
        Info,
        Warning,
        Error
    }
}
