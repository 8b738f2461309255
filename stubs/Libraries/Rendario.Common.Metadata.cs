// Stand-in for the maker's libraries: Rendario.Common.Metadata
namespace Rendario.Common.Metadata
{
    public enum BeamType
    {
        Electron,
        Ion,
        IR
    }

    // What is known about an image's pixels. Pixel sizes are in meters, 0 when unknown.
    public class MetadataQuantified
    {
        public MetadataQuantified()
        {
        }

        public MetadataQuantified(double pixelSizeX, double pixelSizeY)
        {
            PixelSizeX = pixelSizeX;
            PixelSizeY = pixelSizeY;
        }

        public double PixelSizeX { get; set; }

        public double PixelSizeY { get; set; }

        public bool HasPixelSize => PixelSizeX > 0 && PixelSizeY > 0;

        // The metadata of the same field of view sampled with factorX times more pixels across (factorY down).
        public MetadataQuantified Resampled(double factorX, double factorY)
        {
            return new MetadataQuantified(
                factorX > 0 ? PixelSizeX / factorX : PixelSizeX,
                factorY > 0 ? PixelSizeY / factorY : PixelSizeY);
        }
    }
}
