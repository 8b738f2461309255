// Stand-in for the microscope (SAL): Rendario.Applications.SAL.Scanning
namespace Rendario.Applications.SAL.Scanning
{
    public enum ScanMode
    {
        FrameScanning,
        ExternalScan,
    }

    public interface IScanning
    {
        ScanResolution Resolution { get; set; }
    }
}
