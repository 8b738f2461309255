// Stand-in for the host SEM plug-in: Plugin.SEM.Infrastructure
namespace Plugin.SEM.Infrastructure
{
    public class DataStorage { }
    public class DataStorageSettings { }
    public class PublicStates { }
    public class DirUtils { }
    public class AbortException { }
    public enum StopType { }
    public enum VsVersion { }
    public enum TilesetSubDirs { }
    public class EnergyHelper { }
    public class MathEx { }
    public class Utils { }
    public class LateralDisplacementSettings { }
    public class LateralDisplacementCheckingResult { }
    public class ImageQuality { }
}
