// Stand-in for the host SEM plug-in: Plugin.SEM.Interfaces.DataStructures.EarlyTermination
namespace Plugin.SEM.Interfaces.DataStructures.EarlyTermination
{
    public class EarlyTerminationSettings { }
    public interface IEarlyTerminationCondition { }
    public interface IEarlyTerminationConditionFactory { }
    public interface IEarlyTerminationParameters { }
}
