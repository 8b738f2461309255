// Stand-in for the maker's libraries: Rendario.Imaging
namespace Rendario.Imaging
{
    public class AdornedImage { }
    public class RawImage { }
}
