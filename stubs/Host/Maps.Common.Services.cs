// Stand-in for the host application (Maps / Perseus): Maps.Common.Services
namespace Maps.Common.Services
{
    public class MapsServices { }
}
