// Stand-in for the maker's libraries: Maps.LoggingService
namespace Maps.LoggingService
{
    public class Log { }
}
