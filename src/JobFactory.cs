/*
 * Builds SEM acquisition jobs and fills their parameter objects from the current project, tile
 * layers, microscope calibration and job settings. CreateJobFromParameters maps a parameters
 * object to the matching job type, and Create<T> gives a new job a JobTools reference. The Fill_
 * methods copy tileset, cut-plane, drift-correction and SBFI data onto parameter objects. The
 * Prepare_ methods fill or adjust those parameters first, then build and configure the job, so a
 * job's parameters are complete before SetParameters is called.
 */
using System.Linq;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters;
using System.Collections.Concurrent;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Maps.Plugins.Interfaces;


namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>
    /// Holds the project, microscope and tile-layer services that the fill and prepare steps read
    /// from.
    /// </summary>
    public class JobFactory
    {
        private readonly JobTools jobTools;
        private readonly IMapsInteroperability mapsInteroperability;
        private readonly ISemMicroscopeManager microscopeManager;
        private readonly ISemSettingsService semAppSettingsService;
        private readonly ISemProjectHelper semProjectHelper;
        private readonly ISemTileLayerManager semTileLayerManager;
        private readonly ISemTileLayerListService semTileLayerListService;

        public JobFactory(IMapsInteroperability  mapsInteroperability, ISemMicroscopeManager microscopeManager, ILayersManagerService layersManagerService, ISemSettingsService semAppSettingsService, ISemProjectHelper semProjectHelper, JobTools jobTools, ISemTileLayerManager semTileLayerManager, ISemTileLayerListService semTileLayerListService)
        {
            this.mapsInteroperability = mapsInteroperability;
            this.microscopeManager = microscopeManager;
            this.semAppSettingsService = semAppSettingsService;
            this.semProjectHelper = semProjectHelper;
            this.semTileLayerManager = semTileLayerManager;
            this.semTileLayerListService = semTileLayerListService;
            this.jobTools = jobTools;
        }

        /// <summary>
        /// Every job made here gets this factory's JobTools before it is returned, so callers can
        /// use it right away.
        /// </summary>
        public T Create<T>() where T : Job, new()
        {
            var job = new T();

            job.JobTools = this.jobTools;

            return job;
        }

        /// <summary>
        /// The parameter types are tested in the order written and the first match picks the job. A
        /// type not listed leaves job null, and null is returned with no JobTools set. JobTools
        /// comes from the argument, not from this factory's field.
        /// </summary>
        public Job CreateJobFromParameters(ISemJobParameters jobParameters, JobTools jobTools)
        {
            Job job = null;

            if (jobParameters is NavcamJobParameters)
            {
                job = new NavcamJob();
                ((NavcamJob)job).SetParameters(jobParameters as NavcamJobParameters);
            }
            else if (jobParameters is SnapshotJobParameters)
            {
                job = new SnapshotJob();
                ((SnapshotJob)job).SetParameters(jobParameters as SnapshotJobParameters);
            }
            else if (jobParameters is PreviewTilesJobParameters)
            {
                job = new PreviewTilesJob();
                ((PreviewTilesJob)job).SetParameters(jobParameters as PreviewTilesJobParameters);
            }
            else if (jobParameters is AlignEnergiesJobParameters)
            {
                job = new AlignEnergiesJob();
                ((AlignEnergiesJob)job).SetParameters(jobParameters as AlignEnergiesJobParameters);
            }
            else if (jobParameters is AlignEnergyJobParameters)
            {
                job = new AlignEnergyJob();
                ((AlignEnergyJob)job).SetParameters(jobParameters as AlignEnergyJobParameters);
            }
            else if (jobParameters is AutofunctionsJobParameters)
            {
                job = new AutofunctionsJob();
                ((AutofunctionsJob)job).SetParameters(jobParameters as AutofunctionsJobParameters);
            }
            else if (jobParameters is ReadIllustrationImageJobParameters)
            {
                job = new ReadIllustrationImageJob();
                ((ReadIllustrationImageJob)job).SetParameters(jobParameters as ReadIllustrationImageJobParameters);
            }

            // Guarded because an unrecognised parameters type leaves job unset.
            if (null != job)
                job.JobTools = jobTools;

            return job;
        }

        #region SEM 
        
        /// <summary>
        /// Both branches end in the same internal fill. The flag only changes how the tileset's
        /// energies are chosen, or whether the microscope calibration is refreshed first.
        /// </summary>
        public void Fill_SemTileLayerAcquisitionJobParameters(ISemTilelayerAcquisitionJobParameters ijobpars, bool fillAutofunctionListOnlyWithBriefSelected = false)
        {
            bool onlySelectedEnergies = true;

            if (fillAutofunctionListOnlyWithBriefSelected)
            {
                var tileLayer = this.semProjectHelper.FindTilelayer(ijobpars.TileLayerGuid);
                
                // If another tile layer that is selected for acquisition uses this one,
                // onlySelectedEnergies becomes false, so the tileset keeps every energy and not
                // just the selected ones.
                onlySelectedEnergies =
                    !this.semTileLayerListService.IsTileLayerUsedBySomeOtherTilelayerThatIsSelectedForAcquisition(
                        tileLayer);
            }
            else
            {
                // The HFW multiplier and scan-rotation offset are read from the microscope for the
                // layer's beam type and written onto its tileset parameters. Energies stay limited
                // to the selected ones.
                var tileLayer = this.semProjectHelper.FindTilelayer(ijobpars.TileLayerGuid);
                var tilesetParameters = this.semProjectHelper.GetTilesetParameters(tileLayer);

                tilesetParameters.HfwCorrectionMultiplier =
                    this.microscopeManager.GetHfwCorrectionMultiplier(tilesetParameters.BeamType);
                tilesetParameters.ScanRotationCorrectionOffset = this.microscopeManager.GetScanRotationCalibrationOffset(tilesetParameters.BeamType);
            }

            Fill_SemTileLayerJobParametersInternal(ijobpars, onlySelectedEnergies);
        }

        /// <summary>
        /// Converts plane indices to a cut number by integer-dividing by the number of energy
        /// levels and adding one. With no planes it returns -1, which
        /// Prepare_SemTileLayerAcquisitionJob checks for.
        /// </summary>
        private int GetStartingCutPlane(ISemAcquisitionParameters acq)
        {
            var energies = acq.MeaSettings.NumberOfUsedEnergyLevels; 
            // A count of zero or below is raised to one, so the divisions below never divide by
            // zero.
            if (energies < 1)
            {
                energies = 1;
            }

            int startingCutPlane = -1;
            var planes = acq.ProcessingParameters.PlaneInfos.Values.OrderBy(x => x.PlaneIndex).ToList();
            if (planes.Any(x => !x.IsBoundToNext))
            {
                // Uses the highest-indexed plane that is not bound to the next one. With 2
                // energies and that plane at index 3: (3 + 1) / 2 + 1 = 3.
                startingCutPlane = ((planes.LastOrDefault(x =>
                            !x.IsBoundToNext)
                        .PlaneIndex + 1) / energies)+1;
            }
            else if (planes.Any())
            {
                // Every plane is bound to the next, so the lowest index is used instead. With
                // index 0 and 2 energies: 0 / 2 + 1 = 1.
                startingCutPlane = ((planes.Min(x => x.PlaneIndex)) / energies) + 1;
            }

            return startingCutPlane;
        }

        /// <summary>
        /// The parameters must be the concrete SemTilelayerAcquisitionJobParameters type, because
        /// the result of the cast is used without a null check.
        /// </summary>
        private void Fill_SemTileLayerJobParametersInternal(ISemTilelayerAcquisitionJobParameters ijobpars, bool onlySelectedEnergies)
        {
            var tilesetJobPar = ijobpars as SemTilelayerAcquisitionJobParameters;

            var tileLayer = this.semProjectHelper.FindTilelayer(tilesetJobPar.TileLayerGuid);

            ISemAcquisitionParameters tilesetParameters = this.semProjectHelper.GetTilesetParameters(tileLayer);

            var tset = new Tileset();
            // The Tileset is built from the layer, and its TilesetParameters are then adjusted by
            // the assignments below.
            tset.FromTileLayer(tileLayer, tilesetParameters, onlySelectedEnergies);
            tilesetJobPar.Tileset = tset;
            tilesetJobPar.TilesetName = tileLayer.DisplayName;
            tilesetJobPar.StartingCutPlane = GetStartingCutPlane(tilesetParameters);

            tset.TilesetParameters.AcquireEveryNthCut = tilesetParameters.VsAcquisitionParameters.AcquireEveryNthCut;
            tset.TilesetParameters.DoAcquisitionFlag = tilesetParameters.IsSelectedForAcquisition;

            // Long-term drift correction is turned on only for VerySmartAcquisition. It also needs
            // an autofunction named after the position-alignment entry, and follows that entry's
            // LocalSelected. In every other case it is false.
            if (tilesetParameters.CurrentJobType == JobType.VerySmartAcquisition)
            {
                var posit = tilesetParameters.AutofunctionsDefinitions.FirstOrDefault(x =>
                    x.Name == AutofunctionsHelper.positionAlignmentInfo.DisplayName);

                if (posit != null)
                {

                    tset.TilesetParameters.UseLongTermDriftCorrection = posit.LocalSelected;
                }
                else
                {
                    tset.TilesetParameters.UseLongTermDriftCorrection = false;
                }
            }
            else
            {
                tset.TilesetParameters.UseLongTermDriftCorrection = false;
            }

            tset.TilesetParameters.UseInitialCorrection = tilesetParameters.MeaSettings.ApplyAlignments;
            tset.TilesetParameters.UseForDebrisAnalysis = tilesetParameters.IsUsedInDebrisAnalysis;

            tilesetJobPar.Autofunctions = tilesetParameters.AutofunctionsDefinitions;
        }

        #endregion SEM

        #region SBFI 

        /// <summary>
        /// Copies the cutting and SBFI parameters from the project's VS job settings, then records
        /// when this SBFI job was started.
        /// </summary>
        public void Fill_SBFIJobParameters(SbfiJobParameters pars)
        {
            var jobsettings = this.semProjectHelper.SemProjectSettings.VsJobSettings;
            pars.CuttingParameters.FromVSJobSettings(jobsettings);
            pars.SBFIParameters.FromVSJobSettings(jobsettings);
            pars.SBFIParameters.UpdateTimeOfLastStartOfSBFIJob();
        }

        /// <summary>
        /// A normal acquisition fills everything from its tile layer. A test acquisition inside
        /// SBFI keeps the parameters it already has and only corrects its plane numbers.
        /// </summary>
        public Job Prepare_SemTileLayerAcquisitionJob(SemTilelayerAcquisitionJobParameters jobPars, bool isTestAcquisitionInSBFI)
        {
            if (!isTestAcquisitionInSBFI)
            {
                ITileLayer tileLayer = this.semProjectHelper.FindTilelayer(jobPars.TileLayerGuid);
                // The physical plane is the layer's first plane index, raised to at least 1.
                var tilelayerPlanes = tileLayer.FirstPlaneIndex;
                
                if (tilelayerPlanes < 1)
                {
                    tilelayerPlanes = 1;
                }

                var tilesetParameters = this.semProjectHelper.GetTilesetParameters(tileLayer);

                // This goes through the JobTools factory, which fills the tileset and also
                // refreshes the HFW and scan-rotation calibration, since the flag is false.
                this.jobTools.JobsFactory.Fill_SemTileLayerAcquisitionJobParameters(jobPars, false);
                jobPars.PhysicalPlane = tilelayerPlanes;
                jobPars.IsLast = true;
                jobPars.StartingCutPlane = GetStartingCutPlane(tilesetParameters);
            }
            else if(isTestAcquisitionInSBFI && jobPars.StartingCutPlane == -1)
            {
                // With no starting cut yet, the current plane becomes the start and acquisition
                // moves one plane on. For example, PhysicalPlane 4 gives StartingCutPlane 4 and
                // PhysicalPlane 5.
                jobPars.StartingCutPlane = jobPars.PhysicalPlane;
                jobPars.PhysicalPlane++;
            }
            else if (isTestAcquisitionInSBFI && jobPars.PhysicalPlane < jobPars.StartingCutPlane)
            {
                //it happens when there is just one tile layer with just one plane
                jobPars.PhysicalPlane = jobPars.StartingCutPlane;
            }

            // The job is created through the JobTools factory, so it carries those JobTools.
            var job = this.jobTools.JobsFactory.Create<SemTileLayerAcquisitionJob>();
            job.SetParameters(jobPars);

            return job;
        }

        public Job Prepare_SBFIJob(SbfiJobParameters jobPars)
        {
            var job = this.jobTools.JobsFactory.Create<SbfiJob>();
            job.SetParameters(jobPars);
            // The SBFI job is given the tile layer list service so it can see which tile-layer
            // jobs belong to it.
            job.BindTileLayerJobList(this.semTileLayerListService);
            return job;
        }

        #endregion

    }
    
}
