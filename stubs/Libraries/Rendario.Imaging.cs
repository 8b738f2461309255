// Stand-in for the maker's libraries: Rendario.Imaging
using System;
using System.Drawing;
using Rendario.Common.Metadata;

namespace Rendario.Imaging
{
    public class AdornedImage : IDisposable
    {
        internal AdornedImage(RawImage image, MetadataQuantified metadata)
        {
            Image = image;
            Metadata = metadata;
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
        internal RawImage(int width, int height, byte[] pixels = null)
        {
            Size = new Size(width, height);
            Pixels = pixels ?? new byte[width * height];
        }

        public Size Size { get; }

        internal byte[] Pixels { get; }
    }
}
