// Stand-in for the microscope (SAL): Rendario.Applications.SAL.Imaging
namespace Rendario.Applications.SAL.Imaging
{
    public class ImageGrabSettings { }
    public interface IImageDataSource { }
    public class BadMultiDetectorCombinationException { }
}
