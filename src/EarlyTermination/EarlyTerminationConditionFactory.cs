namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.EarlyTermination
{
    using global::Plugin.SEM.Interfaces;
    using global::Plugin.SEM.Interfaces.DataStructures.EarlyTermination;
    using System.Collections.Generic;

    /// <summary>
    /// Builds the conditions a job checks for early termination; it keeps no state between calls.
    /// </summary>
    public class EarlyTerminationConditionFactory : IEarlyTerminationConditionFactory
    {
        /// <summary>
        /// Method to create early termination conditions dependent on the (UI) early termination parameters. The
        /// returned list of conditions is empty if no conditions are applicable (i.e. there was no parameter
        /// activated that is associated with a condition).
        /// </summary>
        /// <param name="earlyTerminationParameters">parameters for early termination from acquisition settings UI</param>
        /// <returns>a list of conditions (can be none) applicable for the given parameters</returns>
        public List<IEarlyTerminationCondition> Create(IEarlyTerminationParameters earlyTerminationParameters)
        {
            List<IEarlyTerminationCondition> terminationConditions = new List<IEarlyTerminationCondition>();
            // Only the time switch yields a condition; MakeRectangularTileSet and MaximumRunTime
            // are read only when it is set, otherwise the list stays empty.
            if (earlyTerminationParameters.TerminateBasedOnTime)
            {
                terminationConditions.Add(new TerminateByTimeCondition(earlyTerminationParameters.MakeRectangularTileSet, earlyTerminationParameters.MaximumRunTime));
            }
            return terminationConditions;
        }
    }
}
