// Stand-in for the microscope (SAL): Rendario.Applications.SAL.Imaging
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;

namespace Rendario.Applications.SAL.Imaging
{
    public class ImageGrabSettings
    {
        public ScanResolution ScanResolution { get; set; }
        public int ColorDepth { get; set; }
        public Time DwellTime { get; set; }
        public int NumberOfFrames { get; set; }
        public RectangleF ReducedAreaRegion { get; set; }
    }

    public interface IImageDataSource
    {
        AdornedImage GrabImage(ImageGrabSettings settings);
    }

    public class BadMultiDetectorCombinationException : Exception
    {
        public BadMultiDetectorCombinationException()
        {
        }

        public BadMultiDetectorCombinationException(string message)
            : base(message)
        {
        }
    }

    public interface IImaging
    {
        IImageDataSourceManager ImageDataSourceManager { get; }

        IDictionary<IImageDataSource, AdornedImage> GrabImage(ImageGrabSettings settings, IEnumerable<IImageDataSource> dataSources);
    }

    public interface IImageDataSourceManager
    {
        IImageDataSource GetDefaultImageDataSource(BeamType beamType);
        IImageDataSource GetImageDataSource(BeamType beamType, int quadIndex);
    }
}
