/*
 * Acquisition job for one tile layer: whether it can start is decided by the tile layer manager's
 * CanBeAcquired. That check is repeated whenever the tile layer, the acquisition parameters, the
 * manager or the external validation service signals a relevant change. IsScheduled and the
 * acquisition parameters' IsSelectedForAcquisition are kept in step in both directions. Data size
 * and time estimates are handed to the manager, and changes are passed on through the base
 * notifications. Initialize subscribes all handlers, Dispose removes them, and Reinitialize
 * attaches them again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugin.SEM.API;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>
    /// Of this class's own properties, only IsAcquired is a DataMember.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(Maps.Plugins.Data.Job.JobBase))]
    public class SemTilelayerAcquisitionJobParameters : SemTileLayerJobParameters, ISemTilelayerAcquisitionJobParameters
    {
        public int PhysicalPlane { get; set; }
        private ISemTileLayerManager tileLayerManager;
        private ISemAcquisitionParameters acquisitionParameters;
        private ITileLayer tileLayer;

        public Tileset Tileset { get; set; }

        public string TilesetName { get; set; }

        public IList<IAutofunctionDefinition> Autofunctions { get; set; }

        public bool IsLast { get; set; }

        public int StartingCutPlane { get; set; }

        /// <summary>
        /// Gets a collection of autofunction selected tiles. Equals to AcquisitionParameters.AutofunctionsselectedTilesLists.
        /// </summary>
        public IList<ISelectedTileList> SelectedTileLists => acquisitionParameters.AutofunctionSelectedTilesLists;
        
        [DataMember]
        public bool IsAcquired { get; set; }
        
        /// <summary>
        /// The job is keyed by the tile layer's Guid through the base constructor.
        /// </summary>
        public SemTilelayerAcquisitionJobParameters(ITileLayer tileLayer, ISemTileLayerManager tileLayerManager, ISemAcquisitionParameters acquisitionParameters)
            : base(tileLayer.Guid)
        {
            PluginGuid = PluginGuidHolder.Guid;
            UsesMicroscope = true;

            Initialize(tileLayer, tileLayerManager, acquisitionParameters);
        }

        /// <summary>
        /// Dependencies are stored before SubscribeEvents, which null-checks them, and the job
        /// state is evaluated last, once the name is set.
        /// </summary>
        public void Initialize(ITileLayer tileLayer, ISemTileLayerManager semTileLayerManager, ISemAcquisitionParameters semAcquisitionParameters)
        {
            tileLayerManager = semTileLayerManager;
            acquisitionParameters = semAcquisitionParameters;
            RunningJobPermission = DefaultJobPermissions;

            AfterJobPermission = LayerPermission.Context | LayerPermission.Rename | LayerPermission.Delete;
	        // Only manual jobs may additionally be duplicated with MEA once they have finished.
	        if (acquisitionParameters.CurrentJobType == JobType.Manual)
	        {
				AfterJobPermission = AfterJobPermission | LayerPermission.DuplicateWithMea;
	        }

            this.tileLayer = tileLayer;
            TilesetName = tileLayer.DisplayName;

            SubscribeEvents();
            SetName();
            UpdateJobState();
        }

	    public override async System.Threading.Tasks.Task<DataSize> EstimateDataSpaceNeededAsync(System.Threading.CancellationToken cancellationToken)
	    {
		    // Delegates entirely to the manager for this one layer.
		    return await tileLayerManager.EstimateDataSizeAsync(tileLayer, cancellationToken).ConfigureAwait(false);
	    }
		
		#region IDataEstimation
		public override async System.Threading.Tasks.Task EstimateTimeNeededAsync()
        {
            // The manager receives the layer and handles the estimate; nothing is returned here.
            await tileLayerManager.EstimateTimeNeededAsync(tileLayer);
        }
        #endregion

        public bool RegistrationSuccessful { get; internal set; }

        /// <summary>
        /// Attaches the handlers again but, unlike Initialize, does not refresh the name or the
        /// state. Because += adds a handler each time, calling it while still subscribed makes each
        /// handler run twice per event.
        /// </summary>
        public void Reinitialize()
        {
            SubscribeEvents();
        }

        private void SetName()
        {
            DisplayName = tileLayer.DisplayName;
            OnDisplayNameChanged();
        }

        private void UpdateJobState()
        {
            // When the manager is missing, a fixed message is used; otherwise the manager decides
            // and supplies the message through the out argument.
            string errorMessage = null;
            if (tileLayerManager == null)
            {
                CanBeStarted = false;
                errorMessage = "The tile set cannot be acquired. No manager found for this tile set.";
            }
            else
            {
                CanBeStarted = tileLayerManager.CanBeAcquired(tileLayer, out errorMessage);
            }

            // A startable job always has its error cleared, even if the manager returned text.
            ErrorMessage = CanBeStarted ? null : errorMessage;
        }

        private void SubscribeEvents()
        {
            // Tile layers that do not implement change notification simply get no rename or size
            // tracking.
            if (tileLayer is INotifyPropertyChanged notifyTilelayer)
            {
                notifyTilelayer.PropertyChanged += TileLayer_PropertyChanged;
            }
            tileLayer.DataSizeParameterChanged += TileLayer_DataSizeParameterChanged;
            if (acquisitionParameters != null)
            {
                acquisitionParameters.PropertyChanged += Parameters_PropertyChanged;
            }
            if (tileLayerManager != null)
            {
                tileLayerManager.AcquisitionConditionChanged += TileLayerManager_AcquisitionConditionChanged;
            }
            SemApi.Current.ExternalTileSetValidationService.ValidationRequested +=
                ExternalTileSetValidationService_ValidationRequested;
            SemApi.Current.ExternalDiskSpaceEstimationService.DiskSpaceEstimationChanged += ExternalDiskSpaceEstimationService_DiskSpaceEstimationChanged;
            PropertyChanged += SemTilelayerAcquisitionJobParameters_PropertyChanged;
        }

        private void ExternalDiskSpaceEstimationService_DiskSpaceEstimationChanged(object sender, EventArgs e)
        {
            OnDataSpaceNeededChanged();
        }

        private void ExternalTileSetValidationService_ValidationRequested(object sender, Guid e)
        {
            // Validation requests are broadcast for any tile set; only the one for this layer
            // triggers a re-check.
            if (tileLayer == null || e != tileLayer.Guid) return;
            UpdateJobState();
        }

        private void UnsubscribeEvents()
        {
            if (tileLayer is INotifyPropertyChanged notifyTilelayer)
            {
                notifyTilelayer.PropertyChanged -= TileLayer_PropertyChanged;
            }
            tileLayer.DataSizeParameterChanged -= TileLayer_DataSizeParameterChanged;
            if (acquisitionParameters != null)
            {
                acquisitionParameters.PropertyChanged -= Parameters_PropertyChanged;
            }
            if (tileLayerManager != null)
            {
                tileLayerManager.AcquisitionConditionChanged -= TileLayerManager_AcquisitionConditionChanged;
            }
            SemApi.Current.ExternalTileSetValidationService.ValidationRequested -=
                ExternalTileSetValidationService_ValidationRequested;
            SemApi.Current.ExternalDiskSpaceEstimationService.DiskSpaceEstimationChanged -= ExternalDiskSpaceEstimationService_DiskSpaceEstimationChanged;
        }

        private void SemTilelayerAcquisitionJobParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            /// This replaces the same connection from SemPlugin.cs
            if (e.PropertyName == "IsScheduled")
            {
                // Mirrors the opposite direction handled in Parameters_PropertyChanged.
                acquisitionParameters.IsSelectedForAcquisition = IsScheduled;
            }
        }

        /// <summary>
        /// Three independent reactions run for the same change: schedule sync, time estimation and
        /// job-state refresh. DwellTime, for example, triggers both a time estimate and
        /// UpdateJobState, and MeaSettings additionally triggers a data-space notification.
        /// </summary>
        private void Parameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelectedForAcquisition")
            {
                IsScheduled = acquisitionParameters.IsSelectedForAcquisition;
            }

            // Three entries are string literals, so they do not follow renames the way the nameof
            // entries do.
            if (e.PropertyName == "DwellTime" ||
				e.PropertyName == "LineIntegration" ||
				e.PropertyName == "ScanInterlacing" ||
                e.PropertyName == nameof(ISemAcquisitionParameters.MeaSettings) ||
				e.PropertyName == nameof(ISemAcquisitionParameters.AutofunctionsDefinitions) || 
                e.PropertyName == nameof(ISemAcquisitionParameters.AutofunctionSelectedTilesLists) || 
				e.PropertyName == nameof(ISemAcquisitionParameters.Quads) ||
				e.PropertyName == nameof(ISemAcquisitionParameters.DriftCorrected) ||
				e.PropertyName == nameof(ISemAcquisitionParameters.LongTermDriftCorrection))
			{
				OnTimeEstimationChanged();
			}

	        switch (e.PropertyName)
	        {
		        case nameof(ISemAcquisitionParameters.AcquisitionType):
		        case nameof(ISemAcquisitionParameters.LineIntegration):
		        case nameof(ISemAcquisitionParameters.ScanInterlacing):
		        case nameof(ISemAcquisitionParameters.BeamType):
		        case nameof(ISemAcquisitionParameters.VsAcquisitionParameters):
		        case nameof(ISemAcquisitionParameters.CurrentJobType):
		        case nameof(ISemAcquisitionParameters.ScanResolution):
		        case nameof(ISemAcquisitionParameters.DwellTime):
		        case nameof(ISemAcquisitionParameters.Hfw):
		        case nameof(ISemAcquisitionParameters.IsSelectedForAcquisition):
		        case nameof(ISemAcquisitionParameters.ReducedAreaParameters):
		        case nameof(ISemAcquisitionParameters.FocusSettings):
			        UpdateJobState();
			        break;
		        
                case nameof(ISemAcquisitionParameters.MeaSettings):
                    OnDataSpaceNeededChanged();
					UpdateJobState();
		            break;
	        }

        }

	    /// <summary>
	    /// async void, so the property handler starts the estimate without waiting for it.
	    /// </summary>
	    private async void OnTimeEstimationChanged()
	    {
		    await EstimateTimeNeededAsync();
	    }

		private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A renamed tile layer renames the job through SetName.
            if (e.PropertyName == "DisplayName")
            {
                SetName();
            }
            // Tile size and pixel dimensions affect whether the manager allows acquisition, so the
            // state is re-checked.
            if (e.PropertyName == nameof(ITileLayer.TileHfw) ||
                e.PropertyName == nameof(ITileLayer.TilePixelWidth) ||
                e.PropertyName == nameof(ITileLayer.TilePixelHeight))
            {
                UpdateJobState();
            }
        }

        private void TileLayerManager_AcquisitionConditionChanged(object sender, EventArgs e)
        {
            // The manager signals changed acquisition conditions; the readiness is re-evaluated.
            UpdateJobState();
        }

        private void TileLayer_DataSizeParameterChanged(object sender, string e)
        {
            // Any data-size parameter of the layer changes the space estimate, so the job only
            // raises the notification.
            OnDataSpaceNeededChanged();
        }

        #region IDisposable Members
        /// <summary>
        /// Makes Dispose run the unsubscribe only once.
        /// </summary>
        private bool disposed;

        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Detaches the handlers from the layer, parameters, manager and global services;
                // the finalizer path does not.
                UnsubscribeEvents();
            }
        }

        /// <summary>
        ///  Destructor
        /// </summary>
        ~SemTilelayerAcquisitionJobParameters()
        {
            OnDispose(false);
        }
        #endregion
    }
}
