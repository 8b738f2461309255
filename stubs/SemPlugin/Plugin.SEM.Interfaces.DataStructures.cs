// Stand-in for the host SEM plug-in: Plugin.SEM.Interfaces.DataStructures
namespace Plugin.SEM.Interfaces.DataStructures
{
    public class OpticalSettings { }
    public class AbsoluteOpticalSettings { }
    public class RelativeOpticalSettings { }
    public class AqSetting { }
    public class AcquisitionPosition { }
    public class BeamShiftXYCorrection { }
    public class StageXYCorrection { }
    public class DoublePair { }
    public class StageXYPosition { }
    public class TileInfo { }
    public class PlaneInfo { }
    public class EnergyInfo { }
    public class OtherSettings { }
    public class Quad { }
    public class AutoFunctionInfo { }
    public enum AutofunctionResult { }
    public struct TileCoord { }
}
