// Stand-in for the microscope (SAL): Rendario.Applications.SAL
namespace Rendario.Applications.SAL
{
    public struct ScanResolution { }
    public enum DetectorType { }
    public class ParameterMismatchException { }
    public enum PositioningCoordinateSystem { }
}
