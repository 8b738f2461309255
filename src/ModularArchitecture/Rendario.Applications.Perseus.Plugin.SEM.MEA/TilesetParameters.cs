namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class TilesetParameters
    {
    }
}
