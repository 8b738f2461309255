// Stand-in for the microscope (SAL): beams and their scanning, positioning, image data sources
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Scanning;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;

namespace Plugin.SEM.Microscope
{
    /// <summary>The microscope as its own library shows it; a view of the same state as <see cref="SemMicroscopeManager"/>.</summary>
    public class SalMicroscope : ISalMicroscope
    {
        internal SalMicroscope(SemMicroscopeManager owner)
        {
            Imaging = new SalImaging(owner);
            Beams = new SalBeams(owner);
            Positioning = new SalPositioning(owner);
        }

        public IImaging Imaging { get; }
        public IBeams Beams { get; }
        public IPositioning Positioning { get; }
    }

    public class SalImaging : IImaging, IImageDataSourceManager
    {
        private readonly SemMicroscopeManager owner;
        private readonly Dictionary<long, SalImageDataSource> sources = new Dictionary<long, SalImageDataSource>();

        internal SalImaging(SemMicroscopeManager owner)
        {
            this.owner = owner;
        }

        public IImageDataSourceManager ImageDataSourceManager => this;

        public IImageDataSource GetDefaultImageDataSource(BeamType beamType)
        {
            return GetImageDataSource(beamType, 0);
        }

        public IImageDataSource GetImageDataSource(BeamType beamType, int quadIndex)
        {
            lock (sources)
            {
                long key = ((long)beamType << 32) | (uint)quadIndex;
                if (!sources.TryGetValue(key, out var source))
                {
                    source = new SalImageDataSource(owner, beamType, quadIndex);
                    sources[key] = source;
                }
                return source;
            }
        }

        /// <summary>One scan read by several detectors at once: one image per data source.</summary>
        public IDictionary<IImageDataSource, AdornedImage> GrabImage(ImageGrabSettings settings, IEnumerable<IImageDataSource> dataSources)
        {
            var images = new Dictionary<IImageDataSource, AdornedImage>();
            foreach (var source in dataSources ?? Enumerable.Empty<IImageDataSource>())
            {
                if (source != null && !images.ContainsKey(source))
                {
                    images[source] = source.GrabImage(settings);
                }
            }
            return images;
        }
    }

    public class SalImageDataSource : IImageDataSource
    {
        private readonly SemMicroscopeManager owner;

        internal SalImageDataSource(SemMicroscopeManager owner, BeamType beamType, int quadIndex)
        {
            this.owner = owner;
            BeamType = beamType;
            QuadIndex = quadIndex;
        }

        public BeamType BeamType { get; }
        public int QuadIndex { get; }

        public AdornedImage GrabImage(ImageGrabSettings settings)
        {
            return Grabber.Grab(owner, BeamType, QuadIndex, settings, "grab (data source)");
        }
    }

    public class SalBeams : IBeams
    {
        private readonly SemMicroscopeManager owner;
        private readonly Dictionary<BeamType, SalBeam> beams = new Dictionary<BeamType, SalBeam>();

        internal SalBeams(SemMicroscopeManager owner)
        {
            this.owner = owner;
            foreach (var beamType in AvailableBeams)
            {
                beams[beamType] = new SalBeam(owner, beamType);
            }
        }

        public ICollection<BeamType> AvailableBeams
        {
            get
            {
                var available = new List<BeamType> { BeamType.Electron };
                if (owner.Data.IonBeamAvailable)
                {
                    available.Add(BeamType.Ion);
                }
                if (owner.Data.InfraredAvailable)
                {
                    available.Add(BeamType.IR);
                }
                return available;
            }
        }

        public IBeam this[BeamType beamType]
        {
            get
            {
                if (!beams.TryGetValue(beamType, out var beam))
                {
                    throw new KeyNotFoundException($"The microscope has no {SemMicroscopeManager.Name(beamType)} beam.");
                }
                return beam;
            }
        }
    }

    public class SalBeam : IBeam
    {
        internal SalBeam(SemMicroscopeManager owner, BeamType beamType)
        {
            Scanning = new SalScanning(owner, beamType);
        }

        public IScanning Scanning { get; }
    }

    public class SalScanning : IScanning
    {
        /// <summary>The largest scan the scan generator makes, in pixels a side.</summary>
        public const int MaxScanPixels = 8192;

        private readonly SemMicroscopeManager owner;
        private readonly BeamType beamType;

        internal SalScanning(SemMicroscopeManager owner, BeamType beamType)
        {
            this.owner = owner;
            this.beamType = beamType;
        }

        public ScanResolution Resolution
        {
            get
            {
                lock (owner.Sync)
                {
                    return owner.Beam(beamType).Resolution;
                }
            }
            set
            {
                lock (owner.Sync)
                {
                    owner.EnsureConnected();
                    if (value.Width < 1 || value.Height < 1 || value.Width > MaxScanPixels || value.Height > MaxScanPixels)
                    {
                        throw new ParameterMismatchException(SemMicroscopeManager.Invariant(
                            $"Scan resolution {value.Width}x{value.Height} is outside what the scan generator can do (1 to {MaxScanPixels} pixels a side)."));
                    }
                    var beam = owner.Beam(beamType);
                    if (beam.Resolution.Width == value.Width && beam.Resolution.Height == value.Height)
                    {
                        return;
                    }
                    beam.Resolution = value;
                }
                owner.Record($"scanning: {SemMicroscopeManager.Name(beamType)} resolution {value.Width}x{value.Height}");
            }
        }
    }

    public class SalPositioning : IPositioning
    {
        private readonly SemMicroscopeManager owner;

        internal SalPositioning(SemMicroscopeManager owner)
        {
            this.owner = owner;
        }

        /// <summary>The mechanical stage position (z absolute): x, y, z in meters, r as an angle.</summary>
        public Position GetPosition(PositioningCoordinateSystem coordinateSystem)
        {
            var stage = (SemStage)owner.Stage;
            lock (owner.Sync)
            {
                return new Position { X = stage.X, Y = stage.Y, Z = stage.Z, R = new Angle(stage.R) };
            }
        }
    }
}
