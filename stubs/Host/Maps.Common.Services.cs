// Stand-in for the host application (Maps / Perseus): Maps.Common.Services
namespace Maps.Common.Services
{
    public static class MapsServices
    {
        public static T GetService<T>() where T : class
        {
            return null;
        }
    }
}
