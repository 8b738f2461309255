// Stand-in for the maker's libraries: Rendario.Common.Metadata
namespace Rendario.Common.Metadata
{
    public enum BeamType
    {
        Electron,
        Ion,
        IR,
        // Older name of Electron, used by the FDI jobs (currently excluded from the build).
        ElectronBeam = Electron
    }

    public class MetadataQuantified
    {
    }
}
