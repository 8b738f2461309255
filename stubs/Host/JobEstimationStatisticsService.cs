// Stand-in for the host application (Maps / Perseus): the job estimation statistics service (runtimes of jobs).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService
{
    /// <summary>Records the name and runtime of every job runtime logged.</summary>
    public class JobEstimationStatisticsService : IJobEstimationStatisticsService
    {
        private readonly object sync = new object();
        private readonly List<(string Name, TimeSpan Runtime)> runtimes = new List<(string Name, TimeSpan Runtime)>();
        private readonly List<string> records = new List<string>();

        public event Action<string> Recorded;

        public IReadOnlyList<(string Name, TimeSpan Runtime)> Runtimes
        {
            get { lock (sync) { return runtimes.ToArray(); } }
        }

        public IReadOnlyList<string> Records
        {
            get { lock (sync) { return records.ToArray(); } }
        }

        public void LogJobRuntime(string jobName, JObject parameters, TimeSpan runtime)
        {
            var parameterCount = parameters?.Count ?? 0;
            var record = $"Runtime of '{jobName}': {runtime.TotalSeconds:0.###} s ({parameterCount} parameters)";
            lock (sync)
            {
                runtimes.Add((jobName, runtime));
                records.Add(record);
            }

            Recorded?.Invoke(record);
        }
    }
}
