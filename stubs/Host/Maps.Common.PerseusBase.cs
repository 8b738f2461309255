// Stand-in for the host application (Maps / Perseus): Maps.Common.PerseusBase
using System;
using Maps.Plugins.Interfaces;

namespace Maps.Common.PerseusBase
{
    public enum JobState
    {
        None,
        Scheduled,
        Active,
        Starting,
        Running,
        Pausing,
        Stopping,
        Stopped,
        Finished,
        Joined
    }

    public interface ISnapshotJob { }

    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job)
        {
            Job = job;
        }

        public IJob Job { get; }
    }

    public class JobErrorEventArgs : EventArgs
    {
        public JobErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
        public bool SkipJob { get; set; }
        public bool IsError { get; set; } = true;
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message, bool showToUser)
        {
            Message = message;
            ShowToUser = showToUser;
        }

        public string Message { get; }
        public bool ShowToUser { get; }
    }

    public class JobExecutionException : Exception
    {
        public JobExecutionException(Exception innerException, bool isError, string message = null)
            : base(message ?? innerException?.Message, innerException)
        {
            IsError = isError;
        }

        public bool IsError { get; }
    }
}
