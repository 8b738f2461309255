/*
 * Collects the readiness conditions for an SBFI job and combines them into one CanBeStarted flag,
 * an error message and a warning. The conditions come from the microscope (connection, stage tilt,
 * sample plane, microtome, vacuum chamber), from shared public states (polishing, job running),
 * from project settings (job type, slice count) and from the errors of the tile-layer sub jobs.
 * The constructor subscribes the event handlers and then runs every check once through Initialize.
 * Each check or handler refreshes its own flag, and most then call UpdateState, which rebuilds the
 * whole result from all the flags. Dispose removes the subscriptions again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Data;
using Maps.Plugins.Data.Job;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Plugin.SEM.Infrastructure;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>
    /// Only WasCompleted and ListTileLayersJobParsGuids carry DataMember, so no other state of this
    /// job is written by the data contract serializer.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(JobBase))]
    public class SbfiJobParameters : JobBase, ISbfiJobParamaters
    {
        public event EventHandler DisplayNameChanged;

        private readonly ISemMicroscopeManager semMicroscopeManager;
        private readonly ISemProjectHelper semProjectHelper;
        /// <summary>
        /// Tolerance for both stage tilt and sample-plane tilt, set to 0.5 in the constructor: an
        /// absolute tilt of 0.4° passes and -0.6° fails.
        /// </summary>
        private readonly double tiltEpsilonDegrees;
        private readonly ISemTileLayerManager tileLayerManager;
        private readonly ISemTileLayerListService semTileLayerListService;

        /// <summary>
        /// Each error flag is set by one check or handler and read only in UpdateState; all except
        /// nonScheduledSubJobError block the start.
        /// </summary>
        private bool tiltError;
        private bool samplePlaneError;
        private bool connectionError;
        private bool microtomeError;
		private bool polishingRunningError;
        private bool isRunning;
        private bool vacuumChamberError;
        private bool notSbfiError;
        /// <summary>
        /// Scheduled sub jobs with errors block the start, while unscheduled ones (the next flag)
        /// only produce a warning.
        /// </summary>
        private bool scheduledSubJobError;
        private bool nonScheduledSubJobError;
	
	    /// <summary>
	    /// Holds the readiness last computed by UpdateState; the CanBeStarted override ANDs every
	    /// external assignment with it.
	    /// </summary>
	    private bool innerCanBeStarted;
	    private string innerErrorMessage;

        /// <summary>
        /// True if all cuts as determined in vs settings has been cut
        /// </summary>
        [DataMember]
        public bool WasCompleted { get; internal set; } = true;

        /// <summary>
        /// Recomputed on every read: true when the settings or VsJobSettings are null or
        /// NumberOfSlicesToPerform is not positive, because the lifted comparison of null with 0 is
        /// false (0 slices → error, 5 → no error).
        /// </summary>
        private bool ZeroCutsError => !(semProjectHelper.SemProjectSettings?.VsJobSettings?.NumberOfSlicesToPerform > 0);

        public SBFISettings SBFIParameters { get; set; }
        public CuttingSettings CuttingParameters { get; set; }


        /// <summary>
        /// For serialization
        /// </summary>
        [DataMember]
        public IList<Guid> ListTileLayersJobParsGuids { get; set; }

        /// <summary>
        /// Not serialized; backs TileLayerGuids, Contains and ContainsAnotherLayerExcept.
        /// </summary>
        public IList<Guid> ListTileLayersGuids { get; set; }

	    /// <summary>
	    /// The setter stores the value first and then assigns CanBeStarted, whose override ANDs it
	    /// with this stored value, so the base ends up with exactly the computed readiness.
	    /// </summary>
	    private bool InnerCanBeStarted
	    {
		    get => innerCanBeStarted;
            set
            {
                innerCanBeStarted = value;
                CanBeStarted = innerCanBeStarted;
            }
	    }

        /// <summary>
        /// Assigning false from outside always takes effect, while true only sticks when the
        /// internal checks also pass.
        /// </summary>
        public override bool CanBeStarted
        {
            get => base.CanBeStarted;
            set => base.CanBeStarted = value && InnerCanBeStarted;
        }

        private string InnerErrorMessage
        {
            get => innerErrorMessage;
            set
            {
                innerErrorMessage = value;
                ErrorMessage = innerErrorMessage;
            }
        }

        /// <summary>
        /// While an internal error message exists, any outside value is ignored and the internal
        /// message stays; outside messages appear only when UpdateState found no error.
        /// </summary>
        public override string ErrorMessage
        {
            get => base.ErrorMessage;
            set
            {
                if (InnerErrorMessage != null)
                {
                    base.ErrorMessage = InnerErrorMessage;
                    return;
                }
                base.ErrorMessage = value;
            }
        }

        /// <summary>
        /// Filled by the slicer through the ref argument in CheckMicrotome and shown as the
        /// microtome line of the error message.
        /// </summary>
        private string msgMicrotomeErrorReason = "";

        public SbfiJobParameters(ISemMicroscopeManager semMicroscopeManager, ISemProjectHelper semProjectHelper, ISemTileLayerManager tileLayerManager, ISemTileLayerListService semTileLayerListService)
        {
            // Dependencies are stored before SetSubscription and Initialize because both read them
            // at once.
            this.semMicroscopeManager = semMicroscopeManager;
            this.semProjectHelper = semProjectHelper;
            tiltEpsilonDegrees = 0.5;
            this.tileLayerManager = tileLayerManager;
            this.semTileLayerListService = semTileLayerListService;
            PluginGuid = PluginGuidHolder.Guid;
            DisplayName = "SBFI Job";

            CuttingParameters = new CuttingSettings();
            SBFIParameters = new SBFISettings();
            ListTileLayersJobParsGuids = new List<Guid>();
	        ListTileLayersGuids = new List<Guid>();

            // Subscribing before Initialize means that a change arriving after the subscription is
            // not lost between the first checks and the first events.
            SetSubscription(trueToSubscribe:true);
            UsesMicroscope = true;
            CanBeStarted = false;
            IsScheduled = true;
            notSbfiError = false;
            tiltError = false;
            samplePlaneError = false;
            connectionError = false;

            // Evaluates the current hardware and settings right away instead of waiting for the
            // first change event.
            Initialize();
        }
        
        public void SetGuid(Guid guid)
        {
            this.Guid = guid;
        }

        /// <summary>
        /// Sums the estimates of the listed tile layers one after another; ToList takes a snapshot,
        /// so changes to the list during an await do not break the loop.
        /// </summary>
        public override async System.Threading.Tasks.Task<DataSize> EstimateDataSpaceNeededAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            DataSize totalDataSize = new DataSize(0, 0, 0);
            foreach (var tilelayerGuid in TileLayerGuids.ToList())
            {
                ITileLayer tilelayer = semProjectHelper.FindTilelayer(tilelayerGuid);
                DataSize tilelayerDataSize = await tileLayerManager.EstimateDataSizeAsync(tilelayer, cancellationToken).ConfigureAwait(false);
                totalDataSize += tilelayerDataSize;
            }
            return totalDataSize;
        }

        /// <summary>
        /// Each check calls UpdateState itself; the final call makes sure the sub-job and job-type
        /// flags are included too.
        /// </summary>
        private void Initialize()
        {
            CheckTilt();
            CheckVacuumChamber();
            CheckMicrotome();
            //  CheckPolishing or polishing usecase
            PolishingIsRunning_ValueChanged();
			CheckJobType();
            EvaluateSubJobsErrors(semTileLayerListService.SbfiModeTilesetsParameters);
            UpdateState();
        }

        /// <summary>
        /// Subscribes and unsubscribes events. Event handler can be changed when job is selected for running.
        /// </summary>
        /// <param name="trueToSubscribe">Subscribes events when true.</param>
        private void SetSubscription(bool trueToSubscribe)
        {
            // Both branches must name the same handlers, because Dispose relies on the false
            // branch to detach everything attached here.
            if (trueToSubscribe)
            {
                Maps.LoggingService.Log.Trace(this,"SBFI job subscribes to events.", null);
                semMicroscopeManager.Stage.SamplePlaneChanged += Stage_SamplePlaneChanged;
                semMicroscopeManager.Stage.CurrentMechanicalPositionChanged += Stage_CurrentMechanicalPositionChanged;
                semMicroscopeManager.IsConnectedChanged += SemMicroscopeManager_IsConnectedChanged;
                semMicroscopeManager.Slicer.ReadyForSBFIChanged += Slicer_ReadyForSBFIChanged;
                semMicroscopeManager.VacuumChamber.ChamberPumpingStateChanged += VacuumChamber_ChamberPumpingStateChanged;
                //polishing usecase:
                PublicStates.S.PolishingIsRunning.ValueChanged += PolishingIsRunning_ValueChanged;
                PublicStates.S.SBFIJob_IsRunning.ValueChanged += SBFIJob_IsRunning_ValueChanged;

                semProjectHelper.SemProjectSettingsChanged += SemProjectHelper_SemProjectSettingsChanged;
                semTileLayerListService.JobsScheduledOrErrorChanged += SemTileLayerListService_JobsScheduledOrErrorChanged;
            }
            else
            {
                Maps.LoggingService.Log.Trace(this,"SBFI job unsubscribes from events.", null);
                semMicroscopeManager.Stage.SamplePlaneChanged -= Stage_SamplePlaneChanged;
                semMicroscopeManager.Stage.CurrentMechanicalPositionChanged -= Stage_CurrentMechanicalPositionChanged;
                semMicroscopeManager.IsConnectedChanged -= SemMicroscopeManager_IsConnectedChanged;
                semMicroscopeManager.Slicer.ReadyForSBFIChanged -= Slicer_ReadyForSBFIChanged;
                semMicroscopeManager.VacuumChamber.ChamberPumpingStateChanged -= VacuumChamber_ChamberPumpingStateChanged;
                //polishing usecase:
                PublicStates.S.PolishingIsRunning.ValueChanged -= PolishingIsRunning_ValueChanged;
                PublicStates.S.SBFIJob_IsRunning.ValueChanged -= SBFIJob_IsRunning_ValueChanged;

                semProjectHelper.SemProjectSettingsChanged -= SemProjectHelper_SemProjectSettingsChanged;
                semTileLayerListService.JobsScheduledOrErrorChanged -= SemTileLayerListService_JobsScheduledOrErrorChanged;
            }
        }

        private void SemTileLayerListService_JobsScheduledOrErrorChanged(object sender, IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> e)
        {
            EvaluateSubJobsErrors(e);
        }

        /// <summary>
        /// A sub job counts as failing when it has an error message and cannot be started. A null
        /// collection sets both flags to false, because `== true` turns a null result into false.
        /// </summary>
        private void EvaluateSubJobsErrors(IEnumerable<ISemTilelayerAcquisitionJobParameters> subJobs)
        {
            scheduledSubJobError = subJobs?.Any(j => j.ErrorMessage != null && j.IsScheduled && !j.CanBeStarted) == true;
            nonScheduledSubJobError = subJobs?.Any(j => j.ErrorMessage != null && !j.IsScheduled && !j.CanBeStarted) == true;
            UpdateState();
        }
		
		private void CheckJobType()
        {
            // Sets the flag only; callers must call UpdateState afterwards.
            notSbfiError = semProjectHelper.JobTypeService.JobType != JobType.Sbfi;
        }

        private void SemProjectHelper_SemProjectSettingsChanged(object sender, Base.Types.EventArgs<string> eventArgs)
        {
            // Compared with string literals, so a setting published under another name never
            // reaches this code; all other names are ignored.
            if (eventArgs.Data == "NumberOfSlicesToPerform" || eventArgs.Data == "SemProjectSettings")
            {
                UpdateState();
            }
			else if (eventArgs.Data == "JobType")
            {
                CheckJobType();
                UpdateState();
            }
        }
        /// <summary>
        /// A new read-only wrapper over the live list on each call, not a copy, so later changes to
        /// the list show through it.
        /// </summary>
        public IReadOnlyCollection<Guid> TileLayerGuids => new System.Collections.ObjectModel.ReadOnlyCollection<Guid>(ListTileLayersGuids);

        public  bool Contains(Guid layerGuid)
        {
            return (ListTileLayersGuids.Contains(layerGuid));
        }

        /// <summary>
        /// [A,B] with A → true; [A] with A → false; [B,C] with A → false. Duplicates count too, so
        /// [A,A] with A → true.
        /// </summary>
        public bool ContainsAnotherLayerExcept(Guid layerGuid)
        {
            return (ListTileLayersGuids.Contains(layerGuid) && ListTileLayersGuids.Count > 1);
        }

        private void Stage_CurrentMechanicalPositionChanged(object sender, StagePositionChangedEventArgs e)
        {
            // Refreshes only the tilt flag; a position without an AT value counts as untilted.
            tiltError = e.NewPosition.AT.HasValue && Math.Abs(e.NewPosition.AT.Value.Degrees) > tiltEpsilonDegrees;
            UpdateState();
        }

        private void Stage_SamplePlaneChanged(object sender, SamplePlaneChangedEventArgs e)
        {
            // The sample-plane tilt is checked only while a plane is set.
            samplePlaneError = e.IsSet && Math.Abs(e.SampleTilt.Degrees) > tiltEpsilonDegrees;
            UpdateState();
        }

        private void SemMicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            // Reruns the whole stage check, which also sets or clears connectionError.
            CheckTilt();
        }

        /// <summary>
        /// Another condition of SBFI job:
        /// ReadyForSBFI - microtome does not do any action at the very moment
        /// </summary>
        private void Slicer_ReadyForSBFIChanged(object sender, bool e)
        {
            CheckMicrotome();
        }

        /// <summary>
        /// Checks microtome for SBFI. If there is an error, it resets microtome error and job shouldn't start.
        /// </summary>
        private void CheckMicrotome()
        {
            // Besides the ready flag, the slicer writes its reason text into
            // msgMicrotomeErrorReason.
            var microtomeIsReady = semMicroscopeManager.Slicer.IsSlicerReadyForSBFI(ref msgMicrotomeErrorReason);
            microtomeError = !microtomeIsReady;
            UpdateState();
        }

        /// <summary>
        /// Checks stage tilt. If there is an error, it resets stage tilt error and job shouldn't start.
        /// </summary>
        private void CheckTilt()
        {
            try
            {
                if (!semMicroscopeManager.IsConnected)
                {
                    connectionError = true;
                    UpdateState();
                    return;
                }
                Position position = semMicroscopeManager.Stage.CurrentMechanicalPosition;
                tiltError = position.AT.HasValue && Math.Abs(position.AT.Value.Degrees) > tiltEpsilonDegrees;
                samplePlaneError = semMicroscopeManager.Stage.IsSamplePlaneSet && Math.Abs(semMicroscopeManager.Stage.SamplePlaneTilt.Degrees) > tiltEpsilonDegrees;
                connectionError = false;
                UpdateState();
            }
            catch (Exception ex)
            {
                this.connectionError = true;
                Maps.LoggingService.Log.Error(this,"Cannot retrieve tilt values from stage.", ex);
                UpdateState();
            }

        }
        /// <summary>
        /// Part of polishing usecase: the job cannot be started while polishing is running.
        /// </summary>
        private void PolishingIsRunning_ValueChanged()
        {
            // Reads the shared state itself rather than event data, so it works both as a handler
            // and as a direct call.
            polishingRunningError = PublicStates.S.PolishingIsRunning.V;
            UpdateState();
        }
        private void SBFIJob_IsRunning_ValueChanged()
        {
            // While the job runs, UpdateState suppresses the error message and the warning, but
            // readiness is still computed.
            isRunning = PublicStates.S.SBFIJob_IsRunning.V;
            UpdateState();
        }
        private void VacuumChamber_ChamberPumpingStateChanged(object sender, ChamberPumpingStateHolder e)
        {
            CheckVacuumChamber();
        }
        private void CheckVacuumChamber()
        {
            var state = semMicroscopeManager.VacuumChamber.State;
            // Any state that does not report pumped blocks the start.
            vacuumChamberError = !state.IsPumped();
            UpdateState();
        }

        private void OnDisplayNameChanged()
        {
            DisplayNameChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds the result from all flags, so the order in which events arrive does not matter.
        /// For example, tilt and vacuum errors together give "Tilt has to be zero." and "Vacuum
        /// Chamber is not pumped." on two lines, with the trailing newline trimmed.
        /// </summary>
        private void UpdateState()
        {
            var nl = Environment.NewLine;
            var errorMessage = String.Empty;
            // isRunning and nonScheduledSubJobError are left out on purpose; they only affect the
            // messages.
            var canBeStarted = !notSbfiError && !tiltError && !samplePlaneError && !connectionError && !microtomeError && !polishingRunningError && !ZeroCutsError && !vacuumChamberError && !scheduledSubJobError;

            // When the job type is not SBFI, this single message replaces all the others, even if
            // further flags are set.
            if (notSbfiError)
            {
                errorMessage = "SBFI mode is not active.";
            }
            else
            {
                if (connectionError)
                {
                    errorMessage += "Cannot retrieve tilt values from stage." + nl;
                }
                if (samplePlaneError)
                {
                    errorMessage += "Sample plane cannot be set." + nl;
                }
                if (tiltError)
                {
                    errorMessage += "Tilt has to be zero." + nl;
                }
                if (microtomeError)
                {
                    // Uses the slicer's reason text; an empty reason gives a blank line.
                    errorMessage += msgMicrotomeErrorReason + nl;
                }
                if (polishingRunningError)
                {
                    errorMessage += "Polishing usecase is running!" + nl;
                }
                if (ZeroCutsError)
                {
                    errorMessage += "Zero slices planned for cutting." + nl;
                }
                if (vacuumChamberError)
                {
                    errorMessage += "Vacuum Chamber is not pumped." + nl;
                }
                if (scheduledSubJobError)
                {
                    errorMessage += "Some of the SBFI sub jobs has an error." + nl;
                }
            }
            
            // The warning shows only when nothing is running, some unscheduled sub job fails and
            // no scheduled one does.
            WarningMessage = !isRunning && nonScheduledSubJobError && !scheduledSubJobError ? "Some of the unscheduled SBFI sub jobs has an error." : null;
            
            // Readiness is set before the message; a null message passes through the ErrorMessage
            // override and clears the previous error.
            InnerCanBeStarted = canBeStarted;
            // TrimEnd removes every trailing CR and LF character, so the last appended newline
            // does not remain.
            InnerErrorMessage = !isRunning && !string.IsNullOrEmpty(errorMessage) ? errorMessage.TrimEnd(nl.ToCharArray()) : null;
        }

        #region IDisposable Members
        /// <summary>
        /// Guards Dispose so the handlers are detached only once; later calls do nothing.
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

        /// <summary>
        /// Only the disposing path unsubscribes; the finalizer path touches no other objects.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                SetSubscription(false);
            }
        }

        /// <summary>
        ///  Destructor
        /// </summary>
        ~SbfiJobParameters()
        {
            // While subscribed, the event sources hold references to this object, so the finalizer
            // runs only after they too are unreachable.
            OnDispose(false);
        }
        #endregion
    }
}
