// Stand-in for the host application (Maps / Perseus): the job estimation statistics service (runtimes of jobs).
using System;
using System.Collections.Generic;
using Maps.Plugins.Data;
using Newtonsoft.Json.Linq;

namespace Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService
{
    /// <summary>Records the name and runtime of every job runtime logged.</summary>
    public class JobEstimationStatisticsService : Recorder, IJobEstimationStatisticsService
    {
        public void LogJobRuntime(string jobName, JObject parameters, TimeSpan runtime)
        {
            var parameterCount = parameters?.Count ?? 0;
            Record($"Runtime of '{jobName}': {runtime.TotalSeconds:0.###} s ({parameterCount} parameters)");
        }
    }
}
