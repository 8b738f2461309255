// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService
namespace Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService
{
    public interface IJobEstimationStatisticsService { }
}
