/*
 * Builds the plug-in's job machinery from the host's service locator and hands it to the host. The
 * constructor fetches the SEM services, sets one static helper, creates a JobTools bundle,
 * attaches a JobFactory that itself receives that bundle, and wraps the bundle in a
 * MapsJobEngineAdapter. It registers the adapter with the host's acquisition job director as its
 * last step, so the director gets an engine whose tools and factory are already in place.
 */
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>
    /// The plug-in's start: the host creates it with its service locator; the plug-in builds its job engine and hands it to the host.
    /// </summary>
    public class MeaPlugin
    {
        public MeaPlugin(IServiceLocator services)
        {
            var maps = new MapsInteroperability(services);
            var microscope = services.GetService<ISemMicroscopeManager>();
            var settings = services.GetService<ISemSettingsService>();
            var projectHelper = services.GetService<ISemProjectHelper>();
            var synchronizer = services.GetService<ISemParametersSynchronizer>();
            // The same storage settings object goes to JobTools directly and into the DataStorage
            // it also receives, so both read one data folder.
            var storageSettings = new DataStorageSettings(maps.ConfigurationProvider.DataFolder);
            // This is a static assignment, so every instance shares it and the most recently built
            // plug-in sets its value.
            Helpers.PythonScanning.SemProjectHelper = projectHelper;

            JobTools = new JobTools(maps, synchronizer, microscope, maps.LayersManagerService, settings,
                services.GetService<IAcquisitionManager>(), projectHelper, storageSettings, new DataStorage(storageSettings),
                services.GetService<IFocalReferencePlaneService>(), services.GetService<ITimeEstimator>(),
                services.GetService<IJobEstimationStatisticsService>());
            // The factory takes the JobTools instance itself, so it can only be built and assigned
            // once JobTools exists.
            JobTools.JobsFactory = new JobFactory(maps, microscope, maps.LayersManagerService, settings, projectHelper, JobTools,
                services.GetService<ISemTileLayerManager>(), services.GetService<ISemTileLayerListService>());

            Engine = new MapsJobEngineAdapter(services, JobTools, microscope, synchronizer, projectHelper);
            // Registration comes last, after Engine holds a fully wired JobTools and factory.
            services.GetService<IAcquisitionJobDirector>().RegisterEngine(Engine);
        }

        public JobTools JobTools { get; }

        public MapsJobEngineAdapter Engine { get; }
    }
}
