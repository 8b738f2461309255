// Stand-in for the host SEM plug-in: Plugin.SEM.Interfaces.DataStructures.EarlyTermination
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.SEM.Interfaces;

namespace Plugin.SEM.Interfaces.DataStructures.EarlyTermination
{
    public class EarlyTerminationSettings
    {
        private readonly IEarlyTerminationConditionFactory factory;

        public EarlyTerminationSettings(IEarlyTerminationConditionFactory factory)
        {
            this.factory = factory;
        }

        private List<IEarlyTerminationCondition> conditions = new List<IEarlyTerminationCondition>();

        public void BuildConditionsFromAcquisitionParameters(IEarlyTerminationParameters parameters)
        {
            conditions = parameters == null || factory == null
                ? new List<IEarlyTerminationCondition>()
                : factory.Create(parameters) ?? new List<IEarlyTerminationCondition>();
        }

        public bool TerminationConditionsMet(ITerminatableJob job)
        {
            return conditions.Any(condition => condition != null && condition.ConditionMet(job));
        }
    }

    public interface IEarlyTerminationCondition
    {
        bool ConditionMet(ITerminatableJob job);
    }

    public interface IEarlyTerminationConditionFactory
    {
        List<IEarlyTerminationCondition> Create(IEarlyTerminationParameters earlyTerminationParameters);
    }

    public interface IEarlyTerminationParameters
    {
        bool TerminateBasedOnTime { get; }
        bool MakeRectangularTileSet { get; }
        TimeSpan MaximumRunTime { get; }
    }
}
