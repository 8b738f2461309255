// Stand-in for the maker's libraries: Rendario.Imaging
using System;
using System.Drawing;
using Rendario.Common.Metadata;

namespace Rendario.Imaging
{
    // A grabbed or loaded image: 8-bit grey pixels and what is known about them (pixel size).
    public class AdornedImage : IDisposable
    {
        public AdornedImage(RawImage image, MetadataQuantified metadata)
        {
            Image = image;
            Metadata = metadata;
        }

        // An image of the given 8-bit grey pixels (row by row) whose pixels are pixelSize meters wide and high (0 = unknown).
        public static AdornedImage Create(int width, int height, byte[] pixels, double pixelSize)
        {
            return new AdornedImage(new RawImage(width, height, pixels), new MetadataQuantified(pixelSize, pixelSize));
        }

        public RawImage Image { get; private set; }

        public MetadataQuantified Metadata { get; set; }

        public void Dispose()
        {
            Image = null;
        }
    }

    // 8-bit grayscale pixels, row by row.
    public class RawImage
    {
        public RawImage(int width, int height, byte[] pixels = null)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "Image size must not be negative.");
            }
            if (pixels != null && pixels.Length != width * height)
            {
                throw new ArgumentException($"{pixels.Length} pixels given for a {width}x{height} image.", nameof(pixels));
            }
            Size = new Size(width, height);
            Pixels = pixels ?? new byte[width * height];
        }

        public Size Size { get; }

        public byte[] Pixels { get; }
    }
}
