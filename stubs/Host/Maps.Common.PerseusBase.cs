// Stand-in for the host application (Maps / Perseus): Maps.Common.PerseusBase
namespace Maps.Common.PerseusBase
{
    public enum JobState { }
    public interface ISnapshotJob { }
    public class JobEventArgs { }
    public class JobErrorEventArgs { }
    public class WarningEventArgs { }
    public class JobExecutionException { }
}
