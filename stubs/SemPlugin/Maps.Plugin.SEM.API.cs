// Stand-in for the host SEM plug-in: Maps.Plugin.SEM.API
namespace Maps.Plugin.SEM.API
{
    public interface IExternalTileAcquisition { }
    public class SemApi { }
    public interface ISemImage { }
    public class SemImage { }
    public enum AutoFunctionFrequency { }
}
