// Stand-in for the host application (Maps / Perseus): the layers manager service (the plug-in only keeps a reference).
namespace Maps.Plugins.Interfaces.Services
{
    public class LayersManagerService : ILayersManagerService
    {
    }
}
