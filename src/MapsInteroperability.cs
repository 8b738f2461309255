/*
 * Resolves ten host services once from the service locator and exposes each one through a
 * read-only property, implementing IMapsInteroperability. Plugin code can then reach the dialog,
 * selection, layers, dispatcher, image data, menu, job director and processing services from one
 * object instead of asking the locator each time. The fields are set only in the constructor, so
 * every property returns the instance resolved when the object was built, and later changes in the
 * locator are not seen.
 */
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Plugin.SEM.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class MapsInteroperability : IMapsInteroperability
    {
        #region privates
        /// <summary>
        /// Each field is written once in the constructor and then only read through its property.
        /// </summary>
        private IApplicationService mapsApplicationService;
        private IConfigurationProvider mapsConfigurationProvider;
        private ILayersManagerService mapsLayersManagerService;
		private ISelectionService mapsSelectionService;
        private IDialogService mapsDialogService;
		private IDispatcherService mapsDispatcherService;
        private IImageDataService mapsImageDataService;
        private IMenuPopulationService mapsMenuService;
        private IAcquisitionJobDirector mapsJobDirector;
        private IProcessingManagerService mapsProcessingManagerService;
        #endregion privates

		/// <summary>
		/// Every lookup happens here, so a service registered with the locator after construction
		/// is never picked up.
		/// </summary>
		public MapsInteroperability(IServiceLocator serviceFactory)
		{
			this.mapsApplicationService = serviceFactory.GetService<IApplicationService>();
			this.mapsConfigurationProvider = serviceFactory.GetService<IConfigurationProvider>();
			this.mapsLayersManagerService = serviceFactory.GetService<ILayersManagerService>();
			this.mapsSelectionService = serviceFactory.GetService<ISelectionService>();
			this.mapsDialogService = serviceFactory.GetService<IDialogService>();
			this.mapsDispatcherService = serviceFactory.GetService<IDispatcherService>();
			this.mapsImageDataService = serviceFactory.GetService<IImageDataService>();
			this.mapsMenuService = serviceFactory.GetService<IMenuPopulationService>();
			this.mapsJobDirector = serviceFactory.GetService<IAcquisitionJobDirector>();
			this.mapsProcessingManagerService = serviceFactory.GetService<IProcessingManagerService>();
		}

		public Maps.Plugins.Interfaces.Services.IApplicationService ApplicationService
		{
			get { return this.mapsApplicationService; }
		}

		public Maps.Plugins.Interfaces.Services.IConfigurationProvider ConfigurationProvider
		{
			get { return this.mapsConfigurationProvider; }
		}

		public ILayersManagerService LayersManagerService
		{
			get { return this.mapsLayersManagerService; }
		}

		public ISelectionService SelectionService
		{
			get { return this.mapsSelectionService; }
		}

		public IDialogService DialogService
		{
			get { return this.mapsDialogService; }
		}

		public IDispatcherService MapsDispatcherService
		{
			get { return this.mapsDispatcherService; }
		}

		public IImageDataService MapsImageDataService
		{
			get { return this.mapsImageDataService; }
		}

		public IMenuPopulationService MenuService
		{
			get { return this.mapsMenuService; }
		}

		/// <summary>
		/// The field is stored as IAcquisitionJobDirector but returned as IJobDirector, so callers
		/// see only that interface's members unless they cast.
		/// </summary>
		public IJobDirector JobDirector
		{
			get { return this.mapsJobDirector; }
		}

        public IProcessingManagerService ProcessingManagerService
        {
            get { return this.mapsProcessingManagerService; }
        }
    }
}
