// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService
using System;
using Newtonsoft.Json.Linq;

namespace Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService
{
    public interface IJobEstimationStatisticsService
    {
        void LogJobRuntime(string jobName, JObject parameters, TimeSpan runtime);
    }
}
