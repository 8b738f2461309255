// Stand-in for the host application (Maps / Perseus): Maps.UsageTracking
namespace Maps.UsageTracking
{
    public interface IRevulyticsService { }
}
