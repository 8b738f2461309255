// Stand-in for the maker's libraries: Rendario.Common.Metadata
namespace Rendario.Common.Metadata
{
    public enum BeamType { }
    public class MetadataQuantified { }
}
