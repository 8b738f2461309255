// Stand-in for the maker's libraries: Common.SimpleImageProcessing
namespace Common.SimpleImageProcessing
{
    public class Img { }
    public class ImgColor { }
    public class Blob { }
    public class RegistrationInfo { }
    public class MetaData { }
    public class ImageIO { }
    public class ImgFormatExporter { }
    public class ImgFilter { }
    public class ImageArea { }
    public class ImgMath { }
    public class ImgGeometry { }
    public class RegistrationX { }
    public enum Strategy { }
    public struct Pt { }
    public class ImgStatistics { }
    public class ImgDrawing { }
    public class BlobFinderAlg { }
    public class ImageUtils { }
    public class ImgAdornedTypeConvertor { }
}
