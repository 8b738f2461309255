// Stand-in for the host application (Maps / Perseus): Maps.UsageTracking
using System.Collections.Generic;

namespace Maps.UsageTracking
{
    public interface IRevulyticsService
    {
        RevulyticsSdk revulyticsSDK { get; }
    }

    public class RevulyticsSdk
    {
        private readonly List<string> trackedEvents = new List<string>();

        public void TrackEvent(string category, string eventName, string sessionId)
        {
            trackedEvents.Add(category + "/" + eventName);
        }
    }
}
