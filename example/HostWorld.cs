/*
 * Builds the program's object graph from one project and turns a job name into job parameters. The
 * constructor works in a fixed order. It registers the host services in the locator, builds the
 * tile layers and the SEM services that depend on the project and on each other, and registers
 * those too. It creates the plug-in last, on the filled locator. CreateJobParameters then draws on
 * the same helper, tile layer manager and tile layer list. It either builds the parameters
 * straight away or first resolves a tile layer and its tileset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Microscope;
using Rendario.Applications.Perseus.Plugin.SEM;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters;

namespace MeaHost
{
    /// <summary>
    /// The host's part: the project read from its file, the host's services, the SEM plug-in's services and the
    /// microscope, registered in the service locator, and the plug-in started on them.
    /// </summary>
    public class HostWorld
    {
        /// <summary>
        /// Program checks the command-line job against this list and prints it in usage text, and
        /// CreateJobParameters repeats it in its error message, so each entry needs a matching
        /// branch in CreateJobParameters.
        /// </summary>
        public static readonly string[] JobNames =
            { "navcam", "snapshot", "preview", "align-energies", "align-energy", "autofunctions", "illustration", "acquire", "sbfi" };

        public HostWorld(ProjectFile project)
        {
            // Auto-property initializers such as Locator, Director, Dialogs and TileLayerList run
            // before this body, so they already exist when they are registered below.
            Project = project;
            Locator.Register<IAcquisitionJobDirector>(Director);
            Locator.Register<ISystemLockService>(new SystemLockService());
            Locator.Register<IConfigurationProvider>(new ConfigurationProvider(project.DataFolderPath));
            Locator.Register<IDialogService>(Dialogs);
            Locator.Register<IJobEstimationStatisticsService>(new JobEstimationStatisticsService());
            Locator.Register<ILayersManagerService>(new LayersManagerService());

            // Every tile layer is wrapped once here, and the same list is passed to the helper,
            // used by Layer and enumerated for the sbfi job.
            TileLayers = project.TileLayers.Select(data => new TileLayer(data)).ToList();
            var area = project.SurfaceAnalysisArea == null ? null : new AnnotationLayer(project.SurfaceAnalysisArea);

            // Construction order follows dependencies: the helper needs layers, area, settings and
            // focal plane, while the synchronizer, estimator and tile layer manager all need the
            // helper.
            Microscope = new SemMicroscopeManager(project);
            var settings = new SemSettingsService(project.Sem);
            var focalPlane = new FocalReferencePlaneService();
            ProjectHelper = new SemProjectHelper(project, TileLayers, area, Locator, settings, focalPlane);
            Synchronizer = new SemParametersSynchronizer(ProjectHelper);
            var timeEstimator = new TimeEstimator(ProjectHelper);
            // The lambda reads Microscope.IsConnected each time it is called, so the manager sees
            // the current connection state rather than the state at construction.
            TileLayerManager = new SemTileLayerManager(ProjectHelper, timeEstimator, () => Microscope.IsConnected);
            AcquisitionManager = new AcquisitionManager(Microscope);
            // A change in connection state makes the tile layer manager re-evaluate whether
            // acquisition is possible.
            Microscope.IsConnectedChanged += (sender, e) => TileLayerManager.NotifyAcquisitionConditionChanged();

            Locator.Register<ISemMicroscopeManager>(Microscope);
            Locator.Register<ISemSettingsService>(settings);
            Locator.Register<IFocalReferencePlaneService>(focalPlane);
            Locator.Register<ISemProjectHelper>(ProjectHelper);
            Locator.Register<ISemParametersSynchronizer>(Synchronizer);
            Locator.Register<ITimeEstimator>(timeEstimator);
            Locator.Register<ISemTileLayerManager>(TileLayerManager);
            Locator.Register<ISemTileLayerListService>(TileLayerList);
            Locator.Register<IAcquisitionManager>(AcquisitionManager);

            // The plug-in is created after every Register call above, so all these services are in
            // the locator when its constructor runs.
            Plugin = new MeaPlugin(Locator);
        }

        public ProjectFile Project { get; }
        public ServiceLocator Locator { get; } = new ServiceLocator();
        public JobDirector Director { get; } = new JobDirector();
        public DialogService Dialogs { get; } = new DialogService();
        public List<TileLayer> TileLayers { get; }
        public SemMicroscopeManager Microscope { get; }
        public SemProjectHelper ProjectHelper { get; }
        public SemParametersSynchronizer Synchronizer { get; }
        public SemTileLayerManager TileLayerManager { get; }
        public SemTileLayerListService TileLayerList { get; } = new SemTileLayerListService();
        public AcquisitionManager AcquisitionManager { get; }
        public MeaPlugin Plugin { get; }
        /// <summary>
        /// Reads through to the plug-in on each access.
        /// </summary>
        public MapsJobEngineAdapter Engine => Plugin.Engine;

        public TileLayer Layer(string name)
        {
            // A null name picks the first layer; otherwise the first layer whose DisplayName
            // matches exactly. First throws InvalidOperationException when there are no layers or
            // no match.
            return name == null ? TileLayers.First() : TileLayers.First(l => l.DisplayName == name);
        }

        /// <summary>The tile set of a tile layer, as the plug-in builds it for its jobs.</summary>
        public Tileset Tileset(TileLayer layer)
        {
            var tileset = new Tileset();
            // The tileset is filled from the layer using the same tileset parameters the helper
            // hands out for that layer.
            tileset.FromTileLayer(layer, ProjectHelper.GetTilesetParameters(layer));
            return tileset;
        }

        /// <summary>The parameters the host creates for a job of the given name on a tile layer (the first when none is named).</summary>
        public IJob CreateJobParameters(string job, string layerName = null)
        {
            // navcam needs no tile layer, so it returns before any layer is looked up.
            if (job == "navcam")
            {
                return new NavcamJobParameters();
            }
            if (job == "sbfi")
            {
                // sbfi covers every tile layer regardless of layerName.
                var jobGuids = new List<Guid>();
                foreach (var tileLayer in TileLayers)
                {
                    var acquisition = ProjectHelper.GetTilesetParameters(tileLayer);
                    var tileLayerJob = new SemTilelayerAcquisitionJobParameters(tileLayer, TileLayerManager, acquisition);
                    // Each call registers a new acquisition job for each layer in the shared
                    // TileLayerList, together with that layer's parameters.
                    TileLayerList.Add(tileLayerJob, acquisition);
                    // jobGuids is filled in TileLayers order, so it lines up index by index with
                    // ListTileLayersGuids below.
                    jobGuids.Add(tileLayerJob.Guid);
                }
                return new SbfiJobParameters(Microscope, ProjectHelper, TileLayerManager, TileLayerList)
                {
                    ListTileLayersGuids = TileLayers.Select(l => l.Guid).ToList(), ListTileLayersJobParsGuids = jobGuids
                };
            }

            // Any other name, including an unknown one, reaches this lookup and the tileset build
            // before the final throw. With no matching layer, First throws here before the
            // ArgumentException is reached.
            var layer = Layer(layerName);
            var parameters = ProjectHelper.GetTilesetParameters(layer);
            if (job == "acquire")
            {
                return new SemTilelayerAcquisitionJobParameters(layer, TileLayerManager, parameters);
            }

            var tileset = Tileset(layer);
            var energies = tileset.EnergySettings;
            // The reference energy index selects the energy level for preview and serves as both
            // indexes for autofunctions.
            var reference = energies.ReferenceEnergyIndex;
            var other = tileset.OtherSettings;
            var referenceOptics = energies.ReferenceEnergyOpticalSettings;
            switch (job)
            {
                case "snapshot":
                    return new SnapshotJobParameters
                    {
                        Quad = other.ReferenceQuad, AcquisitionSettings = tileset.ScanSetForSingleTile, OpticalSettings = referenceOptics,
                        BeamType = other.BeamType, Position = layer.Origin
                    };
                case "preview":
                    return new PreviewTilesJobParameters(layer.Guid)
                    {
                        Tiles = tileset.Tiles, PreviewSettings = tileset.ScanSetForSingleTile, OtherSettings = other,
                        EnergyLevel = energies.EnergyLevels[reference], Quad = other.ReferenceQuad, OpticalSettings = referenceOptics,
                        BeamType = other.BeamType, ScanRotation = tileset.CenterPosition.ScanRotation_Deg, EnergyIndex = reference,
                        ReturnToOriginalSettings = true
                    };
                case "align-energies":
                    // Aligns across the whole tileset rather than one energy index.
                    return new AlignEnergiesJobParameters(AligningType.Full, tileset) { Autofunctions = parameters.AutofunctionsDefinitions };
                case "align-energy":
                    return new AlignEnergyJobParameters(layer.Guid, AligningType.Full)
                    {
                        Tileset = tileset, Autofunctions = parameters.AutofunctionsDefinitions,
                        EnergyIndex = energies.EnergyOrderingPermutation.Last()
                    };
                case "autofunctions":
                    // Resolution, position and tile coordinate all come from the first tile, whose
                    // Index X and Y become Column and Row.
                    var tile = tileset.Tiles.First();
                    return new AutofunctionsJobParameters(layer.Guid, AligningType.Full)
                    {
                        Autofunctions = parameters.AutofunctionsDefinitions, EnergyIndex = reference, ReferenceEnergyIndex = reference,
                        BeamType = other.BeamType, ReferenceQuad = other.ReferenceQuad.Index, SelectedQuads = { other.ReferenceQuad.Index },
                        TilesetName = layer.DisplayName, TilesetResolution = tile.AQSettings.Resolution,
                        WorkOpticalSettings = (Plugin.SEM.Interfaces.DataStructures.AbsoluteOpticalSettings)referenceOptics.Clone(),
                        AcquisitionPosition = tile.Position, SelectedTileLists = parameters.AutofunctionSelectedTilesLists,
                        TileCoord = new Plugin.SEM.Interfaces.DataStructures.TileCoord { Column = tile.Index.X, Row = tile.Index.Y }
                    };
                case "illustration":
                    var illustration = new ReadIllustrationImageJobParameters(layer.Guid)
                    {
                        Tileset = tileset, Autofunctions = parameters.AutofunctionsDefinitions, SendEnergySettings = true
                    };
                    // Adds indexes 0 to NumberOfEnergies - 1, for example 0, 1, 2 when there are
                    // three energies.
                    illustration.ListOfEnergyIndexesToCreateIllustrationImages.AddRange(Enumerable.Range(0, energies.NumberOfEnergies));
                    return illustration;
            }
            throw new ArgumentException($"Unknown job '{job}'; one of: {string.Join(", ", JobNames)}");
        }
    }
}
