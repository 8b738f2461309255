// Stand-in for the host SEM plug-in: Plugin.SEM.Infrastructure.Performance
namespace Plugin.SEM.Infrastructure.Performance
{
    public class Profiler { }
}
