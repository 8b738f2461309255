// Stand-in for the maker's libraries: Rendario.Imaging.IO
namespace Rendario.Imaging.IO
{
    public class AdornedImageIO { }
}
